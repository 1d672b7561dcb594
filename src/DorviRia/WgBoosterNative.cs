using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// P/Invoke declarations for wgbooster.dll, the native library of the WireSock Secure Connect
    /// SDK. The wgb_ functions drive the transparent mode and the wgbp_ functions the virtual
    /// adapter mode; a handle is only used with the family that created it.
    /// </summary>
    internal static class WgBoosterNative
    {
        private const string DllName = "wgbooster.dll";

        private static readonly object LoadLock = new object();
        private static IntPtr _libraryHandle = IntPtr.Zero;

        /// <summary>
        /// Loads wgbooster.dll from WireSockSdkPaths.WgBoosterDllPath the first time it is called,
        /// so every later import of "wgbooster.dll" binds to that already-loaded module. When the
        /// file is missing nothing is loaded, and the first native call throws
        /// DllNotFoundException, which the callers handle.
        /// </summary>
        public static void ConfigureDllSearchPath()
        {
            lock (LoadLock)
            {
                if (_libraryHandle != IntPtr.Zero)
                    return;

                string dllPath = WireSockSdkPaths.WgBoosterDllPath;
                if (!File.Exists(dllPath))
                    return;

                _libraryHandle = NativeLibrary.Load(dllPath);
            }
        }

        /// <summary>Receives the SDK's log lines as ANSI (const char*) strings.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WgLogPrinter([MarshalAs(UnmanagedType.LPStr)] string message);

        /// <summary>Receives each tunnel event; the struct is passed by value.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WgTunnelEventLogger(WgTunnelEvent tunnelEvent);

        public enum WgbLogLevel
        {
            Error = 0,
            Warning = 1,
            Info = 2,
            Debug = 4,
            All = 255
        }

        [Flags]
        public enum WgbLogVerbosity
        {
            None = 0,
            Timestamp = 1,
            Thread = 2,
            Logger = 4,
            Path = 8,
            Level = 0x10,
            Full = 0x1F
        }

        public enum WgbNetworkLockMode
        {
            Disabled = 0,
            KillSwitchInProcess = 1
        }

        public enum WgTunnelEventType : uint
        {
            HandshakeSent = 0,
            HandshakeResponseReceived,
            DataSent,
            DataReceived,
            TunnelError,
            NetworkConfigChange,
            Connected,
            Disconnected,
            Socks5Connected,
            Socks5Disconnected,
            Socks5Error
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WgTunnelEvent
        {
            public WgTunnelEventType Type;
            public uint Status;
            public UIntPtr Data;
        }

        /// <summary>
        /// Tunnel statistics. TimeSinceLastHandshake is negative before the first handshake.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WgbStats
        {
            public long TimeSinceLastHandshake;
            public ulong TxBytes;
            public ulong RxBytes;
            public float EstimatedLoss;
            public int EstimatedRtt;
        }

        /// <summary>
        /// Every string field is a char* (ANSI); a null pointer leaves the value unset. The script
        /// fields are not used by this program and stay null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WgbInterfaceEx
        {
            public IntPtr PrivateKey;
            public IntPtr Address;
            public IntPtr Dns;
            public IntPtr Mtu;
            public IntPtr ListenPort;
            public IntPtr ScriptTimeout;
            public IntPtr PreUp;
            public IntPtr PostUp;
            public IntPtr PreDown;
            public IntPtr PostDown;
            public WgbAmneziaSettings Amnezia;
        }

        /// <summary>AmneziaWG obfuscation values as char* strings; all null means none.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WgbAmneziaSettings
        {
            public IntPtr Jc;
            public IntPtr Jmin;
            public IntPtr Jmax;
            public IntPtr Jd;
            public IntPtr Id;
            public IntPtr Ip;
            public IntPtr Ib;
            public IntPtr S1;
            public IntPtr S2;
            public IntPtr S3;
            public IntPtr S4;
            public IntPtr H1;
            public IntPtr H2;
            public IntPtr H3;
            public IntPtr H4;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WgbPeer
        {
            public IntPtr PublicKey;
            public IntPtr PresharedKey;
            public IntPtr AllowedIps;
            public IntPtr Endpoint;
            public uint PersistentKeepalive;
        }

        /// <summary>
        /// Size holds the struct's own size. AllowedApps and DisallowedApps are wchar_t*,
        /// IgnoredIps is char*. The trailing SOCKS5 block is not used by this program and stays
        /// null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WgbExtraEx
        {
            public UIntPtr Size;
            public IntPtr AllowedApps;
            public IntPtr IgnoredIps;
            public IntPtr DisallowedApps;
            public IntPtr Socks5Proxy;
            public IntPtr Socks5Username;
            public IntPtr Socks5Password;
            public IntPtr Socks5AllTraffic;
        }

        // Functions that need no handle.

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void wgb_set_log_verbosity(WgbLogVerbosity verbosity);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wg_is_network_lock_active();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wg_reset_network_lock();

        // Transparent mode (wgb_).

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern IntPtr wgb_get_handle_ex(
            WgLogPrinter logPrinter,
            WgbLogLevel logLevel,
            WgTunnelEventLogger eventLogger,
            [MarshalAs(UnmanagedType.U1)] bool enableTrafficCapture,
            [MarshalAs(UnmanagedType.U1)] bool enableAnalytics);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgb_create_tunnel_ex(
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPWStr)] string configName,
            ref WgbInterfaceEx interfaceSettings,
            ref WgbPeer peerSettings,
            ref WgbExtraEx extraSettings);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgb_start_tunnel(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgb_stop_tunnel(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgb_drop_tunnel(IntPtr handle, bool preserveNetworkLock);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void wgb_release_handle(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgb_get_tunnel_active(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern WgbStats wgb_get_tunnel_state(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgb_set_network_lock_mode(IntPtr handle, WgbNetworkLockMode mode);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern WgbNetworkLockMode wgb_get_network_lock_mode(IntPtr handle);

        // Virtual adapter mode (wgbp_).

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern IntPtr wgbp_get_handle_ex(
            WgLogPrinter logPrinter,
            WgbLogLevel logLevel,
            WgTunnelEventLogger eventLogger,
            [MarshalAs(UnmanagedType.U1)] bool enableTrafficCapture,
            [MarshalAs(UnmanagedType.U1)] bool enableAnalytics);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgbp_create_tunnel_ex(
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPWStr)] string configName,
            ref WgbInterfaceEx interfaceSettings,
            ref WgbPeer peerSettings,
            ref WgbExtraEx extraSettings);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgbp_start_tunnel(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgbp_stop_tunnel(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgbp_drop_tunnel(IntPtr handle, bool preserveNetworkLock);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void wgbp_release_handle(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern bool wgbp_get_tunnel_active(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern WgbStats wgbp_get_tunnel_state(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool wgbp_set_network_lock_mode(IntPtr handle, WgbNetworkLockMode mode);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern WgbNetworkLockMode wgbp_get_network_lock_mode(IntPtr handle);
    }
}
