/*
 * Builds and sends the requests this client makes to the server, each a ServerMessage with a Type
 * and an Action, plus a JSON payload for renames. Each method only sends; the replies are handled
 * in ServerMessageParser, with dev/qry_list going to ProcessDeviceList and conn/qry_list going to
 * ProcessConnectionsList. Two requests go through SendAccountMessage and the others through
 * SendJsonMessage.
 */
using FenraNorLib;
using FenraNorLib.Data;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenraNor
{
    class ServerProtocol
    {
        public static void RequestDeviceList()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "dev",
                Action = "qry_list"
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }

        public static void RequestGroupInfo()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "grp",
                Action = "qry_name"
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }

        public static void RequestConnectionsList()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "conn",
                Action = "qry_list"
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }

        /// <summary>
        /// ProcessDeviceIps reads the reply and sets each known device's Ip.
        /// </summary>
        public static void RequestDeviceIps()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "dev",
                Action = "qry_ip"
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }

        /// <summary>
        /// The serial is sent under the payload key "uuid", next to "name".
        /// </summary>
        public static void RenameDevice(string serial, string name)
        {
            JsonObject data = new JsonObject
            {
                ["uuid"] = serial,
                ["name"] = name,
            };

            ServerMessage serverMessage = new ServerMessage
            {
                Type = "dev",
                Action = "mod_name",
                Payload = data,
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }

        public static void RequestSoftwareKeys()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "acc",
                Action = "qry_keys"
            };
            CSEngine.Instance.SendAccountMessage(serverMessage);
        }

        /// <summary>
        /// The same srv/inf request as RequestServerInfo, sent with SendAccountMessage instead of
        /// SendJsonMessage.
        /// </summary>
        public static void RequestServerInfoLogin()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "srv",
                Action = "inf"
            };
            CSEngine.Instance.SendAccountMessage(serverMessage);
        }

        /// <summary>
        /// ServerMessageParser.ProcessServer reads the "inf" reply and shows an update popup when
        /// IsGreaterVersion against ServerConfig.MinimumServerVersion is false.
        /// </summary>
        public static void RequestServerInfo()
        {
            ServerMessage serverMessage = new ServerMessage
            {
                Type = "srv",
                Action = "inf"
            };
            CSEngine.Instance.SendJsonMessage(serverMessage);
        }
    }
}
