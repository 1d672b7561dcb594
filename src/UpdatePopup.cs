using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelneVia.DorviRia;
using MelneVia.Page;

namespace MelneVia;

public partial class UpdatePopup : UserControl
{
    /// <summary>
    /// Download and extraction happen under this folder in the temp path; each press starts
    /// with it deleted, so nothing from an earlier attempt is reused.
    /// </summary>
    private static readonly string UpdateWorkDirectory = Path.Combine(Path.GetTempPath(), "DorviRiaUpdate");

    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

    public UpdatePopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The body of update.json, as LoginWindow.CheckForUpdateAsync deserializes it with
    /// Newtonsoft. The property names are the JSON field names.
    /// </summary>
    public class UpdateInfo
    {
        public string? VersionUpdate { get; set; }
        public string? UrlUpdate { get; set; }
        public string? VersionUpgrade { get; set; }
        public string? UrlUpgrade { get; set; }
        public string? Sha256Update { get; set; }
        public string? Sha256Upgrade { get; set; }
    }

    /// <summary>
    /// True when upgradeVersion is a higher version than currentVersion. A blank or unparsable
    /// value on either side gives false.
    /// </summary>
    public static bool IsUpgradeNeeded(string? currentVersion, string? upgradeVersion)
    {
        var current = ParseVersion(currentVersion);
        var upgrade = ParseVersion(upgradeVersion);
        return current != null && upgrade != null && upgrade > current;
    }

    /// <summary>
    /// True when updateVersion is a higher version than the file version of the running
    /// executable. A blank or unparsable value, or an unreadable file version, gives false.
    /// </summary>
    public static bool IsUpdateNeeded(string? updateVersion)
    {
        string? fileVersion = null;
        try
        {
            var executablePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
            {
                fileVersion = FileVersionInfo.GetVersionInfo(executablePath).FileVersion;
            }
        }
        catch (Exception ex)
        {
            App.LogIgnoredException("Failed to read executable file version", ex);
        }

        return IsUpgradeNeeded(fileVersion, updateVersion);
    }

    /// <summary>
    /// Parts left out count as 0, so "4.2" and "4.2.0.0" are the same version. Returns null for
    /// a blank or unparsable value.
    /// </summary>
    private static Version? ParseVersion(string? value)
    {
        if (!Version.TryParse(value?.Trim(), out var version))
        {
            return null;
        }

        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    /// <summary>
    /// Uses the upgrade's link and hash when an upgrade is needed, the update's otherwise, with
    /// the values LoginWindow stored from update.json. The package (a zip of the program folder)
    /// is downloaded, checked against its SHA-256, extracted, and handed to a new copy of this
    /// executable with "--apply-update", which UpdateInstallerService handles once this process
    /// has quit. The button stays disabled until a step fails; a failure shows a message, deletes
    /// the package and enables the button again.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        StatusText.Text = "در حال دریافت به‌روزرسانی...";

        // "4.2" is the same current version that LoginWindow.CheckForUpdateAsync compares with.
        var upgradeNeeded = IsUpgradeNeeded("4.2", LoginWindow.UpgradeVersion);
        var link = upgradeNeeded ? LoginWindow.UpgradeLink : LoginWindow.UpdateLink;
        var expectedSha256 = upgradeNeeded ? LoginWindow.UpgradeSha256 : LoginWindow.UpdateSha256;

        var packagePath = Path.Combine(UpdateWorkDirectory, "update.zip");
        var extractedPath = Path.Combine(UpdateWorkDirectory, "files");

        try
        {
            await Task.Run(() =>
            {
                if (Directory.Exists(UpdateWorkDirectory))
                {
                    Directory.Delete(UpdateWorkDirectory, true);
                }
            });
            await DorviRiaApiClient.DownloadFileAsync(link, packagePath, DownloadTimeout);
        }
        catch (Exception ex)
        {
            App.LogError("Update download failed", ex);
            FailUpdate(packagePath, "دریافت به‌روزرسانی انجام نشد؛ دوباره تلاش کنید");
            return;
        }

        try
        {
            var actualSha256 = await Task.Run(() =>
            {
                using var stream = File.OpenRead(packagePath);
                return Convert.ToHexString(SHA256.HashData(stream));
            });
            if (!string.Equals(actualSha256, expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                App.LogWarning($"Update package hash mismatch: expected {expectedSha256}, got {actualSha256}");
                FailUpdate(packagePath, "فایل به‌روزرسانی معتبر نیست؛ دوباره تلاش کنید");
                return;
            }

            await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, extractedPath));

            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(UpdateInstallerService.ApplyUpdateArgument);
            startInfo.ArgumentList.Add(extractedPath);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            App.LogError("Update install failed", ex);
            FailUpdate(packagePath, "نصب به‌روزرسانی انجام نشد؛ دوباره تلاش کنید");
            return;
        }

        App.LogInfo($"Update package extracted to {extractedPath}; quitting so it can be applied");
        await App.ShutdownApplicationAsync();
    }

    /// <summary>
    /// Shows the message, deletes the downloaded package and lets the button be pressed again.
    /// </summary>
    private void FailUpdate(string packagePath, string message)
    {
        try
        {
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
        }
        catch (Exception ex)
        {
            App.LogIgnoredException("Failed to delete update package", ex);
        }

        StatusText.Text = message;
        UpdateButton.IsEnabled = true;
    }
}
