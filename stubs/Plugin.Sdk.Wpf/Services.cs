// Stand-in for the maker's Plugin.Sdk.Wpf dialog and resource services: written from the plug-in's calls (no WPF window in the dialogs).
using System;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Media;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        void ShowNotification(string title, string text, string button);
    }

    public interface IDialogNotifyService
    {
        IObservable<string> BarcodeScanned { get; }
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    /// Показывает уведомление всплывающим окном хоста (IViewManager.ShowOkPopup).
    public class DialogService : IDialogService
    {
        private readonly IViewManager _viewManager;

        public DialogService(IViewManager viewManager) => _viewManager = viewManager;

        public void ShowNotification(string title, string text, string button)
            => _viewManager.ShowOkPopup(title, string.IsNullOrEmpty(button) ? text : $"{text}\n[{button}]");
    }

    /// Штрихкоды, отсканированные при открытом диалоге плагина: код с экрана заказа, который не взял обработчик плагина,
    /// уходит диалогу, пока тот слушает.
    public class DialogNotifyService : IDialogNotifyService, IDisposable
    {
        private readonly Subject<string> _scanned = new Subject<string>();
        private readonly IDisposable _subscription;

        public DialogNotifyService(INotificationService notificationService)
            => _subscription = notificationService.OrderEditBarcodeScanned.Subscribe(arg => NotifyBarcodeScanned(arg.barcode));

        public IObservable<string> BarcodeScanned => _scanned;

        public bool NotifyBarcodeScanned(string barcode)
        {
            if (!_scanned.HasObservers)
                return false;
            _scanned.OnNext(barcode);
            return true;
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _scanned.Dispose();
        }
    }

    /// Светлые или тёмные кисти для окна плагина (у плагинов iikoFront нет WPF Application).
    public abstract class ResourceService
    {
        protected abstract bool IsDarkTheme { get; }

        private (uint background, uint foreground) _colors;

        public void Load() => _colors = IsDarkTheme ? (0x1E1E1Eu, 0xF0F0F0u) : (0xFFFFFFu, 0x1E1E1Eu);

        /// Кисти в ресурсы окна.
        public void ApplyTo(FrameworkElement element)
        {
            element.Resources["BackgroundBrush"] = Brush(_colors.background);
            element.Resources["ForegroundBrush"] = Brush(_colors.foreground);
        }

        private static SolidColorBrush Brush(uint rgb)
        {
            var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            brush.Freeze();
            return brush;
        }
    }
}
