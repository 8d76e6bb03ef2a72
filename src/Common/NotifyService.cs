using System.Windows.Media.Imaging;
using Genetec.Sdk;
using Genetec.Sdk.Workspace.Services;

namespace SmartSearch.Plugin.Common
{
    /// <summary>
    /// Shows messages through the workspace's notification service; without a workspace (on the
    /// server) nothing is shown.
    /// </summary>
    public static class NotifyService
    {
        public static void Notify(string text)
        {
            Global.Workspace?.Services.Get<INotificationService>()?.Notify(Global.SearchPluginName, text, null, BackgroundProcessResult.Failure);
        }

        public static void Result(string title, string text, BitmapImage image, BackgroundProcessResult result)
        {
            Global.Workspace?.Services.Get<INotificationService>()?.Notify(title, text, image, result);
        }
    }
}
