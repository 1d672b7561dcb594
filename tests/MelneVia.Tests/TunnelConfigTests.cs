/*
 * Checks which tunnel settings WireSockTunnelConfig.IsValid requires and which it lets be blank,
 * and how MtuResolver.Resolve treats an MTU supplied by the server.
 */
using MelneVia.DorviRia;
using Xunit;

namespace MelneVia.Tests
{
    public class TunnelConfigTests
    {
        /// <summary>
        /// Every required value is set here, so each case changes only the value it tests.
        /// </summary>
        private static WireSockTunnelConfig CompleteConfig() => new WireSockTunnelConfig
        {
            PrivateKey = "private",
            Address = "10.8.0.2/32",
            PublicKey = "public",
            AllowedIps = "0.0.0.0/0",
            Endpoint = "node.gaming-network.example:51820"
        };

        [Theory]
        [InlineData(nameof(WireSockTunnelConfig.PrivateKey))]
        [InlineData(nameof(WireSockTunnelConfig.Address))]
        [InlineData(nameof(WireSockTunnelConfig.PublicKey))]
        [InlineData(nameof(WireSockTunnelConfig.AllowedIps))]
        [InlineData(nameof(WireSockTunnelConfig.Endpoint))]
        public void ConfigMissingARequiredValueIsRefused(string requiredProperty)
        {
            var config = CompleteConfig();
            // A single space, set by reflection, shows that whitespace counts as missing, not only
            // null.
            typeof(WireSockTunnelConfig).GetProperty(requiredProperty)!.SetValue(config, " ");

            Assert.False(config.IsValid());
        }

        [Fact]
        public void BlankOptionalValuesAreAccepted()
        {
            var config = CompleteConfig();
            // Empty, null and whitespace values together cover each blank form.
            config.Dns = "";
            config.Mtu = null;
            config.ListenPort = " ";
            config.PresharedKey = null;

            Assert.True(config.IsValid());
        }

        [Theory]
        [InlineData("1300", "1300")]
        [InlineData(" 1500 ", "1420")]
        [InlineData("0", "1280")]
        public void ServerMtuWinsAndIsHeldWithinTunnelRange(string serverMtu, string expected)
        {
            // " 1500 " is trimmed and lowered to 1420, and "0" is raised to 1280, yet the source
            // stays "API".
            string mtu = MtuResolver.Resolve(serverMtu, "node.gaming-network.example:51820", out string source, out _);

            Assert.Equal(expected, mtu);
            Assert.Equal("API", source);
        }
    }
}
