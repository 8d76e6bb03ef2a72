/*
 * Identifies the plugin's configuration tabs, plus a None value.
 */
namespace SmartSearch.Plugin.Client.CustomConfig
{
    internal enum ConfigTab
    {
        None,
        CameraAuth,
        CameraUpgrade,
        LprWatchList,
        AudioFiles,
        ActionManagement,
        PluginProperties,
    }
}
