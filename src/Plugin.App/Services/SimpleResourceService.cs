/*
 * Reports the dark theme from the DarkMode flag of the current remote config; _config is assigned
 * before Load runs in the constructor.
 */
using System.Windows;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services
{
    public class SimpleResourceService : ResourceService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _config;

        public SimpleResourceService(
            RemoteConfigurationService<SailPlayPluginConfig> config)
        {
            _config = config;
            Load();
        }

        protected override bool IsDarkTheme => _config.Get().DarkMode;
    }
}
