using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services;

/// <inheritdoc cref="IGeneralConstantsService" />
public sealed class GeneralConstantsService : IGeneralConstantsService
{
    /// <summary> Номер лицензии плагина </summary>
    public const int PluginLicense = 21016318;
    
    /// <summary> Версия плагина </summary>
    public const string Version = "0.3.1.13";

    /// <summary> DSN ключ Sentry </summary>
    public string SentryDsn { get; } = "https://YOUR_SENTRY_KEY@sentry.example/41";

    /// <summary> Имя окружения </summary>
    public string ReleaseType { get; } = "dev";

    /// <summary> Номер плагина </summary>
    public int PluginLicenseModuleId => PluginLicense;

    /// <summary> Пин код пользователя </summary>
    public string IikoUserPin { get; } = "YOUR_USER_PIN";

    /// <summary> Версия плагина </summary>
    public string ReleaseVersion => Version;

    /// <summary> Ключ плагина, уникально определяет плагин среди остального ПО </summary>
    public string ComponentKey { get; } = "iiko-braleria-sailplay-resto-v8";

    /// <summary> Токен плагина, является паролем для подключения плагина </summary>
    public string ComponentToken { get; } = "YOUR_COMPONENT_TOKEN";
}
