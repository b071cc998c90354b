/*
 * A screen that registers a new SailPlay guest by phone number. It checks the input, creates the
 * guest, attaches the guest to the order as a phone check-in, and then opens the loyalty screen.
 * Register runs on a pool thread through Start, and each outcome is reported with SetStatus.
 * Reaching the loyalty screen needs every step to succeed; on any failure the screen stays open
 * with an error.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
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
    /// <summary> Регистрация нового гостя в SailPlay по номеру телефона </summary>
    public class GuestRegistrationViewModel : DialogViewModel
    {
        private readonly IViewService         _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService    _orderUserService;
        private readonly IValidateService     _validateService;
        private readonly IOperationService    _operationService;
        private readonly IViewManager         _viewManager;
        private readonly IOrder               _order;

        private const string DefaultStatusMessage = "Чтобы зарегистрировать гостя, введите его номер телефона.";

        public GuestRegistrationViewModel(ILogger logger,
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
            _viewService         = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService    = orderUserService;
            _validateService     = validateService;
            _operationService    = operationService;
            _viewManager         = viewManager;
            _order               = order;
            StatusMessage        = DefaultStatusMessage;
            // Prefills the phone code for the current culture; Register treats a field that still
            // holds only this code as empty.
            Phone                = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);

            // Back is enabled only when another screen lies below this one on the router stack.
            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            RegisterCommand = ReactiveCommand.CreateFromObservable(() => Start(Register));
            // NavigateBack runs on a pool thread through Start, but marshals itself onto the
            // dispatcher.
            BackCommand     = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);

            // Exceptions from the commands are only logged; the subscriptions end when the screen
            // is disposed.
            RegisterCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        public override string UrlPathSegment => "GuestRegistrationView";

        [Reactive] public string Phone { get; set; }

        public ReactiveCommand<Unit, Unit> RegisterCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        private void Register()
        {
            // Trimmed before checking, so surrounding spaces around the prefilled code still count
            // as empty.
            var phone = Phone?.Trim();
            if (string.IsNullOrEmpty(phone) || phone == PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture))
            {
                SetStatus(StatusPanelState.Error, "Введите номер телефона гостя.");
                return;
            }

            if (!_validateService.Phone(phone))
            {
                SetStatus(StatusPanelState.Error, $"Номер телефона {phone} введен неверно.");
                return;
            }

            SetStatus(StatusPanelState.Neutral, "Регистрация гостя.");
            // Only the phone is sent; the card is null.
            var userData = _sailPlayUserService.CreateGuest(phone, null);
            // A null result means SailPlay gave no answer, while a non-Ok status shows SailPlay's
            // own message.
            if (userData == null || userData.Status != ResponceStatus.Ok)
            {
                SetStatus(StatusPanelState.Error, $"Не удалось зарегистрировать гостя: {userData?.Message ?? "SailPlay не ответил"}.");
                return;
            }

            // At this point the guest already exists in SailPlay, so a failure here leaves the
            // guest registered but not on the order, and the screen stays open.
            try
            {
                _orderUserService.AddUser(_order, userData, CheckInType.Phone, _operationService);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось добавить клиента к заказу: {ErMsg}", e.Message);
                SetStatus(StatusPanelState.Error, "Гость зарегистрирован, но не добавлен к заказу.");
                return;
            }

            // Navigation must run on the UI thread, because Register runs on a pool thread.
            Dispatcher?.Invoke(() => _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order));
        }
    }
}
