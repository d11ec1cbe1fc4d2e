/*
 * Models one listed device as an abstract, XML-serializable base whose concrete subclass is chosen
 * from a numeric type code. Status rows arrive as split string tokens or as Data.Device objects
 * and go through CreateDeviceFactory or Modify, which set name, version, type and an Online,
 * Active or Offline state, where Active means online with at least one connection. Settings
 * messages go through UpdateSettings into the virtual SetValues, which picks CSV, JSON or
 * real-time bitrate handling. SetValues asks SettingsApplier whether values may be applied now or
 * kept for ApplyLastSettings. Setters raise PropertyChanged only on real changes.
 */
using System.ComponentModel;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text.Json.Nodes;
using FenraNorLib.Utils;

namespace FenraNorLib
{
    /// <summary>
    /// The XmlInclude list lets XmlSerializer write and read these concrete subclasses through the
    /// abstract base type.
    /// </summary>
    [XmlInclude(typeof(NSData))]
    [XmlInclude(typeof(Decoder))]
    [XmlInclude(typeof(Encoder))]
    [XmlInclude(typeof(Nodecom))]
    [XmlInclude(typeof(Headset))]
    [XmlInclude(typeof(DDesktop))]
    public abstract class MidaBexDevice : INotifyPropertyChanged
    {
        // Settings
        public DeviceSettings Settings;

        /// <summary>
        /// Capacity of both recent-call queues; AddToRecentCalls drops the oldest entry once five
        /// are held.
        /// </summary>
        [XmlIgnore]
        private const int MAX_RECENT_CALLS = 5;

        /// <summary>
        /// Set when a JSON csv field or real-time bitrate data is seen, and cleared by plain CSV
        /// parsing. It gates the bitrate restore in UpdateSettings and CopyOldBitrates, and feeds
        /// the update permission check.
        /// </summary>
        [XmlIgnore]
        private bool _hasRtSupport = false;

        private int _type;

        private string _name;

        private string _serial;

        private string _version;

        /// <summary>
        /// Derived from _type only inside the TypeID setter, so it stays null until a type
        /// differing from the current one is assigned.
        /// </summary>
        private string _typeString;

        /// <summary>
        /// Backing for IsOnline; the HasActive link properties read it directly.
        /// </summary>
        private bool _isOnline;

        [XmlIgnore]
        public int SlaveType = 0;

        /// <summary>
        /// The link flags below are combined with _isOnline by the HasActive properties.
        /// </summary>
        private bool _hasVideoLink = false;

        private bool _hasAudioLink = false;

        private bool _hasDataLink = false;

        private bool _isFavourite = false;

        private bool _isAutoAccepted = false;

        [XmlIgnore]
        private bool _isCallAllowed = false;

        [XmlIgnore]
        private string _ip;

        /// <summary>
        /// Devices currently connected to this one. A non-empty list turns Online into Active,
        /// supplies the Connections text and is required for IsStreaming to report true.
        /// </summary>
        [XmlIgnore]
        public List<MidaBexDevice> ListDevices = new List<MidaBexDevice>();

        /// <summary>
        /// Consulted for update permission, handed skipped settings through SetLastSettings and
        /// IncrementSkip, and reset when the device goes offline.
        /// </summary>
        [XmlIgnore]
        public SettingsApplier SettingsApplier = new SettingsApplier();

        /// <summary>
        /// Serials of called devices, oldest first. RecentCallsTime holds the matching timestamps
        /// at the same positions, and AddToRecentCalls and OnLoaded keep the two aligned.
        /// </summary>
        public SerializableQueue<string> RecentCalls = new SerializableQueue<string>();

        public SerializableQueue<string> RecentCallsTime = new SerializableQueue<string>();

        /// <summary>
        /// Stamped with local time at the start of every UpdateSettings call, before any early
        /// return.
        /// </summary>
        [XmlIgnore]
        public DateTime LastSettingsReceived = DateTime.MinValue;

        /// <summary>
        /// Major, minor and patch as parsed by SetVersion. Unparsable parts become 0, and parts not
        /// supplied keep their previous values.
        /// </summary>
        public int[] VersionArray = new int[3] { 0, 0, 0 };

        /// <summary>
        /// Cached newline-joined connection names; the Connections getter rebuilds it from
        /// ListDevices on every read.
        /// </summary>
        private string _connections = "";

        /// <summary>
        /// User-assigned name that overrides the reported name in the Name getter whenever it is
        /// non-empty.
        /// </summary>
        private string _localName = "";

        private string _status = "Offline";

        /// <summary>
        /// Tells listeners that DeviceImage may now differ; the image itself is fetched from the
        /// ImageRequested handlers on the next read.
        /// </summary>
        protected void TriggerDeviceImageUpdate()
        {
            NotifyPropertyChanged(nameof(DeviceImage));
        }

        /// <summary>
        /// Hook for subclasses; the base does nothing.
        /// </summary>
        public virtual void OnDeserialized()
        {
        }

        /// <summary>
        /// Updates this device from a split status row and returns true only when the numeric type
        /// token differs from the current TypeID. Token 1, the serial, is not read here.
        /// </summary>
        public bool Modify(string[] deviceTokens)
        {
            // Rows shorter than eight tokens are ignored and reported as no type change, since
            // token 7 is read below.
            if (deviceTokens.Length < 8)
                return false;

            Name = deviceTokens[0];

            // A non-numeric type token makes int.Parse throw out of this method before anything
            // else changes.
            int type = int.Parse(deviceTokens[2]);
            bool typeChanged = type != TypeID;
            TypeID = type;

            Version = deviceTokens[5];

            // Active needs the online token and either existing connections or a nonzero token 7.
            // For example, token 4 "1" with an empty list and token 7 "0" gives Online, while
            // token 4 "0" gives Offline whatever the counts.
            string state = GetState(deviceTokens[4], ListDevices.Count != 0 || deviceTokens[7] != "0");
            // IsOnline is set before Status; its setter zeroes bitrates and resets skip counts
            // when the device goes offline.
            IsOnline = state == "Online" || state == "Active";
            Status = state;

            return typeChanged;
        }

        /// <summary>
        /// Same update as the token overload, but it takes the boolean online flag and connection
        /// count of a Data.Device.
        /// </summary>
        public bool Modify(Data.Device device)
        {
            Name = device.Name;

            int type = int.Parse(device.Type);
            bool typeChanged = type != TypeID;
            TypeID = type;

            Version = device.Version;

            string state = GetState(device.IsOnline, ListDevices.Count != 0 || device.ConnectionsCount != 0);
            IsOnline = state == "Online" || state == "Active";
            Status = state;

            return typeChanged;
        }

        /// <summary>
        /// Recomputes Online versus Active after ListDevices changes. An offline device keeps its
        /// status untouched.
        /// </summary>
        public void RefreshStatus()
        {
            if (IsOnline)
                Status = (ListDevices.Count == 0) ? "Online" : "Active";
        }

        /// <summary>
        /// Pads the time queue so both recent-call queues have equal length, since AddToRecentCalls
        /// removes from both by shared index, then gives unset connection limits their defaults.
        /// </summary>
        public void OnLoaded()
        {
            // Only the time queue is padded, with empty strings; a time queue that is already
            // longer is left as it is.
            if (RecentCalls.Count > 0 && RecentCallsTime.Count < RecentCalls.Count)
            {
                int missing = RecentCalls.Count - RecentCallsTime.Count;
                for (int i = 0; i < missing; i++)
                {
                    RecentCallsTime.Add("");
                }
            }
            ConfigureInitialSettings();
        }

        /// <summary>
        /// Only the exact token "1" counts as online; any other text gives Offline regardless of
        /// connections.
        /// </summary>
        private static string GetState(string state, bool hasConnections)
        {
            return (state == "1") ? ((!hasConnections) ? "Online" : "Active") : "Offline";
        }

        private static string GetState(bool isOnline, bool hasConnections)
        {
            return (isOnline) ? ((!hasConnections) ? "Online" : "Active") : "Offline";
        }

        /// <summary>
        /// Builds the subclass for the type token: 1 Decoder, 2 Encoder, 3 Nodecom, 4 Headset, 5
        /// DDesktop, 9 NSData. It fills in state, name, serial, version and connections. Any other
        /// type is written to the console and yields null, so callers must check. Unlike Modify,
        /// the token count is not checked, so rows need at least eight tokens.
        /// </summary>
        public static MidaBexDevice CreateDeviceFactory(string[] device, string connections)
        {
            int type = int.Parse(device[2]);
            // Connections come from the supplied text here, because the new object's ListDevices
            // is still empty. For example, token 4 "1" with connections "A" gives Active.
            string state = GetState(device[4], (!string.IsNullOrEmpty(connections)) || device[7] != "0");
            bool isOnline = state == "Online" || state == "Active";
            switch (type)
            {
                case 1:
                    return new Decoder
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 2:
                    return new Encoder
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 3:
                    return new Nodecom
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 4:
                    return new Headset
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 5:
                    return new DDesktop
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 9:
                    return new NSData
                    {
                        Status = state,
                        Name = device[0],
                        Serial = device[1],
                        Version = device[5],
                        IsOnline = isOnline,
                        Connections = connections
                    };

                default:
                    Console.WriteLine("Invalid device type: {0}", type);
                    return null;
            }
        }

        /// <summary>
        /// Data.Device counterpart of the token factory, with the same type mapping and a null
        /// result for unknown types.
        /// </summary>
        public static MidaBexDevice CreateDeviceFactory(Data.Device device, string connections)
        {
            int type = int.Parse(device.Type);
            string state = GetState(device.IsOnline, (!string.IsNullOrEmpty(connections)) || device.ConnectionsCount != 0);
            bool isOnline = state == "Online" || state == "Active";
            switch (type)
            {
                case 1:
                    return new Decoder
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 2:
                    return new Encoder
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 3:
                    return new Nodecom
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 4:
                    return new Headset
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 5:
                    return new DDesktop
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                case 9:
                    return new NSData
                    {
                        Status = state,
                        Name = device.Name,
                        Serial = device.Serial,
                        Version = device.Version,
                        IsOnline = isOnline,
                        Connections = connections
                    };

                default:
                    Console.WriteLine("Invalid device type: {0}", type);
                    return null;
            }
        }

        /// <summary>
        /// Keeps at most five distinct serials, most recent at the tail, each paired with the local
        /// time of its last call.
        /// </summary>
        public void AddToRecentCalls(string serial)
        {
            if (!RecentCalls.Contains(serial))
            {
                // Below capacity both queues just grow. At capacity, the oldest serial and its
                // time are dropped together, which keeps positions aligned.
                if (RecentCalls.Count < MAX_RECENT_CALLS)
                {
                    RecentCalls.Enqueue(serial);
                    RecentCallsTime.Enqueue(DateTime.Now.ToString());
                    return;
                }

                RecentCalls.Dequeue();
                RecentCalls.Enqueue(serial);

                RecentCallsTime.Dequeue();
                RecentCallsTime.Enqueue(DateTime.Now.ToString());
            }
            else
            {
                // A repeated serial moves to the tail. Its position is found first so the time at
                // that position can be removed from the parallel queue. This relies on
                // RecentCallsTime being at least as long as RecentCalls, which OnLoaded ensures.
                // Example: A,B,C plus another call to B gives A,C,B with B's time refreshed.
                int index = RecentCalls.ToArray().ToList().IndexOf(serial);

                List<string> recentCallsList = RecentCalls.ToArray().ToList();
                recentCallsList.Remove(serial);
                // Both fields are replaced with new queue instances, so any reference held
                // elsewhere to the old queues no longer sees later changes.
                RecentCalls = new SerializableQueue<string>(recentCallsList);
                RecentCalls.Enqueue(serial);

                List<string> recentCallsTimeList = RecentCallsTime.ToArray().ToList();
                recentCallsTimeList.RemoveAt(index);
                RecentCallsTime = new SerializableQueue<string>(recentCallsTimeList);
                RecentCallsTime.Enqueue(DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Returns a newest-first copy. GetRecentCallsTime reverses the same way, so the two arrays
        /// line up by index.
        /// </summary>
        public string[] GetRecentCalls()
        {
            string[] result = RecentCalls.ToArray();
            Array.Reverse(result);
            return result;
        }

        public string[] GetRecentCallsTime()
        {
            string[] result = RecentCallsTime.ToArray();
            Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Handles a new settings message in three steps. It snapshots each capability's bitrates,
        /// lets SetValues parse the message, and then either records the outcome with
        /// SettingsApplier or restores the snapshot.
        /// </summary>
        public void UpdateSettings(string[] values, JsonObject json)
        {
            LastSettingsReceived = DateTime.Now;

            List<Capability> oldCapabilities = Settings.GetCapabilities();
            List<int[]> bitrates = new List<int[]>();

            // The snapshot is positional, in GetCapabilities order, with null marking an absent
            // capability so indices still match.
            for (int i = 0; i < oldCapabilities.Count; i++)
            {
                Capability oldCap = oldCapabilities[i];

                if (oldCap != null)
                    bitrates.Add(new int[2] { oldCap.BitrateIn, oldCap.BitrateOut });
                else
                    bitrates.Add(null);
            }

            // True if should update UI
            bool shouldUpdate;

            // A true result means real-time bitrates were applied and there was no settings
            // section. The method stops there, bumping SettingsApplier's skip count if no settings
            // were written.
            if (SetValues(values, json, out shouldUpdate))
            {
                if (!shouldUpdate)
                    SettingsApplier.IncrementSkip();

                return;
            }

            // Settings that could not be applied are stored for a later ApplyLastSettings; applied
            // ones clear any stored set.
            if (!shouldUpdate)
                SettingsApplier.SetLastSettings(values, json);
            else
                SettingsApplier.ResetLastSettings();

            // This will copy old bitrates when setValues does not parse csv newer than 2.17.0
            // As Bitrate is part of Mode.
            if (_hasRtSupport)
            {
                // Restores each bitrate captured before parsing onto the capability now at the
                // same position, since parsing may have replaced the capability objects.
                List<Capability> newCapabilities = Settings.GetCapabilities();
                // Both lists come from GetCapabilities and so have four entries each, which keeps
                // the shared index in range.
                for (int i = 0; i < oldCapabilities.Count; i++)
                {
                    Capability newCap = newCapabilities[i];
                    int[] oldBitrate = bitrates[i];
                    
                    if (newCap != null && oldBitrate != null)
                    {
                        newCap.BitrateIn = oldBitrate?.ElementAtOrDefault(0) ?? 0;
                        newCap.BitrateOut = oldBitrate?.ElementAtOrDefault(1) ?? 0;
                    }
                }
            }
        }

        /// <summary>
        /// Hands this device to SettingsApplier to replay a stored settings message and returns the
        /// applier's result.
        /// </summary>
        public bool ApplyLastSettings()
        {
            return SettingsApplier.ApplyLastSettings(this);
        }

        /// <summary>
        /// Copies old bitrates when setValues does not parse csv newer than 2.17.0
        /// </summary>
        /// <param name="oldSettings">Settings before update</param>
        /// <param name="newSettings">New settings after update</param>
        protected void CopyOldBitrates(DeviceSettings oldSettings, DeviceSettings newSettings)
        {
            // Return if any setting is null (shouldn't happen).
            if (oldSettings == null || newSettings == null || !_hasRtSupport)
                return;

            // Get caps list from both settings and assign old bitrates.
            List<Capability> oldCapabilities = oldSettings.GetCapabilities();
            // Capabilities are paired by position; a slot that is null in either settings is
            // skipped.
            List<Capability> newCapabilities = newSettings.GetCapabilities();

            for (int i = 0; i < oldCapabilities.Count; i++)
            {
                Capability oldCap = oldCapabilities[i];
                Capability newCap = newCapabilities[i];

                if (oldCap != null && newCap != null)
                {
                    newCap.BitrateIn = oldCap.BitrateIn;
                    newCap.BitrateOut = oldCap.BitrateOut;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses that parse JSON capability sections; the base writes nothing and
        /// reports hasApplied false.
        /// </summary>
        protected virtual void SetValuesJson(string[] values, JsonObject json, out bool hasApplied)
        {
            hasApplied = false;
        }

        /// <summary>
        /// Chooses the parse path. It returns true only when the message carried real-time bitrates
        /// but no settings section, after applying those bitrates directly. hasApplied tells
        /// whether settings values were actually written.
        /// </summary>
        protected virtual bool SetValues(string[] values, JsonObject json, out bool hasApplied)
        {
            hasApplied = false;

            // Values should never be null. BUT just in case.
            if (values == null)
                return false;

            // Permission is read once, before any parsing, so every branch below uses the same
            // decision.
            bool canUpdate = IsAllowedToUpdate();

            // Strong assumption that Version is always valid string in values.
            // Reinforced by main app.
            SetVersion(values[1]);

            // If JSON csv is being parsed.
            if (json != null)
            {
                // Always ignore csv if device has at least 1 Mode JSON other than RT.
                // Otherwise it would break the calc.
                if (json["encode"] != null || json["audio"] != null)
                {
                    // When updates are blocked, the JSON sections are left unparsed and hasApplied
                    // stays false.
                    if (canUpdate)
                    {
                        // Remove "csv";
                        json.Remove("csv");

                        SetValuesJson(values, json, out hasApplied);
                    }
                }
                // Device with no Encode, AudioIn or AudioOut.
                else if (json["csv"] != null)
                {
                    // A JSON message with only a csv field marks the device as real-time capable;
                    // the csv text is colon-separated.
                    _hasRtSupport = true;

                    string[] csv = json["csv"].ToString().Split(':');

                    // Consider values[0] and [1] as base because they are always present.
                    // This will reapply them, but only once in the first parse.
                    csv = values.Take(2).Concat(csv).ToArray();

                    // For example, values {"A","2.1.0"} and csv "x:y" give {"A","2.1.0","x","y"}
                    // to ParseCsv.
                    ParseCsv(csv, canUpdate);
                    hasApplied = canUpdate;
                }

                // This check runs after either branch above, so the same message can carry JSON or
                // csv settings and also real-time data.
                if (json["rt"] != null && json["rt"]["br"] != null)
                {
                    _hasRtSupport = true;

                    // If it's a device with a single master (Encoder and Decoder),
                    // and only one capability, treat settings as only JSON.
                    if (json["settings"] == null)
                    {
                        // Only without a settings section are the rt bitrates applied here.
                        // Otherwise false is returned and UpdateSettings restores the bitrates
                        // captured before parsing.
                        SetRealTimeValues(json["rt"].AsObject());
                        return true;
                    }
                }
            }
            // If CSV is being parsed
            else
            {
                // Plain CSV means no real-time data, which also turns off the bitrate restore in
                // UpdateSettings.
                _hasRtSupport = false;

                ParseCsv(values, canUpdate);
                hasApplied = canUpdate;
            }

            return false;
        }

        /// <summary>
        /// Parse values from status (csv) and apply to settings.
        /// </summary>
        /// <param name="values">Values to parse. Should be the result of the split in Settings.</param>
        /// <param name="canUpdate">If can update current settings.</param>
        protected virtual void ParseCsv(string[] values, bool canUpdate)
        {
            return;
        }

        /// <summary>
        /// True when Settings exists and at least one of its four capability slots is set.
        /// </summary>
        public bool HasAtLeastOneCapability()
        {
            if (Settings == null)
                return false;

            return Settings.GetCapabilities().FirstOrDefault(cap => cap != null) != null;
        }

        /// <summary>
        /// Applies the "br" entries of a real-time JSON object to the matching capabilities;
        /// Settings must be non-null. A null object zeroes every bitrate without marking real-time
        /// support.
        /// </summary>
        public void SetRealTimeValues(JsonObject data)
        {
            // If no data is supplied, default bitrates to 0.
            if (data == null)
            {
                // An empty string splits into one part, which SetRxTx turns into 0 in and 0 out.
                SetRxTx("", Settings.Audio);
                SetRxTx("", Settings.Encode);
                SetRxTx("", Settings.Decode);
                SetRxTx("", Settings.Data);
                return;
            }

            _hasRtSupport = true;

            var bitrate = data["br"];
            if (bitrate != null)
            {
                // Keys are listed in GetCapabilities order, so index i names caps[i]. A missing
                // key leaves that capability's bitrates unchanged.
                string[] capabilities = { "decode", "encode", "audio", "data" };
                string rxtx;
                List<Capability> caps = Settings.GetCapabilities();

                for (int i = 0; i < capabilities.Length; i++)
                {
                    if (caps[i] != null)
                    {
                        string cap = capabilities[i];

                        if (bitrate[cap] != null)
                        {
                            rxtx = bitrate[cap].ToString();
                            SetRxTx(rxtx, caps[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects exactly two space-separated numbers, in then out. For example, "120 80" sets 120
        /// and 80; "120" or "1 2 3" sets both to 0; "x 80" sets 0 and 80.
        /// </summary>
        private void SetRxTx(string rxtx, Capability cap)
        {
            if (cap == null)
                return;

            string[] vals = rxtx.Split(' ');
            if (vals.Length != 2)
            {
                cap.BitrateIn = 0;
                cap.BitrateOut = 0;
            }
            else
            {
                cap.BitrateIn = ParseInt(vals[0], 0);
                cap.BitrateOut = ParseInt(vals[1], 0);
            }
        }

        /// <summary>
        /// Returns defaultValue whenever int.TryParse fails, which includes null, blank and
        /// out-of-range text.
        /// </summary>
        protected static int ParseInt(string valueToParse, int defaultValue)
        {
            if (!int.TryParse(valueToParse, out int parsed))
                parsed = defaultValue;

            return parsed;
        }

        /// <summary>
        /// A value that fails to parse becomes 0.
        /// </summary>
        protected static int ParseInt(string valueToParse)
        {
            return ParseInt(valueToParse, 0);
        }

        /// <summary>
        /// Converts index into resolution.
        /// </summary>
        /// <param name="index">The index to convert.</param>
        /// <returns>The resolution if succeeds, -1 if not.</returns>
        protected static int ApplyResolution(int index)
        {
            if (index == 0)
                return 0;

            // Codes 10 to 15 map to SupportedResolutions[1] to [6], so 10 gives 144 and 15 gives
            // 1080. Any other nonzero code, including 1 to 9, gives -1.
            for (int i = 1; i < SupportedResolutions.Length; i++)
            {
                if (index == i + 9)
                    return SupportedResolutions[i];
            }

            return -1;
        }

        /// <summary>
        /// Streaming means at least one connection and a nonzero in or out bitrate on some
        /// capability; null capabilities count as zero.
        /// </summary>
        private bool IsStreaming()
        {
            // If there are no sources/sinks on device reset streaming (no menus displayed).
            if (ListDevices.Count > 0 && Settings != null)
            {
                if ((Settings.Decode?.BitrateIn ?? 0) > 0 || (Settings.Decode?.BitrateOut ?? 0) > 0 || (Settings.Audio?.BitrateIn ?? 0) > 0 || (Settings.Audio?.BitrateOut ?? 0) > 0 || (Settings.Encode?.BitrateIn ?? 0) > 0 || (Settings.Encode?.BitrateOut ?? 0) > 0 || (Settings.Data?.BitrateIn ?? 0) > 0 || (Settings.Data?.BitrateOut ?? 0) > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Passes SettingsApplier the streaming flag and a second flag. The second flag is true
        /// only for a real-time capable device whose serial differs from the one
        /// DataManager.Instance reports.
        /// </summary>
        protected bool IsAllowedToUpdate()
        {
            return SettingsApplier.IsAllowedToUpdate(IsStreaming(), _hasRtSupport && Serial != DataManager.Instance.Serial);
        }

        /// <summary>
        /// Only limits still unset are filled, so values loaded through OnLoaded survive. Data is
        /// the exception: an existing limit of 1 is also raised to 10. ShareMaxConn is set only for
        /// a decode capability that has no encode capability beside it.
        /// </summary>
        public virtual void ConfigureInitialSettings()
        {
            if (Settings == null)
                return;

            // Set initial max conn to 1.

            if (Settings.Decode != null)
                if (!Settings.Decode.MaxConn.HasValue)
                {
                    Settings.Decode.MaxConn = 1;
                    if (Settings.Encode == null)
                        Settings.Decode.ShareMaxConn = 1;
                }

            if (Settings.Encode != null)
                if (!Settings.Encode.MaxConn.HasValue)
                    Settings.Encode.MaxConn = 1;

            // Default audio max conn is 3.
            if (Settings.Audio != null)
                if (!Settings.Audio.MaxConn.HasValue)
                    Settings.Audio.MaxConn = 3;


            if (Settings.Data != null)
                if (!Settings.Data.MaxConn.HasValue || Settings.Data.MaxConn == 1)
                    Settings.Data.MaxConn = 10;
        }

        /// <summary>
        /// Splits on dots and parses at most three parts into VersionArray; strVersion must not be
        /// null. For example, "2.17" sets 2 and 17 and keeps the old patch, while "2.x.1" sets 2, 0
        /// and 1.
        /// </summary>
        public void SetVersion(string strVersion)
        {
            string[] token = strVersion.Split('.');
            int length = token.Length;

            if (length > 3)
                length = 3;

            for (int i = 0; i < length; i++)
                int.TryParse(token[i], out VersionArray[i]);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handler type for ImageRequested; it returns the image object for the device passed in.
        /// </summary>
        public delegate object DeviceImageEventHandler(object sender);

        /// <summary>
        /// Attached only through SubscribeToImageRequested and invoked each time DeviceImage is
        /// read.
        /// </summary>
        private event DeviceImageEventHandler ImageRequested;

        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Test if actual version is greater than or equal to input version.
        /// </summary>
        /// <param name="major">Input major number.</param>
        /// <param name="minor">Input minor number.</param>
        /// <param name="patch">Input patch number.</param>
        /// <returns>Returns <seealso langword="true"/> if actual version is greater than or equal to input version. Otherwise returns <seealso langword="false"/></returns>
        public bool IsGreaterVersion(int major, int minor, int patch)
        {
            int[] versionArray = { major, minor, patch };
            // Compares major, minor and patch in turn and decides at the first part that differs.
            // Equal versions return true, and 2.17.0 against 2.16.9 is true at the minor part.
            for (int i = 0; i < 3; i++)
            {
                if (VersionArray[i] > versionArray[i])
                {
                    return true;
                }
                else if (VersionArray[i] < versionArray[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Test if actual version is greater than input version.
        /// </summary>
        /// <remarks>Ignoring minor version.</remarks>
        /// <param name="major">Input major number.</param>
        /// <param name="minor">Input minor number.</param>
        /// <param name="patch">Input patch number.</param>
        /// <returns>Returns <seealso langword="true"/> if actual version is greater than input version ignoring minor. Otherwise returns <seealso langword="false"/></returns>
        public bool IsGreaterVersionWithIgnoredMinor(int major, int minor, int patch)
        {
            int[] versionArray = { major, minor, patch };
            if (VersionArray[0] > versionArray[0])
            {
                return true;
            }
            else if (VersionArray[0] < versionArray[0])
            {
                return false;
            }
            else
            {
                // With equal majors only the patch is compared. So 2.1.5 against 2.9.3 is true,
                // 2.9.3 against 2.1.5 is false, and equal majors and patches return true.
                if (VersionArray[2] < versionArray[2])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the data capability if absent and runs ConfigureInitialSettings, so a new one
        /// gets its default connection limit. It then stores the JSON text, the optional FEC level
        /// and latency from "set", and the bitrates from "rt.br". A null JSON clears the bitrates
        /// and the stored text.
        /// </summary>
        protected void ConfigureDataJson(JsonObject json)
        {
            if (Settings.Data == null)
                Settings.Data = new DataCapability();

            ConfigureInitialSettings();

            if (json == null)
            {
                Settings.Data.BitrateIn = 0;
                Settings.Data.BitrateOut = 0;
                Settings.Data.Json = null;
                return;
            }

            Settings.Data.Json = json.ToString();

            // Set is optional
            if (json["set"] != null)
            {
                // Each value is applied only if present and an integer; otherwise the current
                // value stays.
                if (json["set"]["iFec"] != null && int.TryParse(json["set"]["iFec"].ToString(), out int iFec))
                    Settings.Data.FecLevel = iFec;

                if (json["set"]["iLat"] != null && int.TryParse(json["set"]["iLat"].ToString(), out int latency))
                    Settings.Data.Latency = latency;
            }

            if (json["rt"] != null && json["rt"]["br"] != null)
            {
                // Uses the same "in out" format as SetRxTx, falling back to 0 for both.
                string[] br = json["rt"]["br"].ToString().Split(' ');
                if (br.Length == 2)
                {
                    Settings.Data.BitrateIn = ParseInt(br[0], 0);
                    Settings.Data.BitrateOut = ParseInt(br[1], 0);
                }
                else
                {
                    Settings.Data.BitrateIn = 0;
                    Settings.Data.BitrateOut = 0;
                }
            }
        }

        /// <summary>
        /// Method to reset bitrates.
        /// </summary>
        private void ResetBitrates()
        {
            if (Settings != null)
            {
                if (Settings.Audio != null)
                {
                    // Setting to 0 for forcing a trigger on PropertyChanged.
                    Settings.Audio.BitrateIn = 0;
                    Settings.Audio.BitrateOut = 0;
                }

                if (Settings.Decode != null)
                {
                    Settings.Decode.BitrateIn = 0;
                    Settings.Decode.BitrateOut = 0;
                }

                if (Settings.Encode != null)
                {
                    Settings.Encode.BitrateIn = 0;
                    Settings.Encode.BitrateOut = 0;
                }

                if (Settings.Data != null)
                {
                    Settings.Data.BitrateIn = 0;
                    Settings.Data.BitrateOut = 0;
                }
            }
        }

        /// <summary>
        /// Adds a connection at most once. It then records an online peer in the recent calls even
        /// if it was already listed, which moves the peer to the newest slot and refreshes its
        /// time. Status is not recomputed here.
        /// </summary>
        public void AddToDeviceList(MidaBexDevice device)
        {
            if (!ListDevices.Contains(device))
                ListDevices.Add(device);
            
            if(device.IsOnline)
                AddToRecentCalls(device.Serial);
        }

        /// <summary>
        /// Produced on demand by the ImageRequested handlers and never stored; null when none are
        /// attached.
        /// </summary>
        [XmlIgnore]
        public object DeviceImage
        {
            get
            {
                // With several handlers attached, the value returned is that of the last handler
                // invoked.
                if (ImageRequested != null)
                    return ImageRequested(this);
                else
                    return null;
            }
        }

        /// <summary>
        /// Changing a link flag also notifies the matching HasActive property, which combines the
        /// flag with IsOnline; the video and data links follow the same pattern.
        /// </summary>
        [XmlIgnore]
        public bool HasAudioLink
        {
            get
            {
                return _hasAudioLink;
            }

            set
            {
                if (_hasAudioLink.Equals(value))
                    return;

                _hasAudioLink = value;
                NotifyPropertyChanged(nameof(HasAudioLink));
                NotifyPropertyChanged(nameof(HasActiveAudioLink));
            }
        }

        [XmlIgnore]
        public bool HasVideoLink
        {
            get
            {
                return _hasVideoLink;
            }

            set
            {
                if (_hasVideoLink.Equals(value))
                    return;
                
                _hasVideoLink = value;
                NotifyPropertyChanged(nameof(HasVideoLink));
                NotifyPropertyChanged(nameof(HasActiveVideoLink));
            }
        }

        [XmlIgnore]
        public string Ip
        {
            get
            {
                return _ip;
            }
            set
            {
                if (_ip == value)
                    return;
                
                _ip = value;
                NotifyPropertyChanged(nameof(Ip));
            }
        }

        [XmlIgnore]
        public bool HasDataLink
        {
            get
            {
                return _hasDataLink;
            }

            set
            {
                if (_hasDataLink.Equals(value))
                    return;

                _hasDataLink = value;
                NotifyPropertyChanged(nameof(HasDataLink));
                NotifyPropertyChanged(nameof(HasActiveDataLink));
            }
        }

        /// <summary>
        /// Read-only; changes are announced by the HasAudioLink and IsOnline setters.
        /// </summary>
        [XmlIgnore]
        public bool HasActiveAudioLink
        {
            get { return _hasAudioLink && _isOnline; }
        }

        [XmlIgnore]
        public bool HasActiveVideoLink
        {
            get { return _hasVideoLink && _isOnline; }
        }

        [XmlIgnore]
        public bool HasActiveDataLink
        {
            get { return _hasDataLink && _isOnline; }
        }

        /// <summary>
        /// Modify, the factories and RefreshStatus store "Online", "Active" or "Offline" here,
        /// though the setter accepts any text.
        /// </summary>
        [XmlIgnore]
        public string Status
        {
            get
            {
                return _status;
            }

            set
            {
                if (_status == value)
                    return;

                _status = value;
                NotifyPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// The setter notifies Name rather than LocalName, because the Name getter returns this
        /// value when it is non-empty.
        /// </summary>
        public string LocalName 
        {
            get 
            {
                return _localName;
            }

            set
            {
                if (_localName == value)
                    return;

                _localName = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// The setter changes only the reported name; while a local name is set, reads keep
        /// returning the local name.
        /// </summary>
        public string Name
        {
            get
            {
                // _localName must stay non-null, since its Length is read here; an empty value
                // falls back to the reported name.
                return (_localName.Length == 0) ? _name : _localName;
            }

            set
            {
                if (_name == value)
                    return;

                _name = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        public string Serial
        {
            get
            {
                return _serial;
            }

            set
            {
                if (_serial != value)
                {
                    _serial = value;
                    NotifyPropertyChanged(nameof(Serial));
                }
            }
        }

        /// <summary>
        /// Setting a new version reparses VersionArray before notifying, so version comparisons see
        /// it at once.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }

            set
            {
                if (_version == value)
                    return;

                _version = value;
                SetVersion(_version);
                NotifyPropertyChanged(nameof(Version));
            }
        }

        /// <summary>
        /// Text form of TypeID, refreshed only when the TypeID setter sees a different value.
        /// </summary>
        public string Type { get => _typeString; }

        /// <summary>
        /// Compares by reference with the device DataManager reports as the local one.
        /// </summary>
        public bool IsThisDevice { get => DataManager.Instance.GetThisDevice() == this; }

        public bool IsFavourite
        {
            get
            {
                return _isFavourite;
            }

            set
            {
                if (_isFavourite == value)
                    return;

                _isFavourite = value;
                NotifyPropertyChanged(nameof(IsFavourite));
            }
        }

        public bool IsAutoAccepted
        {
            get
            {
                return _isAutoAccepted;
            }

            set
            {
                if (_isAutoAccepted == value)
                    return;

                _isAutoAccepted = value;
                NotifyPropertyChanged(nameof(IsAutoAccepted));
            }
        }

        /// <summary>
        /// Maps the same codes as CreateDeviceFactory to display names: 3 reads "Audio", 5 reads
        /// "Software", and unknown codes read "Invalid".
        /// </summary>
        private static string GetDeviceType(int typeIndex)
        {
            switch (typeIndex)
            {
                case 1:
                    return "Decoder";
                case 2:
                    return "Encoder";
                case 3:
                    return "Audio";
                case 4:
                    return "Headset";
                case 5:
                    return "Software";
                case 9:
                    return "Data";
            }

            return "Invalid";
        }

        /// <summary>
        /// The setter raises a change for Type only, after recomputing its text.
        /// </summary>
        public int TypeID
        {
            get
            {
                return _type;
            }

            set
            {
                if (_type == value)
                    return;

                _type = value;
                _typeString = GetDeviceType(_type);
                NotifyPropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// The getter rebuilds the text from ListDevices names, one per line, and raises a change
        /// when it differs. With an empty list it returns and caches an empty string, replacing any
        /// text stored through the setter or a factory.
        /// </summary>
        [XmlIgnore]
        public string Connections
        {
            get
            {
                string names = "";

                for (int i = 0; i < ListDevices.Count; i++)
                {
                    MidaBexDevice currentDevice = ListDevices.ElementAt(i);

                    if (names != "")
                        names += Environment.NewLine;

                    // Uses each peer's reported name, not its local name.
                    names += currentDevice._name;
                }

                if (names != _connections)
                {
                    _connections = names;
                    NotifyPropertyChanged(nameof(Connections));
                }

                return _connections;
            }

            set
            {
                if (_connections == value)
                    return;

                _connections = value;
                NotifyPropertyChanged(nameof(Connections));
            }
        }

        /// <summary>
        /// A change also notifies the three HasActive properties and DeviceImage. Going offline
        /// also resets SettingsApplier's skip count and zeroes every bitrate.
        /// </summary>
        [XmlIgnore]
        public bool IsOnline
        {
            get
            {
                return _isOnline;
            }

            set
            {
                if (_isOnline == value)
                    return;

                _isOnline = value;

                NotifyPropertyChanged(nameof(IsOnline));
                NotifyPropertyChanged(nameof(HasActiveVideoLink));
                NotifyPropertyChanged(nameof(HasActiveAudioLink));
                NotifyPropertyChanged(nameof(HasActiveDataLink));
                TriggerDeviceImageUpdate();

                // Reset skip measures when device goes offline.
                if (!_isOnline)
                    SettingsApplier.ResetSkip();

                // Bitrate redundancy
                if (!IsOnline)
                    ResetBitrates();
            }
        }

        [XmlIgnore]
        public bool IsCallAllowed
        {
            get
            {
                return _isCallAllowed;
            }

            set
            {
                if (_isCallAllowed == value)
                    return;

                _isCallAllowed = value;
                NotifyPropertyChanged(nameof(IsCallAllowed));
            }
        }

        /// <summary>
        /// Entry 0 is returned for code 0 and entries 1 to 6 for codes 10 to 15 by ApplyResolution.
        /// </summary>
        [XmlIgnore]
        public static int[] SupportedResolutions = new int[] { 0, 144, 240, 360, 480, 720, 1080 };

        /// <summary>
        /// The handler is also recorded so UnsubscribeAll can detach it later.
        /// </summary>
        public void SubscribeToImageRequested(DeviceImageEventHandler handler)
        {
            ImageRequested += handler;
            _deviceImageEventHandlers.Add(handler);
        }

        // Subscribe to propertyChanged from external classes
        public void Subscribe(PropertyChangedEventHandler handler)
        {
            // Only handlers added here are tracked; handlers attached directly to PropertyChanged
            // are left alone by UnsubscribeAll.
            PropertyChanged += handler;
            _eventHandlers.Add(handler);
        }

        // unsubscribe from PropertyChanged
        public void Unsubscribe(PropertyChangedEventHandler handler)
        {
            // Removing a handler that was never added changes neither the event nor the list.
            PropertyChanged -= handler;
            _eventHandlers.Remove(handler);
        }

        /// <summary>
        /// Detaches every handler added through the subscribe methods, for both events, and empties
        /// both tracking lists.
        /// </summary>
        public void UnsubscribeAll()
        {
            foreach (PropertyChangedEventHandler handler in _eventHandlers)
                PropertyChanged -= handler;

            _eventHandlers.Clear();

            foreach (var handler in _deviceImageEventHandlers)
                ImageRequested -= handler;

            _deviceImageEventHandlers.Clear();
        }

        [XmlIgnore]
        private readonly List<PropertyChangedEventHandler> _eventHandlers = new List<PropertyChangedEventHandler>();

        [XmlIgnore]
        private readonly List<DeviceImageEventHandler> _deviceImageEventHandlers = new List<DeviceImageEventHandler>();
    }
}
