/*
 * Drives the loyalty-program action screen that opens for an order: the cashier either picks an
 * action button or scans a code. Each button is a ReactiveCommand. Its observable starts a
 * thread-pool task, and that task marshals the navigation or window close back onto the view's
 * Dispatcher. A scan is resolved in a fixed order: quick check-in, then a card lookup, then a
 * phone lookup, then a promo-code check. The result either attaches the guest to the order, adds a
 * coupon, or shows a status message. Remote configuration changes update the card-length range and
 * the registration flag while the screen is open, and every subscription is released through
 * Dispose.
 */
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Routed view model hosted by an IScreen router; the scan subscription is only live while this
    /// type is the router's current view model.
    /// </summary>
    public class ActionChoiceViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        private readonly ILogger               _logger;
        private readonly IViewService          _viewService;
        private readonly IOrderUserService     _orderUserService;
        private readonly ISailPlayUserService  _sailPlayUserService;
        private readonly IOrderCouponService   _couponService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOperationService     _operationService;
        private readonly IViewManager          _viewManager;
        /// <summary>
        /// The order that check-in, coupon and navigation calls all act on; it is passed unchanged
        /// to every service and dialog.
        /// </summary>
        private readonly IOrder                _order;
        /// <summary>
        /// Error callback handed to the check-in, registration and new-card dialogs; Close also
        /// invokes it directly with an OperationCanceledException.
        /// </summary>
        private readonly Action<Exception>     _onError;
        private readonly IValidateService      _validateService;
        private readonly IDialogNotifyService  _notifyService;
        private readonly IQuickCheckinService  _quickCheckinService;
        /// <summary>
        /// Not readonly because the configuration-change subscription replaces it with each new
        /// configuration.
        /// </summary>
        private          SailPlayPluginConfig   _config;

        /// <summary>
        /// Holds the configuration subscription, the router subscription and every command's
        /// ThrownExceptions subscription, so one Dispose releases them together.
        /// </summary>
        private readonly CompositeDisposable _disposables  = new CompositeDisposable();
        /// <summary>
        /// Kept outside _disposables because it is replaced on each router change; Dispose releases
        /// it separately.
        /// </summary>
        private          IDisposable?        _subscriptionToScan;

        private const string DefaultStatusMessage = "Выберите действие для использования возможностей программы лояльности";
        /// <summary>
        /// The {0} placeholder is filled with the scanned value when a scan matches neither a guest
        /// nor a usable promo code.
        /// </summary>
        private const string ErrorStatusMessage   = "Гость с номером {0} не найден";

        public ActionChoiceViewModel(ILifetimeScope         scope,
                                     IOperationService      operationService,
                                     IViewManager           viewManager,
                                     IOrder                 order,
                                     Action<Exception>      onError,
                                     IScreen                screen)
        {
            // Set before the services are resolved, so the panel has a prompt even if a later
            // resolve throws.
            StatusMessage             = DefaultStatusMessage;
            
            _logger                   = scope.Resolve<ILogger>();
            _viewService              = scope.Resolve<IViewService>();
            _orderUserService         = scope.Resolve<IOrderUserService>();
            _couponService            = scope.Resolve<IOrderCouponService>();
            _loyaltySailPlayService   = scope.Resolve<ILoyaltySailPlayService>();
            _operationService         = operationService;
            _viewManager              = viewManager;
            _sailPlayUserService      = scope.Resolve<ISailPlayUserService>();
            _validateService          = scope.Resolve<IValidateService>();
            _order                    = order;
            _onError                  = onError;
            _notifyService            = scope.Resolve<IDialogNotifyService>();
            _quickCheckinService      = scope.Resolve<IQuickCheckinService>();
            HostScreen                = screen;
            
            // Reads the configuration once up front so that card validation and the registration
            // flag work before any Changed notification arrives.
            _config                   = scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get();
            
            // Every command wraps a private method that is started via Observable.StartAsync;
            // errors escaping a command surface on ThrownExceptions, which is subscribed below.
            GuestCheckinCommand       = ReactiveCommand.CreateFromObservable(GuestCheckinObservable);
            GuestRegistrationCommand  = ReactiveCommand.CreateFromObservable(GuestRegistrationObservable);
            IssueGuestCardCommand     = ReactiveCommand.CreateFromObservable(IssueGuestCardObservable);
            AnonymousPromoCodeCommand = ReactiveCommand.CreateFromObservable(AnonymousPromoCodeObservable);
            ToPayCommand              = ReactiveCommand.CreateFromObservable(ToPayObservable);
            CloseCommand              = ReactiveCommand.CreateFromObservable(CloseObservable);

            RangeCountCharCardNumber  = _config.RangeCountCharCardNumber;
            RegistrationEnabled       = _config.RegistrationEnabled;


            // Throttle applies a configuration only after one second without further changes, so a
            // burst of updates applies just the last one; null configurations are dropped.
            scope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>()
                 .Changed
                 .WhereNotNull()
                 .Throttle(TimeSpan.FromSeconds(1))
                 .Subscribe( conf =>
                             {
                                 // Replacing _config and both reactive properties together keeps
                                 // card validation in OnScan consistent with the latest settings.
                                 _config = conf;
                                 RangeCountCharCardNumber  = conf.RangeCountCharCardNumber;
                                 RegistrationEnabled       = conf.RegistrationEnabled;
                             } )
                 .DisposeWith(_disposables);
            
            // Re-evaluates the scan subscription on every navigation, so scans are ignored while a
            // dialog opened from this screen is on top.
            HostScreen.Router.CurrentViewModel
                      .WhereNotNull()
                      .Subscribe(route =>
                                 {
                                     // Disposing first guarantees at most one live scan
                                     // subscription, whichever route follows.
                                     _subscriptionToScan?.Dispose();
                                     // The check is by type only, so OnScan additionally verifies
                                     // that this exact instance is current.
                                     if(route is ActionChoiceViewModel)
                                         _subscriptionToScan = _notifyService
                                                              .BarcodeScanned
                                                              .Where(q => !string.IsNullOrEmpty(q))
                                                              .Subscribe(OnScan);
                                 })
                      .DisposeWith(_disposables);
            
            // Without these subscriptions ReactiveUI would rethrow command errors; here each one
            // is only logged.
            GuestCheckinCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);

            GuestRegistrationCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);

            IssueGuestCardCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);
            
            AnonymousPromoCodeCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);
            
            ToPayCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);
            
            CloseCommand
               .ThrownExceptions
               .Subscribe(CommandThrownExceptionsHandler)
               .DisposeWith(_disposables);
        }

        /// <summary>
        /// Shared sink for all six commands' ThrownExceptions; it logs the exception with its own
        /// message and takes no other action.
        /// </summary>
        private void CommandThrownExceptionsHandler(Exception ex)
        {
            _logger?.Error(ex, ex.Message);
        }

        /// <summary>
        /// Null when the host is not an AppRouterScreen; every Dispatcher?.Invoke in this class
        /// then silently skips its work.
        /// </summary>
        private Dispatcher Dispatcher =>
            (HostScreen as AppRouterScreen)?.View.Dispatcher;

        /// <inheritdoc/>
        public string UrlPathSegment => "ActionChoiceView";
        
        /// <inheritdoc/>
        public IScreen HostScreen { get; }
        
        /// <summary>
        /// Сообщение статуса
        /// </summary>
        [Reactive]
        public string StatusMessage { get; set; }
        
        /// <summary>
        /// Состояние статуса
        /// </summary>
        [Reactive]
        public StatusPanelState PanelState { get; set; }
        
        /// <summary>
        /// Диапазон кол-ва символов карты лояльности
        /// </summary>
        [Reactive]
        private string RangeCountCharCardNumber { get; set; }
        
        /// <summary>
        /// Регистрация доступна
        /// </summary>
        [Reactive]
        public bool RegistrationEnabled { get; set; }

        /// <summary>
        /// Opens the guest check-in dialog.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GuestCheckinCommand { get; }

        /// <summary>
        /// Opens the registration dialog; RegistrationEnabled is exposed separately and does not
        /// gate this command's execution here.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GuestRegistrationCommand { get; }

        /// <summary>
        /// Opens the new-card dialog.
        /// </summary>
        public ReactiveCommand<Unit, Unit> IssueGuestCardCommand { get; }
        
        /// <summary>
        /// Opens the anonymous promo-code screen.
        /// </summary>
        public ReactiveCommand<Unit, Unit> AnonymousPromoCodeCommand { get; }
        
        /// <summary>
        /// Closes the host window and disposes this view model, without calling _onError.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ToPayCommand { get; }
        
        /// <summary>
        /// Cancels the flow through _onError, then closes the window and disposes.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// Handles one non-empty scanned string; all service calls run synchronously inside
        /// Dispatcher.Invoke, so the UI thread waits on each lookup.
        /// </summary>
        private void OnScan(string scanValue)
        {
            // Guards against another ActionChoiceViewModel instance being current while this one's
            // subscription is still alive.
            if (HostScreen.Router.GetCurrentViewModel() != this)
                return;
            
            try
            {
                // Inner exceptions are caught and logged inside the delegate; the outer catch only
                // sees failures of Invoke itself.
                Dispatcher?.Invoke(() =>
                                   {
                                       try
                                       {
                                           // Highest priority: if the quick check-in service
                                           // handles the value, nothing else is tried.
                                           if (_quickCheckinService.TryHandleAndNavigate(scanValue, _order, _viewManager, _operationService, HostScreen))
                                               return;
                                           
                                           // A value accepted by QuickCheckin validation ends
                                           // handling with no lookup and no status change.
                                           if (_validateService.QuickCheckin(scanValue))
                                               return;
                                           
                                           UserData userData = null;
                                           var      checkInType = CheckInType.Unknown;

                                           // Card validity depends on RangeCountCharCardNumber,
                                           // which can change with remote configuration.
                                           if (_validateService.Card(scanValue, RangeCountCharCardNumber))
                                           {
                                               _viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");
                                               userData    = _sailPlayUserService.GetUserData(scanValue);
                                               checkInType = CheckInType.Card;
                                           }

                                           // Falls back to a phone lookup when no card lookup ran
                                           // or it returned an Error status. Example: a value that
                                           // passes both card and phone validation but whose card
                                           // lookup returns Error ends with the phone lookup's
                                           // data and CheckInType.Phone.
                                           if ((userData is null || userData.Status.Equals(ResponceStatus.Error)) && _validateService.Phone(scanValue))
                                           {
                                               _viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");
                                               userData    = _sailPlayUserService.GetUserDataByPhone(scanValue);
                                               checkInType = CheckInType.Phone;
                                           }

                                           // The promo code is checked for every scan, even one
                                           // that then succeeds as a guest check-in; the result is
                                           // used only if no guest was attached.
                                           var statusPromocode = _loyaltySailPlayService.CheckPromocode(scanValue, null);

                                           // A user result whose status is not Ok falls through to
                                           // the promo-code branches instead of reporting an error
                                           // here.
                                           if (userData is not null)
                                           {
                                               if (userData.Status.Equals(ResponceStatus.Ok))
                                               {
                                                   try
                                                   {
                                                       // Attaches the guest before navigating; if
                                                       // attachment fails with a RemotingException the
                                                       // loyalty screen is not opened.
                                                       _orderUserService.AddUser(_order, userData, checkInType, _operationService);
                                                   }
                                                   catch (System.Runtime.Remoting.RemotingException remEx)
                                                   {
                                                       _logger
                                                          .WithoutSentry()
                                                          .Error(remEx, "Не удалось добавить клиента к заказу: {ErMsg}", remEx.Message);

                                                       // Returns without a status message, but the finally
                                                       // block still resets the progress text.
                                                       return;
                                                   }

                                                   try
                                                   {
                                                       // Navigation errors are logged but do not undo the
                                                       // already added user.
                                                       _viewService.NavigateToLoyalty(HostScreen, _viewManager, _operationService, _order);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       _logger.Error(e, e.Message);
                                                   }

                                                   // Successful check-in skips all promo-code handling.
                                                   return;
                                               }
                                           }

                                           // Only an Ok promo status adds a coupon; the coupon
                                           // service's returned value is shown in the success
                                           // message.
                                           if (statusPromocode.Equals(LoyaltySailPlayService.PromocodeStatus.Ok))
                                           {
                                               var coupon = _couponService.AddCoupon(_order, scanValue, _operationService);

                                               // Already on the dispatcher thread, so this nested
                                               // Invoke runs inline before the warning below reads
                                               // StatusMessage.
                                               Dispatcher?.Invoke(() =>
                                                                  {
                                                                      StatusMessage = $"Промокод {coupon} был добавлен.";
                                                                      PanelState    = StatusPanelState.Success;
                                                                  });
                                               
                                               // Pushes the same success text to the front
                                               // operation as a warning so it is visible outside
                                               // this screen.
                                               _operationService.AddWarningMessage(StatusMessage);
                                           }
                                           else if (statusPromocode.Equals(LoyaltySailPlayService.PromocodeStatus.NotFound))
                                           {
                                               // NotFound and NotAvailable only update the panel;
                                               // unlike the final branch, they add no message to
                                               // the operation.
                                               StatusMessage = $"Промокод {scanValue} не был найден.";
                                               PanelState    = StatusPanelState.Error;
                                           }
                                           else if (statusPromocode.Equals(LoyaltySailPlayService.PromocodeStatus.NotAvailable))
                                           {
                                               StatusMessage = $"Промокод {scanValue} не доступен.";
                                               PanelState    = StatusPanelState.Error;
                                           }
                                           else
                                           {
                                               // Reached for any other promo status when no guest
                                               // was attached, so the scan is reported as an
                                               // unknown guest number.
                                               PanelState     = StatusPanelState.Error;
                                               StatusMessage = string.Format(ErrorStatusMessage, scanValue);
                                               _operationService.AddErrorMessage(StatusMessage);
                                           }
                                       }
                                       catch (Exception ex)
                                       {
                                           // Any lookup or service failure ends handling here; the
                                           // panel state is left as it was.
                                           _logger.Error(ex, ex.Message);
                                       }
                                       finally
                                       {
                                           // Runs on every path, including early returns, so the
                                           // progress text always returns to the waiting prompt.
                                           _viewManager.SafeChangeProgressBarMessage("Подождите пожалуйста.", _disposables, _logger);
                                       }
                                   });
            }
            catch (Exception e)
            {
                // Catches failures of Dispatcher.Invoke itself, such as a dispatcher that is
                // shutting down.
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task and switches to the UI thread because view navigation must
        /// happen there.
        /// </summary>
        private void GuestCheckin()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       _viewService.NavigateToGuestCheckin(HostScreen,
                                                                           _viewManager,
                                                                           _operationService,
                                                                           _order,
                                                                           _onError);
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Обработчик поиска гостя в системе лояльности по номеру телефона
        /// </summary>
        private IObservable<Unit> GuestCheckinObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(GuestCheckin),
                                     RxApp.MainThreadScheduler);

        /// <summary>
        /// Same dispatch pattern as GuestCheckin, opening the registration dialog.
        /// </summary>
        private void GuestRegistration()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       _viewService.NavigateToRegistrationDialog(HostScreen,
                                                                                 _viewManager,
                                                                                 _operationService,
                                                                                 _order,
                                                                                 _onError);
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Регистрация нового гостя в системе лояльности
        /// </summary>
        private IObservable<Unit> GuestRegistrationObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(GuestRegistration), RxApp.MainThreadScheduler);

        /// <summary>
        /// Same dispatch pattern, opening the new-card dialog.
        /// </summary>
        private void IssueGuestCard()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       _viewService
                                          .NavigateToNewCardDialog(HostScreen,
                                                                   _viewManager,
                                                                   _operationService,
                                                                   _order,
                                                                   _onError);
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Выдача новой карты
        /// </summary>
        private IObservable<Unit> IssueGuestCardObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(IssueGuestCard), RxApp.MainThreadScheduler);
        
        /// <summary>
        /// Проверка промокода без привязки к клиенту
        /// </summary>
        private void AnonymousPromoCode()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       _viewService.NavigateToAnonymousPromocode(HostScreen,
                                                                                 _viewManager,
                                                                                 _operationService,
                                                                                 _order);
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Проверка промокода без привязки к клиенту
        /// </summary>
        private IObservable<Unit> AnonymousPromoCodeObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(AnonymousPromoCode), RxApp.MainThreadScheduler);

        /// <summary>
        /// Finishes the screen and lets the order proceed; _onError is not called, so the caller
        /// sees no cancellation.
        /// </summary>
        private void ToPay()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       try
                                       {
                                           // When the host is not an AppRouterScreen there is no
                                           // window to close, but the finally block still
                                           // disposes.
                                           if (HostScreen is not AppRouterScreen appRouterScreen)
                                               return;
                                           appRouterScreen.View.Close();
                                       }
                                       finally
                                       {
                                           // Disposing inside the command releases its own
                                           // ThrownExceptions subscription, so the view model is
                                           // unusable afterwards.
                                           Dispose();
                                       }
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// ToPay already catches and logs its own exceptions, so this command's ThrownExceptions
        /// only receives task-level failures.
        /// </summary>
        private IObservable<Unit> ToPayObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(ToPay), RxApp.MainThreadScheduler);

        /// <summary>
        /// Reports cancellation before closing so the caller learns of it even when no window is
        /// closed.
        /// </summary>
        private void Close()
        {
            try
            {
                Dispatcher?.Invoke(() =>
                                   {
                                       try
                                       {
                                           // If _onError throws, the window stays open, but the
                                           // finally block still disposes and the outer catch logs
                                           // the error.
                                           _onError.Invoke(new OperationCanceledException());

                                           if (HostScreen is not AppRouterScreen appRouterScreen)
                                               return;
                                           appRouterScreen.View.Close();
                                       }
                                       finally
                                       {
                                           Dispose();
                                       }
                                   });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Completes on RxApp.MainThreadScheduler after Close has already run on the thread-pool
        /// task.
        /// </summary>
        private IObservable<Unit> CloseObservable()
            => Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // Releases the configuration, router and exception subscriptions; a second call is
            // harmless because CompositeDisposable ignores repeated disposal.
            _disposables?.Dispose();
            // Stops scan handling even if the router subscription never reassigned this field.
            _subscriptionToScan?.Dispose();
        }
    }
}
