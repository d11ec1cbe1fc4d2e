/*
 * Keeps presets, their groups, device serials and the shared device list in one encrypted XML
 * file, under a key element whose id comes from CSSettingsConfigurator.LoadProductKey applied to
 * the current user email. Load decrypts the file on a worker thread and fills the caller's list
 * with PresetXmlElement objects and the static view state. LoadDeviceList replaces
 * DataManager.Instance.DeviceList from the same key element. Save keeps the given presets in
 * _listPresets, which the Add and Update helpers read. It then either merges them into an existing
 * key element, matching nodes by id or serial, dropping stale ones and appending new ones, or
 * builds a fresh software_keys document.
 */
using FenraNor.CustomControls;
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Serialization;

namespace FenraNor.JsonLoaders
{
    /// <summary>
    /// The older preset store, one encrypted file keyed by software key. UserPresetsLoaderPerGroup
    /// reads it only until its own file holds the current group, then deletes it.
    /// </summary>
    public class UserPresetsLoaderPerSoftwareKey
    {
        /// <summary>
        /// Set only by Save, so the Add and Update helpers must run after it; when Save is given
        /// null, AddKey writes no preset nodes and UpdateKey leaves the preset attributes and nodes
        /// as they were.
        /// </summary>
        List<PresetModel> _listPresets;
        /// <summary>
        /// The leading slash lets the constructor build the full path by plain concatenation with
        /// LocalAppPath.
        /// </summary>
        readonly string _filename = @"/user_presets.hin";
        /// <summary>
        /// The same key is passed to Encryptor for every decrypt and encrypt, so a file written by
        /// Save can be read back by Load.
        /// </summary>
        readonly string _key = "<presets-encryption-key>";
        public UserPresetsLoaderPerSoftwareKey()
        {
            // Needs MainWindow.Instance to exist when the loader is constructed.
            _filename = MainWindow.Instance.LocalAppPath + _filename;
        }

        public async Task<bool> Load(List<PresetXmlElement> listConnPresets)
        {
            // The caller's list and the static members of PresetXmlElement are written from a
            // thread-pool thread, so read them only after the returned task completes.
            return await Task<bool>.Run(() => LoadPresets(listConnPresets));
        }

        private bool LoadPresets(List<PresetXmlElement> listConnPresets)
        {
            // False means the file is missing or cannot be decrypted; true is returned even when
            // no key matches, so it does not mean any preset was added.
            if (!File.Exists(_filename))
            {
                return false;
            }
            var settConger = new CSSettingsConfigurator("<settings-encryption-key>");
            // Only key elements whose id attribute equals this value are read; entries for other
            // ids are left alone.
            string email = settConger.LoadProductKey(MainWindow.Instance.CurrentUserEmail);
            XmlDocument xmlDoc = new XmlDocument();
            string outContent = Encryptor.DecryptAndDeserialize(_filename, _key);
            if (outContent == null)
            {
                return false;
            }
            xmlDoc.LoadXml(outContent);

            // The XPath picks every key element under any software_keys element, not only the
            // first.
            XmlNodeList keyNodes = xmlDoc.SelectNodes("//software_keys/key");
            foreach (XmlNode keyNode in keyNodes)
            {
                if (keyNode.Attributes["id"].Value != email)
                {
                    continue;
                }
                // Each matching key element is parsed, and its presets are appended to the same
                // list.
                LoadPresets(xmlDoc, keyNode, listConnPresets);
            }
            return true;
        }
        /// <summary>
        /// Synchronous companion to Load that fills only the shared device list, reporting failures
        /// on the console instead of returning a result.
        /// </summary>
        public void LoadDeviceList()
        {
            if (File.Exists(_filename) == false)
            {
                Console.WriteLine("Unable to find device config file.");
                return;
            }
            
            var settConger = new CSSettingsConfigurator("<settings-encryption-key>");
            string email = settConger.LoadProductKey(MainWindow.Instance.CurrentUserEmail);
            XmlDocument xmlDoc = new XmlDocument();
            string outContent = Encryptor.DecryptAndDeserialize(_filename, _key);
            if (outContent == null)
            {
                Console.WriteLine("Unable to load device list.");
                return;
            }
            xmlDoc.LoadXml(outContent);
            
            XmlNodeList keyNodes = xmlDoc.SelectNodes("//software_keys/key");
            foreach (XmlNode keyNode in keyNodes)
            {
                if (keyNode.Attributes["id"].Value != email)
                {
                    continue;
                }
                LoadDeviceList(xmlDoc, keyNode);
                // OnLoaded runs on every device in the shared list after each matching key, even
                // when deserialization has just cleared that list.
                foreach (MidaBexDevice device in DataManager.Instance.DeviceList)
                {
                    device.OnLoaded();
                }
            }
        }

        /// <summary>
        /// Removes the file once its presets and devices live in the per-group store.
        /// </summary>
        public void Delete()
        {
            if (File.Exists(_filename))
                File.Delete(_filename);
        }

        /// <summary>
        /// Only children named ArrayOfMidaBexDevice are considered, so preset nodes under the same
        /// key are skipped.
        /// </summary>
        private void LoadDeviceList(XmlDocument xmlDoc, XmlNode rootNode)
        {
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                if (node.Name == "ArrayOfMidaBexDevice")
                {
                    try
                    {
                        XmlSerializer load = new XmlSerializer(typeof(ObservableCollection<MidaBexDevice>));
                        var members = (ObservableCollection<MidaBexDevice>)load.Deserialize(new StringReader(node.OuterXml));
                        // The list is cleared before the new members are added, so it is replaced
                        // rather than merged; with several such nodes, the last one wins.
                        DataManager.Instance.DeviceList.Clear();
                        foreach (MidaBexDevice member in members)
                        {
                            DataManager.Instance.DeviceList.Add(member);
                        }
                        // OnDeserialized is called only after the whole list is in place, not
                        // while members are still being added.
                        foreach (MidaBexDevice member in DataManager.Instance.DeviceList)
                        {
                            member.OnDeserialized();
                        }
                    }
                    catch (Exception e)
                    {
                        // On any failure the shared list is left empty rather than partly filled.
                        Console.WriteLine("Failed to deserialize device list: " + e.Message);
                        DataManager.Instance.DeviceList.Clear();
                    }
                }
            }
        }

        void LoadPresets(XmlDocument xmlDoc, XmlNode rootNode, List<PresetXmlElement> listConnPresets)
        {
            // The key element must carry selectedPresetId, x, y and zoom. The numbers are parsed
            // with the current culture, the same culture that ToString used when AddKey or
            // UpdateKey wrote them. A saved selectedPresetId of "-1" matches no preset id, so
            // SelectedPreset stays unchanged.
            string selectedPresetID = rootNode.Attributes["selectedPresetId"].Value;
            PresetXmlElement.ViewLocation.X = double.Parse(rootNode.Attributes["x"].Value);
            PresetXmlElement.ViewLocation.Y = double.Parse(rootNode.Attributes["y"].Value);
            PresetXmlElement.Scale = float.Parse(rootNode.Attributes["zoom"].Value);

            foreach (XmlNode node in rootNode.ChildNodes)
            {
                // With a null list, only the view location, scale and selected id are read; no
                // presets are built.
                if (node.Name != "preset" || listConnPresets == null)
                {
                    continue;
                }
                listConnPresets.Add(new PresetXmlElement());
                listConnPresets[listConnPresets.Count - 1].Name = node.Attributes["name"].Value;
                // The ids are compared as strings, exactly as CreatePresetNode wrote them with
                // ToString.
                if (selectedPresetID == node.Attributes["id"].Value)
                {
                    PresetXmlElement.SelectedPreset = listConnPresets[listConnPresets.Count - 1];
                }
                
                LoadGroups(xmlDoc, node, listConnPresets[listConnPresets.Count - 1]);
            }
        }

        /// <summary>
        /// Every child of a group node is taken as a device and must carry a serial attribute.
        /// </summary>
        void LoadDevices(XmlDocument xmlDoc, XmlNode rootNode, GroupXmlElement group)
        {
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                group.ListDevices.Add(node.Attributes["serial"].Value);
            }
        }

        /// <summary>
        /// Every child of a preset node is taken as a group; the id attribute that CreateGroupNode
        /// writes is not read back here.
        /// </summary>
        void LoadGroups(XmlDocument xmlDoc, XmlNode rootNode, PresetXmlElement preset)
        {
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                preset.ListGroups.Add(new GroupXmlElement());
                preset.ListGroups[preset.ListGroups.Count-1].Name = node.Attributes["name"].Value;
                preset.ListGroups[preset.ListGroups.Count - 1].X = double.Parse(node.Attributes["x"].Value);
                preset.ListGroups[preset.ListGroups.Count - 1].Y = double.Parse(node.Attributes["y"].Value);

                LoadDevices(xmlDoc, node, preset.ListGroups[preset.ListGroups.Count-1]);
            }
        }

        /// <summary>
        /// There are three paths. A readable existing file is merged in place. An existing file
        /// that cannot be decrypted is overwritten with a document holding only the current key. A
        /// missing file gets a new document.
        /// </summary>
        public void Save(List<PresetModel> listPresets)
        {
            _listPresets = listPresets;

            if (File.Exists(_filename))
            {
                XmlDocument xmlDoc = new XmlDocument();
                var outContent = Encryptor.DecryptAndDeserialize(_filename, _key);
                if (outContent != null)
                {
                    xmlDoc.LoadXml(outContent);
                    UpdateKey(xmlDoc);
                    Encryptor.EncryptAndSerialize(_filename, _key, xmlDoc);
                }
                else
                {
                    // This xmlDoc is still empty, so a new software_keys root is created in it.
                    XmlNode devicesNode = xmlDoc.CreateElement("software_keys");
                    xmlDoc.AppendChild(devicesNode);
                    AddKey(xmlDoc, devicesNode);
                    Encryptor.EncryptAndSerialize(_filename, _key, xmlDoc);
                }
            }
            else
            {
                XmlDocument xmlDocCreate = new XmlDocument();
                XmlNode devicesNode = xmlDocCreate.CreateElement("software_keys");
                xmlDocCreate.AppendChild(devicesNode);
                AddKey(xmlDocCreate, devicesNode);
                Encryptor.EncryptAndSerialize(_filename, _key, xmlDocCreate);
            }
        }

        void AddDevices(XmlDocument xmlDoc, XmlNode parentNode, GroupControl group)
        {
            // Expects the group's ItemsSource to be an ObservableCollection<DeviceControl>.
            ObservableCollection<DeviceControl> listDevices = group.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>;

            foreach (var device in listDevices)
            {
                CreateDeviceNode(xmlDoc, parentNode, device);
            }
        }

        /// <summary>
        /// Brings a group's device nodes in line with the view by serial. Nodes are first collected
        /// for removal and then removed, because removing them while enumerating the live
        /// ChildNodes would disturb the enumeration.
        /// </summary>
        void UpdateDevices(XmlDocument xmlDoc, XmlNode rootNode, GroupControl group)
        {
            ObservableCollection<DeviceControl> listDevices = group.GroupDeviceList.ItemsSource as ObservableCollection<DeviceControl>;

            XmlNodeList listXmlDevices = rootNode.ChildNodes;
            List<XmlNode> listRemovedDevs = new List<XmlNode>();
            foreach (XmlNode nodeDevice in listXmlDevices)
            {
                bool removed = true;
                foreach (var viewDevice in listDevices)
                {
                    if (nodeDevice.Attributes["serial"].Value == viewDevice.Device.Serial)
                    {
                        removed = false;
                        break;
                    }
                }
                if (removed)
                {
                    listRemovedDevs.Add(nodeDevice);
                }
            }

            foreach (var remNode in listRemovedDevs)
            {
                rootNode.RemoveChild(remNode);
            }

            // listXmlDevices is the live ChildNodes, so it already reflects the removals. For
            // example, file serials A,B and view serials B,C leave A removed and C appended,
            // giving B,C.
            foreach (var viewDevice in listDevices)
            {
                bool added = true;
                foreach (XmlNode nodeDevice in listXmlDevices)
                {
                    if (nodeDevice.Attributes["serial"].Value == viewDevice.Device.Serial)
                    {
                        added = false;
                        break;
                    }
                }
                if (added)
                {
                    CreateDeviceNode(xmlDoc, rootNode, viewDevice);
                }
            }
        }

        void CreateDeviceNode(XmlDocument xmlDoc, XmlNode rootNode, DeviceControl device)
        {
            // Each device is stored only by its serial.
            XmlNode deviceNode = xmlDoc.CreateElement("device");

            XmlAttribute attrName = xmlDoc.CreateAttribute("serial");
            attrName.Value = device.Device.Serial;
            deviceNode.Attributes.Append(attrName);

            rootNode.AppendChild(deviceNode);
        }

        void AddGroups(XmlDocument xmlDoc, XmlNode rootNode, PresetModel preset)
        {
            foreach (var group in preset.ListGroups)
            {
                CreateGroupNode(xmlDoc, rootNode, group);
            }
        }

        /// <summary>
        /// Stores name, id and the canvas position; the device nodes are attached before the group
        /// node joins the tree.
        /// </summary>
        void CreateGroupNode(XmlDocument xmlDoc, XmlNode rootNode, GroupControl group)
        {
            XmlNode groupNode = xmlDoc.CreateElement("group");

            XmlAttribute attrName = xmlDoc.CreateAttribute("name");
            attrName.Value = group.GroupName;
            groupNode.Attributes.Append(attrName);

            attrName = xmlDoc.CreateAttribute("id");
            attrName.Value = group.ID.ToString();
            groupNode.Attributes.Append(attrName);

            attrName = xmlDoc.CreateAttribute("x");
            attrName.Value = Canvas.GetLeft(group).ToString();
            groupNode.Attributes.Append(attrName);

            attrName = xmlDoc.CreateAttribute("y");
            attrName.Value = Canvas.GetTop(group).ToString();
            groupNode.Attributes.Append(attrName);

            AddDevices(xmlDoc, groupNode, group);

            rootNode.AppendChild(groupNode);
        }

        /// <summary>
        /// Same remove-then-add pattern as UpdateDevices, keyed by group ID. Matched groups get
        /// their name, position and device list rewritten in place.
        /// </summary>
        void UpdateGroups(XmlDocument xmlDoc, XmlNode rootNode, PresetModel preset)
        {
            XmlNodeList listXmlGroups = rootNode.ChildNodes;
            List<XmlNode> listRemovedGroups = new List<XmlNode>(); 
            foreach (XmlNode nodeGroup in listXmlGroups)
            {
                bool removed = true;
                foreach (var viewGroup in preset.ListGroups)
                {
                    if (nodeGroup.Attributes["id"].Value == viewGroup.ID.ToString())
                    {
                        removed = false;
                        nodeGroup.Attributes["name"].Value = viewGroup.GroupName;
                        nodeGroup.Attributes["x"].Value = Canvas.GetLeft(viewGroup).ToString();
                        nodeGroup.Attributes["y"].Value = Canvas.GetTop(viewGroup).ToString();
                        UpdateDevices(xmlDoc, nodeGroup, viewGroup);
                        break;
                    }
                }
                if (removed)
                {
                    listRemovedGroups.Add(nodeGroup);
                }
            }

            foreach (var remNode in listRemovedGroups)
            {
                rootNode.RemoveChild(remNode);
            }

            foreach (var viewGroup in preset.ListGroups)
            {
                bool added = true;
                foreach (XmlNode nodeGroup in listXmlGroups)
                {
                    if (nodeGroup.Attributes["id"].Value == viewGroup.ID.ToString())
                    {
                        added = false;
                        break;
                    }
                }
                if (added)
                {
                    CreateGroupNode(xmlDoc, rootNode, viewGroup);
                }
            }
        }

        /// <summary>
        /// Unlike CreateGroupNode, the preset node is attached to the tree before its groups are
        /// added.
        /// </summary>
        void CreatePresetNode(XmlDocument xmlDoc, XmlNode rootNode, PresetModel preset)
        {
            XmlNode presetNode = xmlDoc.CreateElement("preset");

            XmlAttribute attrName = xmlDoc.CreateAttribute("name");
            attrName.Value = preset.PresetName;
            presetNode.Attributes.Append(attrName);

            XmlAttribute attrID = xmlDoc.CreateAttribute("id");
            attrID.Value = preset.ID.ToString();
            presetNode.Attributes.Append(attrID);

            rootNode.AppendChild(presetNode);
            AddGroups(xmlDoc, presetNode, preset);
        }

        void AddPresets(XmlDocument xmlDoc, XmlNode rootNode)
        {
            // Each preset's filter is saved and reset before its node is built, then reloaded, so
            // the node is written while the filter is in its reset state and the filter is
            // restored afterwards.
            foreach (var preset in _listPresets)
            {
                preset.DeviceFilterCtrl.SaveFilters();
                preset.DeviceFilterCtrl.Reset();
                CreatePresetNode(xmlDoc, rootNode, preset);
                preset.DeviceFilterCtrl.LoadFilters();
            }
        }

        /// <summary>
        /// Merges the preset nodes under a key with _listPresets by ID, wrapping every write in the
        /// same SaveFilters, Reset, LoadFilters sequence as AddPresets.
        /// </summary>
        void UpdatePresets(XmlDocument xmlDoc, XmlNode rootNode)
        {
            XmlNodeList listXmlPresets = rootNode.ChildNodes;
            List<XmlNode> listRemovedPresets = new List<XmlNode>();
            foreach (XmlNode nodePreset in listXmlPresets)
            {
                // Non-preset children such as ArrayOfMidaBexDevice are skipped, so they are
                // neither removed as stale presets nor read for an id.
                if (nodePreset.Name != "preset")
                {
                    continue;
                }
                bool removed = true;
                foreach (var viewPreset in _listPresets)
                {
                    if (nodePreset.Attributes["id"].Value == viewPreset.ID.ToString())
                    {
                        viewPreset.DeviceFilterCtrl.SaveFilters();
                        viewPreset.DeviceFilterCtrl.Reset();
                        removed = false;
                        nodePreset.Attributes["name"].Value = viewPreset.PresetName;
                        UpdateGroups(xmlDoc, nodePreset, viewPreset);
                        viewPreset.DeviceFilterCtrl.LoadFilters();
                        break;
                    }
                }
                if (removed)
                {
                    listRemovedPresets.Add(nodePreset);
                }
            }

            foreach (var remNode in listRemovedPresets)
            {
                rootNode.RemoveChild(remNode);
            }

            // Presets in the view with no matching node, such as ones created since the last save,
            // are appended as new nodes.
            foreach (var viewPreset in _listPresets)
            {
                bool added = true;
                foreach (XmlNode nodePreset in listXmlPresets)
                {
                    if (nodePreset.Name != "preset")
                    {
                        continue;
                    }
                    if (nodePreset.Attributes["id"].Value == viewPreset.ID.ToString())
                    {
                        added = false;
                        break;
                    }
                }
                if (added)
                {
                    viewPreset.DeviceFilterCtrl.SaveFilters();
                    viewPreset.DeviceFilterCtrl.Reset();
                    CreatePresetNode(xmlDoc, rootNode, viewPreset);
                    viewPreset.DeviceFilterCtrl.LoadFilters();
                }
            }
        }

        /// <summary>
        /// Builds a key element for the current id holding the selected preset id, the view
        /// position, the zoom, the presets and the serialized device list.
        /// </summary>
        void AddKey(XmlDocument xmlDoc, XmlNode rootNode)
        {
            var settConger = new CSSettingsConfigurator("<settings-encryption-key>");
            string email = settConger.LoadProductKey(MainWindow.Instance.CurrentUserEmail);

            XmlNode keyNode = xmlDoc.CreateElement("key");

            XmlAttribute attrID = xmlDoc.CreateAttribute("id");
            attrID.Value = email;
            keyNode.Attributes.Append(attrID);

            rootNode.AppendChild(keyNode);

            attrID = xmlDoc.CreateAttribute("selectedPresetId");
            // With no selected preset, "-1" is stored, which Load matches against no preset id.
            attrID.Value = PresetModel.SelectedPreset != null ? PresetModel.SelectedPreset.ID.ToString() : "-1";
            keyNode.Attributes.Append(attrID);

            rootNode.AppendChild(keyNode);

            attrID = xmlDoc.CreateAttribute("x");
            attrID.Value = PresetXmlElement.ViewLocation.X.ToString();
            keyNode.Attributes.Append(attrID);

            rootNode.AppendChild(keyNode);

            attrID = xmlDoc.CreateAttribute("y");
            attrID.Value = PresetXmlElement.ViewLocation.Y.ToString();
            keyNode.Attributes.Append(attrID);

            rootNode.AppendChild(keyNode);

            attrID = xmlDoc.CreateAttribute("zoom");
            attrID.Value = PresetXmlElement.Scale.ToString();
            keyNode.Attributes.Append(attrID);

            rootNode.AppendChild(keyNode);

            if (_listPresets != null)
            {
                AddPresets(xmlDoc, keyNode);
            }
            // XmlSerializer writes the device list as a child element of keyNode through a writer
            // opened on the node's navigator.
            using (XmlWriter writer = keyNode.CreateNavigator().AppendChild())
            {
                writer.WriteWhitespace("");
                XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<MidaBexDevice>));
                serializer.Serialize(writer, DataManager.Instance.DeviceList);
            }
        }

        /// <summary>
        /// Updates the first key element matching the current id and returns. When none matches, a
        /// new key is appended to the software_keys root through AddKey.
        /// </summary>
        void UpdateKey(XmlDocument xmlDoc)
        {
            var settConger = new CSSettingsConfigurator("<settings-encryption-key>");
            string email = settConger.LoadProductKey(MainWindow.Instance.CurrentUserEmail);

            XmlNodeList keyNodes = xmlDoc.SelectNodes("//software_keys/key");
            foreach(XmlNode nodeKey in keyNodes)
            {
                if(nodeKey.Attributes["id"].Value != email)
                {
                    continue;
                }

                // When _listPresets is null, only the device list below is refreshed.
                if (_listPresets != null)
                {
                    nodeKey.Attributes["selectedPresetId"].Value = PresetModel.SelectedPreset != null ? PresetModel.SelectedPreset.ID.ToString() : "-1";
                    nodeKey.Attributes["x"].Value = PresetXmlElement.ViewLocation.X.ToString();
                    nodeKey.Attributes["y"].Value = PresetXmlElement.ViewLocation.Y.ToString();
                    nodeKey.Attributes["zoom"].Value = PresetXmlElement.Scale.ToString();
                    UpdatePresets(xmlDoc, nodeKey);
                }
                // Walking backwards lets nodes be removed by index without skipping the next one.
                for (int i = nodeKey.ChildNodes.Count - 1; i >= 0; i--)
                {
                    if (nodeKey.ChildNodes[i].Name == "ArrayOfMidaBexDevice")
                    {
                        nodeKey.RemoveChild(nodeKey.ChildNodes[i]);
                    }
                }
                // XmlSerializer names the root of an ObservableCollection<MidaBexDevice>
                // "ArrayOfMidaBexDevice". That is the name removed above and the name
                // LoadDeviceList looks for, so each key ends up with one current device list.
                using (XmlWriter writer = nodeKey.CreateNavigator().AppendChild())
                {
                    writer.WriteWhitespace("");
                    XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<MidaBexDevice>));
                    serializer.Serialize(writer, DataManager.Instance.DeviceList);
                }
                return;
            }
            // SelectSingleNode with a relative path from the document finds the root software_keys
            // element.
            AddKey(xmlDoc, xmlDoc.SelectSingleNode("software_keys"));
        }
    }
}
