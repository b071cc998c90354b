// Stand-in for the maker's Plugin.Sdk contracts (interfaces, attribute, models, context): written from the plug-in's calls.
using System;
using Autofac;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Interfaces
{
    public interface IZalreriaContext
    {
        IOperationService Operations { get; }
        INotificationService Notifications { get; }
        IViewManager ViewManager { get; }
        string PluginFolder { get; }
    }

    public interface IEventsHandler : IDisposable
    {
    }

    public interface IGeneralConstantsService
    {
        string SentryDsn { get; }
        string ReleaseType { get; }
        int PluginLicenseModuleId { get; }
        string IikoUserPin { get; }
        string ReleaseVersion { get; }
        string ComponentKey { get; }
        string ComponentToken { get; }
    }

    public interface ILocalCacheService
    {
        T Get<T>(string key);
        T Get<T>(string key, Guid id);
        void Insert<T>(string key, T value);
        void Insert<T>(string key, T value, Guid id);
    }

    public interface ISafeExternalDataService
    {
        string SafeGetExternalData(string key, IOrder order);
        bool SafeSetExternalData(string key, string value, IOrder order, bool isPublic, ICredentials credentials = null);
    }
}

namespace Plugin.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Models
{
    public class GeneralTerminalInfo
    {
        public const string CacheKey = "general-terminal-info";

        public Guid TerminalId { get; set; }
        public int Number { get; set; }
        public string PluginFolder { get; set; }
    }
}

namespace Plugin.Sdk.Helpers
{
    public static class PluginContext
    {
        public static IContainer Container { get; internal set; }
        public static IOperationService Operations { get; internal set; }
    }
}

namespace Plugin.Sdk
{
    using Plugin.Sdk.Interfaces;

    public sealed class ZalreriaContext : IZalreriaContext
    {
        public ZalreriaContext(IOperationService operations, INotificationService notifications, IViewManager viewManager, string pluginFolder)
        {
            Operations = operations;
            Notifications = notifications;
            ViewManager = viewManager;
            PluginFolder = pluginFolder;
        }

        public IOperationService Operations { get; }
        public INotificationService Notifications { get; }
        public IViewManager ViewManager { get; }
        public string PluginFolder { get; }
    }
}
