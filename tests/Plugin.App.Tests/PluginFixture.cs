/*
 * Starts one Front with the plug-in loaded in a new temporary folder. Gives the tests helpers to
 * open orders, add products by name and change the saved settings. xUnit creates it once for the
 * "Plugin" collection and disposes it after the collection's last test. Every test class in that
 * collection therefore shares its orders, guests and settings, and their tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.App.Tests
{
    /// <summary> The plug-in started in the host stand-in as the example starts it, shared by the tests. </summary>
    public sealed class PluginFixture : IDisposable
    {
        public Front Front { get; } = new Front(Path.Combine(Path.GetTempPath(), "sailplay-tests-" + Guid.NewGuid().ToString("N")));

        public IOrder NewOrder(params string[] products)
        {
            var order = Front.Host.OpenOrder();
            // The order is shown on the edit screen before any product is added.
            Front.Host.ShowOrderEditScreen(order.Id);
            return AddProducts(order, products);
        }

        public IOrder AddProducts(IOrder order, params string[] products)
        {
            foreach (var product in products)
                Front.Host.AddOrderItem(order.Id, Front.Host.GetProductsByHostRestraunt().First(p => p.Name == product));
            // Returns a copy read again by id, so the caller sees the added items.
            return Front.Order(order.Id);
        }

        /// <summary> Saves a settings change and waits out the handlers' throttles. </summary>
        public void Configure(Action<SailPlayPluginConfig> change)
        {
            var service = Front.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            var config = service.Load();
            change(config);
            service.Save(config);
            Thread.Sleep(2500);
        }

        public void Dispose() => Front.Dispose();
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
