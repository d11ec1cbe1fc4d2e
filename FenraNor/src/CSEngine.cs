/*
 * Hosts a native child window inside WPF and acts as the managed front for a CLIEngine. Status and
 * settings requests travel as JSON through JsonInteropUtils, while connection adds and deletes are
 * built as control strings and sent through SendControlMessage. Engine callbacks are wired up in
 * Setup and come out as OnServerMsgEvent, OnEngineStateEvent and OnConnectionAcceptedEvent. Server
 * messages are handled on the thread pool, and any UI work is queued back through the dispatcher.
 * Initialize must run before Enable, BuildWindowCore and any connection call, because it creates
 * the window handle and the CallManager those use. A 2-second timer and a lock-guarded field keep
 * re-requesting device info for the one device chosen through RequestDeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenraNorLib;
using FenraNorLib.Data;
using CLIInfinity;

namespace FenraNor
{
    public class CSEngine : HwndHost
    {
        /// <summary>
        /// SendAccountMessage sends each value as its integer in the "type" field, so these numbers
        /// are part of the message and must not be renumbered.
        /// </summary>
        public enum AccountMessageType : int
        {
            LOGIN = 0,
            REGISTER = 1,
            ACTIVATE_KEY = 2,
            UPDATE_KEY = 3,
            REGISTER_KEY = 4,
            RESET_PASSWORD = 5,
            DELETE_ACCOUNT = 6,
            UPDATE_USER_ACCOUNT = 7,
            UPDATE_USER_PROFILE = 8,
            LOGOUT = 9,
            JSON = 11,
        }

        /// <summary>
        /// Subscribers receive the parsed server message and may assign uiAction. The same ref
        /// variable is passed to every subscriber in turn, so a later handler sees, and can
        /// replace, an earlier one's action. Only the final value is run on the UI thread.
        /// </summary>
        public delegate void JsonDelegate(JsonObject json, ref Action uiAction);
        /// <summary>
        /// Strings cross from native code as ANSI char pointers (LPStr). The returned string goes
        /// back to the engine as the reply to an accepted connection.
        /// </summary>
        public delegate string OnConnectionAcceptedDelegate([MarshalAs(UnmanagedType.LPStr)] string info);
        public delegate void StringDelegate([MarshalAs(UnmanagedType.LPStr)] string info);
        private delegate void WindowProcDelegate(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Mirrors the Win32 PAINTSTRUCT layout field by field for BeginPaint/EndPaint. The bool
        /// fields marshal as 4-byte BOOLs, and the reserved block must stay exactly 32 bytes so the
        /// struct size matches.
        /// </summary>
        public struct PaintStruct
        {
            public IntPtr Hdc;
            public bool FErase;
            public RECT RcPaint;
            public bool FRestore;
            public bool FIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] RgbReserved;
        }

        /// <summary>
        /// Win32 RECT layout: four ints in this exact order, embedded in PaintStruct.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Setup resets both flags to false.
        /// </summary>
        public struct SettingsState
        {
            public bool IsAudioChanging;
            public bool IsZoomChanging;
        }

        // Singleton
        protected static CSEngine _instance = null;
        /// <summary>
        /// The constructor does not assign this. Whoever creates the engine must set Instance
        /// before ProcessEngineRequest is called, since that static method dereferences it.
        /// </summary>
        public static CSEngine Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        public static readonly object ConnectionsLock = new object();

        /// <summary>
        /// Every lifecycle call on this class (Setup, Init, Start, Stop, Destroy) and
        /// ProcessEngineRequest forward to this one engine object.
        /// </summary>
        private readonly CLIEngine _cliEngine = new CLIEngine();
        /// <summary>
        /// Guards _ongoingSettingsDevice, which the timer reads on thread-pool threads while
        /// RequestDeviceInfo writes it from callers.
        /// </summary>
        private readonly object _settingsLock = new object();

        private Border _elementHostManaged;
        private IntPtr _hwndHost;
        public bool IsFullscreen;
        public IncomingCallManager CallManager;
        public SettingsState SetState;
        /// <summary>
        /// Set at the end of Setup, so Destroy tears down the native engine only after Setup has
        /// run.
        /// </summary>
        private bool _isInit;
        private System.Timers.Timer _settingsRequestDispatcher;
        /// <summary>
        /// The device whose info the timer re-requests every 2000 ms; null means no device is being
        /// polled.
        /// </summary>
        private MidaBexDevice _ongoingSettingsDevice;

        /// <summary>
        /// Raised from WndProc for mouse messages over the native window. A callback left unset is
        /// skipped, but the message is still marked handled.
        /// </summary>
        public Action OnMouseLeftButtonDown;
        public Action OnMouseLeftButtonDoubleClick;
        public Action OnMouseLeftButtonUp;
        public Action OnMouseRightButtonDown;
        public Action OnMouseRightButtonDoubleClick;
        public Action OnMouseRightButtonUp;
        public Action OnMouseMiddleButtonDown;
        public Action OnMouseMiddleButtonDoubleClick;
        public Action OnMouseMiddleButtonUp;
        public Action OnMouseMove;
        public Action OnMouseLeave;
        /// <summary>
        /// Receives the signed wheel delta taken from the high word of wParam.
        /// </summary>
        public Action<int> OnMouseWheel;
        public Action<KeyEventArgs> OnKeyboardKeyDown;

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_RBUTTONDBLCLK = 0x0206;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;
        private const int WM_MBUTTONDBLCLK = 0x0209;
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_ERASEBKGRND = 0x0014;
        private const int WM_PAINT = 0x000F;
        private const int WM_MOUSELEAVE = 0x02A3;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WS_EX_TRANSPARENT = 0x00000020;

        [DllImport("user32.dll", EntryPoint = "BeginPaint", SetLastError = true)]
        public static extern IntPtr BeginPaint(IntPtr hwnd, out PaintStruct lpPaint);

        [DllImport("user32.dll", EntryPoint = "EndPaint", SetLastError = true)]
        public static extern bool EndPaint(IntPtr hwnd, ref PaintStruct lpPaint);

        /// <summary>
        /// pvParam is declared AsAny so Initialize can pass a plain 0 as the creation parameter.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpszClassName, string lpszWindowName, int style, int x, int y, int width, int height, IntPtr hwndParent, IntPtr hMenu, IntPtr hInst, [MarshalAs(UnmanagedType.AsAny)] object pvParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// BuildWindowCore calls this with -16 (GWL_STYLE) to replace the window's whole style
        /// value.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public event JsonDelegate OnServerMsgEvent;
        public event StringDelegate OnEngineStateEvent;
        public event OnConnectionAcceptedDelegate OnConnectionAcceptedEvent;

        public CSEngine()
        {
        }

        /// <summary>
        /// Forwards a raw request string to the singleton's engine and returns its reply unchanged.
        /// </summary>
        public static string ProcessEngineRequest(string request)
        {
            return Instance._cliEngine.ProcessEngineRequest(request);
        }

        /// <summary>
        /// Each get and set is a fresh round trip to the engine. Nothing is cached here, so every
        /// read costs one request.
        /// </summary>
        public static bool IsPersistentConnectionsEnabled
        {
            get { return JsonInteropUtils.GetFromRequest<bool>("general", "get_persistent_connections", false, ""); }
            set { JsonInteropUtils.SendRequest("general", "set_persistent_connections", value); }
        }

        public static bool IsAutoAcceptedCallsEnabled
        {
            get { return JsonInteropUtils.GetFromRequest<bool>("general", "get_auto_accepted_calls", false, ""); }
            set { JsonInteropUtils.SendRequest("general", "set_auto_accepted_calls", value); }
        }

        public static string ServerIp
        {
            get { return JsonInteropUtils.GetFromRequest<string>("general", "get_server_ip", "", ""); }
        }

        /// <summary>
        /// The current user's Pictures folder is passed as the default value of the request.
        /// </summary>
        public static string MediaPath
        {
            get
            {
                string defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                return JsonInteropUtils.GetFromRequest<string>("general", "get_media_path", defaultPath, "");
            }
            set { JsonInteropUtils.SendRequest("general", "set_media_path", value); }
        }

        /// <summary>
        /// Declared async but contains no await. It therefore raises OnEngineStateEvent
        /// synchronously, on whatever thread the engine invoked the callback from.
        /// </summary>
        private async Task SetEngineState(string message)
        {
            OnEngineStateEvent?.Invoke(message);
        }

        /// <summary>
        /// Parses the engine's raw text, then hands the object to OnServerMsgEvent inside a
        /// thread-pool task, so the engine callback returns without waiting for handlers. Setup
        /// discards the returned task. With no running WPF application the message is dropped.
        /// </summary>
        private async Task SetServerMessage(string message)
        {
            if (Application.Current == null)
                return;

            // A literal JSON null deserializes to a null JsonElement?, and this check logs and
            // drops it.
            JsonElement? element = JsonSerializer.Deserialize<JsonElement?>(message);
            if (!element.HasValue || element.Value.ValueKind == JsonValueKind.Undefined)
            {
                Console.WriteLine("Invalid message: " + message);
                return;
            }

            // JsonObject.Create wraps the parsed element as a mutable node for the handlers.
            JsonObject jsonElement = JsonObject.Create(element.Value);
            await Task.Run(() =>
            {
                Action uiAction = null;
                OnServerMsgEvent?.Invoke(jsonElement, ref uiAction);
                // Application.Current is checked again because the application may have shut down
                // while handlers ran.
                if (uiAction == null || Application.Current == null)
                    return;

                // Queued, not awaited, at ApplicationIdle priority, so the UI work runs on the
                // dispatcher thread after pending input and rendering.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    uiAction();
                }, DispatcherPriority.ApplicationIdle);
            });
        }

        /// <summary>
        /// Registers the three engine callbacks and starts the settings timer. A repeated call
        /// re-registers the callbacks but keeps an existing timer. Destroy nulls the timer, so a
        /// Setup after Destroy creates a fresh one.
        /// </summary>
        public void Setup()
        {
            SetState.IsAudioChanging = false;
            SetState.IsZoomChanging = false;
            _cliEngine.Setup();
            _cliEngine.SetOnServerMessage(new CLIOnStringDelegate((string msg) =>
            {
                _ = SetServerMessage(msg);
            }));
            // The subscriber's return value goes straight back to the engine; without a subscriber
            // the engine receives an empty string.
            _cliEngine.SetOnConnectionAccepted(new CLIOnReturnStringWithStringDelegate((string msg) =>
            {
                if (OnConnectionAcceptedEvent == null)
                    return "";
                return OnConnectionAcceptedEvent(msg);
            }));
            _cliEngine.SetOnEngineStateChange(new CLIOnStringDelegate((string msg) =>
            {
                _ = SetEngineState(msg);
            }));
            _isInit = true;

            if (_settingsRequestDispatcher == null)
            {
                // System.Timers.Timer raises Elapsed on thread-pool threads, which is why the tick
                // handler takes _settingsLock.
                _settingsRequestDispatcher = new System.Timers.Timer { Interval = 2000 };
                _settingsRequestDispatcher.Elapsed += SettingsRequestDispatcher_Tick;
                _settingsRequestDispatcher.Start();
            }
        }

        /// <summary>
        /// Copies the serial under the lock and sends outside it, so a slow request never blocks
        /// RequestDeviceInfo. An offline or cleared device skips the tick, but the timer keeps
        /// running.
        /// </summary>
        private void SettingsRequestDispatcher_Tick(object sender, EventArgs e)
        {
            string serial = "";
            lock (_settingsLock)
            {
                if (_ongoingSettingsDevice == null || !_ongoingSettingsDevice.IsOnline)
                    return;
                serial = _ongoingSettingsDevice.Serial;
            }
            JsonInteropUtils.SendRequest("server", "request_device_info", serial);
        }

        /// <summary>
        /// With requestOnce false, the device is selected for continuous 2-second polling; if it is
        /// this machine's own serial, polling is cleared instead. With requestOnce true, a single
        /// request is sent unless the device is this machine, is offline, or is already being
        /// polled. For example, selecting A with false and then calling with true for A sends
        /// nothing extra, while true for an online B sends one request.
        /// </summary>
        public void RequestDeviceInfo(MidaBexDevice device, bool requestOnce)
        {
            if (device.Serial == DataManager.Instance.Serial)
            {
                if (!requestOnce)
                {
                    lock (_settingsLock)
                    {
                        _ongoingSettingsDevice = null;
                    }
                }
                return;
            }

            // The device is stored even when offline, since each timer tick checks IsOnline again.
            if (!requestOnce)
            {
                lock (_settingsLock)
                {
                    _ongoingSettingsDevice = device;
                }
                return;
            }

            if (!device.IsOnline)
                return;

            lock (_settingsLock)
            {
                // Skipped because the timer is already requesting this device's info, and a second
                // request would duplicate it.
                if (_ongoingSettingsDevice != null && _ongoingSettingsDevice.Serial == device.Serial)
                    return;
            }
            JsonInteropUtils.SendRequest("server", "request_device_info", device.Serial);
        }

        /// <summary>
        /// Reads the auto-accept setting only once here, so later changes to
        /// IsAutoAcceptedCallsEnabled do not reach this CallManager. The window is a parentless
        /// 1920x1080 instance of the built-in "static" class with style 0. BuildWindowCore later
        /// turns it into a child of the WPF host.
        /// </summary>
        public void Initialize()
        {
            CallManager = new IncomingCallManager { CanAutoAcceptAll = IsAutoAcceptedCallsEnabled };
            _hwndHost = CreateWindowEx(0, "static", "", 0, 0, 0, 1920, 1080, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
        }

        public void Enable()
        {
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            _cliEngine.Init(_hwndHost, version.Substring(0, version.Length - 2));
        }

        public void SetAppConfig(string jsonConfig)
        {
            JsonInteropUtils.SendRequest("general", "set_app_config", jsonConfig);
        }

        /// <summary>
        /// Records the call in both devices' recent lists, sends the add command, then updates
        /// CallManager if this machine is one end. A type of -1 sends the command without a type
        /// field. The NSConnectionType overloads use 0, 1 and 2 for video, audio and data.
        /// </summary>
        public void AddConnection(string sourceSerial, string destinationSerial, int type)
        {
            MidaBexDevice sourceDevice = DataManager.Instance.GetDeviceBySerial(sourceSerial);
            MidaBexDevice destinationDevice = DataManager.Instance.GetDeviceBySerial(destinationSerial);
            sourceDevice.AddToRecentCalls(destinationSerial);
            destinationDevice.AddToRecentCalls(sourceSerial);

            if (type != -1)
            {
                Console.WriteLine("Add connection: " + sourceSerial + " " + destinationSerial + " " + type.ToString());
                SendControlMessage("AICC,ADD," + sourceSerial + "," + destinationSerial + "," + type.ToString());
            }
            else
            {
                SendControlMessage("AICC,ADD," + sourceSerial + "," + destinationSerial);
            }

            // The source is checked first and returns, so each add makes at most one
            // AddToMyConnections call. The flag is true for audio (1) or untyped (-1).
            if (sourceSerial == DataManager.Instance.Serial)
            {
                CallManager.AddToMyConnections(destinationSerial, type == -1 || type == 1);
                return;
            }
            if (destinationSerial == DataManager.Instance.Serial)
            {
                CallManager.AddToMyConnections(sourceSerial, type == -1 || type == 1);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it, and it returns to them at the first delay. One
        /// command is sent for each connection the rules allow, 30 ms apart.
        /// </summary>
        public async void AddConnection(MidaBexDevice device1, MidaBexDevice device2)
        {
            if (device1 == null || device2 == null)
                return;

            List<NSOrderedConnection> connections = ConnectionRuleManager.CanConnectOrdered(device1, DataManager.Instance.GetConnectionsFor(device1), device2, DataManager.Instance.GetConnectionsFor(device2));
            foreach (NSOrderedConnection connection in connections)
            {
                AddConnection(device1, device2, connection);
                await Task.Delay(30);
            }
        }

        /// <summary>
        /// Maps an ordered connection onto the string overload. Video uses Order to pick source and
        /// destination, while audio and data always use device1 as the source. A video connection
        /// with any other order falls out of the switch and sends nothing.
        /// </summary>
        private void AddConnection(MidaBexDevice device1, MidaBexDevice device2, NSOrderedConnection connection)
        {
            switch (connection.Type)
            {
                case NSConnectionType.Video:
                    if (connection.Order == NSConnectionOrder.Forward)
                    {
                        AddConnection(device1.Serial, device2.Serial, 0);
                        return;
                    }
                    if (connection.Order == NSConnectionOrder.Reverse)
                    {
                        AddConnection(device2.Serial, device1.Serial, 0);
                        return;
                    }
                    break;
                case NSConnectionType.Audio:
                    AddConnection(device1.Serial, device2.Serial, 1);
                    return;
                case NSConnectionType.Data:
                    AddConnection(device1.Serial, device2.Serial, 2);
                    return;
                default:
                    CSLogger.Instance.Warn("Invalid connection type on creation: " + connection.Type.ToString());
                    break;
            }
        }

        /// <summary>
        /// Connects device1 to each listed device in turn, 30 ms between commands. Like the
        /// two-device overload it is async void and returns to the caller at the first delay.
        /// </summary>
        public async void AddConnections(MidaBexDevice device1, List<MidaBexDevice> devices)
        {
            if (device1 == null)
                return;

            List<NSConnection> connections1 = DataManager.Instance.GetConnectionsFor(device1);
            for (int j = 0; j < devices.Count; j++)
            {
                MidaBexDevice device2 = devices[j];
                List<NSOrderedConnection> connections = ConnectionRuleManager.CanConnectOrdered(device1, connections1, device2, DataManager.Instance.GetConnectionsFor(device2));
                foreach (NSOrderedConnection connection in connections)
                {
                    // Each planned connection is appended to device1's list, so the rule check for
                    // the next device counts connections made earlier in this loop. Order None is
                    // recorded as device1 to device2.
                    if (connection.Order == NSConnectionOrder.Reverse)
                        connections1.Add(NSConnectionFactory.CreateConnection(connection.Type, device2, device1));
                    else if (connection.Order == NSConnectionOrder.None || connection.Order == NSConnectionOrder.Forward)
                        connections1.Add(NSConnectionFactory.CreateConnection(connection.Type, device1, device2));

                    AddConnection(device1, device2, connection);
                    await Task.Delay(30);
                }
            }
        }

        /// <summary>
        /// Codes 0, 1 and 2 match those the add path sends, so a delete targets the same connection
        /// kind.
        /// </summary>
        public void RemoveConnection(string sourceSerial, string destinationSerial, NSConnectionType type)
        {
            switch (type)
            {
                case NSConnectionType.Video:
                    RemoveConnection(sourceSerial, destinationSerial, "0");
                    return;
                case NSConnectionType.Audio:
                    RemoveConnection(sourceSerial, destinationSerial, "1");
                    return;
                case NSConnectionType.Data:
                    RemoveConnection(sourceSerial, destinationSerial, "2");
                    return;
                default:
                    CSLogger.Instance.Warn("Invalid connection type on deletion " + type.ToString());
                    return;
            }
        }

        /// <summary>
        /// An empty connectionId sends the delete without an id field, like the untyped add.
        /// </summary>
        public void RemoveConnection(string sourceSerial, string destinationSerial, string connectionId)
        {
            if (connectionId.Length != 0)
                SendControlMessage("AICC,DEL," + sourceSerial + "," + destinationSerial + "," + connectionId);
            else
                SendControlMessage("AICC,DEL," + sourceSerial + "," + destinationSerial);
            Console.WriteLine("delete connection: " + sourceSerial + " " + destinationSerial + " " + connectionId);
        }

        /// <summary>
        /// Looks up the device and its connected peers on the caller's thread, then sends the
        /// deletes on a thread-pool task. An unknown serial sends nothing.
        /// </summary>
        public async Task BreakAllConnections(string serial)
        {
            MidaBexDevice device = DataManager.Instance.GetDeviceBySerial(serial);
            List<MidaBexDevice> connectedDevices = DataManager.Instance.GetAllConnections(device);
            await Task.Run(() =>
            {
                if (device != null)
                    BreakAllConnections(device, connectedDevices);
            });
        }

        /// <summary>
        /// Video is removed in both directions, while audio and data are removed only with device
        /// as the source.
        /// </summary>
        private void BreakAllConnections(MidaBexDevice device, List<MidaBexDevice> connectedDevices)
        {
            foreach (MidaBexDevice connected in connectedDevices)
            {
                RemoveConnection(device.Serial, connected.Serial, NSConnectionType.Video);
                RemoveConnection(connected.Serial, device.Serial, NSConnectionType.Video);
                RemoveConnection(device.Serial, connected.Serial, NSConnectionType.Audio);
                RemoveConnection(device.Serial, connected.Serial, NSConnectionType.Data);
            }
        }

        /// <summary>
        /// Packs the three values into one JSON object and returns the engine's boolean reply.
        /// </summary>
        public bool LoadUser(string email, string password, string key)
        {
            var msg = new JsonObject
            {
                ["email"] = email,
                ["password"] = password,
                ["key"] = key
            };
            return JsonInteropUtils.GetFromRequest<bool>("server", "load_user", false, msg);
        }

        /// <summary>
        /// The type goes out as its integer value alongside the raw message string.
        /// </summary>
        public void SendAccountMessage(AccountMessageType type, string message)
        {
            var msg = new JsonObject
            {
                ["type"] = (int)type,
                ["message"] = message
            };
            JsonInteropUtils.SendRequest("server", "send_account_message", msg);
        }

        /// <summary>
        /// WhenWritingNull drops null properties from the message. The result is wrapped in an
        /// envelope with data, command_start and command_end, and that envelope is sent on the
        /// account channel.
        /// </summary>
        public void SendAccountMessage(ServerMessage msg)
        {
            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            JsonNode data = JsonSerializer.SerializeToNode(msg, options);
            string json = JsonSerializer.Serialize(new JsonObject
            {
                ["data"] = data,
                ["command_start"] = "AUT_JSON,",
                ["command_end"] = ""
            }, options);
            JsonInteropUtils.SendRequest("server", "send_acc_json_message", json);
        }

        public bool UpdateUserAccount(string userData)
        {
            // Passes userData to the "get_user_account" request and returns its boolean reply.
            return JsonInteropUtils.GetFromRequest<bool>("server", "get_user_account", false, userData);
        }

        public bool UpdateUserProfile(string userProfile)
        {
            return JsonInteropUtils.GetFromRequest<bool>("server", "get_user_profile", false, userProfile);
        }

        /// <summary>
        /// The request body is an empty string.
        /// </summary>
        public string GetEncryptedPassword()
        {
            string request = "";
            return JsonInteropUtils.GetFromRequest<string>("server", "get_encrypted_pwd", "", request);
        }

        public void SendControlMessage(string message)
        {
            JsonInteropUtils.SendRequest("server", "send_control_message", message);
        }

        /// <summary>
        /// obj becomes a child of the new envelope. A System.Text.Json node can have only one
        /// parent, so an obj already attached to another node makes this throw. command_end appends
        /// the target serial and an end marker, and is_encoded is set to true.
        /// </summary>
        public void SendJsonSetting(JsonObject obj, string serial)
        {
            string json = JsonSerializer.Serialize(new JsonObject
            {
                ["data"] = obj,
                ["command_start"] = "AICS,SET,EJS,",
                ["command_end"] = "," + serial + ",EOM",
                ["is_encoded"] = true
            });
            SendControlMessage(json);
        }

        /// <summary>
        /// Builds the same envelope as the JsonObject overload. The null-skipping options apply
        /// only to the message itself, because the envelope is serialized with default options.
        /// </summary>
        public void SendJsonSetting(ServerMessage msg, string serial)
        {
            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            JsonNode data = JsonSerializer.SerializeToNode(msg, options);
            string json = JsonSerializer.Serialize(new JsonObject
            {
                ["data"] = data,
                ["command_start"] = "AICS,SET,EJS,",
                ["command_end"] = "," + serial + ",EOM",
                ["is_encoded"] = true
            });
            SendControlMessage(json);
        }

        /// <summary>
        /// Builds the same envelope as SendAccountMessage(ServerMessage) but sends it through
        /// SendControlMessage.
        /// </summary>
        public void SendJsonMessage(ServerMessage msg)
        {
            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            JsonNode data = JsonSerializer.SerializeToNode(msg, options);
            string json = JsonSerializer.Serialize(new JsonObject
            {
                ["data"] = data,
                ["command_start"] = "AUT_JSON,",
                ["command_end"] = ""
            }, options);
            SendControlMessage(json);
        }

        /// <summary>
        /// Changes the caller's object: cns_templ is dropped if present, and set_id is set to a new
        /// GUID in braced "B" format, so each send carries a unique id.
        /// </summary>
        public void SendJsonSettingString(JsonObject obj, string serial)
        {
            if (obj.ContainsKey("cns_templ"))
                obj.Remove("cns_templ");
            obj["set_id"] = Guid.NewGuid().ToString("B");
            SendJsonSetting(obj, serial);
        }

        public void SendCustomMessageAck(int ackNumber)
        {
            // Sends only the acknowledgement number as the request value.
            JsonInteropUtils.SendRequest("server", "send_custom_msg_ack", ackNumber);
        }

        public void Start()
        {
            _cliEngine.Start();
        }

        /// <summary>
        /// Stops the timer, clears the polled device, and tears down the engine only if Setup ran.
        /// A second call finds _isInit false and only repeats the timer and device cleanup.
        /// </summary>
        public void Destroy()
        {
            _settingsRequestDispatcher?.Stop();
            _settingsRequestDispatcher = null;
            _ongoingSettingsDevice = null;
            if (_isInit)
                _cliEngine.Destroy();
            _isInit = false;
        }

        public void Stop()
        {
            _cliEngine.Stop();
        }

        public bool IsRunning()
        {
            return _cliEngine.IsRunning();
        }

        /// <summary>
        /// Detaches from the previous border first, because a WPF element can have only one parent.
        /// This clears whatever child that border holds, then attaches this host and resizes.
        /// </summary>
        public void SetRenderElement(Window window, Border element)
        {
            if (_elementHostManaged != null && _elementHostManaged.Child != null)
                _elementHostManaged.Child = null;
            _elementHostManaged = element;
            element.Child = this;
            UpdateWindowSize(window);
        }

        /// <summary>
        /// A window that is not shown yet or already closed has no presentation source and
        /// changes nothing.
        /// </summary>
        public void UpdateWindowSize(Window window)
        {
            if (_elementHostManaged == null || window == null || PresentationSource.FromVisual(window) == null)
                return;

            // Sizes come from the border in device-independent pixels. A stopped engine gets a 0x0
            // host, and Resize then receives 1x1 because of the +1 below.
            int width = (int)_elementHostManaged.ActualWidth;
            int height = (int)_elementHostManaged.ActualHeight;
            if (!_cliEngine.IsRunning())
            {
                width = 0;
                height = 0;
            }
            Width = width;
            Height = height;

            // Converts DIPs to device pixels. For example, 800 DIPs at 150% scaling gives
            // (int)(800*1.5)+1 = 1201 px; the +1 covers the fraction dropped by truncation.
            Matrix transform = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            double scaleX = transform.M11;
            double scaleY = transform.M22;
            int pixelWidth = (int)(width * scaleX) + 1;
            int pixelHeight = (int)(height * scaleY) + 1;
            CSVideo.Instance.Resize(pixelWidth, pixelHeight);
        }

        /// <summary>
        /// Takes bits 16 to 31 of the pointer value, so 0xFF880000 gives 0xFF88.
        /// </summary>
        private static ushort HIWORD(IntPtr dwValue)
        {
            return (ushort)(((long)dwValue >> 16) & 0xFFFF);
        }

        private static ushort HIWORD(uint dwValue)
        {
            return (ushort)(dwValue >> 16);
        }

        /// <summary>
        /// Casting the high word to short restores the sign: 0x0078 gives 120, and 0xFF88 gives
        /// -120.
        /// </summary>
        private static int GET_WHEEL_DELTA_WPARAM(IntPtr wParam)
        {
            return (short)HIWORD(wParam);
        }

        /// <summary>
        /// Handles mouse, paint and erase messages itself and passes every other message to
        /// HwndHost.
        /// </summary>
        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Returns 1 (HTCLIENT), so the whole window counts as client area and receives
                // client mouse messages.
                case WM_NCHITTEST:
                    handled = true;
                    return new IntPtr(1);
                // Returns 1 (MA_ACTIVATE), which activates the window on click without discarding
                // the mouse message.
                case WM_MOUSEACTIVATE:
                    handled = true;
                    return new IntPtr(1);
                case WM_MOUSEMOVE:
                    OnMouseMove?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_LBUTTONDOWN:
                    OnMouseLeftButtonDown?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_LBUTTONUP:
                    OnMouseLeftButtonUp?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_LBUTTONDBLCLK:
                    OnMouseLeftButtonDoubleClick?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_RBUTTONDOWN:
                    OnMouseRightButtonDown?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_RBUTTONUP:
                    OnMouseRightButtonUp?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_RBUTTONDBLCLK:
                    OnMouseRightButtonDoubleClick?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_MBUTTONDOWN:
                    OnMouseMiddleButtonDown?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_MBUTTONUP:
                    OnMouseMiddleButtonUp?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_MBUTTONDBLCLK:
                    OnMouseMiddleButtonDoubleClick?.Invoke();
                    handled = true;
                    return IntPtr.Zero;
                case WM_MOUSEWHEEL:
                    int delta = GET_WHEEL_DELTA_WPARAM(wParam);
                    OnMouseWheel?.Invoke(delta);
                    handled = true;
                    return IntPtr.Zero;
                case WM_MOUSELEAVE:
                    handled = true;
                    OnMouseLeave?.Invoke();
                    return IntPtr.Zero;
                // Marking the message handled with zero skips the default background erase.
                case WM_ERASEBKGRND:
                    handled = true;
                    return IntPtr.Zero;
                // BeginPaint/EndPaint validate the update region without drawing anything, so
                // Windows stops resending WM_PAINT for it.
                case WM_PAINT:
                    handled = true;
                    PaintStruct paint;
                    BeginPaint(hwnd, out paint);
                    EndPaint(hwnd, ref paint);
                    return IntPtr.Zero;
                default:
                    return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            }
        }

        /// <summary>
        /// Does not call base, so the key event goes only to OnKeyboardKeyDown.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            OnKeyboardKeyDown?.Invoke(e);
        }

        /// <summary>
        /// Tears down the window and the engine directly, without waiting for WPF to call
        /// DestroyWindowCore.
        /// </summary>
        public void ForceClose()
        {
            DestroyWindow(_hwndHost);
            Destroy();
        }

        /// <summary>
        /// WPF calls this when the host is disposed. It also runs Destroy, so the engine is shut
        /// down together with its window.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
            Destroy();
        }

        /// <summary>
        /// Reuses the window created in Initialize. It replaces the style with WS_CHILD alone,
        /// reparents the window under WPF's host window, and sizes this element from the border.
        /// Initialize and SetRenderElement must therefore have run first.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            SetWindowLong(_hwndHost, -16, WS_CHILD);
            SetParent(_hwndHost, hwndParent.Handle);
            Width = _elementHostManaged.ActualWidth;
            Height = _elementHostManaged.ActualHeight;
            return new HandleRef(this, _hwndHost);
        }
    }
}
