using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Выдача новой карты: гость SailPlay с телефоном и номером карты </summary>
    public class NewCardViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger              _logger;
        private readonly IViewService         _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService    _orderUserService;
        private readonly IValidateService     _validateService;
        private readonly IOperationService    _operationService;
        private readonly IViewManager         _viewManager;
        private readonly IOrder               _order;
        private readonly string               _rangeCountCharCardNumber;
        private readonly CompositeDisposable  _disposables = new CompositeDisposable();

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
        {
            _logger                   = logger;
            _viewService              = viewService;
            _sailPlayUserService      = sailPlayUserService;
            _orderUserService         = orderUserService;
            _validateService          = validateService;
            _operationService         = operationService;
            _viewManager              = viewManager;
            _order                    = order;
            _rangeCountCharCardNumber = configurationService.Get().RangeCountCharCardNumber;
            HostScreen                = screen;
            StatusMessage             = DefaultStatusMessage;
            Phone                     = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);

            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            IssueCardCommand = ReactiveCommand.CreateFromObservable(() => Start(IssueCard));
            BackCommand      = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);

            IssueCardCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => "NewCardView";

        public IScreen HostScreen { get; }

        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }
        [Reactive] public string StatusMessage { get; set; }
        [Reactive] public StatusPanelState PanelState { get; set; }

        public ReactiveCommand<Unit, Unit> IssueCardCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        private IObservable<Unit> Start(Action action)
            => Observable.StartAsync(() => Task.Factory.StartNew(() => Run(action)), RxApp.MainThreadScheduler);

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void SetStatus(StatusPanelState state, string message)
            => Dispatcher?.Invoke(() =>
            {
                PanelState    = state;
                StatusMessage = message;
            });

        private void IssueCard()
        {
            var phone = Phone?.Trim();
            var card  = Card?.Trim();
            if (!_validateService.Phone(phone))
            {
                SetStatus(StatusPanelState.Error,
                          string.IsNullOrEmpty(phone) || phone == PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture)
                              ? "Введите номер телефона гостя."
                              : $"Номер телефона {phone} введен неверно.");
                return;
            }

            if (!_validateService.Card(card, _rangeCountCharCardNumber))
            {
                SetStatus(StatusPanelState.Error,
                          string.IsNullOrEmpty(card)
                              ? "Введите номер карты."
                              : $"Номер карты должен содержать {_rangeCountCharCardNumber} символов");
                return;
            }

            SetStatus(StatusPanelState.Neutral, "Выдача карты гостю.");
            var userData = _sailPlayUserService.CreateGuest(phone, card);
            if (userData == null || userData.Status != ResponceStatus.Ok)
            {
                SetStatus(StatusPanelState.Error, $"Не удалось выдать карту: {userData?.Message ?? "SailPlay не ответил"}.");
                return;
            }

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

            Dispatcher?.Invoke(() => _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order));
        }

        private void NavigateBack()
            => Dispatcher?.Invoke(() =>
            {
                Dispose();
                HostScreen.Router.NavigateBack.Execute().Subscribe();
            });

        public void Dispose() => _disposables.Dispose();
    }
}
