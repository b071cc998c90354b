// Stand-in for the maker's Plugin.Sdk.Wpf helpers and extensions: written from the plug-in's calls.
using System.Globalization;
using Plugin.Sdk.Helpers;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Helpers
{
    public static class PhoneHelper
    {
        /// "+7" для русских культур, иначе "+".
        public static string GetPhoneCode(CultureInfo culture)
            => culture != null && (culture.TwoLetterISOLanguageName == "ru" || culture.Name.EndsWith("-RU")) ? "+7" : "+";
    }
}

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        /// Спрашивает пин-код через окно хоста; true только для пользователя с правами администратора.
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var pin = viewManager.ShowInputDialog("Введите пин-код администратора");
            if (string.IsNullOrWhiteSpace(pin))
                return false;
            try
            {
                var credentials = PluginContext.Operations.AuthenticateByPin(pin);
                return PluginContext.Operations.GetUser(credentials)?.IsAdmin == true;
            }
            catch (AuthenticationException)
            {
                return false;
            }
        }
    }
}
