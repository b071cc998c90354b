/*
 * Keeps track of orders split for SailPlay loyalty. The constructor subscribes to split and
 * bill-cancel notifications. On a split, the handler builds a SailPlayOrder record of the parent,
 * links each child to the parent through external data and the local cache, spreads the parent's
 * provisional points over the children, and caches the record under the parent id. GetOrders and
 * IsSplitOrder read those links back to find the children or to tell whether an order came from a
 * split.
 */
using Newtonsoft.Json;
using Plugin.App.EventsHandlers;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.App.Services.SailPlay;
using Plugin.App.Constants;
using System.Windows;
using System.Collections.Immutable;
using Plugin.App.Extensions;

namespace Plugin.App.Services.IikoFront
{
    public class OrderService : IOrderService
    {
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        private readonly ILocalCacheService _localCacheService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOperationService _operationService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the notification subscriptions made in the constructor.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly IDialogService _dialogService;

        public OrderService(ISafeExternalDataService safeExternalDataService,
            ISailPlayBasketService sailPlayBasketService,
            ILocalCacheService localCacheService,
            ICredentials credentials,
            IOperationService operationService,
            IOrderDiscountService orderDiscountService,
            INotificationService notificationService,
            ILogger logger,
            ILoyaltySailPlayService loyaltySailPlayService,
            IDialogService dialogService)
        {
            _externalDataService = safeExternalDataService;
            _sailPlayBasketService = sailPlayBasketService;
            _localCacheService = localCacheService;
            _operationService = operationService;
            _orderDiscountService = orderDiscountService;
            _credentials = credentials;
            _logger = logger;
            _dialogService = dialogService;

            _loyaltySailPlayService = loyaltySailPlayService;

            notificationService.OrderSplittedByCashRegisters
                .Subscribe(OrderSplitHandler)
                .DisposeWith(_disposable);

            notificationService.OrderBillCancelled
                .Subscribe(args => OrderBillCancelledHandler(args))
                .DisposeWith(_disposable);
        }


        private void OrderBillCancelledHandler((IOrder order, IUser user) args)
        {
            // Only orders that resolve to a parent id, i.e. split children, get the warning; for
            // others nothing is shown.
            var parentId = args.order.GetParentId(_externalDataService, _localCacheService);

            if (!parentId.HasValue)
                return;

            _dialogService.ShowNotification("Предупреждение", "Внесение изменений в заказ может повлиять на корректность передаваемых данных в SailPlay. Это может исказить расчет скидок и баллов.", "Продолжить");
        }

        private void OrderSplitHandler((IOrder order, Guid[] newOrderIds, IUser user) args) //событие после разделения заказа на несколько
        {
            try
            {
                // Finds the new child orders among the current orders by the ids the split
                // notification reports.
                var childOrders = _operationService.GetOrders(false, false)
                    .Where(order => args.newOrderIds.Contains(order.Id)).ToList();

                // Points and per-item SailPlay discounts are read from the parent; discountItems
                // is null when no SailPlay discount is applied.
                decimal totalPoints = _loyaltySailPlayService.GetParentProvisionalPoints(args.order.Id);
                var discountItems = args.order.GetAppliedSailPlayDiscount(_orderDiscountService.DiscountName)?.DiscountSumByOrderItemId;

                SailPlayOrder abstractOrder = new SailPlayOrder
                {
                    ParentOrderId = args.order.Id,
                    ChildOrderIds = args.newOrderIds,
                    Products = args.order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountItems),

                    // - по способу создания этот заказ явл. разделенным.
                    CheckInGuest = args.order.CustomerIds.FirstOrDefault(),
                    SailPointDiscount = totalPoints,
                    SailPlayOrderNumber = OrderNumSailPlayHelper.GetOrderNum(args.order),

                    Attributes = new OrderAttributes
                    {
                        ChildOrders = string.Join(",", childOrders.Select(o => $"{o.Number}:{o.Id}")),
                        IsOrderSplit = true
                    }
                };

                // Spreads the parent's total points over the children, keyed by child id; a child
                // whose share is zero or less gets no provisional points.
                var pointsByOrderId = OrderExtensions.GetPointToOrders(childOrders, totalPoints);

                foreach (var child in childOrders)
                {
                    // The parent link is written both to the child's external data and to the
                    // local cache under the same key.
                    _externalDataService.SafeSetExternalData(OrderExtensions._extDataKey, abstractOrder.ParentOrderId.ToString(), child, false, _credentials);
                    _localCacheService.Insert(OrderExtensions._extDataKey, abstractOrder.ParentOrderId, child.Id);
                    decimal points = pointsByOrderId[child.Id];
                    if (points > 0)
                    {
                        _loyaltySailPlayService.AddProvisionalPoints(points, child, true);
                    }
                }

                // Cached under the parent's id, which GetOrders and IsSplitOrder use as the lookup
                // key.
                _localCacheService.Insert("order", abstractOrder, args.order.Id);

                // Raised only after every child has been linked and given points, so subscribers
                // see a completed split.
                RxEventHandler.OrderSplitHandler.OnNext(args.order); //По сути только лишь после этого разделение заказа считалось законченным
                _logger?.Information("[{Method}] Order [{Num}/{Id}] is split to {OrderCount} orders:\r\n{@AbstractOrder}",
                    nameof(OrderSplitHandler), args.order.Number, args.order.Id, args.newOrderIds.Length, abstractOrder);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed; links and points already written for
                // earlier children are kept.
                _logger?.Information(ex, "{0}", ex.Message);
            }
        }

        /// <summary>
        /// Throws EntityNotFoundException when orderId is not among the current orders. For a split
        /// child it returns all children of the same parent, including itself, and it returns an
        /// empty list when no cached split record is found.
        /// </summary>
        public IReadOnlyCollection<IOrder> GetOrders(Guid orderId)
        {
            var orders = new List<IOrder>();

            var realOrders = _operationService.GetOrders(false, false);

            var order = realOrders.FirstOrDefault(entity => entity.Id.Equals(orderId))
                        ?? throw new EntityNotFoundException(orderId, "Not found order with id {0}", orderId);

            // Reads the parent id straight from the order's external data; a missing or unparsable
            // value leaves no usable id, so the cache lookup below normally finds nothing.
            Guid.TryParse(_operationService.TryGetOrderExternalDataByKey(order, OrderExtensions._extDataKey), out var id);
            var abstractOrder = _localCacheService.Get<SailPlayOrder>("order", id);

            if (abstractOrder?.ChildOrderIds.Any() == true)
            {
                orders.AddRange(realOrders.Where(entity => abstractOrder.ChildOrderIds.Contains(entity.Id)));
            }

            return orders.ToImmutableList();
        }

        /// <summary>
        /// Returns true only when the order resolves to a parent id and the cached record for that
        /// parent lists at least one child.
        /// </summary>
        public bool IsSplitOrder(IOrder order, IOperationService operationService = null)
        {
            operationService ??= _operationService;

            var parentOrderId = order.GetParentId(_externalDataService, _localCacheService);

            var abstractOrder = parentOrderId.HasValue
                ? _localCacheService.Get<SailPlayOrder>("order", parentOrderId.Value)
                : null;

            if (abstractOrder == null)
            {
                return false;
            }

            return abstractOrder.ChildOrderIds.Any();
        }
    }
}
