/*
 * Keeps the device list and preset layouts in an encrypted XML file under the local app path,
 * nested as Root, Server by Id, User by Key and Group by Key, so each server, user and group
 * combination has its own data. The constructor decrypts and parses the whole file once into
 * _xmlDocument. Save edits that tree and writes the entire document back. The static LoadDevices
 * and LoadPresets choose between this store and UserPresetsLoaderPerSoftwareKey, deleting the
 * older store once the current group has presets here. The view position, zoom and selected preset
 * are kept in static members of PresetXmlElement and PresetModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using FenraNor.CustomControls;
using FenraNorLib;
namespace FenraNor.JsonLoaders
{
    public class UserPresetsLoaderPerGroup
    {
        /// <summary>
        /// Relative name only; the constructor prefixes it with LocalAppPath.
        /// </summary>
        private readonly string _filename = "/user_presets_1.0.hin";
        /// <summary>
        /// Used both to decrypt in LoadXmlFile and to encrypt in SaveXmlFile.
        /// </summary>
        private readonly string _key = "REPLACE_WITH_KEY";
        private readonly XDocument _xmlDocument;
        // Built once: this constructor form is not cached by the framework.
        private static readonly XmlSerializer DevicesSerializer = new XmlSerializer(typeof(ObservableCollection<MidaBexDevice>), new XmlRootAttribute("devices"));

        /// <summary>
        /// These three are read from the singletons on every access, so group lookups and Save use
        /// the values current at call time, not those at construction.
        /// </summary>
        private string ServerId => ServerConfig.Instance.Id;
        private string UserKey => MainWindow.Instance.CurrentUserKey;
        private string GroupKey => DataManager.Instance.GroupKey;

        public UserPresetsLoaderPerGroup()
        {
            _filename = MainWindow.Instance.LocalAppPath + _filename;

            if (_xmlDocument == null)
                _xmlDocument = LoadXmlFile();
        }

        /// <summary>
        /// A Group element with presets for the current server, user and group marks the data as
        /// migrated (a device list alone, written by SaveDevices, does not). Then the older
        /// per-software-key store is deleted and this file is used. Otherwise everything is read
        /// from the older store, and this file is left unchanged.
        /// </summary>
        public static void LoadDevices()
        {
            UserPresetsLoaderPerGroup loaderPerGroup = new UserPresetsLoaderPerGroup();
            if (loaderPerGroup.HasMigrated())
            {
                UserPresetsLoaderPerSoftwareKey loaderPerSoftwareKey = new UserPresetsLoaderPerSoftwareKey();
                loaderPerSoftwareKey.Delete();
                loaderPerGroup.LoadDeviceList();
            }
            else
            {
                UserPresetsLoaderPerSoftwareKey loaderPerSoftwareKey = new UserPresetsLoaderPerSoftwareKey();
                loaderPerSoftwareKey.LoadDeviceList();
            }
        }

        /// <summary>
        /// Passing null leaves presets, position and zoom untouched and rewrites only the devices
        /// element, so this alone never makes HasMigrated true.
        /// </summary>
        public static void SaveDevices()
        {
            UserPresetsLoaderPerGroup loaderPerGroup = new UserPresetsLoaderPerGroup();
            loaderPerGroup.Save(null);
        }

        /// <summary>
        /// Same choice as LoadDevices. When this store is used, the task yields false if the
        /// current group has no element and true once the list is filled.
        /// </summary>
        public static Task<bool> LoadPresets(List<PresetXmlElement> presets)
        {
            UserPresetsLoaderPerGroup loaderPerGroup = new UserPresetsLoaderPerGroup();
            if (loaderPerGroup.HasMigrated())
            {
                UserPresetsLoaderPerSoftwareKey loaderPerSoftwareKey = new UserPresetsLoaderPerSoftwareKey();
                loaderPerSoftwareKey.Delete();
                return loaderPerGroup.Load(presets);
            }
            else
            {
                UserPresetsLoaderPerSoftwareKey loaderPerSoftwareKey = new UserPresetsLoaderPerSoftwareKey();
                return loaderPerSoftwareKey.Load(presets);
            }
        }

        /// <summary>
        /// Parsing runs on a thread-pool thread, so the list and the static view position, zoom and
        /// selection are written from that thread.
        /// </summary>
        public async Task<bool> Load(List<PresetXmlElement> presets)
        {
            return await Task.Run(() =>
            {
                return LoadPresetsList(presets);
            });
        }

        /// <summary>
        /// True when the group exists and has a presets child, even an empty one.
        /// </summary>
        public bool HasMigrated()
        {
            return GetGroupElement(_xmlDocument)?.Element("presets") != null;
        }

        /// <summary>
        /// Replaces DataManager's device list with the group's saved devices. A missing group or
        /// devices element leaves the current list alone, while a deserialization failure clears
        /// it. Every device is added before any OnDeserialized call, and all OnDeserialized calls
        /// finish before any OnLoaded call.
        /// </summary>
        public void LoadDeviceList()
        {
            XElement groupElement = GetGroupElement(_xmlDocument);
            if (groupElement == null)
            {
                Console.WriteLine("Unable to load device list.");
                return;
            }

            try
            {
                var devicesElement = groupElement.Element("devices");
                if (devicesElement == null)
                {
                    Console.WriteLine("No devices found in the XML file.");
                    return;
                }

                using (XmlReader reader = devicesElement.CreateReader())
                {
                    // This reader works only because Save stores the list under an element named
                    // devices, matching the serializer's root.
                    var deserializedData = (ObservableCollection<FenraNorLib.MidaBexDevice>)DevicesSerializer.Deserialize(reader);

                    DataManager.Instance.ClearDeviceList();
                    foreach (var device in deserializedData)
                        DataManager.Instance.DeviceList.Add(device);

                    foreach (var device in DataManager.Instance.DeviceList)
                        device.OnDeserialized();

                    foreach (var device in DataManager.Instance.DeviceList)
                        device.OnLoaded();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to deserialize device list: " + e.Message);
                DataManager.Instance.ClearDeviceList();
            }
        }

        /// <summary>
        /// Searches descendants at any depth and returns the first match, or null when any level is
        /// missing. A missing attribute casts to null, so it can match only when the key itself is
        /// null.
        /// </summary>
        private XElement GetGroupElement(XDocument xmlDocument)
        {
            var xmlData = from server in xmlDocument.Descendants("Server")
                          where (string)server.Attribute("Id") == ServerId
                          from user in server.Descendants("User")
                          where (string)user.Attribute("Key") == UserKey
                          from @group in user.Descendants("Group")
                          where (string)@group.Attribute("Key") == GroupKey
                          select @group;
            return xmlData.FirstOrDefault();
        }

        public void Save(List<PresetModel> presets)
        {
            // All three keys are required; the log masks the user and group keys and shows only
            // whether they are empty.
            if (string.IsNullOrEmpty(ServerId) || string.IsNullOrEmpty(UserKey) || string.IsNullOrEmpty(GroupKey))
            {
                Console.WriteLine($"Unable to save presets. ServerId={ServerId}, UserKey={(string.IsNullOrEmpty(UserKey) ? "" : "***")} or GroupKey={(string.IsNullOrEmpty(GroupKey) ? "" : "***")} is empty.");
                return;
            }

            XElement rootElement = _xmlDocument.Root;
            if (rootElement == null)
            {
                rootElement = new XElement("Root");
                _xmlDocument.Add(rootElement);
            }

            // Each level is found among direct children or created, so the whole path exists
            // before anything is written.
            XElement serverElement = rootElement.Elements("Server").FirstOrDefault(e => (string)e.Attribute("Id") == ServerId);
            if (serverElement == null)
            {
                serverElement = new XElement("Server", new XAttribute("Id", ServerId));
                rootElement.Add(serverElement);
            }

            XElement userElement = serverElement.Elements("User").FirstOrDefault(e => (string)e.Attribute("Key") == UserKey);
            if (userElement == null)
            {
                userElement = new XElement("User", new XAttribute("Key", UserKey));
                serverElement.Add(userElement);
            }

            XElement groupElement = userElement.Elements("Group").FirstOrDefault(e => (string)e.Attribute("Key") == GroupKey);
            if (groupElement == null)
            {
                groupElement = new XElement("Group", new XAttribute("Key", GroupKey));
                userElement.Add(groupElement);
            }

            if (presets != null)
                SaveData(groupElement, presets);

            // The list is serialized to text and parsed back into an element, which replaces any
            // previous devices element so the group keeps exactly one.
            using (StringWriter stringWriter = new StringWriter())
            {
                DevicesSerializer.Serialize(stringWriter, DataManager.Instance.DeviceList);
                XElement devicesElement = XElement.Parse(stringWriter.ToString());
                if (groupElement.Element("devices") != null)
                    groupElement.Element("devices").Remove();

                groupElement.Add(devicesElement);
            }

            // The whole document, including every other server, user and group read at
            // construction, is encrypted and written back.
            SaveXmlFile(_xmlDocument);
        }

        private bool LoadPresetsList(List<PresetXmlElement> presets)
        {
            XElement groupElement = GetGroupElement(_xmlDocument);

            // Returning here leaves the caller's list as it was; only a found group clears and
            // refills it.
            if (groupElement == null)
                return false;

            LoadPresets(presets, groupElement);
            return true;
        }

        private void LoadPresets(List<PresetXmlElement> presets, XElement groupElement)
        {
            presets.Clear();
            // Missing elements default to 0, a missing zoom to 1.
            // SaveData writes -1 when no preset is selected, which matches no preset unless one
            // has id -1.
            int selectedID = (int?)groupElement.Element("preset_id") ?? 0;
            PresetXmlElement.ViewLocation.X = (double?)groupElement.Element("x") ?? 0;
            PresetXmlElement.ViewLocation.Y = (double?)groupElement.Element("y") ?? 0;
            PresetXmlElement.Scale = (float?)groupElement.Element("zoom") ?? 1;

            // Missing presets, groups or devices elements just yield empty loops.
            foreach (var presetElement in groupElement.Element("presets")?.Elements("preset") ?? Enumerable.Empty<XElement>())
            {
                var preset = new PresetXmlElement { Name = (string)presetElement.Element("name") };
                // A preset without an id never matches. If several share the id, the last one
                // wins, and if none match, SelectedPreset keeps its earlier value.
                if (selectedID == (int?)presetElement.Element("id"))
                    PresetXmlElement.SelectedPreset = preset;

                foreach (var groupElementData in presetElement.Element("groups")?.Elements("group") ?? Enumerable.Empty<XElement>())
                {
                    var group = new GroupXmlElement
                    {
                        Name = (string)groupElementData.Element("name"),
                        X = (double?)groupElementData.Element("x") ?? 0,
                        Y = (double?)groupElementData.Element("y") ?? 0,
                    };

                    foreach (var deviceElement in groupElementData.Element("devices")?.Elements("device") ?? Enumerable.Empty<XElement>())
                    {
                        // Device entries without a serial attribute are skipped.
                        var serialAttribute = deviceElement.Attribute("serial");
                        if (serialAttribute != null)
                            group.ListDevices.Add(serialAttribute.Value);
                    }
                    preset.ListGroups.Add(group);
                }
                presets.Add(preset);
            }
        }

        private void SaveData(XElement groupElement, List<PresetModel> presets)
        {
            // Each SetElementValue replaces its single child, and -1 marks no selection.
            groupElement.SetElementValue("preset_id", PresetModel.SelectedPreset?.ID ?? -1);
            groupElement.SetElementValue("x", PresetXmlElement.ViewLocation.X);
            groupElement.SetElementValue("y", PresetXmlElement.ViewLocation.Y);
            groupElement.SetElementValue("zoom", PresetXmlElement.Scale);

            var presetsElement = groupElement.Element("presets");
            if (presetsElement == null)
            {
                presetsElement = new XElement("presets");
                groupElement.Add(presetsElement);
            }
            else
                presetsElement.RemoveAll();

            foreach (var preset in presets)
            {
                // Filters are saved and reset before this preset's group device lists are read and
                // reloaded after its element is built.
                preset.DeviceFilterCtrl.SaveFilters();
                preset.DeviceFilterCtrl.Reset();

                var presetElement = new XElement("preset",
                    new XElement("name", preset.PresetName),
                    new XElement("id", preset.ID));

                var groupElements = new XElement("groups");
                foreach (GroupControl group in preset.ListGroups)
                {
                    var groupElementData = new XElement("group",
                        new XElement("name", group.GroupName),
                        new XElement("id", group.ID),
                        new XElement("x", Canvas.GetLeft(group)),
                        new XElement("y", Canvas.GetTop(group)));

                    var deviceElements = new XElement("devices");
                    // ItemsSource must be an ObservableCollection of DeviceControl; otherwise the
                    // as-cast yields null and the loop throws.
                    foreach (var device in group.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>)
                    {
                        var deviceElement = new XElement("device");
                        deviceElement.SetAttributeValue("serial", device.Device.Serial);
                        deviceElements.Add(deviceElement);
                    }

                    groupElementData.Add(deviceElements);
                    groupElements.Add(groupElementData);
                }

                presetElement.Add(groupElements);
                presetsElement.Add(presetElement);

                preset.DeviceFilterCtrl.LoadFilters();
            }
        }

        private XDocument LoadXmlFile()
        {
            // With no file, an empty Root document is used, and nothing is written until Save.
            if (!File.Exists(_filename))
            {
                // Return a new XDocument if the file doesn't exist
                return new XDocument(
                    new XElement("Root")
                );
            }

            // Errors from decryption or XDocument.Parse are not caught here and surface from the
            // constructor.
            string decryptedXml = Encryptor.DecryptAndDeserialize(_filename, _key);
            return XDocument.Parse(decryptedXml);
        }

        private void SaveXmlFile(XDocument xmlDocument)
        {
            Encryptor.EncryptAndSerialize(_filename, _key, xmlDocument);
        }

    }
}
