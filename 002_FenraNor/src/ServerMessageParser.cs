using FenraNor.Windows;
using FenraNorLib;
using FenraNorLib.Data;
using FenraNorLib.Data.Network;
using System;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace FenraNor
{
    /// <summary>
    /// Handles server replies. The return value tells the caller whether the message was handled
    /// here.
    /// </summary>
    public class ServerMessageParser
    {
        private static GenericPopup _serverVersionPopup;
        private static GenericPopup _serverConnectionErrorPopup;

        /// <summary>
        /// Returns false for a null payload, an action other than "inf", a reply that fails to
        /// parse, or a compatible server. Any other "inf" counts as handled.
        /// </summary>
        public static bool ProcessServer(ServerMessage message)
        {
            JsonObject payload = message.Payload;
            if (payload == null) return false;

            switch (message.Action)
            {
                case "inf":
                    if (payload["v"] != null)
                    {
                        // Case-insensitive matching lets lower-case payload keys bind to the
                        // model's properties.
                        JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        ServerInfoModel info = JsonSerializer.Deserialize<ServerInfoModel>(payload, options);

                        if (info == null) return false;

                        bool compatible = info.IsGreaterVersion(ServerConfig.MinimumServerVersion);
                        if (compatible == true) return false;


                        // Only one version warning at a time. A further "inf" that arrives while
                        // the modal dialog is open is reported as handled without a second popup.
                        if (_serverVersionPopup != null) return true;
                        _serverVersionPopup = new GenericPopup(GenericPopup.PopupType.OKAY)
                        {
                            Question = "Server Update Required",
                            Message = "This application requires a newer version of the Drarario X server. \n\nPlease contact your system administrator and request an update to version " + ServerConfig.MinimumServerVersion + " or later.",
                            Owner = MainWindow.Instance,
                            Topmost = true
                        };
                        _serverVersionPopup.ShowDialog();

                        // Cleared once the dialog closes, so a later incompatible reply can warn
                        // again.
                        _serverVersionPopup = null;
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns false when the error is already showing, and true after the user dismisses it.
        /// </summary>
        public static bool ShowServerConnectionError()
        {
            if (_serverConnectionErrorPopup != null)
            {
                return false;
            }

            _serverConnectionErrorPopup = new GenericPopup(GenericPopup.PopupType.OKAY)
            {
                Question = "Error Occurred",
                Message = "Connection to server failed."
            };
            _serverConnectionErrorPopup.ShowDialog();
            _serverConnectionErrorPopup = null;
            return true;
        }

        /// <summary>
        /// Closing the dialog ends the blocking ShowDialog in ShowServerConnectionError. The field
        /// is cleared so the next error can be shown.
        /// </summary>
        public static void CancelServerConnectionError()
        {
            if (_serverConnectionErrorPopup != null)
            {
                _serverConnectionErrorPopup.Close();
                _serverConnectionErrorPopup = null;
            }
        }
    }
}
