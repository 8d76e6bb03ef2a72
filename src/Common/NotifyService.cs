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
            Global.Workspace?.Services.Get<IBackgroundProcessNotificationService>()?.Notify(text);
        }

        public static void Result(string title, string text, BitmapImage image, BackgroundProcessResult result)
        {
            var service = Global.Workspace?.Services.Get<IBackgroundProcessNotificationService>();
            service?.EndProcess(service.AddProcess(title, image), result, text);
        }
    }
}
