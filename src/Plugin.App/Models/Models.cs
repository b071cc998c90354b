using System;
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Plugin.App.Enums;

namespace Plugin.App.Models
{
    /// <summary> Настройки отправки номенклатуры </summary>
    public class ProductSendSettings
    {
        public bool SendingById { get; set; }
        public string Brand { get; set; }
    }

    /// <summary> Разделенный заказ, отправляемый в SailPlay одной покупкой </summary>
    public class SailPlayOrder
    {
        public Guid ParentOrderId { get; set; }
        public Guid[] ChildOrderIds { get; set; } = Array.Empty<Guid>();
        public List<CartItem> Products { get; set; }
        public Guid CheckInGuest { get; set; }
        public decimal SailPointDiscount { get; set; }
        public string SailPlayOrderNumber { get; set; }
        public OrderAttributes Attributes { get; set; }
    }

    /// <summary> Атрибуты заказа для SailPlay </summary>
    public class OrderAttributes
    {
        public string ChildOrders { get; set; }
        public bool IsOrderSplit { get; set; }
    }

    /// <summary> Скидка SailPlay, примененная к заказу </summary>
    public class AppliedDiscount
    {
        public decimal Sum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    /// <summary> Предложение (акция) для гостя </summary>
    public class PreferenceItem
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
        public string Id { get; set; }
        public string PromoCode { get; set; }
    }

    /// <summary> Параметры открытия окна лояльности </summary>
    public class WindowOptions
    {
        public OpenKind OpenKind { get; set; }
    }
}
