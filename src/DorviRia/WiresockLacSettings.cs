/*
 * Stores the -lac switch as "1" or "0" in DorviRia\wiresock-lac.settings under
 * LocalApplicationData, or beside the executable when that folder is unavailable. Every get and
 * set goes to disk, and failures are only logged, so a read problem means off.
 */
using System;
using System.IO;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// The WireSock virtual adapter (-lac) switch of UserInfo. When on, the tunnel is built on the
    /// virtual adapter (wgbp entry points) instead of in transparent mode. Off by default.
    /// </summary>
    internal static class WiresockLacSettings
    {
        private const string EnabledValue = "1";
        private const string DisabledValue = "0";

        private static string SettingsPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(root))
                    root = AppDomain.CurrentDomain.BaseDirectory;

                // This is the same DorviRia folder that ConsoleRouteSettings uses, built inline
                // here.
                return Path.Combine(root, "DorviRia", "wiresock-lac.settings");
            }
        }

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    if (!File.Exists(SettingsPath))
                        return false;

                    // Only "1" after trimming is on: "1\r\n" counts as on, while "true" or "01"
                    // counts as off.
                    return string.Equals(File.ReadAllText(SettingsPath).Trim(), EnabledValue, StringComparison.Ordinal);
                }
                catch (Exception ex)
                {
                    App.LogIgnoredException("Failed to read WireSock LAC setting", ex);
                    return false;
                }
            }
            set
            {
                try
                {
                    // This gives the DorviRia folder, which must exist before WriteAllText can
                    // create the file.
                    string? directory = Path.GetDirectoryName(SettingsPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    File.WriteAllText(SettingsPath, value ? EnabledValue : DisabledValue);
                }
                catch (Exception ex)
                {
                    // After a failed write the old value stays in effect, or off when no file
                    // exists.
                    App.LogIgnoredException("Failed to write WireSock LAC setting", ex);
                }
            }
        }
    }
}
