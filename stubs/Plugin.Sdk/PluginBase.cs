// Stand-in for the maker's Plugin.Sdk plug-in start and registration: written from the plug-in's calls (src/Plugin.App/Plugin.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Clients.Payload;
using Clients.Payload.Interfaces;
using FluentValidation;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Serilog;
using TerminalMonitoring.Sdk;
using TerminalService.Sdk;

namespace Plugin.Sdk
{
    public abstract class PluginBase : IDisposable
    {
        internal const string PluginAssemblyKey = "Plugin.Sdk.PluginAssembly";
        internal const string PluginEventsKey = "Plugin.Sdk.PluginEvents";

        protected readonly ContainerBuilder containerBuilder = new ContainerBuilder();
        private readonly List<object> _instances = new List<object>();
        private readonly List<IDisposable> _paymentSystems = new List<IDisposable>();
        private ILifetimeScope _scope;
        private IDisposable _screenSubscription;
        private ILogger _logger;

        protected PluginBase(IZalreriaContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            containerBuilder.Properties[PluginAssemblyKey] = GetType().Assembly;
        }

        public IZalreriaContext Context { get; }

        public IContainer Container { get; private set; }

        public IReadOnlyList<object> Instances => _instances;

        // Builds the container (plug-in's registrations + host services) and creates each handler and [Precreation] type once.
        public void Start()
        {
            if (Container != null)
                throw new InvalidOperationException("Плагин уже запущен.");

            Directory.CreateDirectory(Context.PluginFolder);
            var terminal = Context.Operations.GetHostTerminal();
            var terminalInfo = new GeneralTerminalInfo
            {
                TerminalId = terminal.Id,
                Number = terminal.Number,
                PluginFolder = Context.PluginFolder,
            };
            var appCache = new CachingService();
            appCache.Add(GeneralTerminalInfo.CacheKey, terminalInfo, new MemoryCacheEntryOptions());
            // Текущий экран хоста: имя его интерфейса без «I» (OrderEditScreen, OrderPayScreen, …).
            _screenSubscription = Context.Notifications.ScreenChanged.Subscribe(screen => appCache.Add("current-iiko-screen",
                screen.GetType().GetInterfaces().Where(i => i != typeof(IScreen) && typeof(IScreen).IsAssignableFrom(i)).Select(i => i.Name.Substring(1)).FirstOrDefault() ?? "Screen"));
            RegisterHostServices(terminalInfo, appCache);

            Container = containerBuilder.Build();
            PluginContext.Container = Container;
            PluginContext.Operations = Context.Operations;
            _logger = Container.Resolve<ILogger>();
            Log.Logger = _logger;

            try
            {
                CreateAll();
                _logger.Information("Плагин запущен: создано {Count}: {Types}", _instances.Count, _instances.Select(i => i.GetType().Name));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Плагин не запущен: {Message}", e.Message);
                throw;
            }
        }

        private void RegisterHostServices(GeneralTerminalInfo terminalInfo, IAppCache appCache)
        {
            var builder = containerBuilder;
            builder.RegisterInstance(Context).As<IZalreriaContext>().ExternallyOwned();
            builder.RegisterInstance(Context.Operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(Context.Notifications).As<INotificationService>().ExternallyOwned();
            builder.RegisterInstance(Context.ViewManager).As<IViewManager>().ExternallyOwned();
            builder.RegisterInstance(terminalInfo);
            builder.RegisterInstance(appCache).As<IAppCache>();
            builder.Register(c => c.Resolve<IOperationService>().AuthenticateByPin(c.Resolve<IGeneralConstantsService>().IikoUserPin))
                .As<ICredentials>().SingleInstance();
            builder.Register(_ => Log.Logger).As<ILogger>().ExternallyOwned().PreserveExistingDefaults();
            builder.RegisterType<LocalCacheService>().As<ILocalCacheService>().SingleInstance();
            builder.RegisterType<SafeExternalDataService>().As<ISafeExternalDataService>().SingleInstance();
            builder.RegisterType<LocalTerminalService>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<DiagnosticItemProcessingService>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance().PreserveExistingDefaults();
            builder.RegisterType<DialogNotifyService>().AsSelf().As<IDialogNotifyService>().SingleInstance().PreserveExistingDefaults();
            builder.RegisterType<PayloadClient>().As<IPayloadClient>().SingleInstance().PreserveExistingDefaults();
        }

        private void CreateAll()
        {
            var precreation = ContainerBuilderExtensions.LoadableTypes(GetType().Assembly, t => t.IsDefined(typeof(PrecreationAttribute), false));
            var events = containerBuilder.Properties.TryGetValue(PluginEventsKey, out var value)
                ? (List<Action<PluginEventsRegistrar, ILifetimeScope>>)value
                : new List<Action<PluginEventsRegistrar, ILifetimeScope>>();

            _scope = Container.BeginLifetimeScope(builder =>
            {
                var registrar = new PluginEventsRegistrar(builder);
                foreach (var register in events)
                    register(registrar, Container);
                foreach (var type in precreation.Where(t => !registrar.MappedTypes.Contains(t)))
                    builder.RegisterType(type).AsSelf().SingleInstance();
            });

            foreach (var handler in _scope.Resolve<IEnumerable<Interfaces.IEventsHandler>>())
                Keep(handler);
            foreach (var handler in _scope.Resolve<IEnumerable<TerminalService.Sdk.EventsHandlers.IEventsHandler>>())
                Keep(handler);
            foreach (var type in precreation.Where(t => _instances.All(i => i.GetType() != t)))
                Keep(_scope.Resolve(type));
            // После обработчиков плагина: диалогу достаются только коды, которые они не взяли.
            Keep(_scope.Resolve<DialogNotifyService>());
        }

        private void Keep(object instance)
        {
            _instances.Add(instance);
            if (instance is IPaymentProcessor processor)
                _paymentSystems.Add(Context.Operations.RegisterPaymentSystem(processor));
            if (instance is Awesome.Worker.Base.BaseWorker worker)
                worker.Start();
        }

        public void Dispose()
        {
            foreach (var disposable in _paymentSystems.Concat(Enumerable.Reverse(_instances).OfType<IDisposable>()).ToList())
                disposable.Dispose();
            _paymentSystems.Clear();
            _screenSubscription?.Dispose();
            _instances.Clear();
            if (ReferenceEquals(Log.Logger, _logger))
                Log.Logger = Serilog.Core.Logger.None;
            if (ReferenceEquals(PluginContext.Container, Container))
                (PluginContext.Container, PluginContext.Operations) = (null, null);

            _scope?.Dispose();
            Container?.Dispose();
        }
    }

    public sealed class PluginEventsRegistrar
    {
        private readonly ContainerBuilder _builder;

        internal PluginEventsRegistrar(ContainerBuilder builder) => _builder = builder;

        internal HashSet<Type> MappedTypes { get; } = new HashSet<Type>();

        public HandlerMapping<T> AddMapping<T>() where T : class
        {
            MappedTypes.Add(typeof(T));
            return new HandlerMapping<T>(_builder.RegisterType<T>().AsSelf());
        }
    }

    public sealed class HandlerMapping<T> where T : class
    {
        private readonly IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> _registration;

        internal HandlerMapping(IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle> registration)
            => _registration = registration;

        public HandlerMapping<T> SetInstancePerDependency() { _registration.InstancePerDependency(); return this; }

        public HandlerMapping<T> ExternalOwned() { _registration.ExternallyOwned(); return this; }

        public HandlerMapping<T> As<TService>() { _registration.As<TService>(); return this; }
    }

    public sealed class ConfigurationRegistration<T> where T : class
    {
        private readonly ContainerBuilder _builder;

        internal ConfigurationRegistration(ContainerBuilder builder) => _builder = builder;

        public ContainerBuilder ValidateOnStart()
        {
            _builder.RegisterBuildCallback(scope =>
            {
                var logger = scope.ResolveOptional<ILogger>() ?? Log.Logger;
                try
                {
                    var config = scope.Resolve<RemoteConfigurationService<T>>().Get();
                    foreach (var validator in scope.Resolve<IEnumerable<IValidator<T>>>())
                    {
                        var result = validator.Validate(config);
                        if (!result.IsValid)
                            logger.Error("Настройки {Config} не прошли проверку {Validator}: {Errors}",
                                typeof(T).Name, validator.GetType().Name, string.Join("; ", result.Errors.Select(e => e.ErrorMessage)));
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Не удалось проверить настройки {Config}: {Message}", typeof(T).Name, e.Message);
                }
            });
            return _builder;
        }
    }

    public static class ContainerBuilderExtensions
    {
        public static ContainerBuilder RegisterPluginEvents(this ContainerBuilder builder, Action<PluginEventsRegistrar, ILifetimeScope> register)
        {
            if (!builder.Properties.TryGetValue(PluginBase.PluginEventsKey, out var value))
                builder.Properties[PluginBase.PluginEventsKey] = value = new List<Action<PluginEventsRegistrar, ILifetimeScope>>();
            ((List<Action<PluginEventsRegistrar, ILifetimeScope>>)value).Add(register);
            return builder;
        }

        public static ContainerBuilder RegisterLogger(this ContainerBuilder builder, string name)
        {
            builder.Register(c => (ILogger)new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .Enrich.WithProperty("Plugin", name)
                    .WriteTo.File(Path.Combine(c.Resolve<GeneralTerminalInfo>().PluginFolder, name + ".log"))
                    .CreateLogger())
                .As<ILogger>().SingleInstance();
            return builder;
        }

        public static ConfigurationRegistration<T> RegisterConfigurationService<T>(this ContainerBuilder builder) where T : class
        {
            var types = PluginTypes(builder, typeof(T).Assembly, t => typeof(ConfigurationService<T>).IsAssignableFrom(t));
            var remote = types.FirstOrDefault(t => typeof(RemoteConfigurationService<T>).IsAssignableFrom(t)) ?? typeof(RemoteConfigurationService<T>);
            var local = types.FirstOrDefault(t => !typeof(RemoteConfigurationService<T>).IsAssignableFrom(t)) ?? typeof(ConfigurationService<T>);
            builder.RegisterType(remote).AsSelf().As<RemoteConfigurationService<T>>().SingleInstance();
            builder.RegisterType(local).AsSelf().As<ConfigurationService<T>>().SingleInstance();
            return new ConfigurationRegistration<T>(builder);
        }

        public static ContainerBuilder TryAutoRegisterValidators(this ContainerBuilder builder)
        {
            var creatable = PluginTypes(builder, null, t => !t.ContainsGenericParameters && ValidatedTypes(t).Length > 0
                && t.GetConstructors().Any(c => c.GetParameters().All(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string))));
            foreach (var type in creatable)
                builder.RegisterType(type).AsSelf().As(ValidatedTypes(type));

            return builder;
        }

        public static ContainerBuilder RegisterGeneralConstantsService(this ContainerBuilder builder)
        {
            var type = PluginTypes(builder, null, t => typeof(IGeneralConstantsService).IsAssignableFrom(t)).FirstOrDefault()
                       ?? throw new InvalidOperationException("В сборке плагина нет реализации IGeneralConstantsService.");
            builder.RegisterType(type).As<IGeneralConstantsService>().SingleInstance();
            return builder;
        }

        private static Type[] ValidatedTypes(Type type)
            => type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)).ToArray();

        private static List<Type> PluginTypes(ContainerBuilder builder, Assembly fallback, Func<Type, bool> filter)
        {
            var assembly = builder.Properties.TryGetValue(PluginBase.PluginAssemblyKey, out var value) ? (Assembly)value : fallback;
            return LoadableTypes(assembly ?? throw new InvalidOperationException("Сборка плагина неизвестна: регистрация вызывается из PluginBase."), filter);
        }

        // Types that load here (WPF types of the plug-in don't load under Mono and are skipped).
        internal static List<Type> LoadableTypes(Assembly assembly, Func<Type, bool> filter)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            return types.Where(t =>
            {
                try
                {
                    return t.IsClass && !t.IsAbstract && filter(t);
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
        }
    }
}
