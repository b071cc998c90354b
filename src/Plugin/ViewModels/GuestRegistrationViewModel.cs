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
    /// <summary> Регистрация нового гостя в SailPlay по номеру телефона </summary>
    public class GuestRegistrationViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger              _logger;
        private readonly IViewService         _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService    _orderUserService;
        private readonly IValidateService     _validateService;
        private readonly IOperationService    _operationService;
        private readonly IViewManager         _viewManager;
        private readonly IOrder               _order;
        private readonly CompositeDisposable  _disposables = new CompositeDisposable();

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
        {
            _logger              = logger;
            _viewService         = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService    = orderUserService;
            _validateService     = validateService;
            _operationService    = operationService;
            _viewManager         = viewManager;
            _order               = order;
            HostScreen           = screen;
            StatusMessage        = DefaultStatusMessage;
            Phone                = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);

            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            RegisterCommand = ReactiveCommand.CreateFromObservable(() => Start(Register));
            BackCommand     = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);

            RegisterCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => "GuestRegistrationView";

        public IScreen HostScreen { get; }

        [Reactive] public string Phone { get; set; }
        [Reactive] public string StatusMessage { get; set; }
        [Reactive] public StatusPanelState PanelState { get; set; }

        public ReactiveCommand<Unit, Unit> RegisterCommand { get; }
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

        private void Register()
        {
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
            var userData = _sailPlayUserService.CreateGuest(phone, null);
            if (userData == null || userData.Status != ResponceStatus.Ok)
            {
                SetStatus(StatusPanelState.Error, $"Не удалось зарегистрировать гостя: {userData?.Message ?? "SailPlay не ответил"}.");
                return;
            }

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
