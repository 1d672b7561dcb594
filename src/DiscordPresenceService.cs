using DiscordRPC;
using MelneVia.DorviRia;
using System;

namespace MelneVia
{
    /// <summary>
    /// Shows the app's Discord rich presence while <see cref="DiscordPresenceSettings.IsEnabled"/>
    /// is on. The last presence is kept, so turning the setting back on shows it again. Failures
    /// are only logged.
    /// </summary>
    public class DiscordPresenceService : IDisposable
    {
        /// <summary>
        /// The application id from the Discord developer portal. This is a placeholder; a
        /// deployment sets its own id here.
        /// </summary>
        private const string DiscordApplicationId = "000000000000000000";

        private DiscordRpcClient? client;
        private string? lastDetails = "In Dashboard";
        private string? lastState;

        public bool IsEnabled
        {
            get { return DiscordPresenceSettings.IsEnabled; }
        }

        /// <summary>
        /// Connects the client and shows the last presence, the dashboard one at first, when the
        /// setting is on.
        /// </summary>
        public void Start()
        {
            if (IsEnabled)
            {
                ShowLastPresence();
            }
        }

        /// <summary>
        /// Remembers the presence and sends it when the setting is on.
        /// </summary>
        public void Update(string? details, string? state)
        {
            lastDetails = details;
            lastState = state;
            if (IsEnabled)
            {
                ShowLastPresence();
            }
        }

        /// <summary>
        /// Saves the setting, then connects and shows the last presence, or clears the presence
        /// and closes the client.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            DiscordPresenceSettings.IsEnabled = enabled;
            if (enabled)
            {
                ShowLastPresence();
            }
            else
            {
                CloseClient();
            }
        }

        public void Dispose()
        {
            CloseClient();
        }

        private void ShowLastPresence()
        {
            try
            {
                if (client == null)
                {
                    // Initialize only starts the connection thread. Presence set before Discord
                    // answers is sent once it connects, and the client retries while Discord is
                    // not running.
                    client = new DiscordRpcClient(DiscordApplicationId);
                    client.OnError += (_, error) => App.LogWarning($"Discord presence error {error.Code}: {error.Message}");
                    client.Initialize();
                }

                client.SetPresence(new RichPresence
                {
                    Details = lastDetails,
                    State = lastState
                });
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to update Discord presence", ex);
            }
        }

        private void CloseClient()
        {
            if (client == null)
            {
                return;
            }

            try
            {
                // Clearing first stops Discord from showing the presence after the client is gone.
                client.ClearPresence();
                client.Dispose();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to close Discord presence", ex);
            }
            finally
            {
                client = null;
            }
        }
    }
}
