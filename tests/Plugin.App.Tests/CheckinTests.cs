/*
 * Checks how a scanned or entered guest code reaches an order. ScanBarcode or AddGuestToOrder
 * hands the code to the plug-in, which looks it up in SailPlayServer. When the guest is found, the
 * plug-in puts the client, a comment product naming the guest and check-in external data on the
 * order, and tags the guest in SailPlay. A code that is neither a phone nor a card is refused with
 * a message. A "QC:" code is declined without one.
 */
using System.Linq;
using System.Threading;
using Plugin.App.Constants;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class CheckinTests
    {
        private readonly PluginFixture _fixture;

        public CheckinTests(PluginFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Each row gives a code, the client name it must produce and the check-in type stored in
        /// external data. The third guest's expected name is "Без имени".
        /// </summary>
        [Theory]
        [InlineData("79991112233", "Анна", "Phone")]
        [InlineData("1234567890", "Пётр", "Card")]
        [InlineData("79995550001", "Без имени", "Phone")]
        public void Scan_OfAPhoneOrCard_PutsTheGuestOnTheOrderAndChecksThemIn(string code, string name, string checkInType)
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Салат");

            Assert.True(host.ScanBarcode(order.Id, code));

            order = _fixture.Front.Order(order.Id);
            var client = host.GetClientById(order.CustomerIds.Single());
            Assert.Equal(name, client.Name);
            Assert.Equal(_fixture.Front.SailPlay.FindGuest(code).Email, client.Emails.SingleOrDefault()?.Value);
            Assert.Contains(order.Items.OfType<IOrderProductItem>(), item => item.Product.Name == SailPlayConstants.CommentProductName && item.Comment.Contains(name));
            Assert.Equal(checkInType, host.TryGetOrderExternalDataByKey(order, "sailplay-checkin-type"));
            // The stored value is the text "False": a scan does not count as a check-in by hand.
            Assert.Equal("False", host.TryGetOrderExternalDataByKey(order, "sailplay-checkin-by-hand"));
            Assert.Contains(SailPlayConstants.CheckInTag, _fixture.Front.SailPlay.FindGuest(code).Tags);
        }

        [Fact]
        public void Scan_OfACodeThatIsNeitherPhoneNorCard_ShowsAnErrorAndChangesNothing()
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Салат");

            Assert.False(host.ScanBarcode(order.Id, "abc-1"));

            Assert.Contains(host.Shown, text => text.Contains("Значение 'abc-1' не было определено как телефон или карта."));
            order = _fixture.Front.Order(order.Id);
            Assert.Empty(order.CustomerIds);
            // The single item is the Салат added by NewOrder, so no comment product was added.
            Assert.Single(order.Items);
        }

        [Fact]
        public void Scan_OfAQuickCheckinCode_IsLeftToTheLoyaltyDialog()
        {
            var order = _fixture.NewOrder("Салат");

            // A false result with no error message shows the scan handler declined the code
            // instead of failing on it.
            Assert.False(_fixture.Front.Host.ScanBarcode(order.Id, "QC:79991112233"));

            Assert.Empty(_fixture.Front.Order(order.Id).CustomerIds);
            Assert.DoesNotContain(_fixture.Front.Host.Shown, text => text.Contains("'QC:79991112233' не было определено"));
        }

        [Fact]
        public void ClientOnATableOrder_IsCreatedInSailPlayOnce_AlsoWhenAnotherOrderChangesRightAfter()
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Салат");
            var other = _fixture.NewOrder("Суп");

            // The three-second sleeps let the plug-in's order-change handling run: first after
            // both guests are added, then after the other order changes.
            host.AddGuestToOrder(order.Id, "79990000042");
            host.AddGuestToOrder(other.Id, "79990000043");
            Thread.Sleep(3000);
            _fixture.AddProducts(other, "Салат");
            Thread.Sleep(3000);

            // One SailPlay guest per phone shows that neither the second order's change nor a
            // repeat run created the guest again.
            Assert.Single(_fixture.Front.SailPlay.Guests, guest => guest.Phone == "79990000042");
            Assert.Single(_fixture.Front.SailPlay.Guests, guest => guest.Phone == "79990000043");
        }
    }
}
