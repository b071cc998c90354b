/*
 * Uploads the host restaurant's menu to the SailPlay basket client as categories and products, and
 * keeps a brand value in the local cache for the send settings. UpdateBrandName fetches
 * departments and caches the brand attribute of the configured store department;
 * GetSendingSettings pairs that cached brand with the send-by-id flag. SendNomenclature walks root
 * product groups in parallel, sending each group before its active products and subgroups, then
 * sends active products that have no group.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Serilog;


namespace Plugin.App.Services.SailPlay
{
    public sealed class SailPlayBasketService : ISailPlayBasketService
    {
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILocalCacheService _localCache;
        private readonly IBasketClient _basketClient;
        private readonly ILogger _logger;

        public SailPlayBasketService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILocalCacheService localCache,
            IOperationService operationService,
            IBasketClient basketClient,
            ILogger logger)
        {
            _configurationService = configurationService;
            _localCache = localCache;
            _operationService = operationService;
            _basketClient = basketClient;
            _logger = logger;
        }

        public ProductSendSettings GetSendingSettings()
        {
            // The brand falls back to an empty string when UpdateBrandName has not yet cached one;
            // the by-id flag is read from the current remote config on each call.
            return new ProductSendSettings
            {
                SendingById = _configurationService.Get().SendNomenclatureById,
                Brand = _localCache.Get<string>("brand-key") ?? string.Empty,
            };
        }

        public void UpdateBrandName()
        {
            var departmentsResponse = _basketClient.GetDepartments();

            // A null response, missing data or any status other than Ok leaves the cached brand
            // untouched and only logs an error.
            if (departmentsResponse != null && departmentsResponse.Data?.Status == ResponceStatus.Ok)
            {
                // Takes the first department whose Id equals the first account's
                // StoreDepartmentId, then its first attribute named brand; any missing link in the
                // chain gives null.
                var brand = departmentsResponse.Data.Departments
                    ?.FirstOrDefault(x => x.Id == _configurationService.Get().FirstSailPlayAccount.StoreDepartmentId)
                    ?.Attributes
                    ?.FirstOrDefault(x => x.AttributeName == "brand")?.AttributeValue;

                // A blank or whitespace value is not cached, so a brand stored earlier stays in
                // use.
                if (!string.IsNullOrWhiteSpace(brand))
                {
                    _localCache.Insert<string>("brand-key", brand);
                }
                else
                {
                    _logger.Error("Не удалось найти значение атрибута [brand] для текущего Store Department Id");
                }
            }
            else
            {
                _logger.Error("Не удалось получить значение атрибута [brand]");
            }
        }

        public void SendNomenclature()
        {
            var sendSettings = GetSendingSettings();

            // Concurrent calls on the same instance run one at a time; groups go before ungrouped
            // products.
            lock (this)
            {
                SendProductGroups(sendSettings);
                SendUngroupedProducts(sendSettings);
            }
        }

        private void SendProductGroups(ProductSendSettings sendSettings)
        {
            var productGroups = _operationService
                .GetProductGroupsByHostRestaurant()
                .Where(item => item.TryGetParent() == null);

            // Each root subtree is sent on its own thread, so basket calls overlap across subtrees
            // but stay in order within one.
            Parallel.ForEach(productGroups, group =>
            {
                RecursiveSendProductGroup(group, sendSettings);
            });
        }

        private void SendUngroupedProducts(ProductSendSettings sendSettings)
        {
            // Products that have a parent group are left to the group recursion, and inactive
            // products are never sent.
            var products = _operationService
                .GetProductsByHostRestraunt()
                .Where(item => item.TryGetParent() == null && item.IsActive);

            Parallel.ForEach(products, product =>
            {
                SendProduct(product, sendSettings);
            });
        }

        private void RecursiveSendProductGroup(
            IProductGroup parent,
            ProductSendSettings sendSettings)
        {
            // The category is added before its children, so the products and subgroups sent next
            // name a parentSku the basket has already received; a root group sends a null
            // parentSku.
            _basketClient.AddCategory(
                name: parent.GetSailPlayProductGroupName(sendSettings),
                sku: parent.GetSailPlayProductGroupSku(sendSettings.SendingById),
                parentSku: parent.TryGetParent()?.GetSailPlayProductGroupSku(sendSettings.SendingById));

            var childProducts = parent.TryGetChildProducts();

            if (childProducts != null)
                childProducts
                    .Where(item => item.IsActive)
                    .ToList()
                    .ForEach(prod =>
                    {
                        SendProduct(prod, sendSettings);
                    });
            var childGroups = parent.TryGetChildGroups();
            if (childGroups == null)
                return;
            childGroups.ToList().ForEach(group =>
            {
                RecursiveSendProductGroup(group, sendSettings);
            });
        }

        private void SendProduct(IProduct product, ProductSendSettings sendSettings)
        {
            // alreadyExists is true only when the add response text contains "already exist"; a
            // null response or null content gives null, which skips the edit.
            var alreadyExists = _basketClient.AddProduct(
                name: product.GetSailPlayProductName(sendSettings),
                sku: product.GetSailPlayProductSku(sendSettings.SendingById),
                parentSku: product.TryGetParent()?.GetSailPlayProductGroupSku(sendSettings.SendingById))
                ?.Content?.Contains("already exist");

            if (alreadyExists == true)
            {
                // An existing product is resent with the same name, SKU and parent, so running the
                // upload again updates products already in the basket.
                _basketClient.EditProduct(
                    name: product.GetSailPlayProductName(sendSettings),
                    sku: product.GetSailPlayProductSku(sendSettings.SendingById),
                    parentSku: product.TryGetParent()?.GetSailPlayProductGroupSku(sendSettings.SendingById));
            }
        }
    }
}
