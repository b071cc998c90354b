/*
 * Sets up the plugin's dependency container. The constructor registers the application module,
 * eight event handlers, the logger and the configuration services on the container builder
 * supplied by PluginBase.
 */
using System;
using Autofac;
using Plugin.App.EventsHandlers;
using Plugin.App.Extensions;
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using TerminalService.Sdk;
using TerminalService.Sdk.EventsHandlers;

namespace Plugin.App
{
    /// <summary>
    /// Основной класс плагина.
    /// </summary>
    public class Plugin : PluginBase
    {
        public Plugin(IZalreriaContext context) : base(context)
        {
            // Application service registrations come from RegistrationModule; the handlers resolve
            // their dependencies from the scope in their constructors.
            containerBuilder.RegisterModule<RegistrationModule>();
            // Each handler gets its own registration with the same per-dependency, externally
            // owned setup. PrintingEventHandler and PluginButtonHandler are exposed as the plugin
            // SDK's IEventsHandler, and the remaining six as the terminal service SDK's
            // IEventsHandler.
            containerBuilder.RegisterPluginEvents((handlersRegistrar,scope) => handlersRegistrar
                .AddMapping<PrintingEventHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<Sdk.Interfaces.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<PluginButtonHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<Sdk.Interfaces.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<TerminalEventsHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<BackOfficeEventHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<OrderDetailEventsHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<OrderOpenEventsHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<OrderPaymentStartEventsHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            containerBuilder.RegisterPluginEvents((handlersRegistrar, scope) => handlersRegistrar
                .AddMapping<AloHandler>()
                .SetInstancePerDependency()
                .ExternalOwned()
                .As<TerminalService.Sdk.EventsHandlers.IEventsHandler>());
            // The logger is registered under the name "plugin", the lower-cased class name. The
            // SailPlayPluginConfig configuration service is validated at start-up with
            // automatically registered validators, and RegisterGeneralConstantsService comes last
            // in the chain.
            containerBuilder.RegisterLogger(nameof(Plugin).ToLowerInvariant())
                .RegisterConfigurationService<Models.Configs.SailPlayPluginConfig>().ValidateOnStart()
                .TryAutoRegisterValidators()
                .RegisterGeneralConstantsService();
        }
    }
}
