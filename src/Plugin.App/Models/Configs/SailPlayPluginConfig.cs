/*
 * Holds the plug-in settings: two SailPlay accounts, feature switches and an OrderHandlingRule.
 * The nested objects and the source list are created up front, so a freshly constructed config has
 * no null among them.
 */
using System.Collections.Generic;
using Clients.SailPlay.Models;

namespace Plugin.App.Models.Configs
{
    /// <summary> Настройки плагина </summary>
    public class SailPlayPluginConfig
    {
        public SailPlayConfig FirstSailPlayAccount { get; set; } = new SailPlayConfig();
        public SailPlayConfig SecondSailPlayAccount { get; set; } = new SailPlayConfig();
        public bool PluginDisabled { get; set; }
        public bool IsBonusesUse { get; set; }
        public bool PrintAdditionalInformation { get; set; }
        public bool AutoShowLoyalty { get; set; }
        public bool SkipActionChoice { get; set; }
        public bool RegistrationEnabled { get; set; }
        public bool IsAcceptManualCheckIn { get; set; }
        public bool SelfCheckInEnabled { get; set; }
        public string SelfCheckinQrTemplate { get; set; }
        public bool SendNomenclatureById { get; set; }
        public bool DarkMode { get; set; }
        /// <summary>
        /// Kept as a string rather than a number, and the example config writes it as "10".
        /// </summary>
        public string RangeCountCharCardNumber { get; set; }
        public OrderHandlingRule OrderHandlingRule { get; set; } = new OrderHandlingRule();
    }

    /// <summary> Какие закрытые заказы отправляются в SailPlay </summary>
    public class OrderHandlingRule
    {
        public bool SendingHallOrders { get; set; }
        public bool SendingDeliveryOrders { get; set; }
        public bool SendingDeliveryWithoutSource { get; set; }
        /// <summary>
        /// Spelled SourcesForSendig, and the example config file uses the same key.
        /// </summary>
        public List<string> SourcesForSendig { get; set; } = new List<string>();
    }
}
