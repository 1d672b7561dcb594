/*
 * Stores one on/off switch for Discord presence in a two-line text file under the local
 * application data folder. Reads treat a missing, outdated or unreadable file as enabled. Every
 * write replaces the whole file through WriteEnabledValue.
 */
using System;
using System.IO;
using System.Linq;

namespace MelneVia.DorviRia
{
    public static class DiscordPresenceSettings
    {
        private const string VersionLine = "version=3";
        private const string EnabledLine = "enabled=1";
        private const string DisabledLine = "enabled=0";

        private static string SettingsPath
        {
            get
            {
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(appDataFolder))
                {
                    // Used when the local application data path comes back blank.
                    appDataFolder = AppDomain.CurrentDomain.BaseDirectory;
                }

                return Path.Combine(appDataFolder, "DorviRia", "discord-presence.settings");
            }
        }

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    if (!File.Exists(SettingsPath))
                    {
                        // A missing file means nothing was saved yet, so the setting counts as
                        // enabled and no file is created.
                        return true;
                    }

                    var lines = File.ReadAllLines(SettingsPath)
                        .Select(line => line.Trim())
                        .Where(line => !string.IsNullOrWhiteSpace(line))
                        .ToList();
                    // Lines are trimmed and blank lines dropped, then matched case-insensitively,
                    // so " Version=3 " counts. A file without the current version line is
                    // rewritten as enabled, which discards any older saved choice.
                    if (!lines.Contains(VersionLine, StringComparer.OrdinalIgnoreCase))
                    {
                        WriteEnabledValue(true);
                        return true;
                    }

                    // Only an explicit "enabled=0" line disables, so a file with no enabled line
                    // reads as enabled.
                    return !lines.Contains(DisabledLine, StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception exception)
                {
                    App.LogIgnoredException("Failed to read Discord presence setting", exception);
                    return true;
                }
            }
            set
            {
                WriteEnabledValue(value);
            }
        }

        public static void ForceEnabled()
        {
            WriteEnabledValue(true);
        }

        private static void WriteEnabledValue(bool enabled)
        {
            try
            {
                string settingsPath = SettingsPath;
                string directoryPath = Path.GetDirectoryName(settingsPath);
                if (!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Example: false writes "version=3" and then "enabled=0", each followed by a
                // newline. Failures are logged and swallowed, so callers cannot tell that a save
                // was lost.
                string content = VersionLine + Environment.NewLine +
                    (enabled ? EnabledLine : DisabledLine) + Environment.NewLine;
                File.WriteAllText(settingsPath, content);
            }
            catch (Exception exception)
            {
                App.LogIgnoredException("Failed to write Discord presence setting", exception);
            }
        }
    }
}
