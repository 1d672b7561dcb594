using System;
using System.IO;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// The WireSock Secure Connect SDK files that ship beside the executable: the native
    /// wgbooster.dll and the SDK installer, which Protocol runs with /quiet /norestart /log when
    /// the SDK is not installed.
    /// </summary>
    internal static class WireSockSdkPaths
    {
        private const string WgBoosterDllFileName = "wgbooster.dll";
        private const string InstallerFileName = "wiresock-sdk-setup.exe";

        public static string WgBoosterDllPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WgBoosterDllFileName);

        public static string InstallerPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallerFileName);
    }
}
