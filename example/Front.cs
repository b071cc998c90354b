/*
 * Builds a self-contained bench: a FrontHost seeded with a terminal, users, products, payment,
 * discount and removal types and a client; an in-process SailPlayServer seeded with a department,
 * guests and promocodes; and a fresh folder holding the plug-in's config file. The constructor
 * does all of this, logs a user in, and then creates and starts the plug-in against the host, so
 * the plug-in is already running when construction returns. Resolve and Order reach the plug-in's
 * container and the host's orders, and Dispose disposes only the plug-in.
 */
using System;
using System.IO;
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Plugin.App.Constants;
using Plugin.App.Processors;
using Plugin.App.Services;
using Plugin.Sdk;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Example
{
    /// <summary>
    /// The host's part: iikoFront with its data, SailPlay with its data, a folder for the plug-in's files, and the plug-in loaded into it.
    /// </summary>
    public sealed class Front : IDisposable
    {
        public const string ServerAddress = "http://127.0.0.1:8443";

        public FrontHost Host { get; } = new FrontHost();
        /// <summary>
        /// Also overwrites the static SailPlayServer.Current, so the most recently built Front owns
        /// that shared instance.
        /// </summary>
        public SailPlayServer SailPlay { get; } = SailPlayServer.Current = new SailPlayServer();
        public string Folder { get; }
        public Plugin.App.Plugin Plugin { get; }

        public Front(string folder)
        {
            Folder = folder;
            // Any folder already at this path is deleted recursively, so each run starts with none
            // of an earlier run's files.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);

            Host.SetTerminal(Guid.NewGuid(), 7);
            Host.AddUser("Кассир", "1111");
            Host.AddUser("Администратор", "9999", isAdmin: true);
            // This user's PIN is read from the plug-in's own constants, so the host user and the
            // plug-in agree on it.
            Host.AddUser("SailPlay", new GeneralConstantsService().IikoUserPin);
            var kitchen = Host.AddProductGroup("Кухня");
            var bar = Host.AddProductGroup("Бар");
            Host.AddProduct("Салат", "101", 350, kitchen);
            Host.AddProduct("Суп", "102", 250, kitchen);
            // Bar items are given cash register 2, while kitchen items are added without one.
            Host.AddProduct("Кофе", "201", 150, bar, cashRegister: 2);
            Host.AddProduct("Чай", "202", 100, bar, isActive: false, cashRegister: 2);
            // Uses SailPlayConstants.CommentProductName, which is the name GetCartItems leaves out
            // of the SailPlay cart.
            Host.AddProduct(SailPlayConstants.CommentProductName, "901", 0);
            Host.AddProduct("Списать баллы", "902", 0);
            Host.AddProduct("promo: SUMMER", "903", 0);
            Host.AddProduct("promo: WINTER", "904", 0);
            Host.AddPaymentType("Наличные");
            Host.AddPaymentType(SailPlayConstants.PointsPaymentTypeName);
            Host.AddPaymentType(DiscountProcessor.DiscountSystemName, DiscountProcessor.DiscountSystemKey);
            Host.AddDiscountType(SailPlayConstants.DiscountTypeName);
            Host.AddRemovalType("Списание");
            Host.AddClient("Иван", "79990000003");

            // The department id, key and PIN match the FirstSailPlayAccount values written to the
            // config file below.
            SailPlay.AddDepartment("1001", "department-key", "1234", new System.Collections.Generic.Dictionary<string, string> { ["brand"] = "Braleria" });
            SailPlay.AddGuest(new Guest { Phone = "79991112233", FirstName = "Анна", LastName = "Смирнова", Email = "anna@example.com", Points = 500 });
            SailPlay.AddGuest(new Guest { Phone = "79994445566", Card = "1234567890", FirstName = "Пётр", Points = 300 });
            SailPlay.AddPromocode(new Promocode { Number = "SUMMER", CanBeApplied = true, DiscountPercent = 10 });
            SailPlay.AddPromocode(new Promocode { Number = "WINTER", CanBeApplied = false, DiscountPercent = 20 });

            // The keys mirror the SailPlayPluginConfig property names, including the
            // SourcesForSendig spelling, and the first account's server is ServerAddress.
            File.WriteAllText(Path.Combine(folder, "sailplay_plugin_config.json"),
                "{ \"FirstSailPlayAccount\": { \"Server\": \"" + ServerAddress + "\", \"StoreDepartmentId\": \"1001\", \"StoreDepartmentKey\": \"department-key\", \"PinCode\": \"1234\" }," +
                " \"IsAcceptManualCheckIn\": true, \"SelfCheckInEnabled\": true, \"RangeCountCharCardNumber\": \"10\"," +
                " \"OrderHandlingRule\": { \"SendingHallOrders\": true, \"SendingDeliveryOrders\": true, \"SourcesForSendig\": [\"Сайт\"] } }");

            Host.LogIn("1111");
            // Created only after the config file exists and a user is logged in on the host.
            Plugin = new Plugin.App.Plugin(new ZalreriaContext(Host, Host, Host, folder));
            Plugin.Start();
        }

        public T Resolve<T>() => Plugin.Container.Resolve<T>();

        public IOrder Order(Guid id) => Host.GetOrderById(id);

        public void Dispose() => Plugin.Dispose();
    }
}
