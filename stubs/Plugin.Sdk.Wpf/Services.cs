// Stand-in for the maker's Plugin.Sdk.Wpf dialog and resource services: written from the plug-in's calls (no WPF window in the dialogs).
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Plugin.Sdk.Wpf.Interfaces;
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

    /// Штрихкоды, отсканированные при открытом диалоге плагина.
    public class DialogNotifyService : IDialogNotifyService, IDisposable
    {
        private readonly Subject<string> _scanned = new Subject<string>();

        public IObservable<string> BarcodeScanned => _scanned;

        public void NotifyBarcodeScanned(string barcode) => _scanned.OnNext(barcode);

        public void Dispose() => _scanned.Dispose();
    }

    /// Светлые или тёмные ресурсы (несколько кистей) в Application.Current.Resources.
    public abstract class ResourceService
    {
        protected abstract bool IsDarkTheme { get; }

        public void Load()
        {
            try
            {
                Apply(IsDarkTheme);
            }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException)
            {
                // WPF нет (Mono): загружать некуда.
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Apply(bool dark)
        {
            var app = Application.Current;
            app?.Dispatcher.Invoke(() =>
            {
                app.Resources["BackgroundBrush"] = Brush(dark ? 0x1E1E1Eu : 0xFFFFFFu);
                app.Resources["ForegroundBrush"] = Brush(dark ? 0xF0F0F0u : 0x1E1E1Eu);
                app.Resources["BorderBrush"] = Brush(dark ? 0x3C3C3Cu : 0xD0D0D0u);
                app.Resources["AccentBrush"] = Brush(dark ? 0x4CA3FFu : 0x0067C0u);
            });
        }

        private static SolidColorBrush Brush(uint rgb)
        {
            var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            brush.Freeze();
            return brush;
        }
    }
}
