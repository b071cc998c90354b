/*
 * Registers the plugin's services with Autofac, most of them as single instances, together with
 * the SailPlay HTTP clients, which are bound to the account from the remote plugin configuration.
 * View models are not registered one by one. Any concrete type whose name ends in "ViewModel" is
 * resolved on demand, so ViewService can build screens by passing the screen, order and callbacks
 * as typed parameters. Once the container is built, the basket service is asked to refresh its
 * brand name.
 */
using Autofac;
using Autofac.Core;
using Autofac.Features.ResolveAnything;
using Clients.SailPlay;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Services;

namespace Plugin.App
{
    /// <summary>
    /// Регистрация сервисов плагина и клиентов SailPlay.
    /// </summary>
    public class RegistrationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ValidateService>().As<IValidateService>().SingleInstance();
            builder.RegisterType<SailPlayUserService>().As<ISailPlayUserService>().SingleInstance();
            builder.RegisterType<SailPlayBasketService>().As<ISailPlayBasketService>().SingleInstance();
            builder.RegisterType<OrderUserService>().As<IOrderUserService>().SingleInstance();
            builder.RegisterType<OrderProductCommentService>().As<IOrderProductCommentService>().SingleInstance();
            builder.RegisterType<OrderPaymentService>().As<IOrderPaymentService>().SingleInstance();
            builder.RegisterType<OrderDiscountService>().As<IOrderDiscountService>().SingleInstance();
            builder.RegisterType<OrderCouponService>().As<IOrderCouponService>().SingleInstance();
            builder.RegisterType<SailPlayAttributesService>().As<ISailPlayAttributesService>().SingleInstance();
            builder.RegisterType<QuickCheckinService>().As<IQuickCheckinService>().SingleInstance();
            builder.RegisterType<DeliveryOrderCheckinService>().As<IDeliveryOrderCheckinService>().SingleInstance();
            builder.RegisterType<ViewService>().As<IViewService>().SingleInstance();
            // No lifetime is given, so Autofac's default applies and each resolve creates a new
            // instance; ViewService.ShowWindow resolves one per window.
            builder.RegisterType<SimpleResourceService>();
            // Covers every screen resolved by ViewService without a separate registration; a type
            // whose name does not end in "ViewModel" is not picked up by this source.
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(type => type.Name.EndsWith("ViewModel")));
            builder.RegisterType<DiagnosticService>().As<IDiagnosticService>().SingleInstance();
            // AutoActivate constructs OrderService as soon as the container is built, even if
            // nothing has requested it yet.
            builder.RegisterType<OrderService>().As<IOrderService>().SingleInstance().AutoActivate();
            // Unlike the services above, each resolve of ILoyaltySailPlayService creates a new
            // instance.
            builder.RegisterType<LoyaltySailPlayService>().As<ILoyaltySailPlayService>().InstancePerDependency();

            // Клиенты SailPlay создаются с текущим аккаунтом из настроек, если аккаунт не передан явно
            var account = new ResolvedParameter(
                (parameter, _) => parameter.ParameterType == typeof(SailPlayConfig),
                (_, context) => context.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get().FirstSailPlayAccount);
            // The ResolvedParameter delegate runs each time a client is constructed, so every new
            // client reads FirstSailPlayAccount from the configuration service at that moment. A
            // constructor that is given a SailPlayConfig explicitly does not use it.
            builder.RegisterType<LoginClient>().As<ILoginClient>().WithParameter(account);
            builder.RegisterType<UsersClient>().As<IUsersClient>().WithParameter(account);
            builder.RegisterType<BasketClient>().As<IBasketClient>().WithParameter(account);
            builder.RegisterType<PurchaseClient>().As<IPurchaseClient>().WithParameter(account);
            builder.RegisterType<PromocodeClient>().As<IPromocodeClient>().WithParameter(account);

            // Runs once, after the container is built, so that all singletons above can already be
            // resolved.
            builder.RegisterBuildCallback(scope => scope.Resolve<ISailPlayBasketService>().UpdateBrandName());
        }
    }
}
