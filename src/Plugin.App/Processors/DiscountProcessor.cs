/*
 * Defines a discount payment type that cannot be added by hand. Its only real check runs in
 * CollectData, which refuses a payment whose data context carries blank custom data. The payment,
 * return, cancel and edit callbacks do nothing, so taking or refunding this type does no outside
 * work here. Silent payment is always reported as possible.
 */
using System;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Класс, реализующий <see cref="IPaymentProcessor"/>.
    /// Платежный тип скидки SailPlay, который не может быть добавлен вручную.
    /// </summary>
    [Precreation]
    public sealed class DiscountProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Ключ для дисконта
        /// </summary>
        public const string DiscountSystemKey = "sp_discount";

        /// <summary>
        /// Имя системы оплаты
        /// </summary>
        public const string DiscountSystemName = "Discount (SailPlay)";

        /// <inheritdoc />
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        /// <summary>
        /// Both values come from the public constants, so other code can match this payment type by
        /// the same key and name.
        /// </summary>
        public string PaymentSystemKey => DiscountSystemKey;

        public string PaymentSystemName => DiscountSystemName;

        public override object InitializeLifetimeService()
        {
            // In .NET remoting a null lease means an unlimited lifetime, so the remote proxy of
            // this object is not collected while the host still calls it.
            return null;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Blank or whitespace-only custom data is treated as a manual addition and
                // refused. Any non-blank string passes with no further check of its content.
                if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                {
                    throw new PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.", false);
                }
            }
            catch (PaymentActionFailedException)
            {
                // Rethrown unchanged so the refusal reaches the caller and is not caught by the
                // general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged. CollectData then returns normally, so the
                // payment proceeds.
                Log.Error(ex, ex.Message);
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }


        /// <summary>
        /// Always returns false and does not look at the order, item or context.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        /// <summary>
        /// Always true, whatever the sum or order. PaySilently below does nothing with the sum.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) { }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { }
    }
}
