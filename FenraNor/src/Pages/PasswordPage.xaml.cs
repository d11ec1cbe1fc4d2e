/*
 * Runs the password reset screen: the email and mobile number are checked only on submit, then
 * sent to the engine as a RESET_PASSWORD message while a wait cursor shows. While the page is
 * shown, GetLoginInfo receives engine messages. It turns comma-delimited URP replies into a
 * confirmation popup or an error, and turns connection notices into the window's server state. A
 * single instance, created by the static field, is switched in through EnablePage.
 */
using FenraNor.CustomControls;

using System;
using System.Text.Json.Nodes;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraNor.Windows;

namespace FenraNor.Pages
{
    public partial class PasswordPage : CustomPage
    {
        public static PasswordPage Instance { get { return _instance; } }

        public PasswordPage()
        {
            InitializeComponent();

            MobileInput.Validate += Validate;
            EmailInput.Validate += Validate;
        }

        ~PasswordPage()
        {
            MobileInput.Validate -= Validate;
            EmailInput.Validate -= Validate;

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// Errors are returned only while Button_Click sets _submitButton; otherwise null means the
        /// field passes. Each call also hides the shared error text.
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
            else if (field == MobileInput)
            {
                return UserSettingsValidator.ValidateMobileNumber(field);
            }

            return null;
        }

        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;

            MobileInput.Reset();
            // Reset runs first so that the prefilled plus sign is not cleared.
            MobileInput.Text = "+";

            EmailInput.Reset();

            ErrorMessage.Visibility = Visibility.Hidden;
            
            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;
        }

        public override void DisablePage()
        {
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Pages are swapped first, which detaches this page's handler and lets LoginPage attach
        /// its own; the engine is then closed and set up again.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            LoginPage.Instance.EnablePage();

            CSEngine.Instance.ForceClose();
            CSEngine.Instance.Setup();
        }

        private bool _submitButton;
        /// <summary>
        /// Marks a reset request that was sent but not yet answered by a URP reply; while it is
        /// set, a CONNECT_ERROR resends the request.
        /// </summary>
        private bool _isSubmittedOnce;

        /// <summary>
        /// Both fields are validated with &amp;, so each shows its own error. The payload joins the
        /// lowercased, trimmed email and the phone as formatted by Utils.FormatPhoneNumber with a
        /// comma.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _submitButton = true;

            bool valid = EmailInput.ValidateInput();
            valid &= MobileInput.ValidateInput();

            if (valid)
            {
                CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.RESET_PASSWORD, 
                    EmailInput.Text.ToLower().Trim() + "," + Utils.FormatPhoneNumber(MobileInput.Text));
                Mouse.OverrideCursor = Cursors.Wait;
                _isSubmittedOnce = true;
            }

            _submitButton = false;
        }

        private void ProcessClientMessage(string message, ref Action uiAction)
        {
            string[] tokens = message.Split(',');

            if (tokens.Length == 0)
            {
                return;
            }

            // A pending request is resent before the error text is set, so the connection error is
            // what stays shown; the second token, when present, replaces the default text.
            if (tokens[0] == "CONNECT_ERROR")
            {
                uiAction += delegate
                {
                    if (_isSubmittedOnce)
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
                uiAction += delegate
                {
                    MainWindow.Instance.ServerState = MainWindow.ServerConnectionState.Connecting;
                    // Reconnect notices hide the error text unless it shows one of the two URP
                    // reply errors set below, so the server's verdict stays visible while the
                    // engine reconnects.
                    if (ErrorMessage.Visibility == Visibility.Visible &&
                        ErrorMessage.Text != "Email and Contact Number do not match." &&
                        ErrorMessage.Text != "Unable to process request.")
                    {
                        ErrorMessage.Visibility = Visibility.Hidden;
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
            else if (tokens[0] == "AUR")
            {
                // A URP reply needs at least three tokens, for example AUR,URP,INVALID; shorter
                // AUR replies queue nothing.
                if (tokens.Length < 3)
                {
                    return;
                }

                if (tokens[1] == "URP")
                {
                    // A three-token URP reply counts as sent unless its third token is INVALID or
                    // ERROR, which are matched below with any number of tokens.
                    if (tokens.Length == 3 && tokens[2] != "INVALID" && tokens[2] != "ERROR")
                    {
                        // Success ends the pending request and shows a modal confirmation.
                        uiAction += delegate
                        {
                            _isSubmittedOnce = false;
                            ShowRequestSentPopup();
                        };
                    }
                    else if (tokens[2] == "INVALID")
                    {
                        uiAction += delegate
                        {
                            _isSubmittedOnce = false;
                            Mouse.OverrideCursor = null;

                            ErrorMessage.Text = "Email and Contact Number do not match.";
                            ErrorMessage.Visibility = Visibility.Visible;
                        };
                    }
                    else if (tokens[2] == "ERROR")
                    {
                        uiAction += delegate
                        {
                            _isSubmittedOnce = false;
                            Mouse.OverrideCursor = null;

                            ErrorMessage.Text = "Unable to process request.";
                            ErrorMessage.Visibility = Visibility.Visible;
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Unlike LoginPage, only comma-delimited server replies are handled; a server_msg object
        /// carrying both raw and json is ignored here.
        /// </summary>
        private void GetLoginInfo(JsonObject json, ref Action uiAction)
        {
            if (json["server_msg"] != null)
            {
                if (json["server_msg"] is not JsonObject jsonServerMsg ||
                    json["server_msg"]["raw"] == null ||
                    json["server_msg"]["json"] == null)
                {
                    ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
                }
            }
            else if (json["client_msg"] != null)
            {
                ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }

        private void ShowRequestSentPopup()
        {
            // The wait cursor is cleared before the dialog opens, since ShowDialog blocks until
            // the popup is closed.
            Mouse.OverrideCursor = null;

            GenericPopup popup = new GenericPopup(GenericPopup.PopupType.OKAY);
            popup.Question = "Request Sent";
            popup.Message = "Your password reset request has been sent.";
            popup.Owner = MainWindow.Instance;

            popup.ShowDialog();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NavigateToLink("https://support.vendor.example/");
        }

        /// <summary>
        /// Built on first use of the class and reused on every visit, which is why EnablePage
        /// resets the fields each time.
        /// </summary>
        protected static PasswordPage _instance = new PasswordPage();
    }
}
