/*
 * When the front reports an order storno, calls DeleteOrder on the SailPlay loyalty service for
 * that order, unless the plugin is disabled. The configuration is cached and kept current by a
 * Changed subscription. That subscription shares one CompositeDisposable with the storno
 * subscription, so Dispose ends both.
 */
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using System;
using System.Reactive.Disposables;
using Autofac;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Обработчик перехвата сторнирования чеков
/// </summary>
[Precreation]
public sealed class OrderStornedHandler : IEventsHandler
{
    private readonly IDisposable _subscription;
    private readonly INotificationService _notificationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ILogger _logger;
    private readonly ILifetimeScope _scope;

    private SailPlayPluginConfig _config;

    /// <summary>
    /// Создает экземпляр класса
    /// </summary>
    public OrderStornedHandler(INotificationService notificationService,
                               RemoteConfigurationService<SailPlayPluginConfig> configurationService,
                               ILogger logger,
                               ILifetimeScope lifetimeScope)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _logger = logger;
        _scope = lifetimeScope;

        _config = configurationService.Get();

        _subscription = new CompositeDisposable
        {
            _notificationService.OrderStorned.Subscribe(OnOrderStorned),
            configurationService.Changed.Subscribe(item => _config = item)
        };
    }

    /// <summary>
    /// Resolved from the lifetime scope on each access, so each storno uses whatever instance the
    /// scope returns at that moment.
    /// </summary>
    public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

    private void OnOrderStorned((Resto.Front.Api.Data.Orders.IOrder order, Guid sessionId, Resto.Front.Api.Data.Security.IUser user) arg)
    {
        if (_config.PluginDisabled)
        {
            return;
        }

        // Failures of DeleteOrder are logged and not rethrown, so the storno handler does not
        // throw from this call.
        try
        {
            LoyaltyService.DeleteOrder(arg.order);
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
        GC.SuppressFinalize(this);
    }
}
