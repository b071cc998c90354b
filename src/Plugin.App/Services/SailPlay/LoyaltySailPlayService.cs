/*
 * Connects an iiko Front order to the SailPlay loyalty backend. It builds calc requests from the
 * order, or from the cached data of a split parent, and keeps the calc response in the app cache
 * for two minutes under a key that changes whenever the guest, full sum, points or coupons change.
 * It then writes a points payment, a discount and guest-screen values back into the order.
 * Provisional points the guest chose to spend live in the same app cache, guarded by lock
 * (_appCache). For split orders they are also spread over child orders in the local cache.
 * AddProvisionalPoints must run before AddOrUpdatePayments for any points to be applied. SendOrder
 * creates the purchase on the backend and DeleteOrder removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autofac;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Serilog;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Stateless apart from the shared app cache and local cache; every per-order value is looked
    /// up by key on each call.
    /// </summary>
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Holds calc responses and provisional points; code that reads or writes provisional
        /// points locks on this instance.
        /// </summary>
        private readonly IAppCache _appCache;
        private readonly ICredentials _credentials;
        private readonly IPromocodeClient _promocodeClient;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IPurchaseClient _purchaseClient;
        private readonly ISailPlayAttributesService _attributesService;
        private readonly IOrderCouponService _orderCouponService;
        private readonly IOrderDiscountService _orderDiscountService;
        /// <summary>
        /// Keyed store with named tables: "order" holds split-parent data by parent id, and
        /// "ProvisionalPoints" holds points by order id.
        /// </summary>
        private readonly ILocalCacheService _localCache;
        private readonly ISafeExternalDataService _safeExternalDataService;
        private readonly ISailPlayBasketService _sailPlayBasketService;
        /// <summary>
        /// Kept so that a separate IOperationService can be resolved later for logging in
        /// AddOrUpdatePayments.
        /// </summary>
        private readonly ILifetimeScope _scope;
        private readonly ISailPlayUserService _sailPlayUserService;

        /// <summary>
        /// Every dependency is resolved once here, so the service captures whatever registrations
        /// the given scope provides at construction time.
        /// </summary>
        public LoyaltySailPlayService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _credentials = lifetimeScope.Resolve<ICredentials>();
            _promocodeClient = lifetimeScope.Resolve<IPromocodeClient>();
            _paymentService = lifetimeScope.Resolve<IOrderPaymentService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _purchaseClient = lifetimeScope.Resolve<IPurchaseClient>();
            _attributesService = lifetimeScope.Resolve<ISailPlayAttributesService>();
            _orderCouponService = lifetimeScope.Resolve<IOrderCouponService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _localCache = lifetimeScope.Resolve<ILocalCacheService>();
            _safeExternalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _sailPlayBasketService = lifetimeScope.Resolve<ISailPlayBasketService>();
            _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
            _scope = lifetimeScope;
        }

        /// <summary>
        /// Applies the planned loyalty result to an order in a fixed order. It gets the calc,
        /// derives the discount, replaces the points payment, updates the discount and records
        /// guest-screen values. Delivery orders then have their payments trimmed.
        /// </summary>
        public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
        {
            // GetCalc returns null when the order no longer exists or the backend call did not
            // give an Ok status; both cases surface to callers as a TimeoutException.
            var calc = GetCalc(order);
            if (calc == null)
                throw new TimeoutException();

            // The discount is taken from the calc before any payments change, because changing the
            // points payment alters the calc cache key.
            var discount = _orderDiscountService.GetSailPlayDiscount(order, calc);

            // Read by a key built from order id, customer and full sum. If the full sum changed
            // since AddProvisionalPoints, the key differs and 0 is returned, so only the existing
            // points payment is removed.
            var points = GetProvisionalPoints(order);

            _logger.Information("Sum of points for substitution in receipt: {Points}", points);

            UpdatePoints(order, points, operationService);

            _orderDiscountService.UpdateDiscount(order, calc.Cart, discount, operationService);

            LogHelper.LogAppliedDiscounts(_logger, _scope.Resolve<IOperationService>(), _orderDiscountService, _paymentService, order, discount, points);
            try
            {
                // Reloaded because the points and discount edits above leave the earlier order
                // instance out of date.
                order = operationService.GetOrderById(order.Id);
                var editSession = operationService.CreateEditSession();
                editSession.AddOrderExternalData("gs-spent-bonuses", points.ToString(), false, order);
                // Earned points come from the calc's TotalPoints. All three values are stored as
                // strings formatted with the current culture.
                editSession.AddOrderExternalData("gs-earned-bonuses", calc.Cart.TotalPoints.ToString(), false, order);
                editSession.AddOrderExternalData("gs-discount-amount", discount.ToString(), false, order);
                operationService.SubmitChanges(editSession, _credentials);
            }
            catch (Exception ex)
            {
                // A failure here only loses the guest-screen data; the points and discount already
                // submitted stay in place.
                _logger
                    .WithoutSentry()
                    .Warning("Заказ {Num}:{Id}. Не удалось положить данные для гостевого экрана: {ErMsg}",
                    order.Number, order.Id, ex.Message);
            }
            // Only delivery orders go through payment correction.
            if (order is IDeliveryOrder)
            {
                CorrectPayments(order, operationService);
            }
        }

        /// <summary>
        /// Stores the points the guest wants to spend. Unless isSplit is true, the amount is capped
        /// at the calc maximum: asking for 500 with a maximum of 300 stores 300. For a child of a
        /// split order, the capped amount is divided among the sibling orders and nothing is stored
        /// for the given order's own key.
        /// </summary>
        public void AddProvisionalPoints(decimal points, IOrder order, bool isSplit = false)
        {
            lock (_appCache)
            {
                // GetPointsMax can send a calc request while the lock is held. It reaches
                // GetProvisionalPoints through the calc cache key, which is fine because C# locks
                // are reentrant on the same thread.
                var pointsMax = GetPointsMax(order);
                // The key is computed before the amount is capped, so it reflects the order state
                // at the moment of the call.
                var key = GetProvisionalPointsCacheKey(order);

                if (!isSplit)
                {
                    points = points > pointsMax ? pointsMax : points;

                    var parentId = GetParentId(order);

                    if (parentId.HasValue)
                    {
                        // Without cached parent data nothing is stored at all, and later reads
                        // return 0.
                        var ordersData = _localCache.Get<SailPlayOrder>("order", parentId.Value);

                        if (ordersData == null)
                            return;

                        var orders = _operationService
                            .GetOrders()
                            .Where(entity => ordersData.ChildOrderIds.Contains(entity.Id)).ToList();

                        // Each pair maps a child order id to its share of the points. Every share
                        // goes into both the local cache and that child's app-cache key.
                        foreach (var pair in orders.GetPointToOrders(points))
                        {
                            _localCache.Insert("ProvisionalPoints", pair.Value, pair.Key);

                            _appCache.Add(
                                GetProvisionalPointsCacheKey(orders.FirstOrDefault(entity => entity.Id.Equals(pair.Key))),
                                pair.Value);
                        }

                        return;
                    }
                }

                // A positive split check result means the order will be split at payment. The
                // amount is then also kept in the local cache by order id, where
                // GetParentProvisionalPoints can find it after the split.
                var splitResult = _operationService.NeedToSplitOrderBeforePayment(order);
                if (splitResult.CheckSplitRequiredResult > 0)
                {
                    _localCache.Insert("ProvisionalPoints", points, order.Id);
                }

                _appCache.Add(key, points);
            }
        }

        /// <summary>
        /// Проверка фактической оплаты по отношению к сумме расчётного чека.
        /// iiko рассчитывает сумму всех оплат, как сумму заказа без учета типов оплат, указанных в настройках ТСПа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">сервис операций над заказом</param>
        private void CorrectPayments(IOrder order, IOperationService operationService)
        {
            // Reloaded so that the payments reflect the points payment added by UpdatePoints.
            order = operationService.GetOrderById(order.Id);

            // найдем оплату бонусами
            var pointPayment = order.Payments.FirstOrDefault(item => item.Type.Id == _paymentService.GetPointPaymentType().Id)
                ?.Sum ?? 0;

            // The discount amount is only used below to decide whether any correction is needed.
            var discountAmount = _orderDiscountService.GetOrderDiscount(order);

            // сумма заказа без учета начисленных спасибо и примененных скидок
            var resultSum = order.ResultSum - pointPayment;

            // ResultSum equals resultSum only when there is no points payment, so an order with
            // neither points nor discount is left alone.
            if (discountAmount == 0 && order.ResultSum == resultSum) return;
            
            // сумма, указанная в оплатах больше, чем расчётная для заказа
            if (order.Payments.Sum(x => x.Sum) <= resultSum) return;

            order = operationService.GetOrderById(order.Id);

            var editSession = operationService.CreateEditSession();

            // нужно скорректировать суммы оплат за минусом потраченных спасибо и скидок
            foreach (var payment in order.Payments)
            {
                // спасисо не трогаем
                if (payment.Type.Id == _paymentService.GetPointPaymentType().Id)
                    continue;

                // Only the first non-points payment receives the remaining amount. After that
                // resultSum is 0, so every later non-points payment is deleted. If resultSum
                // starts at 0 or below, all of them are deleted.
                if (resultSum > 0)
                {
                    _logger.Information(
            "Для заказа {Id}:{Number} будет изменена сумма оплаты {Payment} с {OldValue} на {NewValue}",
            order.Id, order.Number, payment.Type.Name, payment.Sum, resultSum);

                    editSession.ChangePaymentItemSum(resultSum, paymentItem: payment, order: order);
                    resultSum = 0;

                }
                else
                {
                    // удаляем оставшиеся оплаты
                    _logger.Information(
                        "Для заказа {Id}:{Number} будет удален тип оплаты {Payment} на сумму {OldValue}",
                        order.Id, order.Number, payment.Type.Name, payment.Sum);

                    // External and internal payment items are removed through different editor
                    // calls.
                    if (payment.IsExternal)
                    {
                        editSession.DeleteExternalPaymentItem(payment, order);
                    }
                    else
                    {
                        editSession.DeletePaymentItem(payment, order);
                    }
                }
            }
            try
            {
                // A rejected submit is logged, not thrown, so callers of AddOrUpdatePayments are
                // not told about it.
                operationService.SubmitChanges(editSession, _credentials);
            }
            catch(Exception ex)
            {
                _logger
                    .WithoutSentry()
                    .Error("Для заказа {Id}:{Number} не удалось применить изменения типов оплат, ошибка: {ErrorMessage}",
                    order.Id, order.Number, ex.Message);
            }
        }

        /// <summary>
        /// Reads the local-cache entry written by AddProvisionalPoints for split orders. Unlike the
        /// app-cache readers, it takes no lock.
        /// </summary>
        public decimal GetParentProvisionalPoints(Guid orderId)
        {
            return _localCache.Get<decimal>("ProvisionalPoints", orderId);
        }

        /// <summary>
        /// Returns 0 when no entry exists for the order's current id, customer and full sum.
        /// </summary>
        public decimal GetProvisionalPoints(IOrder order)
        {
            lock (_appCache)
            {
                return _appCache.Get<decimal>(GetProvisionalPointsCacheKey(order));
            }
        }

        /// <summary>
        /// Removes only the entry under the current key; an entry stored under an older full sum
        /// stays until the cache evicts it.
        /// </summary>
        public void ClearProvisionalPoints(IOrder order)
        {
            lock (_appCache)
            {
                _appCache.Remove(GetProvisionalPointsCacheKey(order));
            }
        }

        /// <summary>
        /// Получение предпочтений гостя
        /// </summary>
        /// <param name="userIdParam">идентификатор гостя</param>
        /// <returns>Возвращает предпочтения гостя</returns>
        public List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam)
        {
            // The method returns null when there is no response, the HTTP status is not OK, or the
            // backend status is not Ok.
            var responce = _promocodeClient.GetPromocodesForUser(userIdParam);

            if (responce != null)
            {
                if (responce.StatusCode.Equals(HttpStatusCode.OK))
                {
                    if (responce.Data.Status.Equals(ResponceStatus.Ok))
                    {
                        // A flat list of the marketing actions from every promocode, used below to
                        // pair each promocode with the actions it offers.
                        var marketingActionList = responce
                            .Data
                            .Promocodes
                            .Where(q => q.PossibleMarketingAction.Any())
                            .SelectMany(s => s.PossibleMarketingAction)
                            .ToList();


                        // Each item copies an action's fields and attaches the number of the
                        // promocode it was matched to, so one action can appear once for each
                        // promocode that lists it.
                        var result = responce
                            .Data
                            .Promocodes
                            .SelectMany(s => marketingActionList
                                .Where(q => s.PossibleMarketingAction.Contains(q))
                                .Select(p => new PreferenceItem
                                {
                                    Name = p.Name,
                                    Alias = p.Alias,
                                    Description = p.Description,
                                    Id = p.Id,
                                    PromoCode = s.Number
                                }))
                            .ToList();

                        _logger.Information($"{nameof(GetPreference)} from {userIdParam.Key} {userIdParam.Value}:\r\n{result.ToJson(Newtonsoft.Json.Formatting.Indented)}");
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Очищает кэш перед расчетом чека
        /// </summary>
        public void ClearCalcCache(IOrder order)
        {
            // Removing the key forces the next GetCalc without a timeout to send a fresh request.
            // The key is built from the order's current state, so an entry under an older key is
            // not touched.
            lock (_appCache)
                _appCache?.Remove(GetCalcCacheKey(order));

            _logger.Information(
                "Calc query info for order №{Number} was intentionally cleared from cache",
                order.Number);
        }

        /// <summary>
        /// A non-null result is treated by every caller as a split parent id whose data is kept in
        /// the local cache table "order".
        /// </summary>
        private Guid? GetParentId(IOrder order)
        {
            return order.GetParentId(_safeExternalDataService, _localCache);
        }

        /// <summary>
        /// Builds the dry-run calc request. A split child uses the parent's cached products and the
        /// coupons, attributes and points of all its siblings; any other order uses its own items.
        /// Without cached split data an empty dictionary is returned.
        /// </summary>
        public Dictionary<CalcParam, object> GetCalcParameters(IOrder order)
        {
            var parentId = GetParentId(order);
            var total = 0M;
            var calcParams = new Dictionary<CalcParam, object>();
            // Per-item sums from the SailPlay discount already applied to the order; null when
            // that discount is absent.
            var discountSumByOrderItemId = order.GetAppliedSailPlayDiscount(_orderDiscountService.DiscountName)?.DiscountSumByOrderItemId;
            if (parentId.HasValue)
            {
                var splitOrderData = _localCache.Get<SailPlayOrder>("order", parentId.Value);

                if (splitOrderData == null)
                    return calcParams;

                var orders = _operationService
                    .GetOrders()
                    .Where(o => splitOrderData.ChildOrderIds.Contains(o.Id))
                    .ToList();

                calcParams.Add(CalcParam.ProductsParam, splitOrderData.Products);
                calcParams.Add(CalcParam.CouponsParam, orders.SelectMany(o => _orderCouponService.GetCoupons(o)).ToArray());
                calcParams.Add(CalcParam.Attributes, _attributesService.GetClosedOrderAttributes(orders));
                // Each sibling contributes its points payment, or its provisional points while the
                // edit screen is open.
                total = orders.Sum(x => GetCalcPoints(x));
            }
            else
            {
                calcParams.Add(CalcParam.ProductsParam, order.Items.GetCart(_sailPlayBasketService.GetSendingSettings(), discountSumByOrderItemId));
                calcParams.Add(CalcParam.CouponsParam, _orderCouponService.GetCoupons(order).ToArray());
                calcParams.Add(CalcParam.Attributes, _attributesService.GetOrderAttributes(order));
                total = GetCalcPoints(order);
            }

            calcParams.Add(CalcParam.DryCalc, (int)DryCalcParam.True);

            // Negative totals are left out of the request. The cast truncates, so 150.75 points
            // are sent as 150.
            if (total >= 0)
            {
                calcParams.Add(CalcParam.Total, (int)total);
            }

            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);

            var checkinType = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);

            // Only card and phone check-ins identify the guest; any other check-in type sends the
            // calc without a guest.
            switch (checkinType)
            {
                case Enums.CheckInType.Card:
                    {
                        calcParams.Add(CalcParam.CardNumber, card);
                        break;
                    }
                case Enums.CheckInType.Phone:
                    {
                        calcParams.Add(CalcParam.PhoneParam, phone);
                        break;
                    }
            }

            return calcParams;
        }

        /// <summary>
        /// With forceRequestTimeout set, a request is always sent and the cache only serves as a
        /// fallback. Without it, a cached result is reused for up to two minutes. The key covers
        /// id, phone, card, full sum, points and coupons, so any change to these triggers a new
        /// request.
        /// </summary>
        public CalcData GetCalc(IOrder order, int? forceRequestTimeout = null)
        {
            GetParentId(order);
            // The caller's order instance may be out of date; a deleted order yields null.
            order = _operationService.TryGetOrderById(order.Id);
            if (order == null)
            {
                return null;
            }
            string key = GetCalcCacheKey(order);
            if (forceRequestTimeout != null)
            {
                var calcParams = GetCalcParameters(order);
                var calculationResult = _purchaseClient.Calc(calcParams, forceRequestTimeout: forceRequestTimeout).Data;
                if (calculationResult != null && calculationResult.Status == ResponceStatus.Ok)
                {
                    // A successful forced result replaces the cached one, so later unforced calls
                    // within two minutes reuse it.
                    _appCache.Add(key, calculationResult, TimeSpan.FromMinutes(2));
                    LogCalcData(order, calculationResult, key);
                    return calculationResult;
                }
                _logger.Debug(
                    "Calc request for order {OrderNumber}:{OrderId} did not complete within timeout {Timeout}",
                    order.Number,
                    order.Id,
                    forceRequestTimeout);
                // A failed or timed-out forced call returns the last cached result for the same
                // key, or null when there is none.
                calculationResult = _appCache.Get<CalcData>(key);
                if (calculationResult != null)
                {
                    _logger.Information(
                        "Calc data for order {OrderNumber}:{OrderId} was taken from cache with key {CacheKey}",
                        order.Number,
                        order.Id,
                        key);
                }
                else
                {
                    _logger.Information(
                        "Calc data for order {OrderNumber}:{OrderId} was not found in cache by key {CacheKey}, returning empty result",
                        order.Number,
                        order.Id,
                        key);
                }
                return calculationResult;
            }
            else
            {
                // LazyCache runs the factory once per key, so concurrent callers for the same key
                // share one backend request.
                return _appCache.GetOrAdd(key, entry =>
                {
                    var calcParams = GetCalcParameters(order);
                    var calculationResult = _purchaseClient.Calc(calcParams).Data;
                    if (calculationResult != null && calculationResult.Status == ResponceStatus.Ok)
                    {
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(2);
                        LogCalcData(order, calculationResult, key);
                        return calculationResult;
                    }
                    else
                    {
                        // Zero expiration stops a failed null result from being reused, so the
                        // next call retries the request.
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);
                        return null;
                    }
                });
            }
        }

        /// <summary>
        /// Returns the maximum number of points the backend allows this guest to spend on the
        /// order, or 0 without a calc or cart.
        /// </summary>
        public decimal GetPointsMax(IOrder order)
        {
            var calc = GetCalc(order);
            if (calc == null)
            {
                return 0;
            }
            return calc.Cart?.TotalDiscountPointsMaxForUser ?? 0;
        }

        /// <summary>
        /// The search is scoped to the phone, which may be null. The number match ignores case, so
        /// "abc" matches "ABC". A missing response, a zero status code or a non-Ok backend status
        /// all count as NotFound.
        /// </summary>
        public PromocodeStatus CheckPromocode(string promocode, string phone = null)
        {
            var result = _promocodeClient.SearchPromocode(promocode, new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone));
            if (result != null && result.StatusCode != 0)
            {
                if (result.Data?.Status != ResponceStatus.Ok)
                {
                    return PromocodeStatus.NotFound;
                }
                var promo = result.Data
                    .Promocodes
                    .FirstOrDefault(item => item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase));

                if (promo == null)
                {
                    return PromocodeStatus.NotFound;
                }
                // A promocode that was found but cannot be applied is reported as NotAvailable
                // rather than NotFound.
                if (promo.CanBeApplied)
                {
                    return PromocodeStatus.Ok;
                }
                return PromocodeStatus.NotAvailable;
            }
            return PromocodeStatus.NotFound;
        }

        public DeletedPurchaseResponceContent DeleteOrder(IOrder order)
        {
            // Uses the same order number that SendOrder sends for unsplit orders; a null response
            // gives null.
            var response = _purchaseClient.DeletePurchase(order.GetOrderNum());
            return response?.Data;
        }

        /// <summary>
        /// Creates the purchase on the backend and, on a non-null response, cancels the guest's
        /// check-in. For a split child the purchase covers all siblings and is only sent once every
        /// one of them is closed, so earlier calls return null.
        /// </summary>
        public PurchaseResponceContent SendOrder(IOrder order)
        {
            var purchaseParams = new Dictionary<CreatePurchaseParam, object>();
            KeyValuePair<UserIdParam, object> user;
            string phone = null, card = null;
            var discountSumByOrderItemId = order.GetAppliedSailPlayDiscount(_orderDiscountService.DiscountName)?.DiscountSumByOrderItemId;
            CheckInType checkinType;
            var parentId = GetParentId(order);
            if (!parentId.HasValue)
            {
                order = _operationService.TryGetOrderById(order.Id);
                // The points count is truncated to whole points before sending.
                purchaseParams.Add(CreatePurchaseParam.TotalParam, (int)_paymentService.GetPointsCount(order));
                purchaseParams.Add(CreatePurchaseParam.OrderNumSailPlay, order.GetOrderNum());
                purchaseParams.Add(CreatePurchaseParam.CouponsParam, _orderCouponService.GetCoupons(order).ToArray());
                purchaseParams.Add(CreatePurchaseParam.ProductsParam, order.Items.GetCart( _sailPlayBasketService.GetSendingSettings(), discountSumByOrderItemId));
                purchaseParams.Add(CreatePurchaseParam.Attributes, _attributesService.GetOrderAttributes(order));
                
                phone = _orderUserService.GetUserPhone(order);
                card = _orderUserService.GetUserCard(order);
                
                checkinType = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);
            }
            else
            {
                var splitOrderData = _localCache.Get<SailPlayOrder>("order", parentId.Value);

                if (splitOrderData == null)
                    return null;

                var orders = _operationService
                    .GetOrders()
                    .Where(o => splitOrderData.ChildOrderIds.Contains(o.Id))
                    .ToList();

                if (orders.Any(o => o.Status != OrderStatus.Closed))
                    return null;

                // Each sibling's points are truncated separately, so two children with 10.5 points
                // each send 20.
                purchaseParams.Add(CreatePurchaseParam.TotalParam, orders.Sum(o => (int)_paymentService.GetPointsCount(o)));
                purchaseParams.Add(CreatePurchaseParam.OrderNumSailPlay, splitOrderData.SailPlayOrderNumber);
                purchaseParams.Add(CreatePurchaseParam.CouponsParam, orders.SelectMany(o => _orderCouponService.GetCoupons(o)).ToArray());
                purchaseParams.Add(CreatePurchaseParam.ProductsParam, splitOrderData.Products);
                purchaseParams.Add(CreatePurchaseParam.Attributes, _attributesService.GetClosedOrderAttributes(orders));

                // Phone and card come from the first sibling, but the check-in type is still
                // decided on the order passed in.
                phone = _orderUserService.GetUserPhone(orders.FirstOrDefault());
                card = _orderUserService.GetUserCard(orders.FirstOrDefault());

                checkinType = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);
            }
            purchaseParams.Add(CreatePurchaseParam.DryCalc, (int)DryCalcParam.True);
            // Without a card or phone check-in, the purchase is sent with a default pair, which
            // has a null value.
            if (checkinType == CheckInType.Card) user = new KeyValuePair<UserIdParam, object>(UserIdParam.Card, card);
            else if (checkinType == CheckInType.Phone) user = new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, phone);
            else user = new KeyValuePair<UserIdParam, object>();

            var response = _purchaseClient.CreatePurchase(purchaseParams, user);

            // With no response data the check-in is kept, so a later retry can still identify the
            // guest.
            if (response?.Data == null)
                return null;

            if (checkinType == CheckInType.Card)
            {
                _sailPlayUserService.CancelCheckInByCard(card);
            }
            else if (checkinType == CheckInType.Phone)
            {
                _sailPlayUserService.CancelCheckInByPhone(phone);
            }

            return response.Data;
        }

        /// <summary>
        /// Получение суммы бонусов со стола
        /// </summary>
        /// <param name="order">заказ</param>
        private decimal GetCalcPoints(IOrder order)
        {
            var externalPoints = _paymentService.GetPointsCount(order);

            var menuScreenName = _appCache.Get<string>("current-iiko-screen");
            var livingScreenName = nameof(IOrderEditScreen).Substring(1);

            if (menuScreenName == livingScreenName && externalPoints <= 0)
                externalPoints = GetProvisionalPoints(order);

            return externalPoints;
        }

        /// <summary>
        /// Cart figures are logged as null when the calc has no cart or positions.
        /// </summary>
        private void LogCalcData(IOrder order, CalcData calc, string key)
        {
            _logger.Information(
                "Calc data for order {OrderNumber}:{OrderId} was added to cache with key {CacheKey}. Contained:\n" +
                "total_points = {TotalPoints}, total_discount_points_max_for_user = {TotalPointsForUser}\n" +
                "sum of cart: price = {OldPrice}, new_price = {NewPrice}, discount_points = {Discount}",
                order.Number,
                order.Id,
                key,
                calc.Cart?.TotalPoints,
                calc.Cart?.TotalDiscountPointsMaxForUser,
                calc.Cart?.Positions?.Sum(i => i.Price),
                calc.Cart?.Positions?.Sum(i => i.NewPrice),
                calc.Cart?.Positions?.Sum(i => i.DiscountPoints));
        }

        /// <summary>
        /// Обновляет оплату бонусами в заказе
        /// </summary>
        private void UpdatePoints(IOrder order, decimal points, IOperationService operationService)
        {
            // The old points payment is always removed first. If removal fails, the method returns
            // without adding, so the order never ends up with two points payments.
            if (_paymentService.GetPointsCount(order) > 0)
            {
                try
                {
                    // загрузка заказа обязательна, т.к. он устаревает после внесения изменений в iIko
                    order = operationService.GetOrderById(order.Id);

                    // удаляем внутренний платежный тип, перезапишем по новой
                    var pointsType = _paymentService.GetPointPaymentType();

                    // First throws when the points count is positive but no payment of the points
                    // type exists; the catch below turns that into a logged return.
                    var pointsItem = order.Payments.First(item => item.Type.Id == pointsType.Id);

                    operationService.DeletePaymentItem(pointsItem, order, _credentials);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex,
                        "Не удалось удалить бонусы из заказа {Number}: {ErMsg}",
                        order.Number,
                        ex.Message);

                    return;
                }
            }

            // Zero or negative points leave the order with no points payment.
            if (points > 0)
            {
                try
                {
                    order = operationService.GetOrderById(order.Id);

                    var edit = operationService.CreateEditSession();

                    var pointsType = _paymentService.GetPointPaymentType();

                    // Each added points payment gets a new random CustomData value.
                    edit.AddPaymentItem(points, new ExternalPaymentItemAdditionalData
                    {
                        CustomData = Guid.NewGuid().ToString()
                    }, pointsType, order);

                    try
                    {
                        operationService.SubmitChanges(edit, _credentials);

                        _logger.Information("A bonus type has been added to the order in the amount of: {Points}", points);
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.Information("A bonus type has not been added to the order: {ErMsg}", ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to add bonus points: {ErrorMessage}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Outcome of CheckPromocode.
        /// </summary>
        public enum PromocodeStatus
        {
            Ok,
            NotFound,
            NotAvailable
        }

        #region Кэширование

        /// <summary>
        /// Reloads the order so the key uses its current full sum. Delivery orders are keyed by
        /// client id, other orders by their first customer id (empty when there is none). Any
        /// change to the full sum therefore gives a new key.
        /// </summary>
        private string GetProvisionalPointsCacheKey(IOrder order)
        {
            order = _operationService.GetOrderById(order.Id);

            if (order is IDeliveryOrder deliveryOrder)
            {
                return string.Format("Provisional points {0} {1} {2}", deliveryOrder.Id, deliveryOrder.Client?.Id, deliveryOrder.FullSum);
            }

            return string.Format("Provisional points {0} {1} {2}", order.Id, order.CustomerIds?.FirstOrDefault(), order.FullSum);
        }

        private string GetCalcCacheKey(IOrder order)
        {
            string phone = _orderUserService.GetUserPhone(order);
            string card = _orderUserService.GetUserCard(order);
            // Includes GetCalcPoints, so on the edit screen a change in provisional points also
            // changes the key and forces a new calc.
            return $"{nameof(GetCalc)} {order.Id} {phone} {card} {order.FullSum} {GetCalcPoints(order)} ({string.Join(",", _orderCouponService.GetCoupons(order).ToArray())})";
        }

        #endregion
    }
}
