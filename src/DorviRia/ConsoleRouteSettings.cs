/*
 * Stores the console route switch and the chosen console server as two files in a DorviRia folder,
 * reading them from disk on every access, so nothing is cached between calls. The switch is text
 * "1" or "0", and the server is Newtonsoft JSON of SelectedServerInfo. Reads and writes log errors
 * instead of throwing: a failed read looks like off or no server, and a failed write gives the
 * caller no sign.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// The console route's on/off switch and its chosen console server, kept in files beside the
    /// Kill Switch setting. Off and no server by default.
    /// </summary>
    internal static class ConsoleRouteSettings
    {
        private const string EnabledValue = "1";
        private const string DisabledValue = "0";

        private static string SettingsDirectory
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // If LocalApplicationData is unavailable, the files go next to the executable.
                if (string.IsNullOrWhiteSpace(root))
                    root = AppDomain.CurrentDomain.BaseDirectory;

                return Path.Combine(root, "DorviRia");
            }
        }

        private static string SettingsPath => Path.Combine(SettingsDirectory, "console-route.settings");

        private static string ServerPath => Path.Combine(SettingsDirectory, "console-route-server.json");

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    // A file that was never written reads as off.
                    if (!File.Exists(SettingsPath))
                        return false;

                    // Only "1", after trimming, means enabled.
                    return string.Equals(File.ReadAllText(SettingsPath).Trim(), EnabledValue, StringComparison.Ordinal);
                }
                catch (Exception ex)
                {
                    // Any read error also reads as off, so the console route is never switched on
                    // by accident.
                    App.LogIgnoredException("Failed to read console route setting", ex);
                    return false;
                }
            }
        }

        public static void Enable()
        {
            Write(SettingsPath, EnabledValue, "console route setting");
        }

        /// <summary>
        /// Writes "0" rather than deleting the file; IsEnabled reads false either way.
        /// </summary>
        public static void Disable()
        {
            Write(SettingsPath, DisabledValue, "console route setting");
        }

        /// <summary>
        /// Returns null when no console server was stored or the file can't be read.
        /// </summary>
        public static SelectGameAndServerMenu.SelectedServerInfo? GetSelectedServer()
        {
            try
            {
                if (!File.Exists(ServerPath))
                    return null;

                // Malformed JSON throws here, and the catch below turns it into null, the same
                // result as a missing file.
                return JsonConvert.DeserializeObject<SelectGameAndServerMenu.SelectedServerInfo>(File.ReadAllText(ServerPath));
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read console route server", ex);
                return null;
            }
        }

        public static void SetSelectedServer(SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            // SerializeObject runs before Write's try block, so a serialization exception is not
            // caught by Write and reaches the caller.
            Write(ServerPath, JsonConvert.SerializeObject(serverInfo), "console route server");
        }

        private static void Write(string path, string contents, string settingName)
        {
            try
            {
                // Creating the folder first lets the first write succeed on a fresh profile;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(SettingsDirectory);
                File.WriteAllText(path, contents);
            }
            catch (Exception ex)
            {
                // The error is swallowed, so a later read returns whatever the file still holds.
                App.LogIgnoredException("Failed to write " + settingName, ex);
            }
        }
    }
}
