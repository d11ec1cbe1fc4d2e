/*
 * Second step of account sign-up: it collects mobile, email and password, validates them, and
 * sends one registration message. That message is built from these fields plus the first step's
 * names, date, company and position. Field checks report anything only while a submit, or a reply
 * saying the email is in use, is being handled; two flags open that gate. Replies come through the
 * engine's server message event, which EnablePage subscribes and DisablePage removes. Each handler
 * appends its UI work to the passed uiAction instead of running it. A REG reply clears the
 * pending-submit flag, and a connection error while that flag is still set resends the
 * registration.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Input.Manipulations;
using FenraNor.CustomControls;
using FenraNor.Windows;

namespace FenraNor.Pages
{
    /// <summary>
    /// Interaction logic for CreateAccount2Page.xaml
    /// </summary>
    public partial class CreateAccount2Page : CustomPage
    {
        /// <summary>
        /// Single shared instance created on first use of the type; the constructor is private, so
        /// every navigation reuses this object and keeps its field values.
        /// </summary>
        protected static CreateAccount2Page _instance = new CreateAccount2Page();
        public static CreateAccount2Page Instance { get { return _instance; } }

        /// <summary>
        /// True from sending a registration until a REG reply is handled; while it is true, a
        /// CONNECT_ERROR resends the same registration.
        /// </summary>
        private bool _submittedOnce = false;
        /// <summary>
        /// True only around the ValidateInput calls in Button_Click, so a Validate raised at any
        /// other time yields no message unless _isEmailInUse is set.
        /// </summary>
        private bool _submitButton = false;
        /// <summary>
        /// Set when the server reports the email as taken; the email check consumes it and clears
        /// it again.
        /// </summary>
        private bool _isEmailInUse = false;
        /// <summary>
        /// Guards MobileInput_TextChanged against re-entry, because its own edit to the text raises
        /// TextChanged again.
        /// </summary>
        private bool _isKeyBeingModified = false;

        private CreateAccount2Page()
        {
            InitializeComponent();

            // The same two Validate overloads serve all four fields; each compares the field it
            // receives against the page's fields to choose the check.
            MobileInput.Validate += Validate;
            EmailInput.Validate += Validate;
            ErrorMessage.Visibility = Visibility.Collapsed;
            PasswordInput.Validate += Validate;
            ConfirmPasswordInput.Validate += Validate;
        }

        ~CreateAccount2Page()
        {
            MobileInput.Validate -= Validate;
            EmailInput.Validate -= Validate;
            PasswordInput.Validate -= Validate;
            ConfirmPasswordInput.Validate -= Validate;

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// Password-field check: returns null outside a submit or email-in-use pass; otherwise it
        /// returns the validator's result for the password, or for the confirmation compared
        /// against the current password.
        /// </summary>
        private string Validate(CustomPasswordBox field)
        {
            // Every validation pass hides the error banner first, so a stale checkbox or server
            // message disappears as soon as any field is rechecked.
            ErrorMessage.Visibility = Visibility.Collapsed;

            // If the method is invoked by something else, return nothing
            if (_submitButton == false && _isEmailInUse == false)
            {
                return null;
            }

            if (field == PasswordInput)
            {
                return UserSettingsValidator.ValidatePassword(PasswordInput);
            }
            else if (field == ConfirmPasswordInput)
            {
                return UserSettingsValidator.ValidateConfirmPassword(ConfirmPasswordInput, PasswordInput.Password);
            }

            return null;
        }

        /// <summary>
        /// Text-field variant of the same gate; _isEmailInUse also opens it, so the re-validation
        /// after a REG_EXISTS reply reaches the email check.
        /// </summary>
        private string Validate(InputField field)
        {
            ErrorMessage.Visibility = Visibility.Collapsed;

            // If the method is invoked by something else, return nothing
            if (_submitButton == false && _isEmailInUse == false)
            {
                return null;
            }

            if (field == EmailInput)
            {
                // The flag is handed to the validator and then cleared, so it applies to this one
                // email check only.
                string result = UserSettingsValidator.ValidateEmail(EmailInput, _isEmailInUse);
                _isEmailInUse = false;
                return result;
            }
            else if (field == MobileInput)
            {
                return UserSettingsValidator.ValidateMobileNumber(MobileInput);
            }

            return null;
        }

        /// <summary>
        /// Shows this page and scrolls to the top; fields are reset, with the mobile box prefilled
        /// with a plus sign, only when CreateAccount1Page.HasReturnedBack is false, and otherwise
        /// they keep their values.
        /// </summary>
        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;
            pageScrollViewer.ScrollToHome();
            if (!CreateAccount1Page.Instance.HasReturnedBack)
            {
                MobileInput.Reset();
                MobileInput.Text = "+";
                EmailInput.Reset();
                PasswordInput.Reset();
                ConfirmPasswordInput.Reset();
            }

            // Each EnablePage adds this handler once and DisablePage removes it, so the current
            // page must be disabled before another is enabled, or replies would be handled twice.
            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;
        }

        public override void DisablePage()
        {
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
            // Clears any wait cursor left by a pending registration when leaving the page.
            Mouse.OverrideCursor = null;
        }

        public override void Destroy()
        {
        }

        /// <summary>
        /// Shared click handler: the terms button opens the terms PDF and stays on this page, while
        /// any other sender navigates to the login page.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == TermsButton)
            {
                FenraNor.Utilities.FileUtils.OpenPDF("Legal/lanririo_downloadable_terms.pdf");
                return;
            }

            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            LoginPage.Instance.EnablePage();
        }

        /// <summary>
        /// Submit handler; a null sender marks a resend from a connection error, and that case
        /// skips the checkbox requirement below.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _submitButton = true;

            bool validationResult = true;

            // Each call comes before the &&, so every field is validated and shows its own result
            // even after an earlier field fails; for example, a bad email still lets the mobile
            // check run.
            validationResult = EmailInput.ValidateInput() && validationResult;
            validationResult = MobileInput.ValidateInput() && validationResult;
            validationResult = PasswordInput.ValidateInput() && validationResult;
            validationResult = ConfirmPasswordInput.ValidateInput() && validationResult;

            if (validationResult)
            {
                // Company and position come from the first sign-up step; blank or whitespace-only
                // entries become fixed placeholder names, so no slot of the message is empty.
                string company = CreateAccount1Page.Instance.CompanyInput.Text.Trim();
                string position = CreateAccount1Page.Instance.PositionInput.Text.Trim();

                if (company.Length <= 0)
                {
                    company = "ExampleCompanyName";
                }

                if (position.Length <= 0)
                {
                    position = "ExamplePositionName";
                }

                // Eight values joined by the _:_ separator in a fixed order: first name, surname,
                // date, formatted mobile, lowercased email, company, position, password.
                string msg =
                    CreateAccount1Page.Instance.FNameInput.Text.Trim() + "_:_" + CreateAccount1Page.Instance.SNameInput.Text.Trim() + "_:_"
                    + CreateAccount1Page.Instance.GetDate() + "_:_" + Utils.FormatPhoneNumber(MobileInput.Text) + "_:_"
                    + EmailInput.Text.ToLower().Trim() + "_:_" + company.Trim() + "_:_" + position.Trim() + "_:_" + PasswordInput.Password;

                // && binds tighter than ||, so this reads as sender == null || (both boxes
                // ticked).
                if (sender == null || AgreeCheckbox.IsChecked == true && AgreeCheckbox1.IsChecked == true)
                {
                    // Setting the flag before sending lets a connection error that arrives before
                    // any reply trigger a resend.
                    _submittedOnce = true;
                    CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.REGISTER, msg);
                    // The wait cursor stays until a REG reply or DisablePage clears it.
                    Mouse.OverrideCursor = Cursors.Wait;
                }
                else
                {
                    ErrorMessage.Text = "Unable to proceed with account creation, please tick the checkboxes first.";
                    ErrorMessage.Visibility = Visibility.Visible;
                }
            }

            // Reset on every path, including failed validation, so later validation outside this
            // handler stays silent.
            _submitButton = false;
        }

        /// <summary>
        /// Handles engine status strings split on commas; only tokens 0 and 1 are read, so an error
        /// text that contains a comma shows only the part before its first comma.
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
                // Work is added to uiAction rather than run here; the delegate captures tokens and
                // runs only when that action is invoked.
                uiAction +=
                    delegate
                    {
                        // Resend while a registration is still awaiting its reply; Button_Click
                        // re-validates and rebuilds the message from the current field values.
                        if (_submittedOnce)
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
                        MainWindow.Instance.ServerState = ServerState.NotReady;
                    };
            }
            else if (tokens[0] == "CONNECTING")
            {
                uiAction +=
                    delegate
                    {
                        MainWindow.Instance.ServerState = ServerState.Connecting;

                        // A connecting notice hides other errors but keeps the sign-up failure and
                        // unticked-checkbox messages visible.
                        if (ErrorMessage.Visibility == Visibility.Visible &&
                            ErrorMessage.Text != "Sign up failed. Please try again." &&
                            ErrorMessage.Text != "Unable to proceed with account creation, please tick the checkboxes first.")
                        {
                            ErrorMessage.Visibility = Visibility.Collapsed;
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

            // Account Transaction Reply (Account Server)
            if (tokens[0] == "ATR")
            {
                // ATR replies need at least four tokens, as ATR,REG,result,...; shorter ones and
                // any other type are ignored.
                if (tokens.Length < 4)
                {
                    return;
                }

                // (REGistration In Progress)
                if (tokens[1] == "REG")
                {
                    uiAction +=
                            delegate
                            {
                                // Any REG reply ends the pending submit, so a later connection
                                // error no longer resends.
                                _submittedOnce = false;

                                // (REGistration SUCCESS)
                                if (tokens[2] == "REG_SUCCESS")
                                {
                                    Mouse.OverrideCursor = null;
                                    // ShowDialog blocks until the popup is closed, so the switch
                                    // to the login page happens only after the user acknowledges
                                    // it.
                                    GenericPopup popup = new GenericPopup(GenericPopup.PopupType.OKAY);
                                    popup.Question = "Account Created";
                                    popup.Message = "The account was created successfully. Returning to Login screen.";
                                    popup.Owner = MainWindow.Instance;
                                    popup.ShowDialog();

                                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                                    LoginPage.Instance.EnablePage();
                                }

                                // (REGistration EXISTS)
                                else if (tokens[2] == "REG_EXISTS")
                                {
                                    // Re-running the email check with the flag set shows the
                                    // taken-email result on the email field; Validate clears the
                                    // flag afterwards.
                                    _isEmailInUse = true;
                                    EmailInput.ValidateInput();
                                }

                                // (REGistration FAIL)
                                else if (tokens[2] == "REG_FAIL")
                                {
                                    ErrorMessage.Text = "Sign up failed. Please try again.";
                                    ErrorMessage.Visibility = Visibility.Visible;
                                }

                                // Runs for every REG result, including unrecognised ones, so the
                                // wait cursor never outlasts a reply.
                                Mouse.OverrideCursor = null;
                            };
                }
            }
        }

        /// <summary>
        /// A server_msg that is plain, or an object lacking raw or json, is parsed as comma text;
        /// an object carrying both is ignored on this page. client_msg is examined only when
        /// server_msg is absent.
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
            }
            else if (json["client_msg"] != null)
            {
                ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }


        private void CreateAccountButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NavigateToLink("https://www.vendor-site.example/infinity");
        }

        /// <summary>
        /// Keeps a leading plus sign on the mobile number as the user types.
        /// </summary>
        private void MobileInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox box = sender as TextBox;

            if (!_isKeyBeingModified)
            {
                _isKeyBeingModified = true;
                int pos = box.CaretIndex;
                TextChange change = e.Changes.ElementAt(0);
                // Only insertions are handled, and only the first recorded change, so deleting the
                // plus sign is allowed until the next typed character. Example: the box is emptied
                // and 4 is typed; text 4 with caret 1 becomes +4 with caret 2.
                if (change.AddedLength > 0)
                {
                    if (box.Text[0] != '+')
                    {
                        // Setting Text raises TextChanged again; the guard flag makes that nested
                        // call do nothing.
                        box.Text = box.Text.Insert(0, "+");
                        box.CaretIndex = pos + 1;
                    }
                }
                _isKeyBeingModified = false;
            }
        }

        /// <summary>
        /// Returns to the first sign-up step after disabling whichever page the window currently
        /// shows.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ((CustomPage)MainWindow.Instance.Content).DisablePage();

            CreateAccount1Page.Instance.EnablePage();
        }
    }
}
