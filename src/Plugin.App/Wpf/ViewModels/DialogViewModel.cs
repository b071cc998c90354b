/*
 * Base class for the window's screens. It holds the logger, the host screen, the disposables and
 * the status panel properties. Start runs work on a pool thread and observes the result on the
 * main thread scheduler. Exceptions from that work go to OnError, which writes them to the status
 * panel. The status, back and close helpers marshal onto the window's dispatcher and do nothing
 * when the host screen is not an AppRouterScreen.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Общее для экранов окна лояльности: статус, команды в фоне, переход назад и закрытие окна </summary>
    public abstract class DialogViewModel : ReactiveObject, IRoutableViewModel, IDisposable
    {
        protected readonly ILogger             _logger;
        protected readonly CompositeDisposable _disposables = new CompositeDisposable();

        protected DialogViewModel(ILogger logger, IScreen screen)
        {
            _logger    = logger;
            HostScreen = screen;
        }

        /// <summary>
        /// Null when the host is not an AppRouterScreen; every helper that uses it with "?." then
        /// does nothing.
        /// </summary>
        protected Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public abstract string UrlPathSegment { get; }

        public IScreen HostScreen { get; }

        [Reactive] public string StatusMessage { get; set; }
        [Reactive] public StatusPanelState PanelState { get; set; }

        /// <summary>
        /// Because Run catches exceptions from the action, they go to OnError and do not fail the
        /// returned observable.
        /// </summary>
        protected IObservable<Unit> Start(Action action)
            => Observable.StartAsync(() => Task.Factory.StartNew(() => Run(action)), RxApp.MainThreadScheduler);

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        /// <summary>
        /// Virtual, so a derived screen can report errors its own way; the default logs the error
        /// and shows its message.
        /// </summary>
        protected virtual void OnError(Exception e)
        {
            _logger.Error(e, e.Message);
            SetStatus(StatusPanelState.Error, $"Произошла ошибка: {e.Message}");
        }

        protected void SetStatus(StatusPanelState state, string message)
            => Dispatcher?.Invoke(() =>
            {
                PanelState    = state;
                StatusMessage = message;
            });

        /// <summary>
        /// Disposes this screen's subscriptions before leaving it, on the dispatcher thread.
        /// </summary>
        protected void NavigateBack()
            => Dispatcher?.Invoke(() =>
            {
                Dispose();
                HostScreen.Router.NavigateBack.Execute().Subscribe();
            });

        protected void CloseWindow()
            => Dispatcher?.Invoke(() =>
            {
                try
                {
                    (HostScreen as AppRouterScreen)?.View.Close();
                }
                finally
                {
                    // Runs even if closing the window throws.
                    Dispose();
                }
            });

        public void Dispose() => _disposables.Dispose();
    }
}
