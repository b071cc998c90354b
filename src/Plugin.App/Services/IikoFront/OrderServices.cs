/*
 * Carries out the order-side work for SailPlay inside iikoFront: a comment product showing the
 * guest, totals of points payments, the SailPlay flexible-sum discount, coupon codes kept in order
 * external data, and attributes for split orders. Edits are made in an edit session and submitted
 * with the plugin's credentials. Most methods first re-read the order by id, so they act on its
 * current state rather than on the snapshot passed in. The product, the points payment type and
 * the discount type are found by exact name from SailPlayConstants, while the discount payment
 * type is found by payment system key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Constants;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Processors;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.IikoFront
{
    /// <inheritdoc cref="IOrderProductCommentService" />
    public sealed class OrderProductCommentService : IOrderProductCommentService
    {
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public OrderProductCommentService(ICredentials credentials, ILogger logger)
        {
            _credentials = credentials;
            _logger = logger;
        }

        public void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData)
        {
            // Uses the first product with exactly this name among the host restaurant's products.
            // If there is none, the method only logs a warning and leaves the order as it is.
            var product = operationService.GetProductsByHostRestraunt().FirstOrDefault(item => item.Name == SailPlayConstants.CommentProductName);
            if (product == null)
            {
                _logger.Warning("Блюдо {Product} для комментария не найдено в меню", SailPlayConstants.CommentProductName);
                return;
            }

            // Deletes earlier comment lines so that only the line added below remains. The delete
            // is submitted separately, before the new session is opened.
            DeleteCommentedProductFromOrder(order, operationService);

            // The order is read again because the object passed in does not reflect the deletion
            // just submitted.
            order = operationService.GetOrderById(order.Id);
            // Blank parts are dropped. For example, FirstName "Ivan" with LastName null gives
            // "Ivan", and when both are blank the result is an empty string, which the comment
            // shows as "Без имени".
            var name = string.Join(" ", new[] { userData.FirstName, userData.LastName }.Where(part => !string.IsNullOrWhiteSpace(part)));
            var session = operationService.CreateEditSession();
            var item = session.AddOrderProductItem(1, product, order);
            session.ChangeOrderItemComment($"Гость: {(name == string.Empty ? "Без имени" : name)}, баллов: {userData.Points}", item, order);
            operationService.SubmitChanges(session, _credentials);
        }

        public void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService)
        {
            order = operationService.GetOrderById(order.Id);
            // Matches only lines that are not deleted and whose product has the comment name; all
            // of them are removed in one session.
            var items = order.Items.OfType<IOrderProductItem>()
                .Where(item => !item.Deleted && item.Product.Name == SailPlayConstants.CommentProductName)
                .ToList();
            // Nothing is submitted when there is nothing to delete.
            if (!items.Any())
            {
                return;
            }

            var session = operationService.CreateEditSession();
            items.ForEach(item => session.DeleteOrderItem(item, order));
            operationService.SubmitChanges(session, _credentials);
        }
    }

    /// <inheritdoc cref="IOrderPaymentService" />
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        private readonly IOperationService _operationService;

        public OrderPaymentService(IOperationService operationService)
        {
            _operationService = operationService;
        }

        public IPaymentType GetPointPaymentType() =>
            _operationService.GetPaymentTypes().FirstOrDefault(type => type.Name == SailPlayConstants.PointsPaymentTypeName);

        public IPaymentType GetDiscountPaymentType() =>
            _operationService.GetPaymentTypes().FirstOrDefault(type => type.PaymentSystemKey == DiscountProcessor.DiscountSystemKey);

        public decimal GetPointsCount(IOrder order)
        {
            var pointsType = GetPointPaymentType();
            // Returns 0 when the points payment type is missing. Otherwise it sums the payments of
            // the freshly read order whose type id matches.
            return pointsType == null
                ? 0
                : _operationService.GetOrderById(order.Id).Payments.Where(item => item.Type.Id == pointsType.Id).Sum(item => item.Sum);
        }
    }

    /// <inheritdoc cref="IOrderDiscountService" />
    public sealed class OrderDiscountService : IOrderDiscountService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public OrderDiscountService(IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }

        public string DiscountName => SailPlayConstants.DiscountTypeName;

        /// <summary>
        /// The discount is the price reduction not covered by points, summed over positions. For
        /// example, Price 500, NewPrice 400 and DiscountPoints 30 give 70. A null calc, cart or
        /// position list gives 0.
        /// </summary>
        public decimal GetSailPlayDiscount(IOrder order, CalcData calc) =>
            calc?.Cart?.Positions?.Sum(position => position.Price - position.NewPrice - position.DiscountPoints) ?? 0;

        public void UpdateDiscount(IOrder order, Cart cart, decimal discount, IOperationService operationService, bool force = false)
        {
            order = operationService.GetOrderById(order.Id);
            // Without force, nothing is changed when the order's current SailPlay discount already
            // equals the requested amount.
            if (!force && GetOrderDiscount(order) == discount)
            {
                return;
            }

            // If the discount type is missing, the method logs a warning and returns with the
            // order unchanged.
            var discountType = operationService.GetDiscountTypes().FirstOrDefault(type => type.Name == DiscountName);
            if (discountType == null)
            {
                _logger.Warning("Тип скидки {Discount} не найден", DiscountName);
                return;
            }

            // A SailPlay position's Num is a 1-based index into this item list, so Num 2 maps to
            // items[1].
            var items = order.Items.GetCartItems();
            var sums = new Dictionary<Guid, decimal>();
            foreach (var position in cart?.Positions ?? new List<CartPosition>())
            {
                var sum = position.Price - position.NewPrice - position.DiscountPoints;
                // Positions with a non-positive amount, or with a Num outside 1..items.Count, are
                // skipped. If two positions share a Num, the later one overwrites the earlier
                // amount.
                if (sum > 0 && position.Num > 0 && position.Num <= items.Count)
                {
                    sums[items[position.Num - 1].Id] = sum;
                }
            }

            var session = operationService.CreateEditSession();
            // Existing SailPlay discounts are removed in the same session, so discounts never
            // stack; a discount of 0 only removes them.
            RemoveDiscounts(order, session);
            if (discount > 0)
            {
                // The total comes from the caller, while the per-item amounts come from the cart;
                // the two are computed independently.
                session.AddFlexibleSumDiscount(discount, discountType, order, sums);
            }

            operationService.SubmitChanges(session, _credentials);
        }

        public void DeleteDiscount(IOrder order, IOperationService operationService)
        {
            order = operationService.GetOrderById(order.Id);
            var session = operationService.CreateEditSession();
            // The session is submitted only when at least one SailPlay discount was found.
            if (RemoveDiscounts(order, session))
            {
                operationService.SubmitChanges(session, _credentials);
            }
        }

        public decimal GetOrderDiscount(IOrder order) =>
            _operationService.GetOrderById(order.Id).Discounts.Where(item => item.DiscountType.Name == DiscountName).Sum(item => item.Sum);

        private bool RemoveDiscounts(IOrder order, Resto.Front.Api.Editors.IEditSession session)
        {
            // Works on the order passed in, so callers hand over a freshly read order. Returns
            // whether anything was queued for deletion.
            var discounts = order.Discounts.Where(item => item.DiscountType.Name == DiscountName).ToList();
            discounts.ForEach(item => session.DeleteDiscount(item, order));
            return discounts.Any();
        }
    }

    /// <inheritdoc cref="IOrderCouponService" />
    public sealed class OrderCouponService : IOrderCouponService
    {
        /// <summary>
        /// Coupons are kept as one comma-separated string under this external data key.
        /// </summary>
        private const string CouponsKey = "sailplay-coupons";
        private readonly ISafeExternalDataService _externalDataService;
        private readonly ICredentials _credentials;

        public OrderCouponService(ISafeExternalDataService externalDataService, ICredentials credentials)
        {
            _externalDataService = externalDataService;
            _credentials = credentials;
        }

        public string AddCoupon(IOrder order, string coupon, IOperationService operationService)
        {
            // The duplicate check ignores case: with "ABC" stored, adding "abc" writes nothing and
            // still returns "abc".
            var coupons = GetCoupons(order).ToList();
            if (!coupons.Contains(coupon, StringComparer.OrdinalIgnoreCase))
            {
                coupons.Add(coupon);
                operationService.AddOrderExternalData(CouponsKey, string.Join(",", coupons), false, operationService.GetOrderById(order.Id), _credentials);
            }

            return coupon;
        }

        /// <summary>
        /// Missing external data yields an empty sequence, and empty entries between commas are
        /// dropped.
        /// </summary>
        public IEnumerable<string> GetCoupons(IOrder order) =>
            (_externalDataService.SafeGetExternalData(CouponsKey, order) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <inheritdoc cref="ISailPlayAttributesService" />
    public sealed class SailPlayAttributesService : ISailPlayAttributesService
    {
        /// <summary>
        /// A single order is never marked as split and has no ChildOrders.
        /// </summary>
        public OrderAttributes GetOrderAttributes(IOrder order) => new OrderAttributes { IsOrderSplit = false };

        /// <summary>
        /// Lists each order as "Number:Id", joined with commas, for example
        /// "12:&lt;guid&gt;,13:&lt;guid&gt;".
        /// </summary>
        public OrderAttributes GetClosedOrderAttributes(IEnumerable<IOrder> orders) => new OrderAttributes
        {
            ChildOrders = string.Join(",", orders.Select(order => $"{order.Number}:{order.Id}")),
            IsOrderSplit = true
        };
    }
}
