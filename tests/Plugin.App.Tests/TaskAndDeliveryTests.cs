/*
 * Sends terminal tasks to the plug-in through LocalTerminalService and reads back their
 * completions. Also opens delivery orders whose items carry a promo code or a points write-off.
 * "guest_checkin" puts a SailPlay guest on an order and can write off points. "write_off_points"
 * writes off a given number or the most available. Each failing task ends as Failed with its
 * message in the result JSON. Each test seeds its own guest phone in the shared SailPlayServer.
 */
using System;
using System.Linq;
using Clients.SailPlay;
using Newtonsoft.Json;
using Plugin.App.Constants;
using Plugin.App.Models.Tasks;
using Resto.Front.Api.Data.Orders;
using TerminalService.Sdk;
using TerminalService.Sdk.Enums;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class TaskAndDeliveryTests
    {
        private readonly PluginFixture _fixture;

        public TaskAndDeliveryTests(PluginFixture fixture) => _fixture = fixture;

        private TaskCompletion Task(string method, object payload)
        {
            var terminal = _fixture.Front.Resolve<LocalTerminalService>();
            // The completion is looked up right after CreateTask returns, and Single fails unless
            // exactly one completion has that task id.
            var id = terminal.CreateTask(method, JsonConvert.SerializeObject(payload));
            lock (terminal.Completions)
                return terminal.Completions.Single(completion => completion.TaskId == id);
        }

        private static void Guest(string phone, decimal points) =>
            SailPlayServer.Current.AddGuest(new Guest { Phone = phone, FirstName = "Вера", Points = points });

        private IDeliveryOrder Delivery(string phone, params string[] products) =>
            _fixture.Front.Host.OpenDeliveryOrder("Сайт", phone, products.Select(Product).ToArray());

        private Resto.Front.Api.Data.Assortment.IProduct Product(string name) =>
            _fixture.Front.Host.GetProductsByHostRestraunt().First(p => p.Name == name);

        /// <summary>
        /// The host gives back an IOrder, so the reload is cast back to the delivery type.
        /// </summary>
        private IDeliveryOrder Reload(IOrder order) => (IDeliveryOrder)_fixture.Front.Order(order.Id);

        [Fact]
        public void GuestCheckinTask_PutsTheGuestOnTheOrder_WritesOffAndCompletesWithTheCalc()
        {
            Guest("79990101001", 400);
            var order = _fixture.NewOrder("Салат", "Суп");

            var completion = Task("guest_checkin", new { OrderId = order.Id, GuestPhone = "79990101001", BonusesSpend = 100 });

            Assert.Equal(TerminalTaskStatus.Completed, completion.Status);
            var result = Assert.IsType<GuestCheckinResult>(completion.Result);
            Assert.Equal(100, result.WriteOffResult.BonusesSpend);
            // 400 points less the 100 written off leaves 300 as the most the guest can still
            // spend.
            Assert.Equal(300, result.CalcData.Cart.TotalDiscountPointsMaxForUser);
            Assert.Equal("Вера", _fixture.Front.Host.GetClientById(_fixture.Front.Order(order.Id).CustomerIds.Single()).Name);
        }

        [Fact]
        public void WriteOffPointsTask_WritesOffTheMost_AndCutsDownMoreThanTheMostWithAWarning()
        {
            Guest("79990101002", 200);
            var order = _fixture.NewOrder("Салат", "Суп");
            // The guest is checked in first without a write-off, so the next two tasks run on an
            // order that already has a guest.
            Task("guest_checkin", new { OrderId = order.Id, GuestPhone = "79990101002" });

            var most = Assert.IsType<WriteOffResult>(Task("write_off_points", new { OrderId = order.Id, IsBonusesSpendMax = true }).Result);
            var tooMany = Assert.IsType<WriteOffResult>(Task("write_off_points", new { OrderId = order.Id, BonusesSpend = 1000 }).Result);

            Assert.Equal(200, most.BonusesSpend);
            Assert.Null(most.WarnMessage);
            // A request above the balance is cut to the 200 available, and the warning names both
            // 1000 and 200.
            Assert.Equal(200, tooMany.BonusesSpend);
            Assert.Contains("запрошено большее количество бонусов (1000) чем доступно (200", tooMany.WarnMessage);
        }

        [Fact]
        public void Tasks_WithNoGuestData_AnUnknownOrderOrGuest_OrNothingToWriteOff_FailWithTheirMessage()
        {
            var order = _fixture.NewOrder("Салат");
            var unknownOrder = Guid.NewGuid();

            // Each pair is a task and a text its result JSON must contain. For an unknown order,
            // that text is the order's id.
            var failures = new[]
            {
                (Task("guest_checkin", new { OrderId = order.Id }), "Информация о госте не была передана"),
                (Task("guest_checkin", new { OrderId = unknownOrder, GuestPhone = "79991112233" }), unknownOrder.ToString()),
                (Task("guest_checkin", new { OrderId = order.Id, GuestPhone = "79990101099" }), "Не удалось получить информацию о госте"),
                (Task("write_off_points", new { OrderId = order.Id }), "В теле запроса не было информации о списании"),
                (Task("write_off_points", new { OrderId = unknownOrder, BonusesSpend = 10 }), unknownOrder.ToString()),
            };

            foreach (var (completion, message) in failures)
            {
                Assert.Equal(TerminalTaskStatus.Failed, completion.Status);
                Assert.IsType<TaskFailedResult>(completion.Result);
                Assert.Contains(message, completion.ResultJson);
            }
            // None of the failed check-ins put a client on the order.
            Assert.Empty(_fixture.Front.Order(order.Id).CustomerIds);
        }

        [Fact]
        public void Delivery_WithABadPromo_IsMarkedAsAProblem_AndUnmarkedOnceAGoodOneIsApplied()
        {
            var host = _fixture.Front.Host;
            Guest("79990101004", 0);
            // The promo code arrives as a product named "promo: WINTER". Because the code is not
            // available, the order is flagged as a problem with that comment.
            var order = Reload(Delivery("79990101004", "Салат", "promo: WINTER"));
            Assert.True(order.IsProblem);
            Assert.Equal("Промокод WINTER не доступен.", order.ProblemComment);

            // The bad promo item is removed with the cashier PIN before the good one is added, so
            // only SUMMER is left on the order.
            host.DeleteOrderItem(order, order.Items.OfType<IOrderProductItem>().Single(i => i.Product.Name == "promo: WINTER"), host.AuthenticateByPin("1111"));
            order = Reload(host.ChangeDeliveryOrder(order.Id, addProducts: Product("promo: SUMMER")));

            Assert.False(order.IsProblem);
            // 35 matches a 10% cut of a 350 Салат, the price implied by the 315 in the bill test.
            Assert.Equal(35, order.Discounts.Single().Sum);
        }

        [Fact]
        public void Delivery_WithTheWriteOffProduct_PaysTheGuestsMostPoints()
        {
            Guest("79990101005", 100);

            // The "Списать баллы" product asks for the most points, so the guest's whole 100 is
            // paid with the points payment type.
            var order = Reload(Delivery("79990101005", "Салат", "Списать баллы"));

            Assert.Equal(100, order.Payments.Single(p => p.Type.Name == SailPlayConstants.PointsPaymentTypeName).Sum);
        }
    }
}
