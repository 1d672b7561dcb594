/*
 * Picks the tunnel MTU as a string. A numeric server value wins after clamping to 1280–1420.
 * Otherwise the endpoint host is resolved and detection tries, in order, a Don't Fragment ICMP
 * path probe, the MTU of the interface Windows routes the endpoint through, and the MTU of the
 * best-ranked adapter that has a gateway. Interface MTUs are reduced by 80 bytes and clamped to
 * the same range, and if every step fails or throws, 1350 is used. Each result carries a source
 * label naming the step that produced it, and errors are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// Keeps the WireGuard/WireSock Wintun MTU away from values that often
    /// show up as slow page loads or long-running downloads.
    /// </summary>
    internal static class MtuResolver
    {
        private const int MinTunnelMtu = 1280;
        private const int MaxTunnelMtu = 1420;
        private const int SafeFallbackTunnelMtu = 1350;
        /// <summary>
        /// Subtracted from an interface or probed path MTU to leave room for tunnel encapsulation,
        /// so 1500 becomes 1420.
        /// </summary>
        private const int TunnelSafeOverhead = 80;
        private const int Ipv4HeaderSize = 20;
        private const int IcmpHeaderSize = 8;
        /// <summary>
        /// IPv4 plus ICMP header bytes, added to a ping payload to get the on-wire packet size: a
        /// 1472-byte payload is a 1500-byte packet.
        /// </summary>
        private const int IcmpProbeOverhead = Ipv4HeaderSize + IcmpHeaderSize;
        private const int SmallProbePayloadSize = 32;
        private const int MtuProbeTimeoutMilliseconds = 750;
        /// <summary>
        /// Only timeouts use the second attempt, so one probe size can take up to 2 × 750 ms.
        /// </summary>
        private const int MtuProbeAttempts = 2;
        private const int MaxProbePacketMtu = 1500;
        private const int NoError = 0;

        /// <summary>
        /// Win32 call that returns the index of the interface with the best route to an IPv4
        /// address passed as a uint. A non-zero return is an error code.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

        public static string Resolve(string? serverMtu, string endpoint)
        {
            // Overload that discards the source label and the raw server value.
            return Resolve(serverMtu, endpoint, out _, out _);
        }

        public static string Resolve(string? serverMtu, string endpoint, out string source, out string? rawApiMtu)
        {
            // The raw value is reported trimmed even when it later fails to parse, so callers can
            // log what the server actually sent.
            rawApiMtu = serverMtu?.Trim();
            if (TryNormalizeServerMtu(serverMtu, out int apiMtu))
            {
                source = "API";
                return apiMtu.ToString();
            }

            return DetectForEndpoint(endpoint, out source).ToString();
        }

        private static bool TryNormalizeServerMtu(string? serverMtu, out int mtu)
        {
            mtu = 0;
            if (string.IsNullOrWhiteSpace(serverMtu))
                return false;

            // Non-numeric text fails here and sends Resolve to automatic detection instead.
            if (!int.TryParse(serverMtu.Trim(), out int parsedMtu))
                return false;

            // Out-of-range server values are clamped rather than rejected: "9000" yields 1420 and
            // "576" yields 1280.
            mtu = ClampTunnelMtu(parsedMtu);
            return true;
        }

        private static int DetectForEndpoint(string endpoint, out string source)
        {
            try
            {
                // Read before probing so it is still available as the second choice when the probe
                // returns null.
                int? interfaceMtu = null;
                IPAddress? destinationAddress = ResolveEndpointAddress(endpoint);

                if (destinationAddress != null)
                {
                    NetworkInterface? bestInterface = TryGetBestRouteInterface(destinationAddress);
                    interfaceMtu = bestInterface != null ? GetIPv4Mtu(bestInterface) : null;

                    int? pathTunnelMtu = TryProbePathTunnelMtu(destinationAddress);
                    if (pathTunnelMtu.HasValue)
                    {
                        source = "auto/pmtu/endpoint";
                        return pathTunnelMtu.Value;
                    }
                }

                // For IPv6 or unresolved endpoints this is still null, so the default-gateway scan
                // below decides.
                if (interfaceMtu.HasValue)
                {
                    source = "auto/interface";
                    return ConvertInterfaceMtuToTunnelMtu(interfaceMtu.Value);
                }

                int? gatewayMtu = TryGetMtuFromDefaultGateway();
                if (gatewayMtu.HasValue)
                {
                    source = "auto/interface";
                    return ConvertInterfaceMtuToTunnelMtu(gatewayMtu.Value);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Automatic MTU detection failed", ex);
            }

            source = "auto/fallback";
            return SafeFallbackTunnelMtu;
        }

        private static int ConvertInterfaceMtuToTunnelMtu(int interfaceMtu)
        {
            // WireSock's documented default is 1420. A local 1500-byte value is
            // not always a safe VPN/WAN path MTU, so this conversion prefers
            // modest packets and leaves headroom for remote route overhead.
            if (interfaceMtu <= 0)
                return SafeFallbackTunnelMtu;

            // For example, 1500 gives 1420, 1400 gives 1320, and 1300 gives 1220, which is raised
            // to 1280.
            return ClampTunnelMtu(interfaceMtu - TunnelSafeOverhead);
        }

        private static int ClampTunnelMtu(int mtu)
        {
            if (mtu < MinTunnelMtu)
                return MinTunnelMtu;
            if (mtu > MaxTunnelMtu)
                return MaxTunnelMtu;
            return mtu;
        }

        private static IPAddress? ResolveEndpointAddress(string endpoint)
        {
            var host = ExtractEndpointHost(endpoint);
            if (string.IsNullOrWhiteSpace(host))
                return null;

            if (IPAddress.TryParse(host, out var parsedAddress))
                return parsedAddress;

            try
            {
                var addresses = Dns.GetHostAddresses(host);
                // IPv4 is preferred because the probe and the route lookup handle only IPv4, so an
                // IPv6 address is only a last resort.
                return addresses.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?? addresses.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to resolve MTU endpoint host", ex);
                return null;
            }
        }

        private static string? ExtractEndpointHost(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                return null;

            var value = endpoint.Trim();
            // "[::1]:51820" yields "::1". An empty bracket pair falls through to the generic
            // parsing below.
            if (value.StartsWith("[", StringComparison.Ordinal))
            {
                int closing = value.IndexOf(']');
                if (closing > 1)
                    return value.Substring(1, closing - 1);
            }

            int slash = value.IndexOf('/');
            if (slash >= 0)
                value = value.Substring(0, slash);

            int first = value.IndexOf(':');
            int last = value.LastIndexOf(':');
            // A single colon means host:port. Several colons mean a bare IPv6 address, which is
            // returned whole.
            if (first > 0 && first == last)
                return value.Substring(0, first);

            return value;
        }

        private static int? TryProbePathTunnelMtu(IPAddress destinationAddress)
        {
            if (destinationAddress == null || destinationAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;

            // Payload bounds: 1280 + 80 − 28 = 1332 is the smallest payload whose packet converts
            // to the minimum tunnel MTU, and 1500 − 28 = 1472 fills a 1500-byte packet.
            int tunnelLow = MinTunnelMtu + TunnelSafeOverhead - IcmpProbeOverhead;
            int tunnelHigh = MaxProbePacketMtu - IcmpProbeOverhead;
            if (tunnelHigh < tunnelLow)
                return null;

            // A small ping first checks that the endpoint answers ICMP at all. If it doesn't, no
            // size can be learned and the caller falls back to interface data.
            if (!TrySendDontFragmentPing(destinationAddress, SmallProbePayloadSize))
                return null;

            // If even the lower bound fails, the path can't carry any larger tunnel MTU, so the
            // minimum is returned directly.
            if (!TrySendDontFragmentPing(destinationAddress, tunnelLow))
                return MinTunnelMtu;

            int low = tunnelLow;
            int high = tunnelHigh;
            while (low < high)
            {
                // Rounding up keeps the search moving when low = middle: with low 1332 and high
                // 1333 the midpoint is 1333, not 1332.
                int middle = low + (high - low + 1) / 2;
                if (TrySendDontFragmentPing(destinationAddress, middle))
                    low = middle;
                else
                    high = middle - 1;
            }

            // low is the largest payload that passed. 1472 gives a 1500-byte packet and a 1420
            // tunnel MTU, and 1400 gives 1428 and 1348.
            return ConvertInterfaceMtuToTunnelMtu(low + IcmpProbeOverhead);
        }

        private static bool TrySendDontFragmentPing(IPAddress destinationAddress, int payloadSize)
        {
            try
            {
                byte[] buffer = new byte[payloadSize];
                // DontFragment makes an oversized packet fail instead of being split, which is
                // what exposes the path limit.
                var options = new PingOptions
                {
                    DontFragment = true,
                    Ttl = 64,
                };

                using var ping = new Ping();
                for (int attempt = 0; attempt < MtuProbeAttempts; attempt++)
                {
                    var reply = ping.Send(destinationAddress, MtuProbeTimeoutMilliseconds, buffer, options);
                    if (reply != null && reply.Status == IPStatus.Success)
                        return true;

                    // Only a timeout is retried. Any other status counts as a definite failure for
                    // this payload size.
                    if (reply == null || reply.Status != IPStatus.TimedOut)
                        return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("MTU path probe failed", ex);
                return false;
            }
        }

        private static NetworkInterface? TryGetBestRouteInterface(IPAddress destinationAddress)
        {
            if (destinationAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;

            // The four address bytes are packed into a uint in the order GetAddressBytes returns
            // them.
            uint destination = BitConverter.ToUInt32(destinationAddress.GetAddressBytes(), 0);
            if (GetBestInterface(destination, out uint interfaceIndex) != NoError)
                return null;

            // Maps the Win32 index back to a managed adapter. An adapter rejected by
            // IsUsableRouteInterface yields null even if it carries the route.
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(adapter => IsUsableRouteInterface(adapter) &&
                    GetIPv4InterfaceIndex(adapter) == interfaceIndex);
        }

        private static int? TryGetMtuFromDefaultGateway()
        {
            // Ranks adapters that have a real gateway by type (Ethernet 30, Wi-Fi 25, PPP 20,
            // others 10), then by reported speed.
            var selected = NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsUsableRouteInterface)
                .Where(HasUsableGateway)
                .OrderByDescending(GetRoutePriority)
                .ThenByDescending(adapter => adapter.Speed)
                .FirstOrDefault();

            return selected == null ? null : GetIPv4Mtu(selected);
        }

        private static bool IsUsableRouteInterface(NetworkInterface adapter)
        {
            if (adapter == null)
                return false;
            if (adapter.OperationalStatus != OperationalStatus.Up)
                return false;
            if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            {
                return false;
            }

            // Matching is by substring on the lowercased name and description, so the tunnel's own
            // adapter and virtual ones don't set the MTU. Short terms also match inside longer
            // words.
            string name = ((adapter.Name ?? string.Empty) + " " + (adapter.Description ?? string.Empty)).ToLowerInvariant();
            string[] blockedTerms =
            {
                "dorviria",
                "wiresock",
                "virtual",
                "hyper-v",
                "vmware",
                "virtualbox",
                "docker",
                "loopback",
                "bluetooth",
                "tap",
                "tun",
                "wintun",
            };

            return !blockedTerms.Any(term => name.Contains(term));
        }

        private static bool HasUsableGateway(NetworkInterface adapter)
        {
            try
            {
                return adapter.GetIPProperties().GatewayAddresses
                    .Any(gateway => gateway?.Address != null && !IPAddress.Any.Equals(gateway.Address) && !IPAddress.IPv6Any.Equals(gateway.Address));
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to inspect adapter gateway", ex);
                return false;
            }
        }

        private static uint? GetIPv4InterfaceIndex(NetworkInterface adapter)
        {
            try
            {
                // An adapter without IPv4 properties throws here. The null result then simply
                // fails the index comparison.
                return (uint)adapter.GetIPProperties().GetIPv4Properties().Index;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read IPv4 interface index", ex);
                return null;
            }
        }

        private static int? GetIPv4Mtu(NetworkInterface adapter)
        {
            try
            {
                int mtu = adapter.GetIPProperties().GetIPv4Properties().Mtu;
                // Non-positive MTUs are reported as unknown so callers move on to the next source.
                return mtu <= 0 ? (int?)null : mtu;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read IPv4 MTU", ex);
                return null;
            }
        }

        private static int GetRoutePriority(NetworkInterface adapter)
        {
            switch (adapter.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                    return 30;
                case NetworkInterfaceType.Wireless80211:
                    return 25;
                case NetworkInterfaceType.Ppp:
                    return 20;
                default:
                    return 10;
            }
        }
    }
}
