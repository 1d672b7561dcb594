using Microsoft.Toolkit.Uwp.Notifications;
using System;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// Shows a Windows toast when the tunnel connects, disconnects or reconnects. A toast that
    /// cannot be shown is only logged.
    /// </summary>
    internal static class ConnectionNotificationService
    {
        private const string Title = "DorviRia";

        public static void Connected()
        {
            Show("اتصال برقرار شد");
        }

        public static void Disconnected()
        {
            Show("اتصال قطع شد");
        }

        public static void Reconnected()
        {
            Show("اتصال دوباره برقرار شد");
        }

        private static void Show(string message)
        {
            try
            {
                new ToastContentBuilder()
                    .AddText(Title)
                    .AddText(message)
                    .Show();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to show connection notification", ex);
            }
        }
    }
}
