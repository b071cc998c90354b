/*
 * Declares the service contracts the plug-in's parts resolve. They cover windows and navigation,
 * the order's guest, loyalty calculation and purchases, SailPlay guests and check-in, and
 * nomenclature upload. They also cover the guest comment product, the SailPlay discount and
 * payments, coupons, order attributes, input validation, quick check-in, delivery orders and
 * diagnostics. Many methods take the host's IOrder, and those that change an order also take an
 * IOperationService to act through. IOrderService declares no members.
 */
using System;
using System.Collections.Generic;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Services.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    /// <summary> Окна плагина </summary>
    public interface IViewService
    {
        void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order);
        void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions options);
        void ShowSailPlayConfigurator(IViewManager viewManager);
        void NavigateToLoyalty(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order);
        /// <summary>
        /// This method and the two after it take an Action&lt;Exception&gt; onError, unlike
        /// NavigateToLoyalty and NavigateToAnonymousPromocode.
        /// </summary>
        void NavigateToGuestCheckin(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);
        void NavigateToRegistrationDialog(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);
        void NavigateToNewCardDialog(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError);
        void NavigateToAnonymousPromocode(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order);
    }

    /// <summary> Гость заказа iikoFront </summary>
    public interface IOrderUserService
    {
        string GetUserPhone(IOrder order);
        string GetUserCard(IOrder order);
        UserData GetUserData(IOrder order, bool forceRefreshCache = false);
        void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService);
        /// <summary>
        /// operationService is optional and defaults to null.
        /// </summary>
        IClient GetOrderClient(IOrder order, IOperationService operationService = null);
    }

    /// <summary> Баллы, расчет и покупки SailPlay </summary>
    public interface ILoyaltySailPlayService
    {
        void AddOrUpdatePayments(IOrder order, IOperationService operationService);
        /// <summary>
        /// isSplit defaults to false, and GetParentProvisionalPoints takes only an order id, so a
        /// parent's points can be read without its IOrder.
        /// </summary>
        void AddProvisionalPoints(decimal points, IOrder order, bool isSplit = false);
        decimal GetParentProvisionalPoints(Guid orderId);
        decimal GetProvisionalPoints(IOrder order);
        Dictionary<CalcParam, object> GetCalcParameters(IOrder order);
        /// <summary>
        /// forceRequestTimeout is nullable, and null leaves the timeout to the implementation.
        /// </summary>
        CalcData GetCalc(IOrder order, int? forceRequestTimeout = null);
        decimal GetPointsMax(IOrder order);
        /// <summary>
        /// The status type is nested in LoyaltySailPlayService, and the example session compares it
        /// with PromocodeStatus.Ok before adding a coupon; phone is optional.
        /// </summary>
        LoyaltySailPlayService.PromocodeStatus CheckPromocode(string promocode, string phone = null);
        /// <summary>
        /// These two return the response content of deleting the order's purchase and of sending
        /// it.
        /// </summary>
        DeletedPurchaseResponceContent DeleteOrder(IOrder order);
        PurchaseResponceContent SendOrder(IOrder order);
        /// <summary>
        /// Takes a single user id: a UserIdParam kind paired with its value.
        /// </summary>
        List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam);
    }

    /// <summary> Гости SailPlay </summary>
    public interface ISailPlayUserService
    {
        UserData GetUserData(string card);
        UserData GetUserDataByPhone(string phone);
        /// <summary>
        /// Creates a guest from a phone and a card, while EnsureGuestCreated works from an order
        /// and reports the outcome as a bool.
        /// </summary>
        UserData CreateGuest(string phone, string card);
        bool EnsureGuestCreated(IOrder order);
        /// <summary>
        /// Check-in can be started and cancelled by card or by phone, and each combination has its
        /// own method.
        /// </summary>
        void StartCheckInByCard(string card);
        void StartCheckInByPhone(string phone);
        void CancelCheckInByCard(string card);
        void CancelCheckInByPhone(string phone);
    }

    /// <summary> Номенклатура SailPlay </summary>
    public interface ISailPlayBasketService
    {
        ProductSendSettings GetSendingSettings();
        void UpdateBrandName();
        void SendNomenclature();
    }

    /// <summary> Блюдо с информацией о госте в заказе </summary>
    public interface IOrderProductCommentService
    {
        void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);
        void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService);
    }

    /// <summary> Скидка SailPlay в заказе </summary>
    public interface IOrderDiscountService
    {
        /// <summary>
        /// The discount type name, which is the form GetAppliedSailPlayDiscount in OrderExtensions
        /// uses to filter order discounts.
        /// </summary>
        string DiscountName { get; }
        decimal GetSailPlayDiscount(IOrder order, CalcData calc);
        /// <summary>
        /// Takes the cart along with the discount amount; force defaults to false.
        /// </summary>
        void UpdateDiscount(IOrder order, Cart cart, decimal discount, IOperationService operationService, bool force = false);
        void DeleteDiscount(IOrder order, IOperationService operationService);
        decimal GetOrderDiscount(IOrder order);
    }

    /// <summary> Оплаты SailPlay в заказе </summary>
    public interface IOrderPaymentService
    {
        IPaymentType GetPointPaymentType();
        IPaymentType GetDiscountPaymentType();
        decimal GetPointsCount(IOrder order);
    }

    /// <summary> Промокоды заказа </summary>
    public interface IOrderCouponService
    {
        string AddCoupon(IOrder order, string coupon, IOperationService operationService);
        IEnumerable<string> GetCoupons(IOrder order);
    }

    /// <summary> Атрибуты заказа для SailPlay </summary>
    public interface ISailPlayAttributesService
    {
        OrderAttributes GetOrderAttributes(IOrder order);
        OrderAttributes GetClosedOrderAttributes(IEnumerable<IOrder> orders);
    }

    /// <summary> Проверка вводимых значений </summary>
    public interface IValidateService
    {
        bool QuickCheckin(string scannedCode);
        bool Phone(string phoneNumber);
        bool Card(string cardNumber);
        /// <summary>
        /// This overload takes an extra string, the same type as
        /// SailPlayPluginConfig.RangeCountCharCardNumber.
        /// </summary>
        bool Card(string cardNumber, string rangeCountChar);
    }

    /// <summary> Быстрый чекин по коду </summary>
    public interface IQuickCheckinService
    {
        /// <summary>
        /// Returns whether the code was handled, and receives everything needed to navigate from
        /// hostScreen in the same call.
        /// </summary>
        bool TryHandleAndNavigate(string code, IOrder order, IViewManager viewManager, IOperationService operationService, IScreen hostScreen);
    }

    /// <summary> Лояльность в заказах доставки </summary>
    public interface IDeliveryOrderCheckinService
    {
        /// <summary>
        /// Accepts only delivery orders.
        /// </summary>
        void TryApplyLoyaltyToDelivery(IDeliveryOrder order);
    }

    /// <summary> Разделенные заказы </summary>
    public interface IOrderService
    {
    }

    /// <summary> Диагностика плагина для сервиса мониторинга </summary>
    public interface IDiagnosticService
    {
        /// <summary>
        /// Each item carries a DiagnosticKey, a Success flag and a Description, as the diag command
        /// prints them.
        /// </summary>
        IEnumerable<TerminalMonitoring.Sdk.Models.DiagnosticItem> GetDiagnosticItems();
    }
}
