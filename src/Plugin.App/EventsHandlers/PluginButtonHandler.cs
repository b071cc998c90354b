/*
 * Adds the "Лояльность" button to the order edit screen and two admin-only entries to the plugins
 * menu, then keeps the order button in step with the remote SailPlay configuration. The
 * constructor resolves all its services from the lifetime scope and registers the buttons. The
 * menu buttons and the configuration subscription share one composite disposable. The order
 * button's registration is held separately, so it can be removed and added again as the
 * PluginDisabled flag changes. Dispose releases both.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.EventsHandlers
{
    /// <summary>
    /// Обработчик событий кнопки плагина.
    /// </summary>
    [Precreation]
    public sealed class PluginButtonHandler : IEventsHandler, IDisposable
    {
        private readonly IOperationService _operations;
        private readonly IViewService _viewService;
        private readonly IDialogService _dialogService;
        private readonly ISailPlayBasketService _basketService;
        private readonly Serilog.ILogger _logger;
        private readonly ILifetimeScope _scope;
        private readonly IOrderUserService _orderUserService;
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        private readonly Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Registration handle for the order-screen button; null means the button is not shown, and
        /// the configuration callback relies on that to avoid adding or disposing it twice.
        /// </summary>
        private IDisposable _loyaltyBtnSubscription;

        public PluginButtonHandler(ILifetimeScope lifetimeScope)
        {
            _operations = lifetimeScope.Resolve<IOperationService>();
            _viewService = lifetimeScope.Resolve<IViewService>();
            _dialogService = lifetimeScope.Resolve<IDialogService>();
            _basketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _logger = lifetimeScope.Resolve<Serilog.ILogger>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _configurationService = lifetimeScope.Resolve<Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;

            // At start the button is added only if the current configuration has the plugin
            // enabled; later changes go through the subscription below.
            if (!_configurationService.Get().PluginDisabled)
            {
                _loyaltyBtnSubscription = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
            }

            _configurationService.Changed
                .WhereNotNull()
                .Throttle(1.Seconds())
                .Subscribe(conf =>
                {
                    // Example: PluginDisabled turning true while the button exists removes it;
                    // turning false with no button adds it again; any other combination leaves the
                    // button as it is.
                    if (conf.PluginDisabled && _loyaltyBtnSubscription != null)
                    {
                        _loyaltyBtnSubscription.Dispose();
                        _loyaltyBtnSubscription = null;
                    }
                    else if (!conf.PluginDisabled && _loyaltyBtnSubscription == null)
                    {
                        _loyaltyBtnSubscription = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
                    }
                })
                .DisposeWith(_subscription);

            // Both menu entries are registered whatever the PluginDisabled flag says, and stay
            // until Dispose.
            _operations.AddButtonToPluginsMenu("Конфигурация SailPlay", OpenSailPlayConfigurator)
                .DisposeWith(_subscription);
            _operations.AddButtonToPluginsMenu("Отправка номенклатуры SailPlay", SendSailPlayNomenclature)
                .DisposeWith(_subscription);
        }

        /// <summary>
        /// Resolved from the lifetime scope on each access instead of being kept in a field.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        private void OnLoyaltyButton((IOrder order, IOperationService operation, IViewManager viewManager) arg)
        {
            try
            {
                // Delivery orders get no loyalty dialog; the button does nothing for them.
                if (arg.order is IDeliveryOrder)
                {
                    return;
                }

                // With SkipActionChoice set and a client already on the order, the loyalty dialog
                // opens directly in quick check-in mode; otherwise the user chooses the action
                // first.
                if (_configurationService.Get().SkipActionChoice &&
                    _orderUserService.GetOrderClient(arg.order) != null)
                {
                    _viewService.ShowLoyaltyDialog(arg.viewManager, arg.operation, arg.order,
                        new WindowOptions
                        {
                            OpenKind = OpenKind.QuickCheckin
                        });
                }
                else
                {
                    _viewService.ShowActionChoiceDialog(arg.viewManager, arg.operation, arg.order);
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed by the catch above; any other exception is logged
                // instead of being rethrown.
                _logger.Error(ex, ex.Message);
            }
        }

        private void OpenSailPlayConfigurator((IViewManager viewManager, IReceiptPrinter _) arg)
        {
            try
            {
                // The configurator opens only when CheckAdminPermission passes; any other user
                // gets an error notification.
                if (arg.viewManager.CheckAdminPermission())
                {
                    _viewService.ShowSailPlayConfigurator(arg.viewManager);
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка",
                        "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.",
                        "Назад");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private void SendSailPlayNomenclature((IViewManager viewManager, IReceiptPrinter _) arg)
        {
            // Checked before the admin check, so with the plugin disabled there is no permission
            // prompt and no sync.
            if (_configurationService.Get().PluginDisabled)
            {
                _dialogService.ShowNotification("Ошибка",
                    "Для отправки номенклатуры необходимо включить плагин SailPlay в конфигурации.", "Назад");
                return;
            }

            try
            {
                if (arg.viewManager.CheckAdminPermission())
                {
                    // The sync runs on a thread-pool task so the menu callback returns at once;
                    // the outer try cannot see exceptions from this task, so they are caught and
                    // logged inside it, and the completion message appears only if
                    // SendNomenclature returns normally.
                    Task.Run(() =>
                    {
                        try
                        {
                            _operations.AddNotificationMessage("Запущена синхронизация номенклатуры.");
                            _basketService.SendNomenclature();
                            _operations.AddNotificationMessage("Завершена синхронизация номенклатуры.");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, ex.Message);
                        }
                    });
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка",
                        "Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора.",
                        "Назад");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            // Disposing the composite removes both menu buttons and ends the configuration
            // subscription; the order button handle is not in the composite and is released
            // separately.
            _subscription.Dispose();
            _loyaltyBtnSubscription?.Dispose();
            _loyaltyBtnSubscription = null;
            GC.SuppressFinalize(this);
        }
    }
}
