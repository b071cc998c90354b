// Stand-in for the maker's Plugin.Sdk.Wpf controls: the status panel's states the plug-in sets.
namespace Plugin.Sdk.Wpf.Controls
{
    public enum StatusPanelState
    {
        Neutral,
        Warning,
        Error,
        Success
    }
}
