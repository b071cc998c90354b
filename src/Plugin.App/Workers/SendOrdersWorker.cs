/*
 * Background worker that sends recently closed orders from this terminal to the loyalty service
 * every 30 seconds and records which orders have been sent. Elapsed picks closed orders opened
 * within the last three days and last changed on the host terminal. It splits them into ordinary
 * orders and child orders of a split, and sends each group through SendOrder. A sent flag is
 * stored per order under the key from GetSentKey, both in the order's external data and in the
 * in-memory app cache, with a local cache read as a fallback. The configuration and the loyalty
 * service are replaced when the remote configuration changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Awesome.Worker.Base;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using Autofac;
using LazyCache;
using ReactiveUI;
using Unit = System.Reactive.Unit;

// ReSharper disable ArgumentsStyleLiteral

namespace Plugin.App.Workers;

[Precreation]
public class SendOrdersWorker : BaseWorker
{
    #region Private variables

    private readonly ICredentials _credentials;
    private readonly IOperationService _operationService;
    private readonly IAppCache _appCache;
    private readonly ILocalCacheService _localCacheService;
    private readonly ISafeExternalDataService _safeExternalDataService;
    private readonly ILifetimeScope _scope;
    private readonly CompositeDisposable _disposable = new();
    private SailPlayPluginConfig _pluginConfig;

    private ILoyaltySailPlayService LoyaltyService { get; set; }

    #endregion
    
    #region ctor

    /// <summary>
    /// Registers with the base worker under its type name and a 30-second interval. Start is called
    /// last, so the first tick finds every field and the configuration subscription already set.
    /// </summary>
    public SendOrdersWorker(
        ILogger logger,
        ICredentials credentials,
        IAppCache appCache,
        IOperationService operationService,
        ILocalCacheService localCacheService,
        ISafeExternalDataService safeExternalDataService,
        RemoteConfigurationService<SailPlayPluginConfig> configurationService,
        ILifetimeScope scope)
        : base(nameof(SendOrdersWorker), 30.Seconds(), logger: logger)
    {
        _scope = scope;
        _appCache = appCache;
        _credentials = credentials;
        _operationService = operationService;
        _localCacheService = localCacheService;
        _safeExternalDataService = safeExternalDataService;
        LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
        _pluginConfig = configurationService.Get();

        // Non-null configuration updates are throttled to 2 seconds, so a burst of changes applies
        // only the last one. The loyalty service is re-resolved from the scope together with the
        // new config. The subscription is held in _disposable.
        configurationService.Changed
            .WhereNotNull()
            .Throttle(2.Seconds())
            .Subscribe(conf =>
            {
                _pluginConfig = conf;
                LoyaltyService = _scope.Resolve<ILoyaltySailPlayService>();
            })
            .DisposeWith(_disposable);

        Start();
    }
    #endregion

    #region Methods

    /// <inheritdoc />
    public override void Elapsed()
    {
        try
        {
            // With the plugin disabled, the tick neither sends nor marks anything.
            if (_pluginConfig.PluginDisabled)
            {
                return;
            }
            var hostTerminalId = _operationService.GetHostTerminal().Id;
            // GetOrders is called once, but list is a deferred query, so each Where below
            // enumerates the same collection again. The three-day window uses local time.
            var list = _operationService.GetOrders(false, false)
                .Where(item => item.Status == OrderStatus.Closed && item.OpenTime > DateTime.Now.Subtract(TimeSpan.FromDays(3)) && item.LastChangedTerminalId == hostTerminalId)
                .AsQueryable();

            // CheckSent returns true for split children, so this group holds only ordinary orders
            // that have no sent flag.
            var ordersToSend = list.Where(item => !CheckSent(item)).ToList();
            if (ordersToSend.Any())
            {
                Logger.Information("[{WorkerName}] Заказы подлежащие отправке: {Orders}", nameof(SendOrdersWorker), ordersToSend.Select(x => $"{x.Number}:{x.Id}"));
                ordersToSend.ForEach(item => SendOrder(item));
            }

            // CheckSplitSent returns true for split children that are not yet flagged as sent.
            var splitOrdersToSend = list.Where(entity => CheckSplitSent(entity)).ToList();
            if (splitOrdersToSend.Any())
            {
                Logger.Information("[{WorkerName}] Разделенные заказы подлежащие отправке: {Orders}", nameof(SendOrdersWorker), splitOrdersToSend.Select(x => $"{x.Number}:{x.Id}"));
                splitOrdersToSend.ForEach(item =>
                {
                    // Отправка первого из разделенных заказов отмечает отправленными и остальные
                    if (CheckSplitSent(item))
                        SendOrder(item, isSplit: true);
                });
            }

        }
        catch (Exception ex)
        {
            // Any exception ends the rest of this tick, and orders still unflagged are picked up
            // again on the next one.
            Logger.Error(ex, ex.Message);
        }
    }

    /// <summary>
    /// A delivery order is sent only when delivery sending is enabled and one of two conditions
    /// holds. Either it has no origin and sourceless sending is allowed, or its origin matches a
    /// configured source, ignoring case. Other orders depend on hall sending. An order is marked
    /// only when a response comes back, so a null response leaves it to be retried.
    /// </summary>
    private void SendOrder(IOrder order, bool isSplit = false)
    {
        PurchaseResponceContent response = null;
        if (order is IDeliveryOrder deliveryOrder)
        {
            if (_pluginConfig.OrderHandlingRule.SendingDeliveryOrders)
            {
                if (_pluginConfig.OrderHandlingRule.SendingDeliveryWithoutSource &&
                    string.IsNullOrWhiteSpace(deliveryOrder.OriginName))
                {
                    response = LoyaltyService.SendOrder(order);
                }
                else if (_pluginConfig.OrderHandlingRule.SourcesForSendig.Any(item =>
                             item.Equals(deliveryOrder.OriginName, StringComparison.OrdinalIgnoreCase)))
                {
                    response = LoyaltyService.SendOrder(order);
                }
            }
        }
        else if (_pluginConfig.OrderHandlingRule.SendingHallOrders)
        {
            response = LoyaltyService.SendOrder(order);
        }

        if (response != null)
        {
            AsSent(order, isSplit);
        }
    }

    private bool CheckSplitSent(IOrder entity)
    {
        // Orders without a parent id are not split children and never go through this path.
        var parentId = entity!.GetParentId(_safeExternalDataService, _localCacheService);
        if (parentId is null)
            return false;
        // External data is read first, then the app cache, which AsSent fills for sibling orders
        // during the same tick.
        var sent = _operationService.TryGetOrderExternalDataByKey(entity, GetSentKey(entity.Id)) ??
                   _appCache.Get<string>(GetSentKey(entity.Id));

        // Returns true, meaning the order needs sending, when no flag is stored, the value is not
        // a boolean, or it is false. Only a case-insensitive "true" blocks sending.
        return !bool.TryParse(sent, out var isSent) || !isSent;
    }

    private bool CheckSent(IOrder order)
    {
        try
        {
            // Split children report true so the ordinary path skips them and CheckSplitSent
            // handles them instead.
            var parentId = order!.GetParentId(_safeExternalDataService, _localCacheService);
            if (parentId is not null)
                return true;

            var sent = _operationService.TryGetOrderExternalDataByKey(order, GetSentKey(order.Id));
            if (bool.TryParse(sent, out var isSent))
            {
                return isSent;
            }

            // Falls back to a legacy external-data key named CheckSent that has no order id in it.
            var oldSent = _operationService.TryGetOrderExternalDataByKey(order, "CheckSent");
            if (bool.TryParse(oldSent, out var isOldSent))
            {
                return isOldSent;
            }

            // Next it reads the app cache and then the local cache for this order id. A flag found
            // there is written to external data through AsSent, so later ticks find it in the
            // first lookup.
            sent = _appCache.Get<string>(GetSentKey(order.Id)) ??
                   _localCacheService.Get<string>(GetSentKey(order.Id), order.Id);
            if (bool.TryParse(sent, out var isSentLocal))
            {
                Logger.Information("The information that order [{OrderNumber}] has been sent has been removed from the local cache.", order.Number);
                _appCache.Remove(GetSentKey(order.Id));
                AsSent(order);
                return isSentLocal;
            }
            return false;
        }
        catch (Exception ex) 
        {
            Logger.Error(ex, ex.Message);
            // On any error the order counts as unsent and will be sent again.
            return false;
        }
    }
    

    private void AsSent(IOrder order, bool isSplitOrder = false)
    {
        try
        {
            if (!isSplitOrder)
            {
                // Re-reads the order by id so external data is written on its current instance. If
                // the order is not found, only the app cache is updated.
                var currentOrder = _operationService.TryGetOrderById(order.Id);
                if (currentOrder is not null)
                    _operationService.AddOrderExternalData(GetSentKey(currentOrder.Id), Boolean.TrueString, false, currentOrder, _credentials);
            }
            else
            {
                var parentId = order!.GetParentId(_safeExternalDataService, _localCacheService);
                if (parentId is not null)
                {
                    // The parent's stored split record lists all child ids, and every child is
                    // flagged here. Sending one child therefore marks its siblings, so a split
                    // into three orders needs a single send.
                    var splitData = _localCacheService.Get<SailPlayOrder>("order", parentId.Value);    
                    var orders = _operationService.GetOrders(false, false).Where(entity => splitData.ChildOrderIds.Contains(entity.Id)).ToList();
                    foreach (var splitOrder in orders)
                    {
                        _operationService.AddOrderExternalData(GetSentKey(splitOrder.Id), Boolean.TrueString, false, splitOrder, _credentials);
                        _appCache.Add(GetSentKey(splitOrder.Id), Boolean.TrueString);
                    }    
                }
            }

            // The order's own flag also goes into the app cache, which CheckSplitSent and
            // CheckSent read as a fallback.
            _appCache.Add(GetSentKey(order.Id), Boolean.TrueString);
        }
        catch (Exception ex)
        {
            // When writing external data fails, the flag is kept only in the app cache, which
            // CheckSent consults after the external-data keys.
            Logger.Information("Failed to mark order [{OrderNumber}] as sent, the information will be written to the local cache. {ErType}: {ErMsg}", order?.Number, ex.GetType().Name, ex.Message);
            _appCache.Add(GetSentKey(order.Id), Boolean.TrueString);
        }
    }

    /// <summary>
    /// The key is "CheckSent-" followed by the Guid's default text form, and the same key is used
    /// in external data and in both caches.
    /// </summary>
    private string GetSentKey(Guid orderId) => $"CheckSent-{orderId}";

    #endregion
}
