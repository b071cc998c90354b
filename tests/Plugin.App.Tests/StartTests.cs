/*
 * Checks what the plug-in sets up when the Front starts it. Also checks three behaviors built on
 * that setup: moving settings from the old XML file to JSON, hiding the loyalty button while the
 * plug-in is disabled, and refusing the discount payment type when a user adds it by hand. The
 * settings test builds both configuration services by hand against a separate folder, so the
 * running plug-in's own settings are left alone.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autofac;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.EventsHandlers;
using Plugin.App.Models.Configs;
using Plugin.App.Processors;
using Plugin.App.Services.SailPlay;
using Plugin.App.Workers;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Serilog;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class StartTests
    {
        private readonly PluginFixture _fixture;

        public StartTests(PluginFixture fixture) => _fixture = fixture;

        [Fact]
        public void Start_CreatesEachHandlerOnce_AndAddsTheButtonsAndThePaymentSystem()
        {
            var front = _fixture.Front;
            Assert.Equal(new[] { "Лояльность" }, front.Host.OrderScreenButtons);
            Assert.Equal(new[] { "Конфигурация SailPlay", "Отправка номенклатуры SailPlay" }, front.Host.PluginsMenuItems);
            // Each listed type must appear exactly once among the plug-in's instances.
            foreach (var type in new[] { typeof(PrintingEventHandler), typeof(PluginButtonHandler), typeof(BarcodeScanHandler), typeof(OrderChangedHandler),
                         typeof(OrderStornedHandler), typeof(TaskHandler), typeof(SendOrdersWorker), typeof(DiscountProcessor) })
                Assert.Single(front.Plugin.Instances, instance => instance.GetType() == type);
            // The discount processor is registered as a payment system under its
            // DiscountSystemKey.
            Assert.IsType<DiscountProcessor>(front.Host.PaymentSystems[DiscountProcessor.DiscountSystemKey]);
        }

        [Fact]
        public void Settings_WithOnlyTheOldXml_AreTakenFromItAndSavedAsJsonWithHttps()
        {
            // The "old" subfolder holds only the XML file, so the new service has no JSON to load
            // there.
            var folder = Path.Combine(_fixture.Front.Folder, "old");
            Directory.CreateDirectory(folder);
            using (var stream = File.Create(Path.Combine(folder, "sailplay_plugin_config.xml")))
                new XmlSerializer(typeof(SailPlayPluginConfig)).Serialize(stream,
                    new SailPlayPluginConfig { FirstSailPlayAccount = new SailPlayConfig { Server = "http://localhost:1", StoreDepartmentId = "42" } });
            var scope = _fixture.Front.Plugin.Container;
            var info = new GeneralTerminalInfo { PluginFolder = folder };
            var old = new OldSailPlayPluginConfigurationService(info, scope.Resolve<IAppCache>(), scope.Resolve<ILogger>());
            // The new service is given the old one to read from. Get returns the account with the
            // scheme changed from http to https, and sailplay_plugin_config.json is written to the
            // same folder.
            var service = new SailPlayPluginConfigurationService(scope.Resolve<ITerminalService>(), info, old, scope.Resolve<IAppCache>(), scope.Resolve<ILogger>());

            Assert.Equal("https://localhost:1", service.Get().FirstSailPlayAccount.Server);
            Assert.Equal("42", service.Get().FirstSailPlayAccount.StoreDepartmentId);
            Assert.Contains("https://localhost:1", File.ReadAllText(Path.Combine(folder, "sailplay_plugin_config.json")));
        }

        [Fact]
        public void PluginDisabled_RemovesTheLoyaltyButton_AndClearingItBringsItBack()
        {
            _fixture.Configure(config => config.PluginDisabled = true);
            // Configure waits before returning, so the button is already gone when it is checked.
            Assert.Empty(_fixture.Front.Host.OrderScreenButtons);
            _fixture.Configure(config => config.PluginDisabled = false);
            Assert.Equal(new[] { "Лояльность" }, _fixture.Front.Host.OrderScreenButtons);
        }

        [Fact]
        public void DiscountPaymentType_CannotBeAddedByHand()
        {
            var host = _fixture.Front.Host;
            var order = _fixture.NewOrder("Салат");
            var type = host.GetPaymentTypes().Single(t => t.Name == DiscountProcessor.DiscountSystemName);

            // AddPayment returns null for the discount type, and the order keeps no payment.
            Assert.Null(host.AddPayment(order.Id, type, 100));
            Assert.Empty(_fixture.Front.Order(order.Id).Payments);
            Assert.Contains(host.Shown, text => text.Contains("Данный тип оплаты не может быть добавлен вручную."));
        }
    }
}
