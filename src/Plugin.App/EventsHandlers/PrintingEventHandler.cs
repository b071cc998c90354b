/*
 * Hooks SailPlay loyalty logic into the bill (pre-check) lifecycle of an order. Before billing it
 * refreshes payments, on bill cancellation it restores the order, and while the bill prints it
 * appends bonus, discount and optional self-check-in QR lines. The constructor subscribes to four
 * notification streams and keeps a configuration snapshot in _config, refreshed from the Changed
 * stream. Every handler reads that snapshot first and returns early when the plugin is disabled.
 * All subscriptions share one composite disposable released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Linq;
using Autofac;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using TerminalService.Sdk.Helpers;
using TerminalService.Sdk.Interfaces;
using BillCheque = Resto.Front.Api.Data.Cheques.BillCheque;
using CalcData = Clients.SailPlay.ResponceContent.CalcData;

namespace Plugin.App.EventsHandlers
{
    /// <summary>
    /// Обработчик событий печати чека.
    /// </summary>
    [Precreation]
    public class PrintingEventHandler : IEventsHandler, IDisposable
    {
        private readonly IPayloadClient _payloadClient;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOperationService _operationService;
        private readonly IOrderProductCommentService _orderProductCommentService;
        private readonly IOrderDiscountService _orderDiscountService;
        private readonly IDeviceService _deviceService;
        private readonly IGeneralConstantsService _generalConstantsService;

        private readonly Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IOrderUserService _orderUserService;
        private readonly IAppCache _appCache;
        private readonly Serilog.ILogger _logger;
        private readonly ILifetimeScope _scope;
        /// <summary>
        /// Latest configuration received; handlers read this field instead of calling Get on every
        /// event.
        /// </summary>
        private SailPlayPluginConfig _config;
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public PrintingEventHandler(ILifetimeScope lifetimeScope)
        {
            _payloadClient = lifetimeScope.Resolve<IPayloadClient>();

            _loyaltySailPlayService = lifetimeScope.Resolve<ILoyaltySailPlayService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _orderProductCommentService = lifetimeScope.Resolve<IOrderProductCommentService>();
            _configurationService = lifetimeScope.Resolve<Sdk.Services.RemoteConfigurationService<SailPlayPluginConfig>>();
            _deviceService = lifetimeScope.Resolve<IDeviceService>();
            _generalConstantsService = lifetimeScope.Resolve<IGeneralConstantsService>();
            _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _logger = lifetimeScope.Resolve<Serilog.ILogger>();
            _scope = lifetimeScope;

            var notification = lifetimeScope.Resolve<INotificationService>();

            notification.BeforeOrderBill
                .Subscribe(BeforeOrderBill)
                .DisposeWith(_disposable);
            notification.BillChequePrinting
                .Subscribe(BillChequePrinting)
                .DisposeWith(_disposable);
            notification.OrderBillCancelled
                .Subscribe(OrderBillCancelled)
                .DisposeWith(_disposable);
            notification.BeforeDoCheque
                .Subscribe(LogPayments)
                .DisposeWith(_disposable);

            // Initial value; later values arrive only through Changed.
            _config = _configurationService.Get();
            _configurationService.Changed
                .Subscribe(item =>
                {
                    _config = item;
                })
                .DisposeWith(_disposable);
        }

        public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        private void LogPayments((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operation, IViewManager viewManager) args)
        {
            if (_config.PluginDisabled)
            {
                return;
            }

            // Diagnostic only: records the order's current payments at debug level before the
            // cheque is produced and changes nothing.
            _logger.Debug(
                "Order {Number}:{Id}, payment types: {@Payments}", args.order.Number, args.order.Id, args.order.Payments);
        }

        private void OrderBillCancelled((IOrder order, IUser user) args)
        {
            if (_config.PluginDisabled)
            {
                return;
            }

            // Reverses what BeforeOrderBill did: the commented product removed at billing is put
            // back when SailPlay user data is attached, and then the SailPlay discount is removed
            // by editing the current order.
            var sailPlayUserData = _orderUserService.GetUserData(args.order);

            if (sailPlayUserData != null)
            {
                _orderProductCommentService.AddCommentedProductToOrder(_operationService, args.order,
                    sailPlayUserData);
            }

            try
            {
                _operationService.TryEditCurrentOrder(x =>
                {
                    _orderDiscountService.DeleteDiscount(args.order, x.operation);
                });
            }
            catch (Exception ex)
            {
                // A failed discount removal is logged at Information level and not rethrown.
                _logger?.Information(ex, ex.Message);
            }
        }

        private void BeforeOrderBill((IOrder order, IUser user, IOperationService operation, IViewManager viewManager) args)
        {
            if (_config.PluginDisabled)
            {
                return;
            }

            _logger.Debug(
                "Заказ {Number}:{Id} начал переводиться в пречек", args.order.Number, args.order.Id);

            // The current screen name comes from the shared app cache; when billing starts from
            // the payment screen, the discount refresh is skipped.
            var screen = _appCache.Get<string>("current-iiko-screen");
            if (screen == "OrderPayScreen")
            {
                _logger.Debug(
                    "Заказ {Number}:{Id}. Операция обновления скидок пропущена, т.к. происходит оплата заказа", args.order.Number, args.order.Id);
                return;
            }
            // The commented product is removed before AddOrUpdatePayments runs; OrderBillCancelled
            // adds it back.
            _orderProductCommentService.DeleteCommentedProductFromOrder(args.order, args.operation);
            _loyaltySailPlayService.AddOrUpdatePayments(args.order, args.operation);
        }

        private BillCheque BillChequePrinting(Guid orderId)
        {
            if (_config.PluginDisabled)
            {
                // An empty BillCheque adds nothing to the printed bill; it is also returned for
                // delivery orders.
                return new BillCheque();
            }

            var order = _operationService.GetOrderById(orderId);
            if (order is IDeliveryOrder)
            {
                return new BillCheque();
            }

            _logger.Information(
                "Printing bill for order {Number}:{Id}", order.Number, orderId);
            var el = new XElement("left");
            // SailPlay calculation with a 3000 ms limit; calcData may be null, and the accrual
            // line below is guarded by a null-conditional check.
            CalcData calcData =
                LoyaltyService.GetCalc(order, (int)TimeSpan.FromSeconds(3).TotalMilliseconds);

            var provisionalPointsSum = _loyaltySailPlayService.GetProvisionalPoints(order);
            var provisionalDiscountSum = _orderDiscountService.GetSailPlayDiscount(order, calcData);
            var prepaymentAmount = order.WasPrepaid ? order.ProcessedPaymentsSum : decimal.Zero; 
            // Example: ResultSum 1000, provisional points 150 and a prepaid order with 300
            // processed gives 1000 − 150 − 300 = 550; without prepayment it would be 850.
            var orderSum = order.ResultSum - provisionalPointsSum - prepaymentAmount;

            // A first customer id other than the default means a guest is attached, so only the
            // expected accrual is printed; the QR branch runs only for orders without a customer
            // when SelfCheckInEnabled is set.
            if (order.CustomerIds.FirstOrDefault() != default)
            {
                if (calcData?.Cart?.TotalPoints > 0)
                {
                    el.Add(new XElement("pair",
                        new XAttribute("left", "Будет накоплено бонусов:"),
                        new XAttribute("right", calcData.Cart.TotalPoints.ToString())));
                }
            }
            else if (_config.SelfCheckInEnabled)
            {
                try
                {
                    // The payload key is the terminal number padded to four digits followed by the
                    // SailPlay order number. For example, terminal 7 and an order number rendered
                    // as 123 give 0007123.
                    var terminalNum = TerminalInfoHelper.GetTerminalNumber(_appCache).ToString()
                        .PadLeft(4, '0');
                    var orderNumber = OrderNumSailPlayHelper.GetSailPlayNumber(order.Number.ToString());
                    var payload = $"{terminalNum}{orderNumber}";

                    var payloadModel = new SetPayloadModel
                    {
                        Expiration = 1200,  // Срок истечения в секундах (20 минут)
                        Payload = new OrderPayload
                        {
                            StoreDepartmentId = _config.FirstSailPlayAccount.StoreDepartmentId,
                            TerminalId = _deviceService.TryGetDeviceGuid(),
                            ComponentKey = _generalConstantsService.ComponentKey,
                            OrderId = order.Id,
                            OrderIdSailPlay = OrderNumSailPlayHelper.GetOrderNum(order),
                            OrderInfo = LoyaltyService.GetCalcParameters(order)
                        }
                    };

                    // The upload task is discarded rather than awaited, so the bill prints without
                    // waiting for the payload to be stored.
                    _ = _payloadClient.SetInfoAsync(payload, payloadModel);

                    AddSelfCheckinQR(payload, ref el);
                }
                catch (Exception ex)
                {
                    // A failure while building the QR is only logged; the rest of the bill block
                    // is still produced.
                    _logger.Error(ex, "При добавлении QR селф-чекина в пречек произошла ошибка: {ErMsg}", ex.Message);
                }
            }

            // The redemption block appears when either provisional points or the SailPlay discount
            // is positive; both lines print even if one is zero, and the prepayment line is added
            // only for a prepaid order.
            if (provisionalPointsSum > decimal.Zero || provisionalDiscountSum > decimal.Zero)
            {
                el.Add(new XElement("pair",
                    new XAttribute("left", "Будет списано бонусов:"),
                    new XAttribute("right", $"{provisionalPointsSum}")));
                el.Add(new XElement("pair",
                       new XAttribute("left", "Скидка SailPlay:"),
                       new XAttribute("right", $"{provisionalDiscountSum}")));

                if (prepaymentAmount > decimal.Zero)
                {
                    el.Add(new XElement("pair",
                        new XAttribute("left", "Предоплата:"),
                        new XAttribute("right", $"{prepaymentAmount}")));
                }

                el.Add(new XElement("pair",
                    new XAttribute("left", "ИТОГО с учетом программы лояльности:"),
                    new XAttribute("right", $"{orderSum}")));
            }
            else
            {
                _logger.Information("No bonuses were printed for order {Id} bill", orderId);
            }

            // Appended in every case that reaches this point.
            el.Add(new XElement("np"));

            return new BillCheque
            {
                BeforeFooter = el
            };
        }

        private void AddSelfCheckinQR(string payloadKey, ref XElement infoCheque)
        {
            const string placeholder = "{checkin_code}";
            // A template containing {checkin_code} gets the key substituted in; a null template or
            // one without the placeholder encodes the bare key.
            string qrPayload = _config.SelfCheckinQrTemplate?.Contains(placeholder) == true
                ? _config.SelfCheckinQrTemplate.Replace(placeholder, payloadKey)
                : payloadKey;

            // На данный момент не работает, если по тегу line печатать ""
            infoCheque.Add(new XElement("line"));
            infoCheque.Add(new XElement("center", "Для получения бонусов отсканируйте QR-код"));
            infoCheque.Add(new XElement("qrcode",
                new XAttribute("size", "normal"),
                new XAttribute("correction", "medium"),
                qrPayload));
            infoCheque.Add(new XElement("center", "Или введите код вручную"));
            // The # after the fourth character separates the padded terminal number from the order
            // part, e.g. 0007123 is shown as 0007#123; PadLeft guarantees at least four
            // characters.
            infoCheque.Add(new XElement("center", payloadKey.Insert(4,"#")));
            infoCheque.Add(new XElement("center", "ВАЖНО: Используйте код до оплаты заказа."));
            infoCheque.Add(new XElement("line"));
        }

        public void Dispose()
        {
            // Ends the four notification subscriptions and the configuration subscription.
            _disposable?.Dispose();
        }
    }
}
