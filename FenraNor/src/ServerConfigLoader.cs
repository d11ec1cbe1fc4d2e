/*
 * Keeps the shared ServerConfig.Instance in step with an encrypted XML file in the app's local
 * folder, and sends the current user's settings to the engine as JSON. Load decrypts the file and
 * deserializes the server element's content into ServerConfig.Instance. If the file is missing or
 * fails to parse, Load falls back to Save. Save sends the config first, then writes the current
 * instance back to the file.
 */
using FenraNor.Windows;
using FenraNorLib;
using System;
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;

namespace FenraNor
{
    class ServerConfigLoader
    {
        /// <summary>
        /// Only a relative name; the constructor prefixes it with the local app path.
        /// </summary>
        private readonly string _filename = "/server_config.hin";
        private readonly string _key = "PLACEHOLDER_KEY_";

        public ServerConfigLoader()
        {
            // Reads MainWindow.Instance, so the main window must exist before a loader is created.
            _filename = MainWindow.Instance.LocalAppPath + _filename;

        }

        public void Save()
        {
            SendAppConfigToCpp();

            if (File.Exists(_filename))
            {
                XmlDocument xmlDoc = new XmlDocument();

                string decryptedAndDeserializedText = Encryptor.DecryptAndDeserialize(_filename, _key);
                if (decryptedAndDeserializedText != null)
                {
                    xmlDoc.LoadXml(decryptedAndDeserializedText);
                    UpdateConfig(xmlDoc);
                    Encryptor.EncryptAndSerialize(_filename, _key, xmlDoc);
                    return;
                }

                // Reached when the file exists but decryption returns null; the file is
                // overwritten with a freshly built server document.
                XmlNode rootNode = xmlDoc.CreateElement("server");
                xmlDoc.AppendChild(rootNode);
                AddConfig(xmlDoc, rootNode);
                Encryptor.EncryptAndSerialize(_filename, _key, xmlDoc);
                return;
            }

            XmlDocument newXmlDoc = new XmlDocument();
            XmlNode newRootNode = newXmlDoc.CreateElement("server");
            newXmlDoc.AppendChild(newRootNode);
            AddConfig(newXmlDoc, newRootNode);
            Encryptor.EncryptAndSerialize(_filename, _key, newXmlDoc);
        }

        public void SendAppConfigToCpp()
        {
            var jsonSerializeOption = new JsonSerializerOptions()
            {
                IncludeFields = true,
            };

            // If the current user is not found, the method logs and returns, so nothing is sent to
            // the engine.
            var user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
            if(user == null)
            {
                Console.WriteLine("User not found in the list");
                return;
            }

            var data = JsonSerializer.Serialize(user, jsonSerializeOption);
            CSEngine.Instance.SetAppConfig(data);
        }

        public void Load()
        {
            if (File.Exists(_filename))
            {
                XmlDocument xmlDoc = new XmlDocument();

                string decryptedAndDeserializedText = Encryptor.DecryptAndDeserialize(_filename, _key);
                if (decryptedAndDeserializedText != null)
                {
                    xmlDoc.LoadXml(decryptedAndDeserializedText);

                    XmlNode serverNode = xmlDoc.SelectSingleNode("//server");

                    try
                    {
                        // Deserialize the stuff
                        XmlSerializer deserializer = new XmlSerializer(typeof(ServerConfig));
                        // The server node's inner XML is the single ServerConfig element that
                        // AddConfig wrote as its child.
                        ServerConfig.Instance = (ServerConfig)deserializer.Deserialize(new StringReader(serverNode.InnerXml));
                    }
                    catch (Exception)
                    {
                        // A file that decrypts but does not deserialize, including one with no
                        // server node, is deleted and rebuilt from the in-memory instance.
                        File.Delete(_filename);
                        Save();
                    }
                }
            }
            else
            {
                Save();
            }

            // Runs on every path, so after a fallback Save the engine receives the config twice.
            SendAppConfigToCpp();
        }

        private void AddConfig(XmlDocument xmlDoc, XmlNode rootNode)
        {
            // Writing through the node's navigator places the serialized ServerConfig element
            // inside rootNode.
            using (XmlWriter writer = rootNode.CreateNavigator().AppendChild())
            {
                writer.WriteWhitespace("");

                XmlSerializer serializer = new XmlSerializer(typeof(ServerConfig));
                serializer.Serialize(writer, ServerConfig.Instance);
            }
        }

        private void UpdateConfig(XmlDocument xmlDoc)
        {
            XmlNode serverNode = xmlDoc.SelectSingleNode("//server");
            // Clearing InnerText drops the old serialized children, so AddConfig leaves exactly
            // one ServerConfig element under the server node.
            serverNode.InnerText = "";
            AddConfig(xmlDoc, serverNode);
        }

    }

}
