/*
 * Translates host products, groups and order items into the names, SKUs and cart lines sent to
 * SailPlay. Names get the configured brand as a prefix. SKUs are the host Id, or else the product
 * number or group name, depending on sendingById. The cart is built from the filtered order items,
 * with any SailPlay discount added back into each price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Plugin.App.Constants;
using Plugin.App.Models;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions.SailPlay
{
    /// <summary> Номенклатура и корзина в терминах SailPlay </summary>
    public static class SailPlayExtensions
    {
        public static string GetSailPlayProductName(this IProduct product, ProductSendSettings settings) => WithBrand(product.Name, settings);

        public static string GetSailPlayProductGroupName(this IProductGroup group, ProductSendSettings settings) => WithBrand(group.Name, settings);

        /// <summary>
        /// With sendingById the SKU is the Guid's default string form; otherwise products use
        /// Number and groups use Name.
        /// </summary>
        public static string GetSailPlayProductSku(this IProduct product, bool sendingById) => sendingById ? product.Id.ToString() : product.Number;

        public static string GetSailPlayProductGroupSku(this IProductGroup group, bool sendingById) => sendingById ? group.Id.ToString() : group.Name;

        /// <summary> Позиции заказа, которые уходят в корзину SailPlay, по порядку номеров корзины </summary>
        public static List<IOrderProductItem> GetCartItems(this IEnumerable<IOrderRootItem> items) =>
            items.OfType<IOrderProductItem>().Where(item => !item.Deleted && item.Product.Name != SailPlayConstants.CommentProductName).ToList();

        /// <summary> Корзина SailPlay; скидка SailPlay возвращается в цену позиции, чтобы не учесть ее дважды </summary>
        public static List<CartItem> GetCart(this IEnumerable<IOrderRootItem> items, ProductSendSettings settings, IReadOnlyDictionary<Guid, decimal> discountSumByOrderItemId)
        {
            // Num counts only the filtered items, starting from 1, so deleted items and the
            // comment item leave no gaps. An item with a ResultSum of 315 and a SailPlay discount
            // of 35 is sent at 350, and a null dictionary adds nothing.
            return items.GetCartItems()
                .Select((item, index) => new CartItem
                {
                    Num = index + 1,
                    Sku = item.Product.GetSailPlayProductSku(settings.SendingById),
                    Quantity = item.Amount,
                    Price = item.ResultSum + (discountSumByOrderItemId != null && discountSumByOrderItemId.TryGetValue(item.Id, out var discount) ? discount : 0)
                })
                .ToList();
        }

        /// <summary>
        /// A blank brand leaves the name unchanged, while brand "B" turns "Soup" into "B Soup".
        /// </summary>
        private static string WithBrand(string name, ProductSendSettings settings) =>
            string.IsNullOrWhiteSpace(settings.Brand) ? name : $"{settings.Brand} {name}";
    }
}
