using System;
using MelneVia.Page;
using Newtonsoft.Json;

namespace MelneVia
{
    /// <summary>
    /// Keeps the player's chosen game and server across restarts. The choice is serialised to
    /// JSON and stored with the same DPAPI protection as the saved token.
    /// </summary>
    public static class SecureServerStorage
    {
        private const string StorageKey = "SelectedServer";

        public static void SaveSelectedServer(
            int appId,
            int nodeId,
            string gameName,
            string serverName,
            string serverCountry,
            string gameImage,
            string serverAddress)
        {
            var serverInfo = new SelectGameAndServerMenu.SelectedServerInfo
            {
                AppId = appId,
                NodeId = nodeId,
                SelectedGameName = gameName,
                SelectedServerName = serverName,
                SelectedServerCountry = serverCountry,
                SelectedGameImage = gameImage,
                SelectedServerAddress = serverAddress
            };

            LoginWindow.SaveSecureData(StorageKey, JsonConvert.SerializeObject(serverInfo));
        }

        /// <summary>
        /// Returns null when nothing is stored or the stored text is not a readable selection.
        /// </summary>
        public static SelectGameAndServerMenu.SelectedServerInfo? LoadSelectedServer()
        {
            string json = LoginWindow.LoadSecureData(StorageKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<SelectGameAndServerMenu.SelectedServerInfo>(json);
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read stored server selection", ex);
                return null;
            }
        }

        public static void DeleteSelectedServer()
        {
            LoginWindow.DeleteSecureData(StorageKey);
        }
    }
}
