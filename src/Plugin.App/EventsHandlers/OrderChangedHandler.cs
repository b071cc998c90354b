/*
 * Reacts to order changes. For dine-in orders it makes sure the order's client exists as a
 * SailPlay guest. For open delivery orders it applies loyalty when the configured handling rule
 * allows it. Order changes are debounced per order Id, so a burst of edits produces one call with
 * the latest snapshot. The configuration is cached in a field and refreshed by a Changed
 * subscription, and Dispose releases every subscription.
 */
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Класс, отвечающий за обработку события изменения заказа. 
/// </summary>
[Precreation]
public sealed class OrderChangedHandler : IEventsHandler
{
    private readonly ILogger _logger;
    private readonly CompositeDisposable _disposable = new();
    private readonly IDisposable? _subscription;
    private readonly INotificationService _notificationService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IDeliveryOrderCheckinService _deliveryOrderCheckinService;
    private readonly IOrderUserService _orderUserService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    /// <summary>
    /// Client Ids already created as guests during this handler's lifetime. The list lives only in
    /// memory, so after a restart each client is checked again.
    /// </summary>
    private readonly List<Guid> _createdClientIds;

    /// <summary>
    /// Replaced whenever the remote configuration raises Changed, so EnsureClientCreated sees the
    /// current PluginDisabled value without calling Get.
    /// </summary>
    private SailPlayPluginConfig _config;

    /// <summary>
    /// Создаёт экземпляр класса
    /// </summary>
    /// <param name="logger">Сервис логгирования.</param>
    /// <param name="notificationService">Сервис уведомлений.</param>
    /// <param name="deliveryOrderCheckinService">Сервис записи основы лояльности в конфиг доставки.</param>
    /// <param name="orderUserService">Сервис работы с картами и телефонами в заказах.</param>
    /// <param name="sailPlayUserService">Сервис работы с SAILPLAY пользователями.</param>
    /// <param name="configurationService">Сервис конфигурации плагина.</param>
    public OrderChangedHandler(ILogger logger,
                               INotificationService notificationService,
                               RemoteConfigurationService<SailPlayPluginConfig> configurationService,
                               IDeliveryOrderCheckinService deliveryOrderCheckinService,
                               IOrderUserService orderUserService,
                               ISailPlayUserService sailPlayUserService)
    {
        _deliveryOrderCheckinService = deliveryOrderCheckinService;
        _configurationService = configurationService;
        _notificationService = notificationService;
        _orderUserService = orderUserService;
        _sailPlayUserService = sailPlayUserService;
        _logger = logger;

        _createdClientIds = new List<Guid>();
        _config = configurationService.Get();
        _subscription = configurationService.Changed.Subscribe(item => _config = item);

        // Changes are grouped by order Id, and a group closes once that order has been quiet for 2
        // seconds. TakeLast(1) then emits only the group's final snapshot. For example, edits at 0
        // s, 1 s and 1.5 s produce one call at about 3.5 s with the 1.5 s state.
        _notificationService.OrderChanged
                            .Select(x => x.Entity)
                            .GroupByUntil(order => order.Id, changes => changes.Throttle(2.Seconds()))
                            .SelectMany(changes => changes.TakeLast(1))
                            .Subscribe(EnsureClientCreated)
                            .DisposeWith(_disposable);

        // Only delivery orders whose status is below Closed reach the handler, which relies on the
        // ordering of the OrderStatus values.
        _notificationService.DeliveryOrderChanged
                            .Where(args => args.Entity.Status < OrderStatus.Closed)
                            .Subscribe(DeliveryOrderChanged)
                            .DisposeWith(_disposable);

    }

    private void DeliveryOrderChanged(EntityChangedEventArgs<IDeliveryOrder> args)
    {
        if (_configurationService.Get().PluginDisabled)
        {
            return;
        }

        var handlingRule = _configurationService.Get().OrderHandlingRule;

        // Because && binds tighter than ||, loyalty is applied in two cases. The first is when
        // sending is enabled and the origin is in the configured source list. The second is when
        // sending without a source is enabled and the origin is null or empty.
        if (handlingRule.SendingDeliveryOrders && handlingRule.SourcesForSendig.Contains(args.Entity.OriginName)
            || handlingRule.SendingDeliveryWithoutSource && string.IsNullOrEmpty(args.Entity.OriginName))
        {
            _deliveryOrderCheckinService.TryApplyLoyaltyToDelivery(args.Entity);
        }
    }

    /// <summary>
    /// Создает гостя в sailplay, если он указан за столом в ресторане.
    /// </summary>
    private void EnsureClientCreated(IOrder order)
    {
        try
        {
            if (_config.PluginDisabled)
            {
                return;
            }

            // Пытаемся создать гостя только в ресторане
            if (order is IDeliveryOrder)
            {
                return;
            }

            var client = _orderUserService.GetOrderClient(order);

            if (client is null)
            {
                return;
            }

            // A known Id is only logged, so each client is sent to SailPlay at most once per
            // handler lifetime. An Id is added only when EnsureGuestCreated returns true, so a
            // failed attempt is retried on the order's next debounced change.
            if (_createdClientIds.Contains(client.Id))
            {
                _logger.Information($"Гость {client.Id} был заведен в системе заранее.");
            }
            else
            {
                if (_sailPlayUserService.EnsureGuestCreated(order))
                {
                    _createdClientIds.Add(client.Id);
                }
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so the exception does not propagate out of the
            // observer.
            _logger.Error(e, e.Message);
        }
    }

    public void Dispose()
    {
        _disposable.Dispose();
        _subscription?.Dispose();
        GC.SuppressFinalize(this);
    }
}
