using System;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Serilog;
using TerminalService.Sdk.Interfaces;
using Clients.SailPlay.Models;

namespace Plugin.App.Services.SailPlay
{
    [Obsolete("Не использовать, создан для работы со старым конфигом.")]
    public sealed class OldSailPlayPluginConfigurationService : ConfigurationService<SailPlayPluginConfig>
    {
        public OldSailPlayPluginConfigurationService(
            GeneralTerminalInfo generalTerminal,
            IAppCache appCache,
            ILogger logger)
            : base(
                generalTerminal,
                appCache,
                logger)
        {
        }
        /// <summary>
        /// Names the XML file that the older settings are read from.
        /// </summary>
        protected override string ConfigFileName => "sailplay_plugin_config.xml";

        /// <summary>
        /// Built-in XML defaults: the first account gets the https server with empty PIN and
        /// department credentials, the second account is left empty, and the card number range is
        /// held as a string.
        /// </summary>
        protected override SailPlayPluginConfig GetDefaultConfig() => new SailPlayPluginConfig()
        {
            FirstSailPlayAccount = new SailPlayConfig
            {
                Server = "https://sailplay.ru",
                PinCode = string.Empty,
                StoreDepartmentId = string.Empty,
                StoreDepartmentKey = string.Empty,
            },
            SecondSailPlayAccount = new SailPlayConfig(),
            IsBonusesUse = true,
            PrintAdditionalInformation = true,
            AutoShowLoyalty = true,
            RegistrationEnabled = false,
            DarkMode = true,
            RangeCountCharCardNumber = "10",
            OrderHandlingRule = new OrderHandlingRule(),
        };
    }

    public sealed class SailPlayPluginConfigurationService : RemoteConfigurationService<SailPlayPluginConfig>
    {
        private readonly ConfigurationService<SailPlayPluginConfig> _oldConfigService;

        public SailPlayPluginConfigurationService(
            ITerminalService terminalService,
            GeneralTerminalInfo terminalInfo,
            ConfigurationService<SailPlayPluginConfig> configurationService,
            IAppCache appCache,
            ILogger logger)
            : base(
                  terminalService,
                  terminalInfo, 
                  appCache, 
                  logger)
        {
            _oldConfigService = configurationService;
        }

        protected override string ConfigFileName => "sailplay_plugin_config.json";

        public override SailPlayPluginConfig Load()
        {
            SailPlayPluginConfig configuration = base.Load();

            if (configuration.FirstSailPlayAccount.Server.TrimStart().StartsWith("http://"))
            {
                configuration.FirstSailPlayAccount.Server = configuration.FirstSailPlayAccount.Server.Replace("http://", "https://");
                Save(configuration);
            }

            return configuration;
        }

        protected override SailPlayPluginConfig GetDefaultConfig()
        {
            // JSON defaults come from the XML service, so settings already in the XML file carry
            // over instead of fixed values.
            return _oldConfigService.Get();
        }
    }
}
