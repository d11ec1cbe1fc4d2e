/*
 * Runs the login screen: it validates email and password only on submit, sends the credentials to
 * the engine and turns the engine's replies into page changes. The single instance, made by the
 * static field, listens through GetLoginInfo between EnablePage and DisablePage. GetLoginInfo
 * routes client connection notices, comma-delimited server replies and JSON replies to handlers
 * that only append UI work to the uiAction delegate passed by reference. A successful login
 * updates or creates the user's ServerConfig entry and saves it, then either requests key
 * activation or opens account settings.
 */
using FenraNor.CustomControls;
using FenraNor.Windows;
using FenraNorLib;
using FenraNorLib.Data;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenraNor.Pages
{
    public partial class LoginPage : CustomPage
    {
        public static LoginPage Instance { get { return _instance; } }

        private LoginPage()
        {
            InitializeComponent();

            // Each method group binds to the Validate overload that matches that control's
            // delegate type.
            EmailInput.Validate += Validate;
            PasswordInput.Validate += Validate;
        }

        ~LoginPage()
        {
            EmailInput.Validate -= Validate;
            PasswordInput.Validate -= Validate;

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// The engine handler is attached before the server-info request is sent, so any reply
        /// raised through OnServerMsgEvent finds a listener.
        /// </summary>
        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;
            MainWindow.Instance.Title = "";

            EmailInput.Reset();
            PasswordInput.Reset();

            ErrorMessage.Visibility = Visibility.Hidden;

            RememberMeCheckbox.IsChecked = true;

            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;

            ServerProtocol.RequestServerInfoLogin();
        }

        /// <summary>
        /// Detaching stops this page from reacting while another page is shown, and the wait cursor
        /// set by Button_Click is cleared too.
        /// </summary>
        public override void DisablePage()
        {
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// True only while Button_Click validates, so the Validate handlers report errors on submit
        /// but stay silent while the user types.
        /// </summary>
        private bool _submitButton;

        /// <summary>
        /// Set when a login is sent and cleared by any ULI reply; while it is set, a CONNECT_ERROR
        /// resends the login.
        /// </summary>
        private bool _hasSubmittedOnce;
        /// <summary>
        /// Counts CONNECTING notices since the last server message or CONNECT_ERROR, both of which
        /// reset it to zero.
        /// </summary>
        private int _connectingMessageCounter;

        /// <summary>
        /// Every call hides the shared error text. Outside a submit it returns null, meaning no
        /// error, and only the email field has a rule here.
        /// </summary>
        private string Validate(InputField field)
        {
            ErrorMessage.Visibility = Visibility.Hidden;

            if (!_submitButton)
            {
                return null;
            }

            if (field == EmailInput)
            {
                return UserSettingsValidator.ValidateEmail(EmailInput, false);
            }

            return null;
        }

        private string Validate(CustomPasswordBox field)
        {
            ErrorMessage.Visibility = Visibility.Hidden;

            if (!_submitButton)
            {
                return null;
            }

            if (field == PasswordInput && string.IsNullOrEmpty(PasswordInput.Password))
            {
                return "Password cannot be empty.";
            }

            return null;
        }

        /// <summary>
        /// Tokens are comma-separated with the notice name first; the delegates capture them and
        /// run only when the caller invokes uiAction.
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
                // A pending login is resent through Button_Click before the error text is set, so
                // the connection error stays shown; for example CONNECT_ERROR,Timeout shows
                // Timeout, while a bare CONNECT_ERROR shows the default text.
                uiAction += delegate
                {
                    _connectingMessageCounter = 0;

                    if (_hasSubmittedOnce)
                    {
                        Button_Click(null, null);
                    }

                    if (tokens.Length > 1)
                    {
                        ErrorMessage.Text = tokens[1];
                    }
                    else
                    {
                        ErrorMessage.Text = "Connection to server failed.";
                    }

                    ErrorMessage.Visibility = Visibility.Visible;

                    MainWindow.Instance.ServerState = MainWindow.ServerConnectionState.Disconnected;
                };
            }
            else if (tokens[0] == "CONNECTING")
            {
                // Each notice re-requests server info and bumps the counter. With no server
                // message between them, the third notice takes it from 2 to 3, so the engine is
                // closed and set up again, the counter returns to 0 and a failure is shown.
                uiAction += delegate
                {
                    ServerProtocol.RequestServerInfoLogin();

                    _connectingMessageCounter++;

                    MainWindow.Instance.ServerState = MainWindow.ServerConnectionState.Connecting;

                    if (ErrorMessage.Visibility == Visibility.Visible)
                    {
                        ErrorMessage.Visibility = Visibility.Hidden;
                    }

                    if (_connectingMessageCounter >= 3)
                    {
                        _connectingMessageCounter = 0;

                        CSEngine.Instance.ForceClose();
                        CSEngine.Instance.Setup();

                        ErrorMessage.Text = "Connection to server failed.";
                        ErrorMessage.Visibility = Visibility.Visible;

                        Mouse.OverrideCursor = null;
                    }
                };
            }
        }

        private void ProcessServerMessage(string message, ref Action uiAction)
        {
            string[] tokens = message.Split(',');

            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "KILL_SWITCH")
            {
            }
            else if (tokens[0] == "AUTH_IN_USE")
            {
                // Leaves for account settings, then shows the license-in-use popup.
                uiAction += delegate
                {
                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                    AccountSettings.Instance.EnablePage();

                    Mouse.OverrideCursor = null;

                    LicenseInUsePopup.ShowInstance(() => true);
                };
            }
            else if (tokens[0] == "AUR")
            {
                // The length check runs after the error is hidden, so even a short AUR reply
                // clears a shown error. The expected form is AUR, subtype, status, payload, for
                // example AUR,ULI,LOG_SUCCESS,data; RSI replies also need four tokens, though only
                // three are read.
                uiAction += delegate
                {
                    ErrorMessage.Visibility = Visibility.Hidden;

                    if (tokens.Length < 4)
                    {
                        return;
                    }

                    if (tokens[1] == "ULI")
                    {
                        _hasSubmittedOnce = false;

                        if (tokens[2] == "LOG_SUCCESS")
                        {
                            // Only the text between the third comma and the next one reaches
                            // ProcessUserData.
                            UserData userData = UserData.ProcessUserData(tokens[3]);

                            MainWindow.Instance.CurrentUserKey = userData.UserKey;

                            string oldRememberMeUserKey = ServerConfig.Instance.RememberMeUserKey;

                            if (RememberMeCheckbox.IsChecked.GetValueOrDefault())
                            {
                                ServerConfig.Instance.RememberMeUserKey = userData.UserKey;
                            }

                            // Users are looked up by key, then by email; an email match takes the
                            // new key and data, so later lookups by key find it.
                            UserConfig user = ServerConfig.Instance.GetCurrentUser(userData.UserKey);
                            if (user == null)
                            {
                                user = ServerConfig.Instance.Users.FirstOrDefault(u => u.Email == userData.Email);
                                if (user != null)
                                {
                                    user.UserData = userData;
                                    user.UserKey = userData.UserKey;
                                }
                            }
                            if (user == null)
                            {
                                // The first user ever added inherits the global ServerConfig
                                // settings; later new users get only email, key and data.
                                if (ServerConfig.Instance.Users.Count == 0)
                                {
                                    user = new UserConfig
                                    {
                                        Email = userData.Email,

                                        IsContactsProTipsHidden = ServerConfig.Instance.IsContactsProTipsHidden,
                                        IsUdpVideoPassOn = ServerConfig.Instance.IsUdpVideoPassOn,
                                        IsHardwareAccelerationEnabled = ServerConfig.Instance.IsHardwareAccelerationEnabled,
                                        IsSystemTrayEnabled = ServerConfig.Instance.IsSystemTrayEnabled,
                                        IsSystemTrayConfigured = ServerConfig.Instance.IsSystemTrayConfigured,
                                        OnboardingVersion = ServerConfig.Instance.OnboardingVersion,

                                        UserData = userData,
                                        UserKey = userData.UserKey
                                    };
                                }
                                else
                                {
                                    user = new UserConfig
                                    {
                                        Email = userData.Email,
                                        UserData = userData,
                                        UserKey = userData.UserKey
                                    };
                                }

                                ServerConfig.Instance.Users.Add(user);
                            }
                            else
                            {
                                user.UserData = userData;
                            }

                            // The stored password is the engine's encrypted copy, not the text box
                            // value, and the whole config is then saved.
                            user.Password = CSEngine.Instance.GetEncryptedPassword();

                            ServerConfigLoader loader = new ServerConfigLoader();
                            loader.Save();

                            // oldRememberMeUserKey was read before the Remember Me update above,
                            // so activation depends on the earlier value and on SoftwareKey, both
                            // differing from the empty string. The RSI reply to ACTIVATE_KEY then
                            // picks the next page, while the other path opens account settings at
                            // once.
                            if (user.SoftwareKey != "" && oldRememberMeUserKey != "")
                            {
                                CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.ACTIVATE_KEY, user.SoftwareKey);
                            }
                            else
                            {
                                ((CustomPage)MainWindow.Instance.Content).DisablePage();
                                AccountSettings.Instance.EnablePage();

                                Mouse.OverrideCursor = null;
                            }
                        }
                        else if (tokens[2] == "LOG_FAIL")
                        {
                            Mouse.OverrideCursor = null;

                            ErrorMessage.Text = "Invalid login details.";
                            ErrorMessage.Visibility = Visibility.Visible;
                        }
                    }
                    else if (tokens[1] == "RSI")
                    {
                        // KEY_INVALID returns to account settings. Any other status is stored as
                        // the serial and opens the video feed, and the cursor is reset on both
                        // paths.
                        if (tokens[2] == "KEY_INVALID")
                        {
                            ((CustomPage)MainWindow.Instance.Content).DisablePage();
                            AccountSettings.Instance.EnablePage();
                        }
                        else
                        {
                            DataManager.Instance.Serial = tokens[2];

                            ((CustomPage)MainWindow.Instance.Content).DisablePage();
                            VideoFeedPage.Instance.EnablePage();
                        }

                        Mouse.OverrideCursor = null;
                    }
                };
            }
        }

        /// <summary>
        /// A server_msg that is a plain value, or an object missing raw or json, is parsed as comma
        /// text; one with both goes to the JSON path only if json is an object. Any server_msg
        /// resets the CONNECTING counter, and client_msg is read only when server_msg is absent.
        /// </summary>
        private void GetLoginInfo(JsonObject json, ref Action uiAction)
        {
            if (json["server_msg"] != null)
            {
                if (json["server_msg"] is not JsonObject jsonServerMsg ||
                    json["server_msg"]["raw"] == null ||
                    json["server_msg"]["json"] == null)
                {
                    _connectingMessageCounter = 0;
                    ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
                }
                else
                {
                    _connectingMessageCounter = 0;
                    if (jsonServerMsg["json"] is JsonObject)
                        ProcessJsonMessage(jsonServerMsg["raw"].ToString(), jsonServerMsg["json"].AsObject(), ref uiAction);
                }
            }
            else if (json["client_msg"] != null)
            {
                ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }

        /// <summary>
        /// Only raw values starting with ENC_JSON or RAW_JSON are deserialized, with
        /// case-insensitive property names; on a failure the error is written to the console and
        /// the message is dropped.
        /// </summary>
        private void ProcessJsonMessage(string raw, JsonObject json, ref Action uiAction)
        {
            if (raw.StartsWith("ENC_JSON") || raw.StartsWith("RAW_JSON"))
            {
                try
                {
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    ServerMessage message = JsonSerializer.Deserialize<ServerMessage>(json, options);
                    ProcessServerMessage(message, ref uiAction);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("JSON Server message exception: {0}", exc.Message);
                }
            }
        }

        /// <summary>
        /// Messages whose Reply is not 1 queue nothing. For srv messages the cursor is reset only
        /// when ServerMessageParser.ProcessServer returns true.
        /// </summary>
        private void ProcessServerMessage(ServerMessage message, ref Action uiAction)
        {
            if (message.Reply != 1)
                return;

            uiAction += delegate
            {
                if (message.Type == "srv")
                {
                    if (ServerMessageParser.ProcessServer(message))
                        Mouse.OverrideCursor = null;
                }
            };
        }

        /// <summary>
        /// The &amp; operator validates both fields even if the first fails, so both show their
        /// errors. The payload joins the lowercased, trimmed email and the password with a comma.
        /// The CONNECT_ERROR handler also calls this with null arguments.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _submitButton = true;

            bool valid = EmailInput.ValidateInput();
            valid &= PasswordInput.ValidateInput();

            if (valid)
            {
                CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.LOGIN, string.Concat(EmailInput.Text.ToLower().Trim(), ",", PasswordInput.Password));
                Mouse.OverrideCursor = Cursors.Wait;
                _hasSubmittedOnce = true;
            }

            _submitButton = false;
        }

        /// <summary>
        /// Navigation disables whichever page fills the window before enabling the target, which
        /// detaches that page's engine handler.
        /// </summary>
        private void CreateAccountButton_Click(object sender, RoutedEventArgs e)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            CreateAccount1Page.Instance.EnablePage();
        }

        private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            PasswordPage.Instance.EnablePage();
        }

        private void ConfigureServerButton_Click(object sender, RoutedEventArgs e)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            ServerPage.Instance.EnablePage();
        }

        /// <summary>
        /// Built on first use of the class and reused on every visit, which is why EnablePage
        /// resets the form.
        /// </summary>
        protected static LoginPage _instance = new LoginPage();
    }
}
