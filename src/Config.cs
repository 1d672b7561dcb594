namespace MelneVia
{
    /// <summary>
    /// Service endpoints and the node-config key of one deployment. The base URLs carry no
    /// trailing slash; callers append paths such as "/api/auth/signin/".
    /// </summary>
    public static class Config
    {
        /// <summary>Base URL of the account and tunnel API (sign-in, token, games and servers).</summary>
        public const string ApiBaseUrl = "https://api.gaming-network.example";

        /// <summary>Base URL of the node service (client configs and update.json).</summary>
        public const string NodeBaseUrl = "https://node.gaming-network.example";

        /// <summary>
        /// AES key that CryptoHelper decrypts node configs with; its UTF-8 bytes must be 16, 24 or
        /// 32 long. A deployment sets it to its server's key.
        /// </summary>
        public const string AES_KEY = "00000000000000000000000000000000";
    }
}
