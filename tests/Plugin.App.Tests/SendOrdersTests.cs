/*
 * Covers how closed orders reach SailPlay as purchases. The tests run SendOrdersWorker by hand,
 * and it sends the closed orders that the configured rule allows. The purchase is keyed by the
 * number from OrderNumSailPlayHelper. Storno of a sent order deletes its purchase and returns the
 * points. A split order's data is kept in the local cache, the parent's provisional points are
 * shared among the children, and one purchase is sent only after every child is closed. Each test
 * seeds a guest with its own phone, because SailPlayServer is shared across the collection.
 */
using System;
using System.Linq;
using Autofac;
using Clients.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Workers;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class SendOrdersTests
    {
        private readonly PluginFixture _fixture;

        public SendOrdersTests(PluginFixture fixture) => _fixture = fixture;

        private Resto.Front.Api.FrontHost Host => _fixture.Front.Host;
        private SailPlayServer SailPlay => _fixture.Front.SailPlay;
        private ILoyaltySailPlayService Loyalty => _fixture.Front.Resolve<ILoyaltySailPlayService>();
        /// <summary>
        /// Runs one pass of the single SendOrdersWorker on the test's thread by calling its
        /// Elapsed.
        /// </summary>
        private void RunWorker() => _fixture.Front.Plugin.Instances.OfType<SendOrdersWorker>().Single().Elapsed();
        private static string Num(IOrder order) => OrderNumSailPlayHelper.GetOrderNum(order);

        /// <summary>
        /// Takes the order through the usual path: guest scan, provisional points, bill, then
        /// payment and close with the host's first payment type.
        /// </summary>
        private IOrder ClosedOrder(string phone, decimal points, params string[] products)
        {
            var order = _fixture.NewOrder(products);
            Host.ScanBarcode(order.Id, phone);
            Loyalty.AddProvisionalPoints(points, order);
            Host.PrintBill(order.Id);
            Host.PayAndClose(order.Id, Host.GetPaymentTypes().First());
            return order;
        }

        [Fact]
        public void ClosedOrder_IsSentAsAPurchase_MarkedSent_AndNotSentAgain()
        {
            var guest = SailPlay.AddGuest(new Guest { Phone = "79990910001", Points = 400 });
            var order = ClosedOrder(guest.Phone, 100, "Салат", "Суп");

            RunWorker();

            var purchase = SailPlay.GetPurchase(Num(order));
            Assert.Equal(100, purchase.PointsSpent);
            Assert.Equal(25, purchase.PointsEarned);
            // The guest starts with 400 points, spends 100 and earns 25: 400 − 100 + 25 = 325.
            Assert.Equal(325, guest.Points);

            Loyalty.DeleteOrder(order); // SailPlay forgets it: unless marked as sent, the next run would make it again
            RunWorker();
            Assert.Null(SailPlay.GetPurchase(Num(order)));
        }

        [Fact]
        public void Storno_DeletesTheSentPurchaseAndGivesThePointsBack_AndOfAnUnsentOrderChangesNothing()
        {
            var guest = SailPlay.AddGuest(new Guest { Phone = "79990910002", Points = 300 });
            var sent = ClosedOrder(guest.Phone, 50, "Салат");
            RunWorker();
            // 300 − 50 spent + 15 earned = 265.
            Assert.Equal(265, guest.Points);

            Host.Storno(sent.Id);
            Assert.Null(SailPlay.GetPurchase(Num(sent)));
            // Storno gives back both sides: the purchase is gone and the balance returns to 300.
            Assert.Equal(300, guest.Points);

            var purchases = SailPlay.Purchases.Count;
            var unsent = ClosedOrder(guest.Phone, 50, "Суп");
            // This order is cancelled before any worker pass, so the next pass sends nothing and
            // the balance and purchase count stay the same.
            Host.Storno(unsent.Id);
            RunWorker();
            Assert.Equal(300, guest.Points);
            Assert.Equal(purchases, SailPlay.Purchases.Count);
        }

        [Fact]
        public void Split_IsRecorded_PointsShared_AndSentAsOnePurchaseWhenAllChildrenAreClosed()
        {
            var guest = SailPlay.AddGuest(new Guest { Phone = "79990910003", Points = 500 });
            var order = _fixture.NewOrder("Салат", "Суп", "Кофе");
            Host.ScanBarcode(order.Id, guest.Phone);
            Loyalty.AddProvisionalPoints(100, order);

            var children = Host.SplitByCashRegisters(order.Id);

            // The parent's split record is read from the local cache under "order" and the
            // parent's id.
            var split = _fixture.Front.Resolve<ILocalCacheService>().Get<SailPlayOrder>("order", order.Id);
            Assert.Equal(children.Select(c => c.Id), split.ChildOrderIds);
            Assert.Equal(Num(order), split.SailPlayOrderNumber);
            Assert.Equal(_fixture.Front.Order(order.Id).CustomerIds.Single(), split.CheckInGuest);
            Assert.All(children, c => Assert.Equal(order.Id.ToString(), Host.TryGetOrderExternalDataByKey(c, "sailplay-parent-order")));
            // The 100 provisional points are shared as 80 and 20 between the two children.
            Assert.Equal(new[] { 80m, 20m }, children.Select(c => Loyalty.GetProvisionalPoints(c)));

            var splitElsewhere = _fixture.NewOrder("Суп"); // its split is not in this terminal's local cache
            Host.AddOrderExternalData("sailplay-parent-order", Guid.NewGuid().ToString(), false, splitElsewhere, Host.AuthenticateByPin("1111"));
            Loyalty.AddProvisionalPoints(10, splitElsewhere);
            // Without a parent record in this terminal's cache, the order keeps no provisional
            // points: adding 10 leaves 0.
            Assert.Equal(0, Loyalty.GetProvisionalPoints(splitElsewhere));

            foreach (var child in children)
            {
                // No purchase exists before each child is closed, including after the first
                // child's pass.
                Assert.Null(SailPlay.GetPurchase(Num(order)));
                Host.ShowOrderEditScreen(child.Id);
                Host.PrintBill(child.Id);
                Host.PayAndClose(child.Id, Host.GetPaymentTypes().First());
                RunWorker();
            }

            var purchase = SailPlay.GetPurchase(Num(order));
            Assert.Equal(100, purchase.PointsSpent);
            // 500 − 100 spent + 32 earned = 432, from a single purchase for the whole split.
            Assert.Equal(432, guest.Points);
        }

        [Fact]
        public void HandlingRule_SendsOnlyTheOrdersItAllows()
        {
            var guest = SailPlay.AddGuest(new Guest { Phone = "79990910004", Points = 100 });
            // The current rule is kept so the finally can restore it for later tests.
            var rule = _fixture.Front.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Load().OrderHandlingRule;
            // Hall orders are switched off and deliveries without a source are switched on.
            _fixture.Configure(config => (config.OrderHandlingRule.SendingHallOrders, config.OrderHandlingRule.SendingDeliveryWithoutSource) = (false, true));
            try
            {
                var hall = ClosedOrder(guest.Phone, 0, "Салат");
                var deliveries = new[] { "Сайт", null, "Телефон" }.Select(origin =>
                {
                    var delivery = Host.OpenDeliveryOrder(origin, guest.Phone, Host.GetProductsByHostRestraunt().First(p => p.Name == "Суп"));
                    Host.PayAndClose(delivery.Id, Host.GetPaymentTypes().First());
                    return delivery;
                }).ToList();

                RunWorker();

                Assert.Null(SailPlay.GetPurchase(Num(hall)));
                // Deliveries from "Сайт" and with no source are sent, the one from "Телефон" is
                // not, and the hall order is not sent either.
                Assert.Equal(new[] { true, true, false }, deliveries.Select(d => SailPlay.GetPurchase(Num(d)) != null));
            }
            finally
            {
                _fixture.Configure(config => config.OrderHandlingRule = rule);
            }
        }
    }
}
