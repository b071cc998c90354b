// Stand-in for iikoFront's plug-in API (Resto.Front.Api): its interfaces and types, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeStorned = false);
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrderStub order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void DeleteOrderItem(IOrderStub order, IOrderProductItemStub item, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrderStub order, IEnumerable<IOrderRootItem> items, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order, ICredentials credentials);
        void AddClientToOrder(IOrderStub order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrderStub order, IClient client, ICredentials credentials);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operation, IViewManager viewManager)> editor);
        NeedToSplitOrderBeforePaymentResult NeedToSplitOrderBeforePayment(IOrder order);

        IClient GetClientById(Guid clientId);
        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields);
        IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        void ChangeClientName(string name, IClient client, ICredentials credentials);
        void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials);

        ITerminal GetHostTerminal();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IProduct> GetProductsByHostRestraunt();
        IReadOnlyList<IProductGroup> GetProductGroupsByHostRestaurant();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        ICredentials AuthenticateByPin(string pin);
        IUser GetUser(ICredentials credentials);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);

        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operation, IViewManager viewManager)> callback);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        void AddNotificationMessage(string message);
        void AddErrorMessage(string message);
        void AddWarningMessage(string message);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<(IOrder order, Guid sessionId, IUser user)> OrderStorned { get; }
        IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
        IObservable<(IOrder order, IUser user, IOperationService operation, IViewManager viewManager)> BeforeOrderBill { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operation, IViewManager viewManager)> BeforeDoCheque { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IHandlerList<(string barcode, IOrder order, IOperationService operationService, IViewManager viewManager), bool> OrderEditBarcodeScanned { get; }
        IHandlerList<Guid, BillCheque> BillChequePrinting { get; }
    }

    // Notifications whose handlers answer the host (the first "true" wins, or every answer is used).
    public interface IHandlerList<TArgs, TResult>
    {
        IDisposable Subscribe(Func<TArgs, TResult> handler);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IReceiptPrinter { }

    public enum CheckSplitRequiredResult { NotRequired = 0, Required = 1 }

    public sealed class NeedToSplitOrderBeforePaymentResult
    {
        public NeedToSplitOrderBeforePaymentResult(CheckSplitRequiredResult result) => CheckSplitRequiredResult = result;
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IOrder TryGetOrderById(this IOperationService os, Guid orderId)
        {
            try { return os.GetOrderById(orderId); }
            catch (EntityNotFoundException) { return null; }
        }

        public static IDeliveryOrder GetDeliveryOrderById(this IOperationService os, Guid orderId) =>
            os.GetOrderById(orderId) as IDeliveryOrder ?? throw new EntityNotFoundException(orderId, "Delivery order {0} not found", orderId);

        public static IClient TryGetClientById(this IOperationService os, Guid clientId)
        {
            try { return os.GetClientById(clientId); }
            catch (EntityNotFoundException) { return null; }
        }

        public static IClient TryGetClientByPhone(this IOperationService os, string phone, ICredentials credentials) =>
            string.IsNullOrWhiteSpace(phone) ? null
                : (os.SearchClients(phone, credentials, SearchType.All, ClientFields.Phone) is { Count: > 0 } found ? found[0] : null);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { Guid Id { get; } }
    public interface IOrderProductItemStub { Guid Id { get; } }
}

namespace Resto.Front.Api.Editors
{
    // Collects changes; IOperationService.SubmitChanges applies them in order.
    public interface IEditSession
    {
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order);
        void ChangeOrderItemComment(string comment, IOrderProductItemStub item, IOrderStub order);
        void DeleteOrderItem(IOrderProductItemStub item, IOrderStub order);
        void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrderStub order, IReadOnlyDictionary<Guid, decimal> sumByOrderItemId = null);
        void DeleteDiscount(IDiscountItem discountItem, IOrderStub order);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
        void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrderStub order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrderStub order);
        void ChangeDeliveryProblemStatus(bool isProblem, IOrderStub order);
        void ChangeDeliveryProblemComment(string comment, IOrderStub order);
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum OrderItemStatus { Added, PrintedNotCooking }
    public enum WriteoffType { None, Cafe, Waste }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        Guid LastChangedTerminalId { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        bool WasPrepaid { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IClient Client { get; }
        string OriginName { get; }
        string ProblemComment { get; }
        bool IsProblem { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderProductItemStub
    {
        new Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        OrderItemStatus Status { get; }
        string Comment { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
        decimal Sum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSums { get; }
    }

    public interface IRemovalType
    {
        Guid Id { get; }
        string Name { get; }
        WriteoffType WriteoffType { get; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType) => RemovalType = removalType;
        public IRemovalType RemovalType { get; }
        public static WriteoffOptions Auto(IRemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        string PaymentSystemKey { get; }
        bool IsExternal { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsExternal { get; }
        bool IsProcessed { get; }
        string CustomData { get; }
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        int Number { get; }
    }

    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsAdmin { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        bool IsActive { get; }
        IProductGroup TryGetParent();
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IProductGroup TryGetParent();
        IReadOnlyList<IProduct> TryGetChildProducts();
        IReadOnlyList<IProductGroup> TryGetChildGroups();
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone
    {
        bool IsMain { get; }
        string Value { get; }
    }

    public interface IEmail
    {
        bool IsMain { get; }
        string Value { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
        IReadOnlyList<IPhone> Phones { get; }
        IReadOnlyList<IEmail> Emails { get; }
    }

    public class PhoneDto
    {
        public bool IsMain { get; set; }
        public string PhoneValue { get; set; }
    }

    public class EmailDto
    {
        public bool IsMain { get; set; }
        public string EmailValue { get; set; }
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { All }

    [Flags]
    public enum ClientFields { Phone = 1, CardNumber = 2 }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement BeforeFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IScreen { }
    public interface IOrderEditScreen : IScreen { IOrder Order { get; } }
    public interface IOrderPayScreen : IScreen { IOrder Order { get; } }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
        string ShowInputDialog(string title);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, string format, params object[] args) : base(string.Format(format, args)) => Id = id;
        public Guid Id { get; }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }
}
