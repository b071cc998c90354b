/*
 * Extension methods that keep the plug-in's per-order data and derive loyalty figures from orders.
 * The parent id of a split order and the check-in type are read and written through
 * ISafeExternalDataService, and the parent id falls back to ILocalCacheService. The by-hand flag
 * is written through IOperationService on a freshly read order. The remaining methods total the
 * SailPlay discount already on an order and divide a points amount across several orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Enums;
using Plugin.App.Helpers;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class TimeExtensions
    {
        /// <summary>
        /// For example, 5.Seconds() is a five-second TimeSpan.
        /// </summary>
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
    }

    /// <summary> Данные SailPlay, хранимые в заказе </summary>
    public static class OrderExtensions
    {
        /// <summary> Ключ внешних данных с Id родительского заказа разделенного заказа </summary>
        public const string _extDataKey = "sailplay-parent-order";

        private const string CheckInTypeKey = "sailplay-checkin-type";
        private const string CheckInByHandKey = "sailplay-checkin-by-hand";

        public static Guid? GetParentId(this IOrder order, ISafeExternalDataService externalDataService, ILocalCacheService localCacheService)
        {
            // A missing or unparseable external value falls through to the local cache instead of
            // failing.
            if (Guid.TryParse(externalDataService.SafeGetExternalData(_extDataKey, order), out var parentId))
            {
                return parentId;
            }

            var cachedId = localCacheService.Get<Guid>(_extDataKey, order.Id);
            // A cached Guid.Empty is reported as having no parent.
            return cachedId == Guid.Empty ? null : cachedId;
        }

        public static CheckInType GetCheckinType(this IOrder order, string phone, string card, ISafeExternalDataService externalDataService, ILogger logger)
        {
            // A stored value wins only if it parses as a CheckInType other than Unknown. Otherwise
            // a non-blank card gives Card, then a non-blank phone gives Phone, and anything else
            // gives Unknown.
            if (Enum.TryParse(externalDataService.SafeGetExternalData(CheckInTypeKey, order), out CheckInType checkInType) && checkInType != CheckInType.Unknown)
            {
                return checkInType;
            }

            if (!string.IsNullOrWhiteSpace(card))
            {
                return CheckInType.Card;
            }

            return string.IsNullOrWhiteSpace(phone) ? CheckInType.Unknown : CheckInType.Phone;
        }

        public static void SetCheckInType(this IOrder order, CheckInType checkInType, ISafeExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SafeSetExternalData(CheckInTypeKey, checkInType.ToString(), order, false);
            logger.Information("Заказ {Number}:{Id}. Тип чекина: {CheckInType}", order.Number, order.Id, checkInType);
        }

        public static void SetCheckInByHand(this IOrder order, bool byHand, IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            try
            {
                // Writes byHand as "True" or "False" on a freshly read copy of the order; any
                // exception is logged and swallowed, so callers never see a failure.
                operationService.AddOrderExternalData(CheckInByHandKey, byHand.ToString(), false, operationService.GetOrderById(order.Id), credentials);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Заказ {Number}:{Id}. Не удалось сохранить способ чекина: {ErMsg}", order.Number, order.Id, ex.Message);
            }
        }

        public static AppliedDiscount GetAppliedSailPlayDiscount(this IOrder order, string discountName)
        {
            // Several discounts of this type are merged into one result, and when there are none
            // the result is null rather than a zero discount.
            var discounts = order.Discounts.Where(item => item.DiscountType.Name == discountName).ToList();
            if (!discounts.Any())
            {
                return null;
            }

            // Per-item sums from all matching discounts are added by item id, so an item
            // discounted 10 by one and 5 by another maps to 15.
            return new AppliedDiscount
            {
                Sum = discounts.Sum(item => item.Sum),
                DiscountSumByOrderItemId = discounts
                    .SelectMany(item => item.DiscountSums)
                    .GroupBy(pair => pair.Key)
                    .ToDictionary(group => group.Key, group => group.Sum(pair => pair.Value))
            };
        }

        public static string GetOrderNum(this IOrder order) => OrderNumSailPlayHelper.GetOrderNum(order);

        /// <summary> Распределяет баллы по заказам пропорционально их суммам, остаток - последнему </summary>
        public static Dictionary<Guid, decimal> GetPointToOrders(this IEnumerable<IOrder> orders, decimal points)
        {
            var list = orders.ToList();
            var total = list.Sum(order => order.ResultSum);
            var result = new Dictionary<Guid, decimal>();
            // Points are floored first, so fractions of a point are never handed out.
            var rest = Math.Floor(points);

            for (var i = 0; i < list.Count; i++)
            {
                // Each order except the last gets floor(points × its ResultSum / total), capped at
                // what remains, and the last order takes the rest. For example, 100.7 points over
                // sums of 300 and 100 gives 75 and 25. If total is zero or negative the first
                // order takes everything and the others get 0; an empty sequence gives an empty
                // dictionary.
                var share = i == list.Count - 1 || total <= 0
                    ? rest
                    : Math.Min(rest, Math.Floor(points * list[i].ResultSum / total));
                result[list[i].Id] = share;
                rest -= share;
            }

            return result;
        }
    }
}
