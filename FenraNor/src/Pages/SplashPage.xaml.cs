/*
 * Startup page that shows status text while the engine connects, then signs in the saved user
 * after a fixed delay. EnablePage subscribes to server messages, requests server info and starts
 * the delayed load. A missing or rejected saved login goes through SwitchAccountButton_Click,
 * which clears saved keys, logs out, restarts the engine on a worker thread and opens the login
 * page. Comma-separated replies pick the next page: login results, key results and key-in-use
 * notices lead to the video feed, account settings or the login page, while structured JSON
 * replies go to ServerMessageParser. A timer rotates tip tabs every 20 seconds once loading
 * succeeds.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using FenraNor.Windows;
using FenraNorLib;
using FenraNorLib.Data;

namespace FenraNor.Pages
{
    /// <summary>
    /// Interaction logic for SplashPage.xaml
    /// </summary>
    public partial class SplashPage : CustomPage
    {
        /// <summary>
        /// Shared instance created on first use of the type; the private constructor means all
        /// navigation reuses this object.
        /// </summary>
        protected static SplashPage _instance = new SplashPage();
        public static SplashPage Instance { get => _instance; }

        /// <summary>
        /// Tip rotation timer, created stopped; it is started only after LoadUser succeeds and is
        /// stopped on every enable and disable.
        /// </summary>
        private readonly DispatcherTimer _infoTimer;
        /// <summary>
        /// Set when a switch-account sequence begins and reset by EnablePage; it blocks a second
        /// sequence and the delayed user load.
        /// </summary>
        private bool _isFinalizing = false;

        private SplashPage()
        {
            InitializeComponent();

            _infoTimer = new DispatcherTimer();
            _infoTimer.Interval = TimeSpan.FromSeconds(20);
            _infoTimer.Tick += TimerTick;
        }

        ~SplashPage()
        {
            if (_infoTimer!= null)
            {
                _infoTimer.Stop();
                _infoTimer.Tick -= TimerTick;
            }

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// Advances to the next tip tab, wrapping from index 4 back to 0; a SelectedIndex of -1
        /// moves to 0.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            int index = ProTipTabControl.SelectedIndex + 1;
            if (index > 4)
            {
                index = 0;
            }

            ProTipTabControl.SelectedIndex = index;
        }

        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;

            _isFinalizing = false;

            // The handler is added before the server-info request, so replies to it reach this
            // page.
            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;
            Mouse.OverrideCursor = null;

            PageText.Content = "Loading Drarario";

            ServerProtocol.RequestServerInfoLogin();

            // Stopped here so tips rotate only after the delayed load succeeds; the load is not
            // awaited, so EnablePage returns at once.
            _infoTimer.Stop();
            LoadUserWithDelayAsync();
        }

        public override void DisablePage()
        {
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
            Mouse.OverrideCursor = null;

            _infoTimer.Stop();
        }

        /// <summary>
        /// This is a work around for a bug where CSEngine can crash when attempting
        /// to connect at the same exact time the dll is being initialized.
        /// 
        /// Attempts to work around this bug using other methods fails semingly randomly,
        /// seems a delay is the only way to prevent this crash from happening
        /// </summary>
        private async void LoadUserWithDelayAsync()
        {
            await Task.Delay(3000);

            // A page that another page replaced during the delay loads nothing.
            if (MainWindow.Instance.Content != this)
            {
                return;
            }

            UserConfig user = ServerConfig.Instance.GetCurrentUser(null);

            // A missing saved user, or an empty email or password, skips sign-in and takes the
            // switch-account path to the login page.
            if (user == null || user.Email == "" || user.Password == "")
            {
                SwitchAccountButton_Click(null, null);
                return;
            }

            // _isFinalizing is checked first, so LoadUser is not called once a switch is underway;
            // in that case, the call below only updates the status text. A false result from
            // LoadUser also falls through to the switch path.
            if (!_isFinalizing && CSEngine.Instance.LoadUser(user.Email, user.Password, user.SoftwareKey))
            {
                _infoTimer.Start();
                return;
            }

            SwitchAccountButton_Click(null, null);
        }

        /// <summary>
        /// Comma-split engine status strings; only tokens 0 and 1 are read, so a failure text is
        /// cut at its first comma.
        /// </summary>
        private void ProcessClientMessage(string message, ref Action uiAction)
        {
            string[] tokens = message.Split(',');

            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "CONNECT_ERROR")
            {
                // Status updates are appended to uiAction and run when that action is invoked, not
                // during this call.
                uiAction +=
                    delegate
                    {
                        MainWindow.Instance.ServerState = ServerState.NotReady;

                        if (tokens.Length > 1)
                        {
                            PageText.Content = tokens[1];
                        }
                        else
                        {
                            PageText.Content = "Server Connection Failed";
                        }
                    };
            }
            else if (tokens[0] == "CONNECTING")
            {
                uiAction +=
                    delegate
                    {
                        PageText.Content = "Connecting to Server";
                        MainWindow.Instance.ServerState = ServerState.Connecting;
                    };
            }
        }

        /// <summary>
        /// Text replies: AUTH_IN_USE opens the activation page flagged as key in use; AUR replies
        /// need four tokens, with tokens[1] naming the service and tokens[2] the result.
        /// </summary>
        private void ProcessServerMessage(string message, ref Action uiAction)
        {
            string[] tokens = message.Split(',');
            if (tokens.Length == 0)
            {
                return;
            }

            // Authentication already in use
            if (tokens[0] == "AUTH_IN_USE")
            {
                uiAction +=
                    delegate
                    {
                        OpenActivationPage(true);
                    };
            }

            // Authentication Responses
            else if (tokens[0] == "AUR")
            {
                uiAction +=
                    delegate
                    {
                        // Status text and server state are set before the length check, so even a
                        // short AUR reply moves the page into the loading state.
                        PageText.Content = "Loading Drarario";
                        MainWindow.Instance.ServerState = ServerState.Loading;

                        if (tokens.Length < 4)
                        {
                            return;
                        }

                        // User Login Service
                        if (tokens[1] == "ULI")
                        {
                            // Authentication Success
                            if (tokens[2] == "LOG_SUCCESS")
                            {
                                // tokens[3] holds the user data; because the message is split on
                                // commas, that data cannot itself contain a comma.
                                UserData user = UserData.ProcessUserData(tokens[3]);

                                // keep track of the current user in case of server crash
                                MainWindow.Instance.CurrentUserKey = user.UserKey;

                                // Looks up the stored config by user key first, then falls back to
                                // a matching email; the fallback records the new key and saves the
                                // config, so the next lookup by key succeeds.
                                UserConfig userConfig = ServerConfig.Instance.GetCurrentUser(user.UserKey);
                                if (userConfig != null)
                                {
                                    userConfig.UserData = user;
                                }
                                else
                                {
                                    userConfig = ServerConfig.Instance.Users.FirstOrDefault(u => u.Email == user.Email);
                                    if (userConfig != null)
                                    {
                                        userConfig.UserKey = user.UserKey;
                                        userConfig.UserData = user;

                                        ServerConfigLoader loader = new ServerConfigLoader();
                                        loader.Save();
                                    }
                                }

                                // Without stored credentials, control moves to the login page
                                // instead of activation.
                                if (userConfig == null || userConfig.Email == "" || userConfig.Password == "")
                                {
                                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                                    LoginPage.Instance.EnablePage();
                                    Mouse.OverrideCursor = null;
                                    return;
                                }

                                // A stored software key is sent for activation; an empty one opens
                                // the activation page for entry.
                                string key = userConfig.SoftwareKey;
                                if (key != "")
                                {
                                    CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.ACTIVATE_KEY, key);
                                }
                                else
                                {
                                    OpenActivationPage(false);
                                }
                            }

                            // Authentication Failure
                            else if (tokens[2] == "LOG_FAIL")
                            {
                                ((CustomPage)MainWindow.Instance.Content).DisablePage();
                                LoginPage.Instance.EnablePage();
                                Mouse.OverrideCursor = null;
                            }
                        }

                        // RTSP Stream Initializer service
                        else if (tokens[1] == "RSI")
                        {
                            // Check for activation key
                            if (tokens[2] == "KEY_INVALID")
                            {
                                OpenActivationPage(false);
                            }
                            else
                            {
                                // Any RSI result other than KEY_INVALID is taken as the serial and
                                // stored before the video feed opens.
                                DataManager.Instance.Serial = tokens[2];

                                // Open Feed
                                ((CustomPage)MainWindow.Instance.Content).DisablePage();
                                VideoFeedPage.Instance.EnablePage();
                            }

                            Mouse.OverrideCursor = null;
                        }
                    };
            }
        }

        /// <summary>
        /// A plain or incomplete server_msg goes to the text parser; an object carrying both raw
        /// and json goes to ProcessJsonMessage. client_msg is examined only when no server_msg is
        /// present.
        /// </summary>
        private void GetLoginInfo(JsonObject json, ref Action uiAction)
        {
            if (json["server_msg"] != null)
            {
                if (json["server_msg"] is JsonObject == false || json["server_msg"]["raw"] == null || json["server_msg"]["json"] == null)
                {
                    ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
                    return;
                }

                JsonObject serverMessageJson = json["server_msg"] as JsonObject;

                // second assert will never fail, but future-proof
                if (serverMessageJson["json"] is JsonObject)
                {
                    ProcessJsonMessage(serverMessageJson["raw"].ToString(), serverMessageJson["json"].AsObject(), ref uiAction);
                }
            }
            else if (json["client_msg"] != null)
            {
                ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }

        private void ProcessJsonMessage(string raw, JsonObject json, ref Action uiAction)
        {
            // Only raw text beginning with ENC_JSON or RAW_JSON is deserialized; other prefixes
            // are dropped.
            if (raw.StartsWith("ENC_JSON") || raw.StartsWith("RAW_JSON"))
            {
                try
                {
                    // Case-insensitive matching lets JSON keys bind to ServerMessage properties
                    // regardless of casing.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    ServerMessage serverMsg = JsonSerializer.Deserialize<ServerMessage>(json, options);
                    ProcessServerMessage(serverMsg, ref uiAction);
                }
                catch (Exception e)
                {
                    // A message that fails to deserialize or process is logged and dropped, so the
                    // exception does not leave the event handler.
                    Console.WriteLine("JSON Server message exception: " + e.Message);
                }
            }
        }

        private void ProcessServerMessage(ServerMessage message, ref Action uiAction)
        {
            // Only messages with Reply equal to 1 are handled, and of those only type srv reaches
            // ServerMessageParser, inside the deferred uiAction.
            if (message.Reply != 1)
            {
                return;
            }

            uiAction +=
                delegate
                {
                    if (message.Type == "srv")
                    {
                        ServerMessageParser.ProcessServer(message);
                    }
                };
        }

        /// <summary>
        /// Switches to AccountSettings, sets the key-in-use flag only after that page is enabled,
        /// and clears any wait cursor.
        /// </summary>
        private void OpenActivationPage(bool isKeyInUse)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            AccountSettings.Instance.EnablePage();
            if (isKeyInUse)
            {
                AccountSettings.Instance.SetKeyInUse();
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Runs both from the button and from the delayed load with null arguments. A repeat call
        /// while finalizing only changes the status text, so the logout and engine restart happen
        /// once per EnablePage.
        /// </summary>
        private void SwitchAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isFinalizing)
            {
                PageText.Content = "Finalizing Your Request May Take Longer Than Expected";
                return;
            }

            _isFinalizing = true;

            // The saved software key and remember-me key are cleared and saved before logging out,
            // so the cleared values are persisted before the engine restarts.
            UserConfig user = ServerConfig.Instance.GetCurrentUser(null);
            if (user != null)
            {
                user.SoftwareKey = "";
            }
            ServerConfig.Instance.RememberMeUserKey = "";

            ServerConfigLoader loader = new ServerConfigLoader();
            loader.Save();

            CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.LOGOUT, "");

            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            // DisablePage has removed the message handler and stopped the timer, but this page is
            // still the window content, so the status text stays visible.
            PageText.Content = "Finalizing Your Request";
            Console.WriteLine("current email " + MainWindow.Instance.CurrentUserKey);

            // ForceClose and Setup run on a worker thread so the UI thread is not blocked while
            // the engine restarts; the login page is then enabled through the dispatcher because
            // it touches UI objects.
            Task.Run(
                () =>
                {
                    CSEngine.Instance.ForceClose();
                    CSEngine.Instance.Setup();
                    Application.Current.Dispatcher.Invoke(
                            () =>
                            {
                                LoginPage.Instance.EnablePage();
                            });
                });
        }

        /// <summary>
        /// Any selection change, whether by the user or the timer, restarts the full 20 seconds
        /// while the timer runs; a stopped timer stays stopped. The null check covers a change
        /// raised before the constructor assigns the timer.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_infoTimer != null && _infoTimer.IsEnabled)
            {
                _infoTimer.Stop();
                _infoTimer.Start();
            }
        }
    }
}
