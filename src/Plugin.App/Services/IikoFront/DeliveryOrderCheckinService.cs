/*
 * Turns loyalty marker products in a delivery order into SailPlay actions. A product whose name
 * contains "promo:" carries a promocode, and one containing "Списать баллы" asks for a points
 * write-off. TryApplyLoyaltyToDelivery checks each marker against a flag in the order's external
 * data so that an already handled marker is not applied again. It then applies the marker and, if
 * anything was applied, refreshes the loyalty payments. Helpers re-read the order by id before
 * editing it, and promocode results are shown by setting or clearing the delivery's problem status
 * and comment.
 */
using Autofac;
using Newtonsoft.Json;
using Plugin.App.Constants;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using Plugin.Sdk.Extensions;
using System.Collections.Immutable;
using Resto.Front.Api.Data.View;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Для ДОСТАВКИ лояльность происходит через товары.
    /// </summary>
    public class DeliveryOrderCheckinService : IDeliveryOrderCheckinService
    {
        /// <summary>
        /// Название дополнительного внешнего поля для хранения статуса удаления товара списания.
        /// </summary>
        public string WriteOffProductRemovalStatusKey => "DeletedWriteOffProduct";

        /// <summary>
        /// Название дополнительного внешнего поля для хранения статуса удаления товара-скидки.
        /// </summary>
        public string PromocodeProductRemovalStatusKey => "DeletedPromocodeProduct";
        /// <summary>
        /// Matched with Contains, so any product whose name includes this text counts as a
        /// write-off request.
        /// </summary>
        public string WriteOffProductName => "Списать баллы";
        /// <summary>
        /// Marker text inside a product name; the rest of the name, trimmed, is the promocode, e.g.
        /// "promo: ABC" gives "ABC".
        /// </summary>
        public string PromocodeProductName => "promo:";

        private readonly IOperationService _operationService;

        private readonly ISafeExternalDataService _externalDataService;

        private readonly ISailPlayUserService _sailPlayUserService;

        private readonly IOrderCouponService _orderCouponService;

        private readonly ICredentials _credentials;

        private readonly ILifetimeScope _scope;

        private readonly ILogger _logger;

        public DeliveryOrderCheckinService(IOperationService operationService,
            ISafeExternalDataService externalDataService,
            ISailPlayUserService sailPlayUserService,
            IOrderCouponService orderCouponService,
            ICredentials credentials,
            ILifetimeScope scope,
            ILogger logger)
        {
            _operationService = operationService;
            _externalDataService = externalDataService;
            _sailPlayUserService = sailPlayUserService;
            _orderCouponService = orderCouponService;
            _credentials = credentials;
            _scope = scope;
            _logger = logger;
        }

        /// <summary>
        /// Resolved from the Autofac lifetime scope on every access instead of being held in a
        /// field.
        /// </summary>
        private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        /// <summary>
        /// Удаляет продукт из заказа.
        /// </summary>
        /// <param name="productName">Имя продукта для удаления.</param>
        /// <param name="order">Текущий заказ.</param>
        public void DeleteProductFromOrder(string productName, IDeliveryOrder order)
        {
            // обновить состояние заказа, если товар из него ранее был удален
            // иначе ошибка: Можно удалить только позиции, не входящие в расчет (не напечатанные на кухне)
            order = _operationService.GetDeliveryOrderById(order.Id);

            // Picks the first product item whose name contains the given text; an item with a null
            // Product counts as no match.
            var promoProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x =>
                x.Product?.Name.Contains(productName) ?? false);

            // Nothing to do when no such item exists or it is already marked deleted.
            if (promoProduct == null || promoProduct.Deleted)
            {
                return;
            }

            // A status equal to the enum default goes through the plain item delete; any other
            // status takes the printed-item removal path below.
            if (promoProduct.Status == default(OrderItemStatus))
            {
                // UI элемент не обновляется
                _operationService.DeleteOrderItem(order, promoProduct, _credentials);

                _logger.Information("Для заказа доставки {Num}:{Id} было успешно удалено блюдо {Product}",
                    order.Number, order.Id, promoProduct.Product.Name);
            }
            else
            {
                // Collects every matching product item, not just the first, so all copies of the
                // marker are removed in one call.
                var productList = order.Items.OfType<IOrderRootItem>()
                    .Where(item => item is IOrderProductItem product && product.Product?.Name.Contains(productName) == true)
                    .ToList();

                // Takes the last active removal type whose write-off type is the enum default;
                // Last throws InvalidOperationException if none match, and that exception reaches
                // the caller.
                var removalType = _operationService.GetActiveRemovalTypes()
                    .Last(rt => rt.WriteoffType.Equals(default(WriteoffType)));

                _operationService.DeletePrintedOrderItems(
                    comment: "Удаление блюда для комментария",
                    options: WriteoffOptions.Auto(removalType),
                    order: order,
                    items: productList,
                    _credentials);

                _logger.Information("Для заказа доставки {Num}:{Id} было успешно удалено блюдо {Product}",
                    order.Number, order.Id, promoProduct.Product.Name);
            }
        }

        /// <summary>
        /// Применяет лояльность к заказу доставки, если это необходимо.
        /// </summary>
        /// <param name="order">Заказ доставки для проверки.</param>
        public void TryApplyLoyaltyToDelivery(IDeliveryOrder order)
        {
            // Set when either marker is applied, so payments are recalculated only once after both
            // checks.
            bool needToUpdatePayments = false;
            var promocode = GetPromocodeFromProduct(order);

            if(!string.IsNullOrEmpty(promocode))
            {
                // The flag holds "False" after a successful apply, or the promocode that last
                // failed. Work is repeated only when neither matches, e.g. stored "ABC" with
                // product "promo: XYZ" retries, but stored "ABC" with "promo: ABC" does not.
                var promocodePropertyValue = _externalDataService.SafeGetExternalData(PromocodeProductRemovalStatusKey, order);
                if(promocodePropertyValue != false.ToString() && promocodePropertyValue != promocode)
                {
                    needToUpdatePayments = true;
                    ApplyDeliveryPromocode(order, promocode);
                }
            }

            if (HasWriteoffProduct(order))
            {
                // Only "False" blocks the write-off, and ApplyDeliveryWriteOff writes it once
                // points have been applied.
                var writeoffPropertyValue = _externalDataService.SafeGetExternalData(WriteOffProductRemovalStatusKey, order);
                if (writeoffPropertyValue != false.ToString())
                {
                    needToUpdatePayments = true;
                    ApplyDeliveryWriteOff(order);
                }
            }

            // A failure while updating payments is logged at Debug level and swallowed, so the
            // caller never sees it.
            if(needToUpdatePayments)
            {
                try
                {
                    LoyaltyService.AddOrUpdatePayments(order,_operationService);
                }
                catch (Exception ex)
                {
                    _logger.Debug("Не удалось обновить бонусы в заказе доставки {Num}:{Id}, ошибка: {ErMsg}",
                        order.Number, order.Id, ex.Message);
                }
            }
        }

        /// <summary>
        /// Needs a client identity: the main phone is preferred, then the card number. If there is
        /// neither, the method returns before writing the flag, so a later call tries again.
        /// </summary>
        private void ApplyDeliveryWriteOff(IDeliveryOrder order)
        {
            string phone = order.Client.Phones?.FirstOrDefault(x => x.IsMain)?.Value;
            var card = order.Client.CardNumber;

            if (!string.IsNullOrEmpty(phone))
            {
                _sailPlayUserService.GetUserDataByPhone(phone);
            }
            else if (!string.IsNullOrEmpty(card))
            {
                _sailPlayUserService.GetUserData(card);
            }
            else
            {
                return;
            }

            // обновить состояние заказа, если товар из него ранее был удален
            // иначе ошибка: Можно удалить только позиции, не входящие в расчет (не напечатанные на кухне)
            order = _operationService.GetDeliveryOrderById(order.Id);

            // The largest number of points the service allows for this order is added as
            // provisional points.
            decimal maxPayments = LoyaltyService.GetPointsMax(order);
            LoyaltyService.AddProvisionalPoints(maxPayments, order, false);

            _logger.Information("Для заказа доставки {Num}:{Id} было применено {Points} баллов к списанию", order.Number, order.Id, maxPayments);

            // Marks the write-off as done so later calls of TryApplyLoyaltyToDelivery skip it.
            _externalDataService.SafeSetExternalData(WriteOffProductRemovalStatusKey, false.ToString(), order, false);
        }

        /// <summary>
        /// Validates the promocode and then either adds it as a coupon and clears a promocode
        /// problem, or marks the delivery as a problem with a message for the status returned.
        /// </summary>
        private void ApplyDeliveryPromocode(IDeliveryOrder order, string promocode)
        {
            try
            {
                var status = LoyaltyService.CheckPromocode(promocode);
                if (status == LoyaltySailPlayService.PromocodeStatus.Ok)
                {
                    _orderCouponService.AddCoupon(order, promocode, _operationService);
                    UnmarkDeliveryAsPromocodeProblem(order);

                    _logger.Information("Для заказа доставки {Num}:{Id} был применён промокод: {Promocode}", order.Number, order.Id, promocode);
                }
                else if (status == LoyaltySailPlayService.PromocodeStatus.NotFound)
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не был найден.", order);
                }
                else if (status == LoyaltySailPlayService.PromocodeStatus.NotAvailable)
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не доступен.", order);
                }
                else
                {
                    MarkDeliveryAsProblem($"Промокод {promocode} не удалось добавить.", order);
                }
                // Stores "False" on success or the promocode itself on any other status. If an
                // exception is thrown earlier, nothing is stored and the code is checked again on
                // the next call.
                _externalDataService.SafeSetExternalData(PromocodeProductRemovalStatusKey, status == LoyaltySailPlayService.PromocodeStatus.Ok ? false.ToString() : promocode, order, false);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // В iiko 8.0.8093 возникает ошибка при открытии окна деталей доставки, этот код будет выполняться в Xaml.CameBackFromViewAction
                // Ошибка отправки потока: нет получателя. (Исключение из HRESULT: 0x80131509)
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed, leaving the flag unwritten.
                _logger.WithoutSentry().Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Clears the problem state only when its comment mentions "Промокод", matching the
        /// messages written by ApplyDeliveryPromocode, so problems set for other reasons stay.
        /// </summary>
        private void UnmarkDeliveryAsPromocodeProblem(IDeliveryOrder order)
        {
            // обновить состояние заказа, если товар из него ранее был удален
            // иначе ошибка: Можно удалить только позиции, не входящие в расчет (не напечатанные на кухне)
            order = _operationService.GetDeliveryOrderById(order.Id);

            if (order.ProblemComment?.Contains("Промокод") == true)
            {
                // Status and comment are changed in one edit session and submitted together.
                var editSession = _operationService.CreateEditSession();
                editSession.ChangeDeliveryProblemStatus(false, order);
                editSession.ChangeDeliveryProblemComment(string.Empty, order);
                _operationService.SubmitChanges(editSession, _credentials);

                _logger.Information("С заказа доставки {Num}:{Id} снят статус проблемного т.к. был применён корректный промокод", order.Number, order.Id);
            }
        }

        /// <summary>
        /// Overwrites any existing problem comment with the given text and sets the problem flag.
        /// </summary>
        private void MarkDeliveryAsProblem(string comment, IDeliveryOrder order)
        {
            // обновить состояние заказа, если товар из него ранее был удален
            // иначе ошибка: Можно удалить только позиции, не входящие в расчет (не напечатанные на кухне)
            order = _operationService.GetDeliveryOrderById(order.Id);

            var editSession = _operationService.CreateEditSession();
            editSession.ChangeDeliveryProblemStatus(true, order);
            editSession.ChangeDeliveryProblemComment(comment, order);
            _operationService.SubmitChanges(editSession, _credentials);
        }

        /// <summary>
        /// Scans every item, including ones marked deleted, and dereferences Product without a null
        /// check, unlike DeleteProductFromOrder.
        /// </summary>
        public bool HasWriteoffProduct(IDeliveryOrder order)
        {
            foreach (var item in order.Items)
            {
                if (item is IOrderProductItem product && product.Product.Name.Contains(WriteOffProductName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the code from the first matching product, or null if none matches. Replace
        /// removes every occurrence of the marker, not just the leading one.
        /// </summary>
        public string GetPromocodeFromProduct(IDeliveryOrder order)
        {
            foreach (var item in order.Items)
            {
                if (item is IOrderProductItem product && product.Product.Name.Contains(PromocodeProductName))
                {
                    var promoName = product.Product.Name;
                    return promoName.Replace(PromocodeProductName, "").Trim();
                }
            }
            return null;
        }
    }
}
