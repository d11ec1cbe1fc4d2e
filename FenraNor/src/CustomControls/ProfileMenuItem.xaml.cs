/*
 * Edits the signed-in user's personal details and saves them through a two-request exchange with
 * the server. Confirm_Click validates every field, then a password popup opens; its
 * ValidatePassword callback sends the first request, and a confirmed dialog fills _dataToSet.
 * Server replies arrive through GetLoginInfo, which only queues UI work on uiAction. The first
 * successful AUR,UPU reply triggers SendSaveRequest with _dataToSet, and the second shows the
 * saved popup. _receiveCounter and _isSubmittedOnce carry the step between replies, so
 * EnableMenuItem must run first to reset them and subscribe to server messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraNor.Pages;


namespace FenraNor.CustomControls
{
    //---------------------------------------------------------------
    /// <summary>
    /// Interaction logic for ProfileMenuItem.xaml
    /// </summary>
    public partial class ProfileMenuItem : MainMenuItem
    {
        /// <summary>
        /// Payload built by ShowConfirmationPopup and sent by SendSaveRequest as the second
        /// request, with fields joined by "_:_".
        /// </summary>
        private string _dataToSet = "";

        /// <summary>
        /// True only while Confirm_Click runs, so Validate returns error messages on submit but not
        /// while the user types.
        /// </summary>
        private bool _bSubmitButton   = false;
        /// <summary>
        /// Set when a request has been sent and cleared by each reply or connection error; a reply
        /// only advances _receiveCounter while this is set.
        /// </summary>
        private bool _isSubmittedOnce = false;
        /// <summary>
        /// Set by a PRO_EXISTS reply so the next email validation reports the address as taken;
        /// Validate clears it after one use.
        /// </summary>
        private bool _isEmailInUse    = false;
        /// <summary>
        /// Decides whether a CONNECT_ERROR shows the connection error popup; set on CONNECTING and
        /// after the password dialog, cleared when ShowServerConnectionError returns true.
        /// </summary>
        private bool _hasUserClosedConnectionError = false;

        /// <summary>
        /// Makes Destroy detach its handlers once, whether it is called directly or from the
        /// finalizer.
        /// </summary>
        private bool _bDestroyed = false;

        /// <summary>
        /// Non-null while the saved popup is open, which blocks a second one from opening.
        /// </summary>
        private Windows.GenericPopup _savedChangesPopup = null;

        /// <summary>
        /// Counts replies in the current exchange: 1 means the password request answered, 2 means
        /// the save request answered.
        /// </summary>
        private int _receiveCounter;
        //-------------------------------------------------
        public ProfileMenuItem()
        {
            InitializeComponent();

            // Setup all the combo lists

            UserSettingsValidator.InitializeComboBox(DayComboBox);
            UserSettingsValidator.InitializeComboBox(MonthComboBox);
            UserSettingsValidator.InitializeComboBox(YearComboBox);

            // Days start at 31 so a day can be picked before a month; the month and year handlers
            // shrink the list later.
            UserSettingsValidator.AddMonths(MonthComboBox);
            UserSettingsValidator.AddDays( DayComboBox, 31);
            UserSettingsValidator.AddYears(YearComboBox);

            // Index 0 is used elsewhere as the unset choice, so every date combo starts unset.
            MonthComboBox.SelectedIndex = 0;
            DayComboBox.SelectedIndex = 0;
            YearComboBox.SelectedIndex = 0;

            // Each field asks Validate for its error message; Destroy removes these handlers
            // again.
            FNameInput.Validate  += new InputField.ValidationEventHandler(Validate);
            SNameInput.Validate  += new InputField.ValidationEventHandler(Validate);

            CompanyInput.Validate  += new InputField.ValidationEventHandler(Validate);
            PositionInput.Validate  += new InputField.ValidationEventHandler(Validate);

            MobileInput.Validate += new InputField.ValidationEventHandler(Validate);
            EmailInput.Validate += new InputField.ValidationEventHandler(Validate);

           
        }
        //-------------------------------------------------
        ~ProfileMenuItem()
        {
            Destroy();
        }

        //-------------------------------------------------
        public void Destroy()
        {
            if (!_bDestroyed)
            {
                _bDestroyed = true;

                FNameInput.Validate -= Validate;
                SNameInput.Validate -= Validate;

                CompanyInput.Validate -= Validate;
                PositionInput.Validate -= Validate;
                
                MobileInput.Validate -= Validate;
                EmailInput.Validate  -= Validate;

                // CSEngine is only touched while both singletons still exist, since Destroy may
                // run from the finalizer.
                if (MainWindow.Instance != null && CSEngine.Instance != null)
                {
                    CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
                }
            }

        }


        //-------------------------------------------------
        private void ProcessServerMessage(string message, ref Action uiAction)
        {
            // Messages are comma-separated: tokens[0] is the kind, tokens[1] the action and
            // tokens[2] the result or the updated user data.
            string[] tokens = message.Split(',');

            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "KILL_SWITCH")
            {
                return;
            }

            if (tokens[0] == "AUR")// User accound personal details reponses
            {
                // Shorter AUR messages are dropped; four tokens are required although only the
                // first three are read.
                if (tokens.Length < 4)
                {
                    return;
                }

                // User have updated their profile update UPDATE PROFILE
                if (tokens[1] == "UPU")
                {
                    // The reply is handled inside the queued action, which captures tokens; the
                    // caller decides when uiAction runs.
                    uiAction += () =>
                                {
                                    // Only a reply to an outstanding request advances the step,
                                    // and clearing the flag keeps a duplicate reply from counting
                                    // twice.
                                    if (_isSubmittedOnce)
                                    {
                                        _receiveCounter++;
                                    }
                                    _isSubmittedOnce = false;

                                    if (tokens[2] == "PRO_FAIL")
                                    {
                                        ErrorMessage.Visibility = Visibility.Visible;
                                        // A failure at step 1 means the password was rejected; at
                                        // step 2 it means the save itself failed.
                                        if (_receiveCounter>1)
                                        {
                                            ErrorMessage.Text = "Failed to update information.";
                                        }
                                        else
                                        {
                                            ErrorMessage.Text = "Invalid password entered.";
                                        }
                                    }
                                    else if(tokens[2] == "PRO_EXISTS")
                                    {
                                        // Re-running email validation with the flag set makes
                                        // Validate pass it on to ValidateEmail, which then shows
                                        // the in-use error.
                                        _isEmailInUse = true;
                                        EmailInput.ValidateInput();
                                    }
                                    else
                                    {
                                        // Any other result is the updated user data string; it is
                                        // stored and written to disk before the next step.
                                        UpdateUserDataOnSuccess(tokens[2]);

                                        // Example: the password reply raises the counter to 1 and
                                        // sends _dataToSet; the save reply raises it to 2 and
                                        // shows the popup.
                                        if (_receiveCounter == 1)
                                        {
                                            SendSaveRequest();
                                        }
                                        else
                                        {
                                            ShowChangesSavedPopup();
                                        }
                                    }

                                    // Clears the wait cursor at the end of every branch.
                                    Mouse.OverrideCursor = null;
                                };
                }
            }
        }
        //-------------------------------------------------
        private void ProcessClientMessage(string message, ref Action uiAction)
        {
            string[] tokens = message.Split(',');

            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "CONNECT_ERROR")
            {
                // A connection error abandons the outstanding request, so a later reply won't
                // advance the counter.
                uiAction += () =>
                            {
                                Mouse.OverrideCursor = null;

                                // The popup is shown only while the flag is set, so repeated
                                // errors show it once until CONNECTING or a new confirmation sets
                                // the flag again.
                                if (_hasUserClosedConnectionError)
                                {
                                    if (ServerMessageParser.ShowServerConnectionError())
                                    {
                                        _hasUserClosedConnectionError = false;
                                    }
                                }

                                _isSubmittedOnce = false;
                            };
            }
            else if (tokens[0] == "CONNECTING")
            {
                _hasUserClosedConnectionError = true;
            }
            else
            {
                // Any other client message queues dismissal of the connection error.
                uiAction += ServerMessageParser.CancelServerConnectionError;
            }
        }
        //-------------------------------------------------
        private void GetLoginInfo(JsonObject json, ref Action uiAction)
        {
            // Handler for CSEngine.OnServerMsgEvent; it appends work to uiAction and doesn't
            // change controls itself.
            if (json["server_msg"] != null)    // Server messages 
            {
                // A server_msg that is an object with both raw and json fields is skipped;
                // anything else is read through its string form.
                if (!(json["server_msg"] is JsonObject) || json["server_msg"]["raw"] == null || json["server_msg"]["json"] == null)
                {
                    ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
                }
                
                uiAction += ServerMessageParser.CancelServerConnectionError;
            }
            else if (json["client_msg"] != null)// client messages
            {
                ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }
        //-------------------------------------------------
        public void ShowChangesSavedPopup()
        {
            // Returns at once if a saved popup is already open, so quick repeated replies can't
            // stack dialogs.
            if (_savedChangesPopup != null)
            {
                return;
            }

            Mouse.OverrideCursor = null;

            _savedChangesPopup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.OKAY);
            _savedChangesPopup.Question = "Changes Saved";
            _savedChangesPopup.Message  = "Personal Information details successfully updated.";
            _savedChangesPopup.Owner    = MainWindow.Instance;
            // ShowDialog blocks until the user closes the popup, and only then is the guard
            // released.
            _savedChangesPopup.ShowDialog();

            _savedChangesPopup = null;
        }
        //-------------------------------------------------
        private void SendSaveRequest()
        {
            // Second request of the exchange, carrying the edited details.
            bool bSent = CSEngine.Instance.UpdateUserAccount(_dataToSet);

            // On a failed send _isSubmittedOnce stays false, so no reply is counted for it.
            if (!bSent)
            {
                ErrorMessage.Visibility = Visibility.Visible;
                ErrorMessage.Text       = "Unable to save changes. Please try again.";
                return;
            }
            else
            {
                _isSubmittedOnce = true;
            }

            Mouse.OverrideCursor = Cursors.Wait;
        }
        //-------------------------------------------------
        private void UpdateUserDataOnSuccess(string data)
        {
            // The reply is matched to a stored user by its UserKey; without a match the config is
            // still saved and the menu refreshed.
            UserData newUserData = UserData.ProcessUserData(data);

            var userConfig = ServerConfig.Instance.GetCurrentUser(newUserData.UserKey);
            if (userConfig != null)
            {
                userConfig.UserData = newUserData;
                userConfig.Email = newUserData.Email;
            }

            new ServerConfigLoader().Save();

            VideoFeedPage.Instance.mainMenuControl.UpdateUserInfo();
        }
        //-------------------------------------------------
        private string Validate(InputField field)
        {
            // Any validation hides the general error line left from an earlier attempt.
            ErrorMessage.Visibility = Visibility.Hidden;

            // Outside a submit or an email-in-use reply no message is returned, so fields show no
            // errors while typing.
            if (_bSubmitButton || _isEmailInUse)
            {
                if (field == FNameInput)
                {
                    return UserSettingsValidator.ValidateFirstName(FNameInput);
                }

                if (field == SNameInput)
                {
                    return UserSettingsValidator.ValidateSecondName(SNameInput);
                }

                if (field == CompanyInput)
                {
                    return UserSettingsValidator.ValidateCompany(CompanyInput);
                }

                if (field == PositionInput)
                {
                    return UserSettingsValidator.ValidatePosition(PositionInput);
                }

                if (field == EmailInput)
                {
                    string result = UserSettingsValidator.ValidateEmail(EmailInput, _isEmailInUse);
                    // The in-use flag is used once; the next validation checks the email normally.
                    _isEmailInUse = false;

                    return result;
                }

                if (field == MobileInput)
                {
                    return UserSettingsValidator.ValidateMobileNumber(MobileInput);
                }
            }

            return null;
        }
        //-------------------------------------------------
        private void ShowConfirmationPopup()
        {
            // The ValidatePassword callback sends the password request while the dialog is open;
            // only a true DialogResult builds the payload.
            Windows.GenericPopup popup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.PASSWORD);
            popup.Question                   = "Confirm Changes";
            popup.Message                    = "Password required to make changes to Personal Information.";
            popup.Owner                      = MainWindow.Instance;
            popup.PasswordInput.Tag          = "";
            popup.ValidatePassword          += ValidatePassword;
            popup.ShowDialog();

            if (popup.DialogResult.HasValue)
            {
                if (popup.DialogResult.Value)
                {
                    // The payload lists first name, last name, GetDate's date, formatted phone,
                    // lower-cased email, company, position and the password twice, joined with
                    // "_:_".
                    string company  = CompanyInput.Text.Trim();
                    string position = PositionInput.Text.Trim();
                    
                    // An empty company or position is sent as a fixed default string, which
                    // UpdateUserData turns back into an empty field.
                    if (string.IsNullOrEmpty(company))
                    {
                        company = "ExampleCompanyName";
                    }
                    if (string.IsNullOrEmpty(position))
                    {
                        position = "ExamplePositionName";
                    }

                    // Send message change account
                    _dataToSet = FNameInput.Text.Trim() + "_:_" +
                                SNameInput.Text.Trim() + "_:_" +
                                GetDate() + "_:_" +
                                Utils.FormatPhoneNumber(MobileInput.Text) + "_:_" +
                                EmailInput.Text.ToLower().Trim() + "_:_" +
                                company.Trim() + "_:_" +
                                position.Trim() + "_:_" +
                                popup.PasswordInput.Password + "_:_" +
                                popup.PasswordInput.Password;
                }
            }

            // The callback is detached once the dialog closes, whatever its result.
            popup.ValidatePassword -= ValidatePassword;
            // Re-arms the connection error popup for the exchange that follows.
            _hasUserClosedConnectionError = true;
        }
        //-------------------------------------------------
        private string ValidatePassword(PasswordBox thisField)
        {
            // The first request carries the stored, unchanged details with the typed password; its
            // reply decides between the password error and SendSaveRequest.
            string credentialsData = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey).UserData.ToUserDataString(thisField.Password, thisField.Password);

            bool bOk = CSEngine.Instance.UpdateUserAccount(credentialsData);

            // The returned text goes back to the popup as its error message.
            if (!bOk)
            {
                return "Invalid password entered.";
            }

            // Starts a new exchange at 0, so the reply to this request raises the counter to 1.
            _receiveCounter = 0;
            _isSubmittedOnce = true;
            Mouse.OverrideCursor = Cursors.Wait;

            return null;
        }
        //-------------------------------------------------
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Lets Validate return real messages for this pass only.
            _bSubmitButton = true;

            bool bValid = true;

            // Each check runs before && so every field shows its error, not just the first invalid
            // one.
            bValid = FNameInput.ValidateInput() && bValid;
            bValid = SNameInput.ValidateInput() && bValid;
            bValid = CheckDOB()                 && bValid;

            bValid = CompanyInput.ValidateInput() && bValid;
            bValid = PositionInput.ValidateInput() && bValid;

            bValid = EmailInput.ValidateInput() && bValid;
            bValid = MobileInput.ValidateInput() && bValid;

            if (bValid)
            {
                ShowConfirmationPopup();
            }

            _bSubmitButton = false;
        }
        //-------------------------------------------------
        private void MobileInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;
            int currentCaretIndex = textbox.CaretIndex;
            // Only the first change in the event is examined.
            TextChange change = e.Changes.ElementAt(0);

            if (change.AddedLength > 0)
            {
                // Example: typing 4 into an empty box gives "+4" with the caret moved from 1 to 2;
                // setting Text raises TextChanged again, but the '+' is then present so nothing
                // more is inserted.
                if (textbox.Text[0] != '+')
                {
                    textbox.Text = textbox.Text.Insert(0, "+");
                    textbox.CaretIndex = currentCaretIndex + 1;
                }
            }
        }
        //-------------------------------------------------
        private bool CheckDOB()
        {
            string day   = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year  = (string)YearComboBox.SelectedItem;

            // ValidateDOB returns an empty string for an acceptable date, otherwise the message
            // shown under the combos.
            string sResult = UserSettingsValidator.ValidateDOB(day, month, year);

            if (sResult.Length == 0)
            {
                DOBErrorMessage.Visibility = Visibility.Hidden;    // This is so it takes up space but isn't visible
                return true;
            }
            else
            {
                DOBErrorMessage.Text = sResult;
                DOBErrorMessage.Visibility = Visibility.Visible;
            }

            return false;
        }
        //-------------------------------------------------
        private string GetDate()
        {
            string day   = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year  = (string)YearComboBox.SelectedItem;

            // All three headers mean no date was given, sent as 1900-01-01; UpdateDateOfBirth maps
            // that date back to the headers.
            if (!(day == "Day" && month == "Month" && year == "Year"))
            {
                // Months are abbreviated names parsed with the current culture; e.g. "12", "Mar",
                // "1985" becomes 1985-03-12.
                int monthNumber = DateTime.ParseExact(month, "MMM",
                    System.Globalization.CultureInfo.CurrentCulture).Month;

                DateTime date = new DateTime(int.Parse(year), monthNumber, int.Parse(day));

                return date.ToString("yyyy-MM-dd");
            }

            return "1900-01-01";
        }
        //-------------------------------------------------
        public override void EnableMenuItem()
        {
            // Runs each time the item is shown: clears errors and flags, reloads the stored user
            // and resubscribes.
            _isEmailInUse = false;

            DayComboBox.SelectedIndex   = 0;
            MonthComboBox.SelectedIndex = 0;
            YearComboBox.SelectedIndex  = 0;

            DOBErrorMessage.Visibility = Visibility.Hidden;

            FNameInput.Reset();
            SNameInput.Reset();
            CompanyInput.Reset();
            PositionInput.Reset();
            EmailInput.Reset();
            MobileInput.Reset();

            ErrorMessage.Visibility = Visibility.Hidden;

            UpdateUserData();

            _hasUserClosedConnectionError = false;

            // Removing before adding keeps a single subscription when the item is enabled more
            // than once.
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;

            _dataToSet = "";
            _receiveCounter = 0;
            DOBErrorMessage.Visibility = Visibility.Hidden;
        }
        //-------------------------------------------------
        public override void DisableMenuItem()
        {
            base.DisableMenuItem();

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
            // Clears any wait cursor left by an unanswered request.
            Mouse.OverrideCursor = null;
        }
        //-------------------------------------------------
        private void UpdateUserData()
        {
            // Fills the fields from the current user's stored details; with no UserData the fields
            // are left as reset.
            UserData userData = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey).UserData;
            
            if (userData == null)
            {
                return;
            }

            FNameInput.Text = userData.FirstName;
            SNameInput.Text = userData.LastName;
            UpdateDateOfBirth(userData.Dob);
            MobileInput.Text = userData.PhoneNumber;
            EmailInput.Text = userData.Email;

            string company  = userData.Company;
            string position = userData.Position;

            // The fixed default strings sent for an empty company or position are shown as empty
            // fields.
            if (company == "ExampleCompanyName") { company = "";}
            if (position == "ExamplePositionName"){ position = "";}

            CompanyInput.Text  = company;
            PositionInput.Text = position;
        }
        //-------------------------------------------------
        private void UpdateDateOfBirth(string dob)
        {
            // Dob is parsed as yyyy-MM-dd; 1900-01-01 means no date and selects the headers.
            var date = DateTime.ParseExact(dob, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.CurrentCulture);

            if (date.Day == 01 && date.Month == 01 && date.Year == 1900)
            {
                DayComboBox.SelectedItem   = "Day";
                MonthComboBox.SelectedItem = "Month";
                YearComboBox.SelectedItem  = "Year";
            }
            else
            {
                // Index n is taken as day n, so the 12th selects index 12.
                DayComboBox.SelectedIndex = date.Day;

                // The year is only shown if the year list contains it; otherwise a warning is
                // logged and the header shown.
                if (((ObservableCollection<string>)this.YearComboBox.ItemsSource).Where(i => i == date.Year.ToString()).ToList().Count > 0)
                {
                    YearComboBox.Text = date.Year.ToString();
                }
                else
                {
                    CSLogger.Instance.Warn("User age outside of boundaries.");
                    YearComboBox.Text = "Year";
                }

                MonthComboBox.Text = date.ToString("MMM");
            }
        }
        //-------------------------------------------------
        private void UpdateDaysSelection(string strDay, int year, int month)
        {
            // Rebuilds the day list for the month and keeps the chosen day if it still exists,
            // else clamps it; e.g. day 31 with February 2001 gives 28 days and index 28.
            int daysInMonth = DateTime.DaysInMonth(year, month);
            UserSettingsValidator.AddDays(DayComboBox, daysInMonth);

            if (strDay != "Day")
            {
                int iDay = int.Parse(strDay);

                if (iDay <= daysInMonth)
                {
                    DayComboBox.SelectedIndex = iDay;
                }
                else
                {
                    DayComboBox.SelectedIndex = daysInMonth;
                }
            }
            else
            {
                DayComboBox.SelectedIndex = 0;
            }
        }
        //-------------------------------------------------
        // event handler
        private void YearComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string day   = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year  = (string)YearComboBox.SelectedItem;

            // Nothing changes until a month is picked; with no year, 2000 is used, a leap year, so
            // February offers 29 days.
            if (!month.Equals("Month"))
            {
                int iMonth = DateTime.ParseExact(month, "MMM",
                    System.Globalization.CultureInfo.CurrentCulture).Month;

                if (year.Equals("Year"))
                {
                    UpdateDaysSelection(day, 2000, iMonth);
                }
                else
                {
                    int iYear = int.Parse(year);
                    UpdateDaysSelection(day, iYear, iMonth);
                }
            }
        }
        //-------------------------------------------------
        // event handler
        private void MonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string day   = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year  = (string)YearComboBox.SelectedItem;

            // Same update as the year handler, since either choice can change how many days the
            // month has.
            if (!month.Equals("Month"))
            {
                var iMonth = DateTime.ParseExact(month, "MMM",
                    System.Globalization.CultureInfo.CurrentCulture).Month;

                if (year.Equals("Year"))
                {
                    UpdateDaysSelection(day, 2000, iMonth);
                }
                else
                {
                    int iYear = int.Parse(year);
                    UpdateDaysSelection(day, iYear, iMonth);
                }
            }
        }
        //-------------------------------------------------
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the submit button leads to Confirm_Click.
            if (sender == SubmitButton)
            {
                Confirm_Click(sender, e);
            }
        }
    }
}
//---------------------------------------------------------------
