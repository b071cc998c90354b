// Stand-in for the maker's Plugin.Sdk.Wpf router window: a WPF window whose content follows its ReactiveUI router; its dispatcher is RxApp's main thread.
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
    public class AppRouterScreen : ReactiveObject, IScreen
    {
        public AppRouterScreen(string title = null)
        {
            View = new Window
            {
                Title = title ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };
            // Как ReactiveUI.WPF: команды и уведомления экранов — в потоке этого окна.
            RxApp.MainThreadScheduler = new DispatcherScheduler(View.Dispatcher);
            Router = new RoutingState(RxApp.MainThreadScheduler);
            var subscription = Router.CurrentViewModel.Subscribe(vm => View.Dispatcher.Invoke(() => View.Content = ResolveView(vm)));
            View.Closed += (_, _) =>
            {
                subscription.Dispose();
                foreach (var viewModel in Router.NavigationStack.OfType<IDisposable>().ToList())
                    viewModel.Dispose();
            };
        }

        public RoutingState Router { get; }

        public Window View { get; }

        private static object ResolveView(IRoutableViewModel viewModel)
        {
            if (viewModel == null)
                return null;
            var view = ViewLocator.Current.ResolveView(viewModel)
                       ?? throw new InvalidOperationException($"Не найдено представление для {viewModel.GetType().Name}.");
            view.ViewModel = viewModel;
            if (view is FrameworkElement element)
                element.DataContext = viewModel;
            return view;
        }
    }
}
