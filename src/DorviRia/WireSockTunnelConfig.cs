/*
 * Holds the values for one tunnel as plain strings, with a numeric keepalive and two mode
 * settings. WiresockSdkSession checks the config with IsValid. It then copies each non-blank
 * string into native memory to build the tunnel.
 */
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace MelneVia.DorviRia
{
    internal sealed class WireSockTunnelConfig
    {
        public string ConfigName { get; set; } = "DorviRia";
        public string PrivateKey { get; set; }
        public string Address { get; set; }
        public string Dns { get; set; }
        public string Mtu { get; set; }
        public string ListenPort { get; set; }
        public string PublicKey { get; set; }
        public string PresharedKey { get; set; }
        public string AllowedIps { get; set; }
        public string Endpoint { get; set; }
        public uint PersistentKeepalive { get; set; } = 5;
        /// <summary>
        /// Selects the native call family for the whole session. When true, WiresockSdkSession
        /// routes every call on the handle through the wgbp_ functions; when false, it uses the
        /// wgb_ functions.
        /// </summary>
        public bool UseVirtualAdapter { get; set; }
        public string AllowedApps { get; set; }
        public string DisallowedIps { get; set; }
        public string DisallowedApps { get; set; }

        public string AmneziaJc { get; set; }
        public string AmneziaJmin { get; set; }
        public string AmneziaJmax { get; set; }
        public string AmneziaJd { get; set; }
        public string AmneziaId { get; set; }
        public string AmneziaIp { get; set; }
        public string AmneziaIb { get; set; }
        public string AmneziaS1 { get; set; }
        public string AmneziaS2 { get; set; }
        public string AmneziaS3 { get; set; }
        public string AmneziaS4 { get; set; }
        public string AmneziaH1 { get; set; }
        public string AmneziaH2 { get; set; }
        public string AmneziaH3 { get; set; }
        public string AmneziaH4 { get; set; }

        /// <summary>
        /// Only these five values are required. Dns, Mtu, ListenPort, PresharedKey, the app and IP
        /// lists and all Amnezia values may stay blank. A whitespace-only value counts as missing,
        /// which makes Start log an error and return false.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(PrivateKey) &&
                   !string.IsNullOrWhiteSpace(Address) &&
                   !string.IsNullOrWhiteSpace(PublicKey) &&
                   !string.IsNullOrWhiteSpace(AllowedIps) &&
                   !string.IsNullOrWhiteSpace(Endpoint);
        }

        /// <summary>
        /// Only nulls this object's two key properties. The native copies made from them are
        /// separate allocations owned by the session.
        /// </summary>
        public void ClearSensitiveReferences()
        {
            PrivateKey = null;
            PresharedKey = null;
        }
    }
}
