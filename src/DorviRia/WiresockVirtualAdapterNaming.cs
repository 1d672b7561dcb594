using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// Gives the WireSock virtual adapter (used in -lac mode) the name "DorviRia" in Windows, so
    /// the user sees the program's name in the network connections list instead of the SDK's.
    /// </summary>
    internal static class WiresockVirtualAdapterNaming
    {
        private const string AdapterName = "DorviRia";
        private const string WiresockDescriptionTerm = "WireSock";
        private const int NetshTimeoutMs = 10000;

        /// <summary>
        /// Finds the adapter whose description names WireSock and renames it through netsh when it
        /// has another name. Returns true only when a rename succeeded; no adapter, an adapter that
        /// already has the name, or a failed rename return false. Failures are logged, never
        /// thrown.
        /// </summary>
        public static bool TryApply()
        {
            try
            {
                NetworkInterface[] wiresockAdapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => (adapter.Description ?? string.Empty)
                        .IndexOf(WiresockDescriptionTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();

                if (wiresockAdapters.Length == 0 ||
                    wiresockAdapters.Any(adapter => string.Equals(adapter.Name, AdapterName, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                string currentName = wiresockAdapters[0].Name;
                var startInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "interface set interface name=\"" + currentName + "\" newname=\"" + AdapterName + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process? process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        App.LogWarning("WireSock adapter rename: netsh did not start");
                        return false;
                    }

                    if (!process.WaitForExit(NetshTimeoutMs))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception ex)
                        {
                            App.LogIgnoredException("Failed to kill timed out netsh adapter rename", ex);
                        }

                        App.LogWarning("WireSock adapter rename timed out: '" + currentName + "'");
                        return false;
                    }

                    if (process.ExitCode != 0)
                    {
                        App.LogWarning("WireSock adapter rename of '" + currentName + "' failed. exitCode=" + process.ExitCode);
                        return false;
                    }
                }

                App.LogInfo("WireSock adapter renamed from '" + currentName + "' to '" + AdapterName + "'");
                return true;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to rename WireSock virtual adapter", ex);
                return false;
            }
        }
    }
}
