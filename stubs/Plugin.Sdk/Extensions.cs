// Stand-in for the maker's Plugin.Sdk extension methods: written from the plug-in's calls.
using System;
using System.Reactive.Disposables;
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Sdk.Extensions
{
    public static class SdkExtensions
    {
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);

        public static int ToInt(this string value) => int.TryParse(value?.Trim(), out var result) ? result : 0;

        public static string ToJson(this object value, Formatting formatting = Formatting.None)
            => JsonConvert.SerializeObject(value, formatting);

        public static void SafeChangeProgressBarMessage(this IViewManager viewManager, string message, CompositeDisposable disposables, ILogger logger)
        {
            if (viewManager == null || disposables?.IsDisposed == true)
                return;
            try
            {
                viewManager.ChangeProgressBarMessage(message);
            }
            catch (Exception e)
            {
                logger?.Warning(e, "Не удалось показать сообщение {Message}: {Error}", message, e.Message);
            }
        }
    }
}
