/*
 * Drives a guest check-in screen for one order. The constructor reads the plugin config, keeps it
 * updated from change notifications, builds the load, continue and back commands, and runs
 * LoadCommand straight away. Load, Continue and NavigateBack run on thread-pool tasks and push UI
 * changes through the view's Dispatcher. Load creates the scanner and phone subscriptions and
 * prefills phone or card from the order. Continue looks the guest up by phone, or else by card,
 * adds them to the order and moves to the loyalty screen. Scans go first to quick check-in,
 * otherwise fill a field and start Continue.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Controls;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using ReactiveUI;
using Autofac;
using System.Threading;
using System.Reactive.Disposables;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Serilog;
using System.Windows;
using System.Reactive.Concurrency;
using ReactiveUI.Fody.Helpers;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Splat;
using ILogger = Serilog.ILogger;


namespace Plugin.App.Wpf.ViewModels
{
    public class GuestCheckinViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        /// <summary>
        /// The {0} placeholder is filled with RangeCountCharCardNumber in CardValidate, so the
        /// message shows whatever range text the config supplies.
        /// </summary>
        private const string CardNumberNotValidMessage = "Номер карты должен содержать {0} символов";
        private readonly ILogger _logger;
        private readonly IDialogNotifyService _notifyService;
        private readonly IDialogService _dialogService;
        private readonly IViewService _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IOrder _order;
        private readonly Action<Exception> _onError;
        private readonly CancellationTokenSource _tokenSource;
        private readonly IValidateService _validateService;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly ISafeExternalDataService _externalDataService;
        /// <summary>
        /// Created only in Load and disposed on every navigation away (back, successful continue,
        /// quick check-in). Callers use ?. because it is null until Load has run. After disposal
        /// the scanner and phone subscriptions stay dead unless Load runs again.
        /// </summary>
        private CompositeDisposable _disposables;
        private const string DefaultStatusMessage = "Чтобы зачекинить гостя, введите номер телефона или номер карты.";

        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }
        [Reactive] public string RangeCountCharCardNumber { get; set; }
        [Reactive] public string StatusMessage { get; set; }
        [Reactive] public bool IsAcceptManualCheckIn { get; set; }
        [Reactive] public StatusPanelState PanelState { get; set; }


        /// <summary>
        /// Resolved on each access from the AppRouterScreen's view. When HostScreen is not an
        /// AppRouterScreen this is null, and every Dispatcher?.Invoke block in the class is
        /// silently skipped, including all field and status updates.
        /// </summary>
        private System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;
        public string UrlPathSegment => "GuestCheckinView";

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> LoadCommand { get; }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }

        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        public IObservable<bool> CanContinueObservable { get; }
        public IObservable<bool> CanBackObservable { get; }

        public GuestCheckinViewModel(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger,
            IDialogNotifyService notifyService,
            IDialogService dialogService,
            IViewService viewService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IViewManager viewManager,
            IOrder order,
            Action<Exception> onError,
            IScreen screen,
            IValidateService validateService,
            ISafeExternalDataService externalDataService,
            IQuickCheckinService quickCheckinService)
        {
            _logger = logger;
            _notifyService = notifyService;
            _dialogService = dialogService;
            _viewService = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _validateService = validateService;
            _quickCheckinService = quickCheckinService;
            _externalDataService = externalDataService;
            
            ViewManager = viewManager;

            _order = order;
            _onError = onError;
            HostScreen = screen;

            _tokenSource = new CancellationTokenSource();
            
            // Настраиваем конфиг
            StatusMessage = DefaultStatusMessage;
            // The config is read once for initial values. Later non-null values from Changed
            // overwrite the card-length range and the manual check-in flag, so validation always
            // uses the latest range.
            var config = configurationService.Get();
            RangeCountCharCardNumber = config.RangeCountCharCardNumber;
            IsAcceptManualCheckIn = config.IsAcceptManualCheckIn;
            configurationService.Changed
                .Where(q => q != null)
                .Subscribe(conf =>
                {
                    this.RangeCountCharCardNumber = conf.RangeCountCharCardNumber;
                    IsAcceptManualCheckIn = conf.IsAcceptManualCheckIn;
                });   
            
            // Recomputed on every Phone or Card change. Because it goes through CardValidate,
            // typing in either field also updates the status panel as a side effect.
            CanContinueObservable = this.WhenAnyValue(x => x.Phone, x => x.Card, CanContinue);

            // Back is enabled only while the router's navigation stack has at least one entry.
            CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                .Select(count => count > 0);


            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);

            ContinueCommand = ReactiveCommand.CreateFromObservable(ContinueObservable, CanContinueObservable);

            BackCommand = ReactiveCommand.CreateFromObservable(NavigateBackObservable, CanBackObservable);
            
            
            // Load starts as soon as the view model is built, so the subscriptions and prefill are
            // in place by the time the view is shown.
            Observable.RunAsync(LoadCommand.Execute(), _tokenSource.Token);
        }

        public void NavigateBack()
        {
            try
            {
                // Subscriptions are disposed before the router navigates back, so barcode scans
                // and phone changes stop reaching this instance. Any exception is logged and
                // swallowed.
                Dispatcher?.Invoke(() =>
                {
                    _disposables?.Dispose();
                    HostScreen.Router.NavigateBack.Execute().Subscribe();
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private IObservable<Unit> NavigateBackObservable()
        {
            // Task.Factory.StartNew runs the synchronous method on a thread-pool thread, and
            // StartAsync wraps that task for the command. The method itself must therefore marshal
            // UI work through Dispatcher.
            return Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(this.NavigateBack), RxApp.MainThreadScheduler);
        }
        
        public void Load()
        {
            try
            {
                // Настраиваем события
                _disposables = new CompositeDisposable
                {
                    ContinueCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    BackCommand.ThrownExceptions.Subscribe(ex =>
                    {
                        _logger.Error(ex, ex.Message);
                    }),
                    _notifyService.BarcodeScanned.Subscribe(OnBarcodeScanned),
                    this.WhenAnyValue(vm => vm.Phone).Subscribe(OnPhoneChange)
                };
                // Shows a progress message while the order's user data is read. Both messages in
                // this method pass _disposables to the helper.
                ViewManager.SafeChangeProgressBarMessage("Получение информации о добавленном в заказ пользователе.", _disposables, _logger);

                // Получаем телефон или карту
                var phone = _orderUserService.GetUserPhone(_order);
                var card = _orderUserService.GetUserCard(_order);

                // Определяем тип чекина
                var checkInType = _order.GetCheckinType(phone, card, _externalDataService, _logger);

                // Запоняем и пытаемся определить телефон или карту
                Dispatcher?.Invoke(() =>
                {
                    // With manual entry disabled the fields are left untouched and a warning is
                    // shown. Scanning still works through OnBarcodeScanned.
                    if (this.IsAcceptManualCheckIn)
                    {
                        // если тип чекина по карте, то проверяем ее на корректность ввода
                        if (checkInType == CheckInType.Card)
                        {
                            // A valid order card fills Card and clears Phone, and CardValidate has
                            // already reset the status to neutral. If the card fails, the order
                            // phone is tried. If that fails too, nothing is assigned and any card
                            // error message from CardValidate stays on screen.
                            if (CardValidate(card))
                            {
                                Card = card;
                                Phone = string.Empty;
                                return;
                            }

                            // если определили телефон в заказе, то заполняем поле
                            if (_validateService.Phone(phone))
                            {
                                Phone = phone;
                                Card = string.Empty;
                                PanelState = StatusPanelState.Neutral;
                                StatusMessage = DefaultStatusMessage;
                                return;
                            }
                        }
                        // Иначе если тип чекина по телефону, то заполняем поле телефона найденным значением
                        else if (checkInType == CheckInType.Phone)
                        {
                            // The phone value is used here without calling the phone validator.
                            Phone = phone;
                            Card = string.Empty;
                            PanelState = StatusPanelState.Neutral;
                            StatusMessage = DefaultStatusMessage;
                            return;
                        }
                        // в противном случае оставляем не заполненные поля
                        else
                        {
                            Phone = string.Empty;
                            Card = string.Empty;
                        }
                    }
                    else
                    {
                        PanelState = StatusPanelState.Warning;
                        StatusMessage = "Ручной ввод данных клиента не доступен, для добавления гостя к заказу необходимо воспользоваться сканером";
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
            finally
            {
                // The finally block resets the progress text even when loading threw.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
            }
        }

        private IObservable<Unit> LoadObservable()
        {
            return Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(this.Load), RxApp.MainThreadScheduler);
        }
        
        public void Continue()
        {
            try
            {
                UserData userData = null;
                var checkinType = CheckInType.Unknown;

                // Phone wins when both fields are valid. For example, with a valid phone and a
                // valid card, only GetUserDataByPhone is called and the check-in type is Phone.
                if (_validateService.Phone(Phone))
                {
                    ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер телефона.", _disposables, _logger);
                    userData = _sailPlayUserService.GetUserDataByPhone(Phone);
                    checkinType = CheckInType.Phone;
                }
                else if (CardValidate(Card))
                {
                    ViewManager.SafeChangeProgressBarMessage("Получение информации о пользователе через номер карты.", _disposables, _logger);
                    userData = _sailPlayUserService.GetUserData(Card);
                    checkinType = CheckInType.Card;
                }
                else
                {
                    // There is no return here. userData stays null, so the status check below adds
                    // a second error message and then returns.
                    _operationService.AddErrorMessage("Для продолжени необходимо ввести номер телефона или карты.");
                }

                // A null result or any status other than Ok stops here without touching the order.
                if (userData?.Status != ResponceStatus.Ok)
                {   
                    _operationService.AddErrorMessage("Неудалось получить информацию о госте.");
                    return;
                }

                // The user is attached to the order before navigation, so the loyalty screen sees
                // the guest already on the order.
                _orderUserService.AddUser(_order, userData, checkinType, _operationService);

                // Переходим к бонусам и акциям
                Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        _viewService.NavigateToLoyalty(HostScreen, ViewManager, _operationService, _order);
                    }
                    finally
                    {
                        // Subscriptions are disposed even if navigation throws, so this screen
                        // stops reacting to scans once it is left.
                        _disposables?.Dispose();
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
            finally
            {
                // This runs after success, validation failure or an exception. On success
                // _disposables has already been disposed by this point.
                ViewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
            }
        }

        private IObservable<Unit> ContinueObservable()
        {
            return Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(this.Continue), RxApp.MainThreadScheduler);
        }
        
        /// <summary>
        /// Either field alone is enough to enable Continue. The card check runs even when the phone
        /// is valid, so its status update always happens.
        /// </summary>
        private bool CanContinue(string phone, string card)
        {
            var phoneIsValid = _validateService.Phone(phone);
            var cardIsValid = CardValidate(card);
            return phoneIsValid || cardIsValid;
        }
        
        private bool CardValidate(string cardNumber)
        {
            // The length rule comes from the current config range string, not from a constant.
            var isValid = _validateService.Card(cardNumber, RangeCountCharCardNumber);

            Dispatcher?.Invoke(() =>
            {
                // There are three outcomes. Non-blank and invalid sets Error with the range text.
                // Valid sets Neutral with the default prompt. Blank and invalid leaves the
                // previous status as it was.
                if (!string.IsNullOrWhiteSpace(cardNumber) && !isValid)
                {
                    PanelState = StatusPanelState.Error;
                    StatusMessage = string.Format(CardNumberNotValidMessage, RangeCountCharCardNumber);
                    return;
                }

                if (isValid)
                {
                    PanelState = StatusPanelState.Neutral;
                    StatusMessage = DefaultStatusMessage;
                }
            });
            
            return isValid;
        }

        private void OnPhoneChange(string value)
        {
            switch (value)
            {
                // A blank field or a lone "+" is replaced with the phone code for the current
                // culture. That assignment raises the Phone change again with the new value.
                case var _ when string.IsNullOrWhiteSpace(value):
                case "+":
                    Dispatcher?.Invoke(() =>
                    {
                        Phone = PhoneHelper.GetPhoneCode(CultureInfo.CurrentCulture);
                    });
                    break;
                default:
                    // Any other value leads to an empty dispatcher call and leaves Phone
                    // unchanged.
                    Dispatcher?.Invoke(() =>
                    {
                    });
                    break;
            }
        }

        private void OnBarcodeScanned(string value)
        {
            // The scanner subscription is shared across screens, so scans are ignored unless this
            // instance is the router's current view model.
            if (!ReferenceEquals(HostScreen.Router.GetCurrentViewModel(), this))
                return;
            
            Dispatcher?.Invoke(() =>
            {
                // Handling of concurrent scans is serialized on this instance.
                lock (this)
                {
                    try
                    {
                        // Пытаемся обработать, как код быстрого чекина
                        if (_quickCheckinService.TryHandleAndNavigate(value, _order, ViewManager, _operationService, HostScreen))
                        {
                            // The quick check-in service has handled the code and navigated, so
                            // this screen's subscriptions are dropped.
                            _disposables?.Dispose();
                            return;
                        }
                        
                        // Код быстрого чекина дальше не обрабатываем
                        if(_validateService.QuickCheckin(value))
                            return;
                        
                        // Phone is checked before card, and a match clears the other field. When
                        // the values are valid, the next step starts ContinueCommand without
                        // waiting, and Continue then uses the scanned value.
                        if (_validateService.Phone(value))
                        {
                            Card = string.Empty;
                            Phone = value;
                        }
                        else if (CardValidate(value))
                        {
                            Phone = string.Empty;
                            Card = value;
                        }
                        else
                        {
                            // A value that is neither phone nor card is reported, and no lookup is
                            // started.
                            _operationService.AddErrorMessage($"Значение '{value}' не было определено как телефон или карта.");
                            return;
                        }
                            
                        // Если успешно проверили, перейдем дальше
                        if (CanContinue(Phone, Card))
                            _ = ContinueCommand.Execute().RunAsync(CancellationToken.None);
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Navigates to the loyalty screen directly, without the Dispatcher. Subscriptions are
        /// disposed even if navigation throws.
        /// </summary>
        private void NavigateToLoyalty()
        {
            try
            {
                _viewService.NavigateToLoyalty(HostScreen, ViewManager, _operationService, _order);
            }
            finally
            {
                _disposables?.Dispose();
            }
        }
    }
}
