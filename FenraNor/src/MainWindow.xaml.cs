/*
 * Builds and runs the application's main window. The constructor works out the local data and
 * install folders, trying the packaged-app API first and falling back to desktop paths. It passes
 * these folders and machine details to the engine settings, creates the engine and loads the
 * server config. It then applies one of three server setups, sets up the engine and picks the
 * first page through OpenStartPage. ServerState switches the server icon in the window template.
 * The close button can end calls or hide the window to a tray icon, which is built in
 * OnInitialized. Alt+Win+E opens a single debug window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CLIInfinity;

namespace FenraNor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Set once in the constructor, from the packaged-app API or from the desktop fallback.
        /// </summary>
        public string LocalAppPath = "";
        public string AppPath = "";
        /// <summary>
        /// Picks the entry in the server config's user list that CurrentUserEmail and
        /// CanPutIntoSystemTray use. It is empty until OpenStartPage or another caller sets it.
        /// </summary>
        public string CurrentUserKey = "";

        /// <summary>
        /// The e-mail of the signed-in user, as saved in the server config.
        /// </summary>
        public string CurrentUserEmail => ServerConfig.Instance.GetCurrentUser(CurrentUserKey)?.Email ?? "";

        /// <summary>
        /// The server icon and the navigation bar sit in the window's template, around the page
        /// shown as Content. Both are null until the template is applied.
        /// </summary>
        public System.Windows.Controls.Image ServerImage => GetTemplateChild("ServerImage") as System.Windows.Controls.Image;
        public CustomControls.Navigation.TopAppNavigation TopAppNavigation => GetTemplateChild("TopAppNavigation") as CustomControls.Navigation.TopAppNavigation;

        /// <summary>
        /// The values of ServerState under the names the pages use.
        /// </summary>
        public abstract class ServerConnectionState : FenraNor.ServerState
        {
        }

        /// <summary>
        /// Assigned in the constructor. Members and other classes reach the window through it.
        /// </summary>
        public static MainWindow? Instance;

        private readonly HotKey _hotKey;

        private Windows.DebugWindow? _debugWindow;
        private NotifyIcon? _notifyIcon;

        /// <summary>
        /// Starts at 0. It changes only through the ServerState setter.
        /// </summary>
        private int _serverState;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            // The handler opens the debug window. The last argument's meaning is not shown here.
            _hotKey ??= new HotKey(Key.E, KeyModifier.Alt | KeyModifier.Win, OnHotKeyHandler, true);

            // It can be a UWP App, lets try the new API :)
            try
            {
                // These calls throw when the process has no package identity. The catch then uses
                // the per-user application data folder and the executable's directory instead.
                LocalAppPath = global::Windows.Storage.ApplicationData.Current.LocalFolder.Path;
                AppPath = global::Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
            }
            catch (Exception)
            {
                LocalAppPath = System.Windows.Forms.Application.LocalUserAppDataPath;
                AppPath = AppContext.BaseDirectory;
            }

            // The paths and the system manufacturer and model are passed as one JSON string. This
            // happens before the engine is created and set up.
            CSSettingsConfigurator.SetSystemConfig(JsonSerializer.Serialize(new JsonObject
            {
                ["save_path"] = LocalAppPath,
                ["install_path"] = AppPath,
                ["system_manufacturer"] = Utils.GetComputerSystemManufacturer(),
                ["system_model"] = Utils.GetComputerSystemModel()
            }));
            CSEngine.Instance = new CSEngine();

            ServerConfigLoader configLoader = new();
            configLoader.Load();

            // A non-empty top-level Key is a single server stored outside the Servers list. It is
            // validated to get an IP address and appended as "Server 1". Key is then cleared and
            // saved, so this step does not run again on the next start.
            if (ServerConfig.Instance.Key != "")
            {
                string ip = CSSettingsConfigurator.ValidateServerConfig(ServerConfig.Instance.Id, ServerConfig.Instance.Key);

                ServerConfig.Instance.Servers.Add(new ServerModel
                {
                    Id = ServerConfig.Instance.Id,
                    Key = ServerConfig.Instance.Key,
                    Ip = ip,
                    Name = "Server 1"
                });

                ServerConfig.Instance.Key = "";
                configLoader.Save();
                configLoader.Load();
            }

            // In enterprise mode, the Servers entry whose Id matches the configured Id is applied
            // by its Id and Key. A plain configured setup uses Ip, Port and RdvPort instead.
            if (ServerConfig.Instance.IsConfigured && ServerConfig.Instance.IsEnterprise && ServerConfig.Instance.Id.Length != 0)
            {
                // Set One Server Enviroment
                ServerModel server = ServerConfig.Instance.Servers.Find(e => (e.Id == ServerConfig.Instance.Id));
                CSSettingsConfigurator.SetServerConfig(server.Id, server.Key);
            }
            else if (ServerConfig.Instance.IsConfigured)
            {
                // Set One Server Enviroment
                CSSettingsConfigurator.SetServerConfig(
                    ServerConfig.Instance.Ip,
                    ServerConfig.Instance.Port,
                    ServerConfig.Instance.RdvPort
                );
            }
            else
            {
                // With no server configured, the address and port are cleared and any engine
                // server config is removed.
                ServerConfig.Instance.Ip = "";
                ServerConfig.Instance.Port = 0;
                CSSettingsConfigurator.RemoveServerConfig();
            }

            // Setup runs only after one of the three server branches has applied or removed the
            // server config. The start page is chosen afterward.
            CSEngine.Instance.Setup();
            OpenStartPage();

            // Doing this because the show in taskbar setting gets set to false. Not sure why this happens.
            ToggleFullscreen(false);
        }

        /// <summary>
        /// Disposes the tray icon if the window did not release it earlier.
        /// </summary>
        ~MainWindow()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        /// <summary>
        /// Picks the first page in this order: the server page if no server is set up, then the
        /// login page if no user is remembered or the user has no password, then account settings
        /// if the user has no software key. Otherwise it shows the splash page.
        /// </summary>
        private void OpenStartPage()
        {
            // Set server screen
            if (!ServerConfig.Instance.IsConfigured)
            {
                Pages.ServerPage.Instance.EnablePage();
                return;
            }

            // In the case the user is using one of the older versions
            if (ServerConfig.Instance.Users.Count == 0)
            {
                // If the user list is empty, credentials kept in system settings are moved into a
                // new UserConfig. This happens only when both the address and the password are
                // non-empty. The address becomes both the UserKey and the remembered user, and the
                // global flags are copied over.
                CSSettingsConfigurator configurator = new("SETTINGS_KEY_PLACEHOLDER");

                string remMeAddress = configurator.LoadSystemSettings("remember_me_address");
                string password = configurator.LoadSystemSettings("password");
                if (remMeAddress != "" && password != "")
                {
                    ServerConfig.Instance.RememberMeUserKey = remMeAddress;

                    UserConfig userConfig = new()
                    {
                        Email = remMeAddress,
                        Password = password,
                        IsContactsProTipsHidden = ServerConfig.Instance.IsContactsProTipsHidden,
                        IsUdpVideoPassOn = ServerConfig.Instance.IsUdpVideoPassOn,
                        IsHardwareAccelerationEnabled = ServerConfig.Instance.IsHardwareAccelerationEnabled,
                        IsSystemTrayEnabled = ServerConfig.Instance.IsSystemTrayEnabled,
                        IsSystemTrayConfigured = ServerConfig.Instance.IsSystemTrayConfigured,
                        OnboardingVersion = ServerConfig.Instance.OnboardingVersion,
                        UserKey = remMeAddress
                    };

                    // The software key is stored per address. An empty result leaves the
                    // UserConfig's default key unchanged.
                    string softwareKey = configurator.LoadProductKey(remMeAddress);
                    if (softwareKey != "")
                        userConfig.SoftwareKey = softwareKey;

                    ServerConfig.Instance.Users.Add(userConfig);

                    ServerConfigLoader configLoader = new();
                    configLoader.Save();
                }
            }

            // Set login screen
            if (ServerConfig.Instance.RememberMeUserKey == "")
            {
                Pages.LoginPage.Instance.EnablePage();
                return;
            }

            UserConfig? user = ServerConfig.Instance.GetCurrentUser();
            if (user == null || user.Password == "")
            {
                Pages.LoginPage.Instance.EnablePage();
                return;
            }

            // This user doesnt have a key he wont be able to see the app, so lets show him the User Preferences with some notice
            if (user.SoftwareKey == "")
            {
                // A user without a software key still gets CurrentUserKey set and is loaded into
                // the engine. They land on account settings rather than the splash page.
                CurrentUserKey = user.UserKey;
                Pages.AccountSettings.Instance.EnablePage();
                CSEngine.Instance.LoadUser(user.Email, user.Password, user.SoftwareKey);
                return;
            }

            Pages.SplashPage.Instance.EnablePage();
        }

        public int ServerState
        {
            get => _serverState;
            set
            {
                // The value is not stored while the template image is missing. A later set with
                // the same value therefore still updates the icon once the template exists.
                if (_serverState == value || Instance.ServerImage == null) return;
                _serverState = value;

                Storyboard? storyBoard = Resources["ServerButtonFlash"] as Storyboard;
                // The first animation of the flash storyboard is retargeted to the template's
                // server image on every change.
                Storyboard.SetTarget(storyBoard.Children[0], Instance.ServerImage);

                // Disconnected shows the off icon and stops the flash. Connecting shows the on
                // icon and flashes it. Loading shows the on icon without flashing. Any other value
                // is stored but leaves the icon unchanged.
                switch (_serverState)
                {
                    case ServerConnectionState.Disconnected:
                        Instance.ServerImage.Source = (BitmapImage)System.Windows.Application.Current.Resources["www_off_png"];
                        storyBoard.Stop();
                        break;

                    case ServerConnectionState.Connecting:
                        Instance.ServerImage.Source = (BitmapImage)System.Windows.Application.Current.Resources["www_png"];
                        storyBoard.Begin();
                        break;

                    case ServerConnectionState.Loading:
                        Instance.ServerImage.Source = (BitmapImage)System.Windows.Application.Current.Resources["www_png"];
                        storyBoard.Stop();
                        break;
                }
            }
        }

        /// <summary>
        /// The navigation bar belongs to the main screen, so it shows only while that page is the
        /// content.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (TopAppNavigation != null)
                TopAppNavigation.Visibility = newContent is Pages.VideoFeedPage ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnInitialized(EventArgs e)
        {
            // The tray icon stays hidden until ShowIconInSystemTray(true). Its image is the icon
            // associated with the running executable, and its menu holds Open and Quit.
            _notifyIcon = new NotifyIcon();
            _notifyIcon.MouseDown += SystemTray_MouseDown;
            _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            _notifyIcon.Text = "Drarario";
            _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            _notifyIcon.ContextMenuStrip.Items.Add("Open", null, SystemTrayMenuItem_Open);
            _notifyIcon.ContextMenuStrip.Items.Add("Quit", null, SystemTrayMenuItem_Quit);
            base.OnInitialized(e);
        }

        private void SystemTray_MouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A left click restores the window. Other buttons are left to the NotifyIcon, which
            // opens the context menu on a right click.
            if (e.Button == MouseButtons.Left) SystemTrayMenuItem_Open(sender, null);
        }

        private void OnHotKeyHandler(HotKey hotKey)
        {
            // Only one debug window exists at a time. The Closing handler clears the field so the
            // hotkey can open a new one.
            if (_debugWindow != null) return;
            _debugWindow = new Windows.DebugWindow { Owner = Instance };
            _debugWindow.Closing += DebugWindow_Closing;
            _debugWindow.Show();
        }

        private void DebugWindow_Closing(object? sender, CancelEventArgs e)
        {
            _debugWindow = null;
            // Closing the debug window sets logging to NONE and destroys the logger.
            CLILogger.SetLogLevel(CLILoggerLevel.NONE);
            CLILogger.Destroy();
        }

        protected override void CloseClick(object sender, RoutedEventArgs e)
        {
            // Any page other than the video feed page closes the window at once.
            if (Instance == null || Instance.Content as Pages.CustomPage == null ||
                Instance.Content.GetType() != typeof(Pages.VideoFeedPage))
            {
                Close();
                return;
            }

            // On the video feed page, the window closes or goes to the tray when there are no
            // connections or CanCloseApplication agrees. If the user declines, nothing happens and
            // the window stays open.
            if (!Pages.VideoFeedPage.Instance.HasAnyConnections() || CanCloseApplication())
            {
                if (CanPutIntoSystemTray())
                {
                    ShowIconInSystemTray(true);
                    return;
                }

                Close();
            }
        }

        private bool CanPutIntoSystemTray()
        {
            // A saved tray choice is returned without asking. A user missing from the list gives
            // false. Otherwise the user is asked once and the answer is saved.
            UserConfig? user = ServerConfig.Instance.GetCurrentUser(Instance.CurrentUserKey);

            if (user != null)
            {
                if (user.IsSystemTrayConfigured)
                    return user.IsSystemTrayEnabled;
            }
            else
            {
                Console.WriteLine("User not found in the list");
                return false;
            }

            Windows.GenericPopup popup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.QUESTION)
            {
                Question = "Background Mode",
                Message =
                    "Do you wish to minimize the app to your system tray to receive call notifications?\n\nYou can always change it through User Preferences.",
                Owner = Instance
            };
            popup.Confirm.Content = "Yes";
            popup.Cancel1.Content = "No";
            popup.ShowDialog();

            // If the popup closes without a result, nothing is saved and false is returned, so the
            // question comes up again on the next close.
            if (popup.DialogResult.HasValue)
            {
                bool result = popup.DialogResult.Value;
                user.IsSystemTrayEnabled = result;
                user.IsSystemTrayConfigured = true;

                ServerConfigLoader configLoader = new();
                configLoader.Save();

                return result;
            }

            return false;
        }

        private bool CanCloseApplication()
        {
            // When persistent connections are enabled, closing is allowed without a prompt and
            // without closing the connections.
            if (CSEngine.IsPersistentConnectionsEnabled) return true;

            Windows.GenericPopup popup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.QUESTION)
            {
                Question = "Close Application",
                Message = "Closing the application will terminate the existing call. \nWould you like to proceed?",
                Owner = Instance
            };
            popup.ShowDialog();

            if (popup.DialogResult.HasValue)
                if (popup.DialogResult.Value)
                {
                    // Connections are closed only when the user confirms.
                    Pages.VideoFeedPage.Instance.CloseConnections();
                    return true;
                }

            return false;
        }

        public void ForceApplicationShow()
        {
            ShowIconInSystemTray(false);
        }

        public bool IsRunningInBackground()
        {
            // Hiding to the tray also minimizes the window, so a tray-hidden window counts as
            // running in the background.
            return WindowState == WindowState.Minimized;
        }

        private void ShowIconInSystemTray(bool show)
        {
            if (show)
            {
                // Minimizing, hiding and removing the taskbar entry leave the tray icon as the
                // only way back to the window.
                WindowState = WindowState.Minimized;
                Hide();
                Topmost = false;
                ShowInTaskbar = false;
                _notifyIcon.Visible = true;
            }
            else
            {
                Show();
                ShowInTaskbar = true;
                _notifyIcon.Visible = false;

                // Dont reduce the if for readeability
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            }
        }

        private void CustomWindow_Closed(object sender, EventArgs e)
        {
            // Hides the tray icon, disables the page currently shown, and destroys the engine if
            // one exists.
            _notifyIcon.Visible = false;
            if (Instance?.Content is Pages.CustomPage content) content.DisablePage();
            CSEngine.Instance?.Destroy();
        }

        public void SystemTrayMenuItem_Open(object? sender, EventArgs? e)
        {
            ShowIconInSystemTray(false);
        }

        private void SystemTrayMenuItem_Quit(object? sender, EventArgs e)
        {
            Close();
        }
    }
}
