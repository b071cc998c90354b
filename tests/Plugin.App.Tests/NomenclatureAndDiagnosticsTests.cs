/*
 * Covers two features started from the host. The first is the "Отправка номенклатуры SailPlay"
 * menu item, which takes a PIN from the input queue and sends the host's product groups and active
 * products to SailPlayServer. The second is the diagnostics service, which builds a fixed list of
 * checks for the monitoring side. The send reports its start and end through shown messages, so
 * the tests count the messages shown before the press and inspect only the ones after. Diagnostics
 * are checked on the running plug-in and again in a child Autofac scope whose IOperationService is
 * a new FrontHost.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using Clients.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using TerminalMonitoring.Sdk;
using Xunit;

namespace Plugin.App.Tests
{
    [Collection("Plugin")]
    public class NomenclatureAndDiagnosticsTests
    {
        private const string Menu = "Отправка номенклатуры SailPlay";
        private readonly PluginFixture _fixture;

        public NomenclatureAndDiagnosticsTests(PluginFixture fixture) => _fixture = fixture;

        [Fact]
        public void Nomenclature_WithAnAdminPin_SendsEveryGroupAndActiveProductWithTheBrand_AndEditsAKnownProduct()
        {
            var host = _fixture.Front.Host;
            var sailPlay = _fixture.Front.SailPlay;
            var kitchen = host.GetProductGroupsByHostRestaurant().Single(g => g.Name == "Кухня");
            // A new group "Десерты" under "Кухня", holding "Торт", must reach SailPlay as a
            // category with "Кухня" as its parent.
            host.AddProduct("Торт", "1101", 300, host.AddProductGroup("Десерты", kitchen));
            var account = _fixture.Front.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get().FirstSailPlayAccount;
            new BasketClient(account).AddProduct("Старый салат", "101"); // SailPlay already has it: it is edited
            // Messages shown before this point belong to earlier tests in the shared collection
            // and are skipped.
            var shown = host.Shown.Count;

            // The PIN is queued before the press so the menu handler can read it from Inputs while
            // handling the press.
            host.Inputs.Enqueue("9999");
            Assert.True(host.PressPluginsMenuItem(Menu));
            // Polls at most 100 times every 100 ms, about ten seconds, for the end message,
            // because the send finishes after PressPluginsMenuItem returns.
            for (var i = 0; i < 100 && !host.Shown.Skip(shown).Any(t => t.Contains("Завершена синхронизация номенклатуры.")); i++)
                Thread.Sleep(100);

            Assert.Contains(host.Shown.Skip(shown), t => t.Contains("Запущена синхронизация номенклатуры."));
            var categories = sailPlay.Categories.ToDictionary(c => c.Sku);
            // Category names get the "Braleria " prefix and carry their parent group's name as
            // ParentSku. A top-level group such as "Бар" has a null ParentSku.
            Assert.Equal(("Braleria Десерты", "Кухня"), (categories["Десерты"].Name, categories["Десерты"].ParentSku));
            Assert.Null(categories["Бар"].ParentSku);
            var products = sailPlay.Products.ToDictionary(p => p.Sku);
            foreach (var product in host.GetProductsByHostRestraunt().Where(p => p.IsActive))
                Assert.Equal(("Braleria " + product.Name, product.TryGetParent()?.Name), (products[product.Number].Name, products[product.Number].ParentSku));
            Assert.False(products.ContainsKey("202"));
        }

        [Fact]
        public void Nomenclature_WithACashierPinOrThePluginDisabled_ShowsWhyAndSendsNothing()
        {
            var host = _fixture.Front.Host;
            var sent = _fixture.Front.SailPlay.Products.Count;
            var shown = host.Shown.Count;

            // One PIN is queued: the first press uses the cashier PIN "1111", and the second is
            // made while the plug-in is disabled.
            host.Inputs.Enqueue("1111");
            host.PressPluginsMenuItem(Menu);
            _fixture.Configure(config => config.PluginDisabled = true);
            try { host.PressPluginsMenuItem(Menu); }
            finally { _fixture.Configure(config => config.PluginDisabled = false); }

            Assert.Contains(host.Shown, t => t.Contains("Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора."));
            Assert.Contains(host.Shown, t => t.Contains("Для отправки номенклатуры необходимо включить плагин SailPlay в конфигурации."));
            Assert.DoesNotContain(host.Shown.Skip(shown), t => t.Contains("Запущена синхронизация номенклатуры."));
            // An unchanged product count shows that neither press sent anything to SailPlay.
            Assert.Equal(sent, _fixture.Front.SailPlay.Products.Count);
        }

        [Fact]
        public void Diag_GivesFiveItemsWithTheTerminalAndComponent_ToTheMonitoringService()
        {
            var items = _fixture.Front.Resolve<IDiagnosticService>().GetDiagnosticItems().ToList();

            // The five keys must come back in exactly this order.
            Assert.Equal(new[] { "discount_payment_type", "point_payment_type", "plugin_user", "host_access", "config_validation" }, items.Select(i => i.DiagnosticKey));
            // host_access is left out of the success check. The other four must succeed, and a
            // failure shows the item's description.
            Assert.All(items.Where(i => i.DiagnosticKey != "host_access"), item => Assert.True(item.Success, item.Description));
            // Each item must carry the host terminal's id and this component key, and must also be
            // held by the processing service.
            Assert.All(items, item => Assert.Equal((_fixture.Front.Host.GetHostTerminal().Id, "iiko-braleria-sailplay-resto-v8"), (item.TerminalId, item.ComponentKey)));
            Assert.All(items, item => Assert.Contains(item, _fixture.Front.Resolve<DiagnosticItemProcessingService>().Items));
        }

        [Fact]
        public void Diag_WithoutThePaymentTypesAndUser_OrWithAWrongKey_ShowsEachFailureText()
        {
            // This service was resolved before the key change, and it is the one that reports a
            // restart is needed.
            var started = _fixture.Front.Resolve<IDiagnosticService>();
            _fixture.Configure(config => config.FirstSailPlayAccount.StoreDepartmentKey = "wrong");
            try
            {
                Assert.Equal("Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.",
                    started.GetDiagnosticItems().Single(i => i.DiagnosticKey == "config_validation").Description);
                // The child scope registers a new FrontHost as IOperationService, plus fresh
                // OrderPaymentService and DiagnosticService. The DiagnosticService resolved here
                // checks that host instead of the fixture's. The asserted texts are what it
                // reports for each key while the wrong StoreDepartmentKey is in place.
                using var scope = _fixture.Front.Plugin.Container.BeginLifetimeScope(builder =>
                {
                    builder.RegisterInstance(new FrontHost()).As<IOperationService>();
                    builder.RegisterType<OrderPaymentService>().As<IOrderPaymentService>();
                    builder.RegisterType<DiagnosticService>();
                });
                var items = scope.Resolve<DiagnosticService>().GetDiagnosticItems().ToDictionary(i => i.DiagnosticKey, i => i.Description);

                Assert.Equal("Тип оплаты не создан.", items["discount_payment_type"]);
                Assert.Equal("Тип оплаты не создан.", items["point_payment_type"]);
                Assert.Equal("Не найден пользователь для плагина.", items["plugin_user"]);
                Assert.Equal("Хост SailPlay недоступен, проверьте доступ к сети интернет.", items["host_access"]);
                Assert.Equal("Wrong store_department_id, store_department_key or pin_code", items["config_validation"]);
            }
            finally
            {
                // Restores the key so later tests in the collection see a valid account.
                _fixture.Configure(config => config.FirstSailPlayAccount.StoreDepartmentKey = "department-key");
            }
        }
    }
}
