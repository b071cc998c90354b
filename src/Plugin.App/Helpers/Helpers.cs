using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Helpers
{
    /// <summary> Номер заказа в SailPlay </summary>
    public static class OrderNumSailPlayHelper
    {
        /// <summary> Номер заказа в SailPlay: один для расчета, покупки и удаления, уникальный в заведении </summary>
        public static string GetOrderNum(IOrder order) => $"{order.Number}-{order.Id:N}";

        /// <summary> Номер заказа из шести цифр </summary>
        public static string GetSailPlayNumber(string orderNumber)
        {
            var number = orderNumber.PadLeft(6, '0');
            return number.Substring(number.Length - 6);
        }
    }

    public static class LogHelper
    {
        public static void LogAppliedDiscounts(ILogger logger, IOperationService operationService, IOrderDiscountService discountService,
            IOrderPaymentService paymentService, IOrder order, decimal discount, decimal points)
        {
            order = operationService.GetOrderById(order.Id);
            logger.Information("Заказ {Number}:{Id}. Скидка SailPlay {Discount} (в заказе {OrderDiscount}), баллы {Points} (в оплатах {PaidPoints})",
                order.Number, order.Id, discount, discountService.GetOrderDiscount(order), points, paymentService.GetPointsCount(order));
        }
    }
}
