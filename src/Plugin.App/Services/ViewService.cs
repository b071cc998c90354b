/*
 * Opens the plugin's modal window and moves between its screens with the ReactiveUI router. Each
 * Show method runs the window on its own STA thread and blocks the caller until the window closes.
 * The first error a screen reports, or any exception thrown while showing the window, is rethrown
 * on the caller's thread afterwards. View models are resolved from the Autofac scope, which
 * supplies the screen, view manager, operation service, order and error callback as typed
 * parameters. The Navigate methods push a new screen onto an already open host screen.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autofac;
using Autofac.Core;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Splat;

namespace Plugin.App.Services
{
    /// <summary>
    /// Окна плагина: модальное окно с роутером и переходы между его экранами.
    /// WPF создается только при показе окна.
    /// </summary>
    public sealed class ViewService : IViewService
    {
        private readonly ILifetimeScope _scope;
        /// <summary>
        /// A 0/1 flag that lets view registration happen once, even when windows open on different
        /// threads.
        /// </summary>
        private int _viewsRegistered;

        public ViewService(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order) =>
            ShowDialog((screen, onError) => Navigate<ActionChoiceViewModel>(screen, viewManager, operationService, order, onError));

        public void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions options) =>
            ShowDialog((screen, onError) =>
            {
                // Unless the window is opened for a quick check-in, the action choice screen is
                // pushed first, so it lies below the loyalty screen on the router stack.
                if (options?.OpenKind != OpenKind.QuickCheckin)
                {
                    Navigate<ActionChoiceViewModel>(screen, viewManager, operationService, order, onError);
                }

                Navigate<LoyaltyViewModel>(screen, viewManager, operationService, order, onError);
            });

        /// <summary>
        /// No operation service and no order are passed: Navigate fills in the operation service
        /// from the scope, and the order stays null.
        /// </summary>
        public void ShowSailPlayConfigurator(IViewManager viewManager) =>
            ShowDialog((screen, onError) => Navigate<SailPlayConfigViewModel>(screen, viewManager, null, null, onError));

        /// <summary>
        /// With no error callback, Navigate substitutes an empty one, so errors these screens
        /// report are not rethrown by ShowDialog.
        /// </summary>
        public void NavigateToLoyalty(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order) =>
            Navigate<LoyaltyViewModel>(hostScreen, viewManager, operationService, order, null);

        public void NavigateToGuestCheckin(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) =>
            Navigate<GuestCheckinViewModel>(hostScreen, viewManager, operationService, order, onError);

        public void NavigateToRegistrationDialog(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) =>
            Navigate<GuestRegistrationViewModel>(hostScreen, viewManager, operationService, order, onError);

        public void NavigateToNewCardDialog(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) =>
            Navigate<NewCardViewModel>(hostScreen, viewManager, operationService, order, onError);

        public void NavigateToAnonymousPromocode(IScreen hostScreen, IViewManager viewManager, IOperationService operationService, IOrder order) =>
            Navigate<AnonymousPromocodeViewModel>(hostScreen, viewManager, operationService, order, null);

        private void Navigate<TViewModel>(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError)
            where TViewModel : IRoutableViewModel
        {
            // The constructor parameters of the view model are matched by type. A null onError
            // becomes a callback that does nothing.
            var viewModel = _scope.Resolve<TViewModel>(new Parameter[]
            {
                new TypedParameter(typeof(IScreen), screen),
                new TypedParameter(typeof(IViewManager), viewManager),
                new TypedParameter(typeof(IOperationService), operationService ?? _scope.Resolve<IOperationService>()),
                new TypedParameter(typeof(IOrder), order),
                new TypedParameter(typeof(Action<Exception>), onError ?? (_ => { }))
            });
            // Execute returns an observable, and the navigation runs only once it is subscribed.
            screen.Router.Navigate.Execute(viewModel).Subscribe();
        }

        /// <summary>
        /// Показывает модальное окно в собственном STA-потоке. Ошибка, переданная экраном в onError, выбрасывается после закрытия окна.
        /// </summary>
        private void ShowDialog(Action<AppRouterScreen, Action<Exception>> navigate)
        {
            // Captured by the thread's closure. The "??=" keeps only the first error, whether it
            // comes from a screen or from an exception.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    ShowWindow(navigate, ex => error ??= ex);
                }
                catch (Exception ex)
                {
                    error ??= ex;
                }
            });
            // WPF windows need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks the calling thread until the dialog closes and the thread ends.
            thread.Join();

            if (error != null)
            {
                // ExceptionDispatchInfo rethrows the error with its original stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private void ShowWindow(Action<AppRouterScreen, Action<Exception>> navigate, Action<Exception> onError)
        {
            var resources = _scope.Resolve<SimpleResourceService>();
            // Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
            // registers the views.
            if (Interlocked.Exchange(ref _viewsRegistered, 1) == 0)
                Locator.CurrentMutable.RegisterViewsForViewModels(typeof(ViewService).Assembly);
            var screen = new AppRouterScreen("SailPlay");
            resources.ApplyTo(screen.View);
            screen.View.Resources.MergedDictionaries.Add(new Styles());
            // The first screens are pushed before ShowDialog, because ShowDialog blocks until the
            // window closes.
            navigate(screen, onError);
            screen.View.ShowDialog();
        }
    }
}
