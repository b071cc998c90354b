/*
 * Issues a new loyalty card: IssueCard checks the phone and card number, creates the guest in
 * SailPlay with both, attaches the result to the order as a card check-in and then opens the
 * loyalty screen for that order. The allowed card length is read from configuration once, in the
 * constructor. Nothing runs on construction; IssueCardCommand starts the work, and each failed
 * step sets a status message and stops before the next.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Helpers;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Выдача новой карты: гость SailPlay с телефоном и номером карты </summary>
    public class NewCardViewModel : DialogViewModel
    {
        private readonly IViewService         _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService    _orderUserService;
        private readonly IValidateService     _validateService;
        private readonly IOperationService    _operationService;
        private readonly IViewManager         _viewManager;
        private readonly IOrder               _order;
        /// <summary>
        /// Card-length rule as a number or a range such as "8-12"; a value saved later in settings
        /// is not seen by an instance that already exists.
        /// </summary>
        private readonly string               _rangeCountCharCardNumber;

        private const string DefaultStatusMessage = "Чтобы выдать гостю карту, введите его номер телефона и номер карты.";

        public NewCardViewModel(ILogger logger,
                                RemoteConfigurationService<SailPlayPluginConfig> configurationService,
                                IViewService viewService,
                                ISailPlayUserService sailPlayUserService,
                                IOrderUserService orderUserService,
                                IValidateService validateService,
                                IOperationService operationService,
                                IViewManager viewManager,
                                IOrder order,
                                IScreen screen)
            : base(logger, screen)
        {
            _viewService              = viewService;
            _sailPlayUserService      = sailPlayUserService;
            _orderUserService         = orderUserService;
            _validateService          = validateService;
            _operationService         = operationService;
            _viewManager              = viewManager;
            _order                    = order;
            _rangeCountCharCardNumber = configurationService.Get().RangeCountCharCardNumber;
            StatusMessage             = DefaultStatusMessage;
            // The phone field starts with the dialing code for the current culture, which is why
            // IssueCard treats a field holding only that code as empty.
            Phone                     = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);

            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            IssueCardCommand = ReactiveCommand.CreateFromObservable(() => Start(IssueCard));
            BackCommand      = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);

            IssueCardCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        public override string UrlPathSegment => "NewCardView";

        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }

        public ReactiveCommand<Unit, Unit> IssueCardCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        private void IssueCard()
        {
            var phone = Phone?.Trim();
            var card  = Card?.Trim();
            if (!_validateService.Phone(phone))
            {
                // An empty field, or one with just the prefilled code, asks for a phone; anything
                // else the validator refuses is shown back as wrong.
                SetStatus(StatusPanelState.Error,
                          string.IsNullOrEmpty(phone) || phone == PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture)
                              ? "Введите номер телефона гостя."
                              : $"Номер телефона {phone} введен неверно.");
                return;
            }

            if (!_validateService.Card(card, _rangeCountCharCardNumber))
            {
                // The rule is shown as stored, so a range of 8-12 appears as "8-12" in the
                // message.
                SetStatus(StatusPanelState.Error,
                          string.IsNullOrEmpty(card)
                              ? "Введите номер карты."
                              : $"Номер карты должен содержать {_rangeCountCharCardNumber} символов");
                return;
            }

            // Status is set before CreateGuest, which returns only once it has a result.
            SetStatus(StatusPanelState.Neutral, "Выдача карты гостю.");
            var userData = _sailPlayUserService.CreateGuest(phone, card);
            if (userData == null || userData.Status != ResponceStatus.Ok)
            {
                // A null result gives the fixed text saying SailPlay did not answer; otherwise the
                // response's own Message is shown.
                SetStatus(StatusPanelState.Error, $"Не удалось выдать карту: {userData?.Message ?? "SailPlay не ответил"}.");
                return;
            }

            // By this point the card already exists in SailPlay, so a failure here is reported as
            // issued but not attached, and nothing is undone.
            try
            {
                _orderUserService.AddUser(_order, userData, CheckInType.Card, _operationService);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось добавить клиента к заказу: {ErMsg}", e.Message);
                SetStatus(StatusPanelState.Error, "Карта выдана, но гость не добавлен к заказу.");
                return;
            }

            // Navigation runs through Dispatcher and only after the guest is on the order; with a
            // null Dispatcher the screen stays where it is.
            Dispatcher?.Invoke(() => _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order));
        }
    }
}
