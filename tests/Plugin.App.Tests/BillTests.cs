/*
 * Drives the plug-in's bill printing and bill cancellation through the Front host and checks both
 * the resulting order and the printed text. Most tests build an order with a checked-in guest, a
 * coupon and provisional points, print the bill, then reload the order by id, because the IOrder
 * they hold is not re-read after the host changes it. Every class in the "Plugin" collection
 * shares one PluginFixture. Tests that change the configuration or SailPlayServer.Current
 * therefore put it back in a finally block.
 */
using System;
using System.Linq;
using Clients.Payload;
using Clients.SailPlay;
using Plugin.App.Constants;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class BillTests
    {
        private readonly PluginFixture _fixture;

        public BillTests(PluginFixture fixture) => _fixture = fixture;

        /// <summary> Анна checked in first (the comment product is item 1), then Салат and two Кофе (650), the coupon SUMMER (10%) and 100 points put to spending. </summary>
        private IOrder OrderWithGuestCouponAndPoints()
        {
            var order = _fixture.NewOrder();
            _fixture.Front.Host.ScanBarcode(order.Id, "79991112233");
            _fixture.AddProducts(order, "Салат", "Кофе", "Кофе");
            _fixture.Front.Resolve<IOrderCouponService>().AddCoupon(order, "SUMMER", _fixture.Front.Host);
            _fixture.Front.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);
            return order;
        }

        /// <summary>
        /// Deleted items stay in Items, so only an item that is not deleted counts as the comment
        /// product still being on the order.
        /// </summary>
        private static bool HasCommentProduct(IOrder order) =>
            order.Items.OfType<IOrderProductItem>().Any(item => !item.Deleted && item.Product.Name == SailPlayConstants.CommentProductName);

        [Fact]
        public void Bill_PaysThePointsAppliesTheSailPlayDiscountAndPrintsTheLoyaltyLines()
        {
            var host = _fixture.Front.Host;
            var order = OrderWithGuestCouponAndPoints();
            _fixture.Front.Resolve<ILoyaltySailPlayService>().GetCalc(order); // made with the comment product on the order, taken from the cache at the bill

            var text = host.PrintBill(order.Id);

            // Reloaded by id so the assertions see the payments, discounts and items the bill put
            // on the order.
            order = _fixture.Front.Order(order.Id);
            Assert.False(HasCommentProduct(order));
            Assert.Equal(100, order.Payments.Single(p => p.Type.Name == SailPlayConstants.PointsPaymentTypeName).Sum);
            // The coupon takes 10% of 650, which gives a discount of 65. Each item is cut the same
            // way: 350 becomes 315 and 150 becomes 135, for a total of 585.
            Assert.Equal(65, order.Discounts.Single(d => d.DiscountType.Name == SailPlayConstants.DiscountTypeName).Sum);
            Assert.Equal(new[] { 315m, 135m, 135m }, order.Items.OfType<IOrderProductItem>().Where(item => !item.Deleted).Select(item => item.ResultSum));
            Assert.Matches(@"Будет накоплено бонусов:\s+24", text);
            Assert.Matches(@"Будет списано бонусов:\s+100", text);
            Assert.Matches(@"Скидка SailPlay:\s+65", text);
            // 485 is the 585 left after the discount, less the 100 points paid.
            Assert.Matches(@"ИТОГО с учетом программы лояльности:\s+485", text);
        }

        [Fact]
        public void Bill_WithNoGuest_PrintsTheSelfCheckinCodeInItsTemplateAndKeepsItsPayload_UnlessSelfCheckInIsOff()
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Суп");
            _fixture.Configure(config => config.SelfCheckinQrTemplate = "https://sailplay.example/checkin?code={checkin_code}");

            var text = host.PrintBill(order.Id);

            // The self check-in key is the terminal number left-padded with zeros to four digits,
            // followed by the SailPlay form of the order number. Terminal 7 gives a key starting
            // "0007". The bill prints the key with "#" after those four digits, and the payload
            // store holds JSON with the order id under it.
            var key = host.GetHostTerminal().Number.ToString().PadLeft(4, '0') + OrderNumSailPlayHelper.GetSailPlayNumber(order.Number.ToString());
            Assert.Contains($"[QR: https://sailplay.example/checkin?code={key}]", text);
            Assert.Contains($"{key.Insert(4, "#")}", text);
            Assert.Contains(order.Id.ToString(), PayloadStore.TryGetJson(key));
            // No guest is checked in, so no "Будет ..." loyalty lines are printed.
            Assert.DoesNotContain("Будет", text);

            // With self check-in off and no template, no QR line may be printed. The finally turns
            // self check-in back on for the rest of the shared collection.
            _fixture.Configure(config => (config.SelfCheckInEnabled, config.SelfCheckinQrTemplate) = (false, null));
            try
            {
                Assert.DoesNotContain("QR", host.PrintBill(_fixture.NewOrder("Суп").Id));
            }
            finally
            {
                _fixture.Configure(config => config.SelfCheckInEnabled = true);
            }
        }

        [Fact]
        public void Bill_OnThePayScreen_LeavesTheOrderAsItIs()
        {
            var host = _fixture.Front.Host;
            var order = OrderWithGuestCouponAndPoints();
            // With the pay screen showing, printing the bill must leave the comment product in
            // place and add no payment or discount, unlike the first test.
            host.ShowPayScreen(order.Id);

            host.PrintBill(order.Id);

            order = _fixture.Front.Order(order.Id);
            Assert.True(HasCommentProduct(order));
            Assert.Empty(order.Payments);
            Assert.Empty(order.Discounts);
        }

        [Fact]
        public void Bill_WhenSailPlayRefusesTheAccount_IsStopped()
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Салат");
            host.ScanBarcode(order.Id, "79994445566");
            var sailPlay = SailPlayServer.Current;
            // SailPlayServer.Current is swapped for a new instance while the bill prints. It is
            // restored in finally so later tests keep the shared server and its guests.
            SailPlayServer.Current = new SailPlayServer();
            try
            {
                // A stopped bill comes back from PrintBill as null, and the order stays in the New
                // status.
                Assert.Null(host.PrintBill(order.Id));
            }
            finally
            {
                SailPlayServer.Current = sailPlay;
            }

            Assert.Equal(OrderStatus.New, _fixture.Front.Order(order.Id).Status);
        }

        [Fact]
        public void CancelBill_PutsTheCommentProductBackAndTakesTheDiscountOff()
        {
            var host = _fixture.Front.Host;
            var order = OrderWithGuestCouponAndPoints();
            host.PrintBill(order.Id);

            // Cancelling undoes the bill's changes: the comment product returns and the discount
            // is taken off.
            host.CancelBill(order.Id);

            order = _fixture.Front.Order(order.Id);
            Assert.True(HasCommentProduct(order));
            Assert.Empty(order.Discounts);
        }

        [Fact]
        public void CancelBill_OfASplitOrder_WarnsThatSailPlayDataMayBeDistorted()
        {
            var host = _fixture.Front.Host;
            // Only the first child of the split is opened and billed, so its cancellation takes
            // the split-order path that shows the warning.
            var child = host.SplitByCashRegisters(_fixture.NewOrder("Салат", "Кофе").Id).First();
            host.ShowOrderEditScreen(child.Id);
            host.PrintBill(child.Id);

            host.CancelBill(child.Id);

            Assert.Contains(host.Shown, text => text.Contains("Внесение изменений в заказ может повлиять на корректность передаваемых данных в SailPlay."));
        }
    }
}
