using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using FenraNor.CustomControls;
using FenraNor.CustomControls.Navigation;
using FenraNor.JsonLoaders;
using FenraNorLib;

namespace FenraNor.Pages
{
    /// <summary>
    /// The main screen, opened once the user is signed in with an active key. It holds the video
    /// view, the device list, the canvas and the account menu, shown one at a time as the top
    /// navigation picks them, and fills the group, device and connection lists from the server.
    /// </summary>
    public partial class VideoFeedPage : CustomPage
    {
        /// <summary>
        /// Single shared instance built at type load, like the other pages.
        /// </summary>
        protected static VideoFeedPage _instance = new VideoFeedPage();
        public static VideoFeedPage Instance { get => _instance; }

        /// <summary>
        /// The picture-in-picture window showing the video; null while picture-in-picture is off.
        /// </summary>
        public Window Pip { get; private set; }

        private MainMenuItem _shownMenuItem;

        /// <summary>
        /// The server sends the connection list only when asked, so it is asked every 2 s while
        /// this page is shown: calls made, received or ended reach the call bar and the prompt.
        /// </summary>
        private readonly DispatcherTimer _connectionsRequest = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        private VideoFeedPage()
        {
            InitializeComponent();

            contactsFilter.UnassignedDevicesParent.Children.Add(new ListBox { ItemsSource = contactsFilter.GetUnassigned });

            controlBar.Overlay = videoOverlay;
            controlBar.SettingsColumn = SettingsColumn;
            controlBar.OnTogglePip += ControlBar_OnTogglePip;
            controlBar.OnCallOpened += () => ShowView(TopAppNavigation.NavView.Home);
            controlBar.fullscreenButton.Click += (sender, e) => SetFullscreen(true);

            // The settings panel beside the video shows the device the overlay picks.
            videoOverlay.ChangeSelectedDeviceFunc = device =>
            {
                settingsHolder.SelectedDevice = device;
                settingsHolder.OpenSettings();
            };
            videoOverlay.MouseDoubleClick += (sender, e) => SetFullscreen(false);
            PreviewKeyDown += (sender, e) => { if (e.Key == Key.Escape) SetFullscreen(false); };
            // The video follows the border it is drawn in, which the settings panel narrows.
            VideoBorder.SizeChanged += (sender, e) => CSEngine.Instance.UpdateWindowSize(MainWindow.Instance);
            _connectionsRequest.Tick += (sender, e) => ServerProtocol.RequestConnectionsList();

            mainMenuControl.ToggleButtonTriggered += MainMenuControl_ToggleButtonTriggered;
        }

        /// <summary>
        /// Starts the engine's video in this page, joins incoming calls and the server replies,
        /// asks for the group, device and connection lists, and opens the video view.
        /// </summary>
        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;

            CSEngine.Instance.Initialize();
            CSEngine.Instance.Enable();
            CSEngine.Instance.Start();
            CSEngine.Instance.SetRenderElement(MainWindow.Instance, VideoBorder);
            CSEngine.Instance.OnConnectionAcceptedEvent += CSEngine.Instance.CallManager.OnConnectionAcceptedEvent;
            CSEngine.Instance.OnServerMsgEvent += GetServerInfo;

            ServerProtocol.RequestGroupInfo();
            ServerProtocol.RequestDeviceList();
            ServerProtocol.RequestConnectionsList();
            _connectionsRequest.Start();

            mainMenuControl.UpdateUserInfo();
            MainWindow.Instance.TopAppNavigation.NavViewChanged += ShowView;
            MainWindow.Instance.TopAppNavigation.ShowOnboardingIfNeededAsync();
            ShowView(TopAppNavigation.NavView.Home);
        }

        /// <summary>
        /// Saves the canvas and clears the group's lists, so the next sign-in starts afresh. The
        /// save ends before this returns, as the program may end right after.
        /// </summary>
        public override void DisablePage()
        {
            _connectionsRequest.Stop();
            CSEngine.Instance.OnServerMsgEvent -= GetServerInfo;
            CSEngine.Instance.OnConnectionAcceptedEvent -= CSEngine.Instance.CallManager.OnConnectionAcceptedEvent;
            MainWindow.Instance.TopAppNavigation.NavViewChanged -= ShowView;

            SetFullscreen(false);
            HideView();
            Pip?.Close();
            // The save's continuations run on this thread, so it is pumped until they are done.
            Task saving = connectionsMenu.SaveWithLoadAsync();
            DispatcherFrame frame = new DispatcherFrame();
            saving.ContinueWith(task => frame.Continue = false);
            Dispatcher.PushFrame(frame);
            saving.GetAwaiter().GetResult();
            CSEngine.Instance.Stop();
            Mouse.OverrideCursor = null;
        }

        public bool HasAnyConnections()
        {
            return DataManager.Instance.GetAllConnections(DataManager.Instance.GetThisDevice()).Count > 0;
        }

        /// <summary>
        /// Waits for the removals to be sent, because the application may close right after. They
        /// run off the UI thread, where their await would wait for the blocked thread.
        /// </summary>
        public void CloseConnections()
        {
            Task.Run(() => CSEngine.Instance.BreakAllConnections(DataManager.Instance.Serial)).Wait();
        }

        public void ShowHelpSectionWithConnections()
        {
            ShowView(TopAppNavigation.NavView.Support);
            helpMenuItem.OpenConnectionsFaqs();
        }

        private void ShowView(TopAppNavigation.NavView navView)
        {
            HideView();
            switch (navView)
            {
                case TopAppNavigation.NavView.Home:
                    HomeView.Visibility = Visibility.Visible;
                    controlBar.ShowHomeBar();
                    return;
                case TopAppNavigation.NavView.Contacts:
                    ContactsView.Visibility = Visibility.Visible;
                    contactsFilter.Enable();
                    proTipsContactsList.Enable();
                    break;
                case TopAppNavigation.NavView.Canvas:
                    connectionsMenu.Visibility = Visibility.Visible;
                    connectionsMenu.Enable();
                    break;
                case TopAppNavigation.NavView.Account:
                    MenuView.Visibility = Visibility.Visible;
                    mainMenuControl.Visibility = Visibility.Visible;
                    mainMenuControl.ChooseToEnableInMenu(mainMenuControl.ProfileToggle);
                    ShowMenuItem(profileMenuItem);
                    break;
                case TopAppNavigation.NavView.Support:
                    MenuView.Visibility = Visibility.Visible;
                    mainMenuControl.Visibility = Visibility.Collapsed;
                    ShowMenuItem(helpMenuItem);
                    break;
            }
            controlBar.ShowNonHomeBar();
        }

        private void HideView()
        {
            controlBar.HideFloatingWindows();
            HomeView.Visibility = Visibility.Collapsed;
            ContactsView.Visibility = Visibility.Collapsed;
            connectionsMenu.Visibility = Visibility.Collapsed;
            MenuView.Visibility = Visibility.Collapsed;
            ShowMenuItem(null);
        }

        /// <summary>
        /// Disables the menu item shown so far and enables the given one; null only hides.
        /// </summary>
        private void ShowMenuItem(MainMenuItem item)
        {
            if (_shownMenuItem != null)
            {
                _shownMenuItem.DisableMenuItem();
                _shownMenuItem.Visibility = Visibility.Collapsed;
            }
            _shownMenuItem = item;
            if (item != null)
            {
                item.Visibility = Visibility.Visible;
                item.EnableMenuItem();
            }
        }

        private void MainMenuControl_ToggleButtonTriggered(object sender, RoutedEventArgs e)
        {
            mainMenuControl.ChooseToEnableInMenu((ToggleButton)sender);
            if (sender == mainMenuControl.ProfileToggle)
                ShowMenuItem(profileMenuItem);
            else if (sender == mainMenuControl.AccountDetailsToggle)
                ShowMenuItem(accountDetailsMenuItem);
            else if (sender == mainMenuControl.PreferencesToggle)
                ShowMenuItem(preferencesMenuItem);
            else
                ShowMenuItem(helpMenuItem);
        }

        /// <summary>
        /// The engine draws into the picture-in-picture window while it is open, and back into the
        /// video view once it closes, whether from the toolbar or its own close button.
        /// </summary>
        private void ControlBar_OnTogglePip(bool isOn)
        {
            if (!isOn)
            {
                Pip?.Close();
                return;
            }

            Border pipBorder = new Border();
            Pip = new Window { Title = "Drarario", Width = 480, Height = 270, Topmost = true, ShowInTaskbar = false, Content = pipBorder };
            pipBorder.SizeChanged += (sender, e) => CSEngine.Instance.UpdateWindowSize(Pip);
            Pip.Closed += Pip_Closed;
            Pip.Show();
            CSEngine.Instance.SetRenderElement(Pip, pipBorder);
        }

        private void Pip_Closed(object sender, EventArgs e)
        {
            Pip = null;
            controlBar.SetPipState(false);
            CSEngine.Instance.SetRenderElement(MainWindow.Instance, VideoBorder);
        }

        private void SetFullscreen(bool isFullscreen)
        {
            if (CSEngine.Instance.IsFullscreen == isFullscreen)
                return;

            CSEngine.Instance.IsFullscreen = isFullscreen;
            MainWindow.Instance.ToggleFullscreen(isFullscreen);
            controlBar.HideFloatingWindows();
            controlBar.Visibility = isFullscreen ? Visibility.Collapsed : Visibility.Visible;
            videoOverlay.EnableFullScreen(isFullscreen);
        }

        /// <summary>
        /// The call bar and the overlay follow this device's links: the peers' names, and whether
        /// video (from a headset or not) and audio are connected.
        /// </summary>
        private void RefreshCall()
        {
            MidaBexDevice thisDevice = DataManager.Instance.GetThisDevice();
            List<NSConnection> connections = DataManager.Instance.GetConnectionsFor(thisDevice);
            bool hasVideo = connections.Any(c => c.IsVideoConnection());
            bool hasAudio = connections.Any(c => c.Type == NSConnectionType.Audio);

            controlBar.DeviceNames = string.Join(", ", DataManager.Instance.GetAllConnections(thisDevice).Select(d => d.Name));
            controlBar.SetVideoStatus(hasVideo);
            videoOverlay.DisplayVideoGUI(hasVideo, connections.Any(c => c.IsVideoConnection() && (c.Device1 is Headset || c.Device2 is Headset)), true);
            CSAudio audio = new CSAudio();
            videoOverlay.DisplayAudioGUI(hasAudio, CSEngine.Instance.SetState.IsAudioChanging, (int)audio.MicrophoneVolume, (int)audio.SpeakerVolume);
            RefreshPtzArea();
        }

        /// <summary>
        /// The PTZ overlay maps a click onto the video of this device's encoder peer: its first
        /// input, taken as 16:9, split in four when this device shows the quad view (InMode 0).
        /// </summary>
        private void RefreshPtzArea()
        {
            MidaBexDevice thisDevice = DataManager.Instance.GetThisDevice();
            EncodeInput input = DataManager.Instance.GetAllConnections(thisDevice).OfType<Encoder>().FirstOrDefault()?.Settings?.Encode?.Selected?.FirstOrDefault();
            int lines = Math.Max(input?.Resolution ?? 0, 0);
            videoOverlay.ptzControl.Resolution = new Point(lines * 16d / 9d, lines);
            videoOverlay.ptzControl.HasFourChannels = thisDevice?.Settings?.Decode?.InMode == 0;
        }

        /// <summary>
        /// Runs on a pool thread and reads only JSON replies; the lists change on the UI thread,
        /// where the views bound to them live. The group reply loads the group's saved devices
        /// and asks for the lists again, so the server's values land on them. A connection list
        /// that holds links of this device is a batch of calls for the call manager; without one
        /// for 5 s, the call manager forgets its calls.
        /// </summary>
        private void GetServerInfo(JsonObject json, ref Action uiAction)
        {
            JsonObject serverMessage = json["server_msg"] as JsonObject;
            string raw = serverMessage?["raw"]?.ToString() ?? "";
            if (!(raw.StartsWith("ENC_JSON") || raw.StartsWith("RAW_JSON")) || !(serverMessage["json"] is JsonObject reply))
                return;

            ServerMessage message;
            try
            {
                message = JsonSerializer.Deserialize<ServerMessage>(reply, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception e)
            {
                Console.WriteLine("JSON Server message exception: " + e.Message);
                return;
            }
            // A camera's reply to a PTZ command carries its error text, if any.
            if (message?.Type == CustomControls.Device.Settings.PtzControl.CONTROL_NAME && !string.IsNullOrEmpty(message.Error))
                uiAction += () => DeviceHolder.UpdatePtzNotification(DataManager.Instance.GetDeviceBySerial(message.Uuid), message.Error);
            if (message?.Payload == null)
                return;

            uiAction += delegate
            {
                switch (message.Type + "/" + message.Action)
                {
                    case "grp/qry_name":
                        DataManager.Instance.GroupName = message.Payload["name"]?.ToString() ?? "";
                        DataManager.Instance.GroupKey = message.Payload["key"]?.ToString() ?? "";
                        UserPresetsLoaderPerGroup.LoadDevices();
                        ServerProtocol.RequestDeviceList();
                        ServerProtocol.RequestConnectionsList();
                        break;
                    case "dev/qry_list":
                        foreach (MidaBexDevice device in ServerMessageParser.ProcessDeviceList(message.Payload))
                            DeviceHolder.UpdateDevice(device);
                        break;
                    case "conn/qry_list":
                        string connections;
                        lock (CSEngine.ConnectionsLock)
                        {
                            connections = ServerMessageParser.ProcessConnectionsList(message.Payload);
                        }
                        DeviceHolder.RefreshDeviceHolders();
                        RefreshCall();
                        IncomingCallManager calls = CSEngine.Instance.CallManager;
                        string[] tokens = connections.Split(',');
                        calls.RemoveOutdatedConnections(tokens);
                        calls.RemoveOutdatedAudioConnections(connections);
                        if (tokens.Length > 2)
                            calls.ProcessIncomingConnections(connections);
                        else
                            calls.ResetConnections();
                        break;
                    case "dev/qry_ip":
                        ServerMessageParser.ProcessDeviceIps(message.Payload);
                        break;
                    case "dev/inf":
                        MidaBexDevice updated = ServerMessageParser.ProcessDeviceInfo(message);
                        if (updated != null)
                        {
                            DeviceHolder.RefreshUISettings(updated);
                            RefreshPtzArea();
                        }
                        break;
                }
            };
        }
    }
}
