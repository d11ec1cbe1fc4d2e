/*
 * Binds this device to a software key for the signed-in user, either by picking a key from a
 * server-supplied list or by typing a device name and a key. EnablePage subscribes GetLoginInfo to
 * the engine's message event, asks for the key list and starts a background loop that asks again
 * every ten seconds while the list view is shown; DisablePage stops that loop and unsubscribes.
 * Incoming messages are routed by shape to text or JSON handlers, which mostly queue control
 * changes onto a shared Action. Activation sends a REGISTER_KEY message recorded in _sendModel,
 * and a success reply stores the serial, name and key and moves to the video feed page.
 */
using FenraNor.CustomControls;
using FenraNor.Pages;
using FenraNor.Utilities;
using FenraNorLib;
using FenraNorLib.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace FenraNor.Pages
{
    /// <summary>
    /// Interaction logic for AccountSettings.xaml
    /// </summary>
    public partial class AccountSettings : CustomPage
    {
        /// <summary>
        /// Created once when the type loads; the private constructor means every caller shares this
        /// page and its fields, so EnablePage resets state each time the page is shown.
        /// </summary>
        protected static AccountSettings _instance = new AccountSettings();

        public static AccountSettings Instance => _instance;

        /// <summary>
        /// Default view over _keys, bound to the list box; Refresh on it re-reads items after
        /// changes made to them in place, such as State, Group or Name.
        /// </summary>
        public ICollectionView KeysList
        {
            get { return CollectionViewSource.GetDefaultView(_keys); }
        }

        /// <summary>
        /// Kept as the same instance for the page's lifetime; RefreshCollection merges server lists
        /// into it so rows whose key matches keep their item objects.
        /// </summary>
        private readonly ObservableCollection<SoftwareKeyModel> _keys = new ObservableCollection<SoftwareKeyModel>();

        /// <summary>
        /// True only while the ActivateButton1 branch runs its two ValidateInput calls, which lets
        /// Validate report errors for a submit the user started.
        /// </summary>
        private bool _submitButton;
        /// <summary>
        /// Set when an activation request is sent; a LOG_SUCCESS reply then resends the activation,
        /// and ASI or AUTH_IN_USE replies clear it.
        /// </summary>
        private bool _submittedOnce;

        /// <summary>
        /// Server verdicts on the key; while either is set Validate lets errors through, and both
        /// are cleared after the key field validates once, so each verdict shows only on the next
        /// validation.
        /// </summary>
        private bool _isKeyInvalid;
        private bool _isKeyInUse;

        /// <summary>
        /// Re-entrancy guard: setting SoftKeyInput.Text inside the TextChanged handler raises
        /// TextChanged again, and this flag makes that nested call return at once.
        /// </summary>
        private bool _isKeyBeingModified;
        /// <summary>
        /// Name and key of the last activation sent; ActivateAccount() with no arguments resends it
        /// after a login, and REG_SUCCESS reads it to save the device name and key.
        /// </summary>
        private SoftwareKeyModel _sendModel;
        private Task _queryTask;
        /// <summary>
        /// Stop flag for the polling loop; DisablePage clears it and then waits on _queryTask.
        /// </summary>
        private bool _isQueryRunning;
        /// <summary>
        /// Mirrors the list view's visibility for the polling thread, which cannot read controls.
        /// </summary>
        private volatile bool _isListView;

        /// <summary>
        /// Wires both input fields to the shared Validate callback and binds the list box to the
        /// keys view; server messages are subscribed in EnablePage, not here.
        /// </summary>
        private AccountSettings()
        {
            InitializeComponent();

            DeviceNameInput.Validate += Validate;
            SoftKeyInput.Validate += Validate;
            SoftKeyInput.TextChanged += SoftKeyInput_TextChanged;

            KeysListBox.ItemsSource = KeysList;
        }

        /// <summary>
        /// Finalizer that detaches the handlers attached in the constructor and in EnablePage.
        /// </summary>
        ~AccountSettings()
        {
            DeviceNameInput.Validate -= Validate;
            SoftKeyInput.Validate -= Validate;
            SoftKeyInput.TextChanged -= SoftKeyInput_TextChanged;

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// Reformats the key field into groups of four joined by hyphens, at most 19 characters.
        /// Example: typing a fifth character after "abcd" gives "abcde"; no hyphens to strip, a
        /// hyphen goes in at index 4 giving "abcd-e", and since the caret was at the end (5 of 5)
        /// it moves to the new end, 6.
        /// </summary>
        private void SoftKeyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isKeyBeingModified)
            {
                return;
            }

            _isKeyBeingModified = true;

            string text = SoftKeyInput.Text;
            int len = text.Length;
            int caretIndex = SoftKeyInput.textBox.CaretIndex;
            // Only the first change is examined, so a paste or replace arriving as one change is
            // treated like a single edit.
            TextChange change = e.Changes.ElementAt(0);

            // Positions of the hyphens in the "xxxx-xxxx-xxxx-xxxx" layout; 19 is 16 characters
            // plus three hyphens.
            int[] delimiters = new int[] { 4, 9, 14 }; // indxes of the delimiters

            // Deleting a hyphen alone would be undone by reformatting, so when a removal happens
            // at a hyphen position the character now there is removed as well. Example: backspace
            // over the hyphen in "abcd-efgh" leaves "abcdefgh" at offset 4; 'e' is removed, giving
            // "abcdfgh" and then "abcd-fgh".
            if (change.RemovedLength > 0
                && delimiters.Any(delim => delim == change.Offset)
                && change.Offset < text.Length)
            {
                text = text.Remove(change.Offset, 1);
            }

            //remove all existing hyphens so we can process our insert//replace logic properly
            if (text.Length > 0)
            {
                // Stripping and re-inserting makes the result independent of where the edit
                // happened; characters after the edit shift to fill each group.
                text = text.Replace("-", "");
            }

            //insert hyphens
            for (int i = 0; i < delimiters.Length; i++)
            {
                // A hyphen is added only when characters follow its position, so "abcd" gets no
                // trailing hyphen.
                if (text.Length > delimiters[i])
                {
                    text = text.Insert(delimiters[i], "-");
                }
            }

            //trim to max length (19)
            if (text.Length > 19)
            {
                // A 20-character key pasted without hyphens becomes 23 characters after the
                // inserts and is cut back to 19, losing its last character.
                text = text.Substring(0, 19);
            }

            // Raises TextChanged again, which the guard above turns into a no-op.
            SoftKeyInput.Text = text;

            // the delimiters are hardcoded for the time being
            if (caretIndex == len)
            {
                // The caret was at the end before reformatting, so it goes to the end of the new
                // text, which may have grown by a hyphen.
                SoftKeyInput.CaretIndex = SoftKeyInput.Text.Length;
            }
            else if (change.RemovedLength > 0
                && delimiters.Any(delim => delim + 1 == caretIndex))
            {
                // When a deletion leaves the caret just past a hyphen position, it moves back one
                // place.
                SoftKeyInput.CaretIndex = caretIndex - 1;
            }
            else if (change.AddedLength > 0
                && delimiters.Any(delim => delim + 1 == caretIndex))
            {
                // When typing leaves the caret just past a hyphen position, it moves forward one
                // so it lands after the inserted hyphen.
                SoftKeyInput.CaretIndex = caretIndex + 1;
            }
            else
            {
                // In all other cases the caret keeps its index from before the reformat.
                SoftKeyInput.CaretIndex = caretIndex;
            }

            _isKeyBeingModified = false;
        }

        /// <summary>
        /// Validate callback for both input fields; returns an error message or null. Errors are
        /// held back unless a submit is running or the server has flagged the key, so fields are
        /// not marked before the user acts.
        /// </summary>
        private string Validate(InputField field)
        {
            // The page-level error banner is hidden whenever any field validates.
            this.ErrorMessage.Visibility = Visibility.Collapsed;
            // if the button is pressed or the key validated is false
            // this mechanism is set to block the user from seeing a bunch
            // of angry red input fields before doing something
            if (!_submitButton && !_isKeyInvalid && !_isKeyInUse)
            {
                return null;
            }

            if (field == DeviceNameInput)
            {
                return UserSettingsValidator.ValidateDeviceName(DeviceNameInput);
            }
            else if (field == SoftKeyInput)
            {
                // The validator gets the server flags so it can report an invalid or in-use key;
                // they are cleared right after, so later validations show no such error until a
                // new reply sets them.
                var msg = UserSettingsValidator.ValidateSoftwareKey(SoftKeyInput, _isKeyInvalid, _isKeyInUse);
                _isKeyInvalid = false;
                _isKeyInUse = false;
                return msg;
            }

            return null;
        }

        /// <summary>
        /// Shows the page, clears both fields and flags, subscribes to engine messages, switches to
        /// the list view with an empty list and a disabled activate button, then requests keys and
        /// starts polling.
        /// </summary>
        public override void EnablePage()
        {
            MainWindow.Instance.Content = AccountSettings.Instance;

            DeviceNameInput.Reset();
            SoftKeyInput.Reset();

            _isKeyInUse = false;
            _isKeyInvalid = false;

            this.ErrorMessage.Visibility = Visibility.Collapsed;

            CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;

            ToggleViews(true);
            // Empties the collection so keys from an earlier visit are not shown before the new
            // reply arrives.
            RefreshCollection(_keys, null);
            ActivateButton.IsEnabled = false;

            // Dropping the previous request means a later LOG_SUCCESS cannot resend an activation
            // from an earlier visit, because ActivateAccount() returns when this is null.
            _sendModel = null;
            ServerProtocol.RequestSoftwareKeys();
            // Does nothing if a polling task already exists.
            StartQuery();
        }

        /// <summary>
        /// Stops polling and blocks until the task exits, which can take up to one 500 ms delay;
        /// clears any wait cursor from a pending activation and detaches from engine messages.
        /// </summary>
        public override void DisablePage()
        {
            _isQueryRunning = false;
            _queryTask?.Wait();
            // Cleared so the next EnablePage starts a fresh task.
            _queryTask = null;
            Mouse.OverrideCursor = null;

            CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
        }

        /// <summary>
        /// Starts one background loop that wakes every 500 ms and, while the list view is shown,
        /// requests keys again once more than ten seconds have passed since the last request. The
        /// first poll therefore comes about ten seconds after start; the request sent in EnablePage
        /// covers the gap. Replies arrive through the message event, not here.
        /// </summary>
        private void StartQuery()
        {
            if (_queryTask != null)
            {
                return;
            }

            _isQueryRunning = true;
            _queryTask = Task.Run(() =>
            {
                try
                {
                    DateTime last = DateTime.Now;

                    while (_isQueryRunning)
                    {
                        Task.Delay(500).Wait();

                        // Rechecked after each sleep so a stop during the delay sends no further
                        // request.
                        if (!_isQueryRunning)
                        {
                            break;
                        }

                        if (_isListView)
                        {
                            // True when last is more than ten seconds in the past. Example: with
                            // last set at t=0, the first true test is the tick at about 10 to 10.5
                            // seconds.
                            if (last < DateTime.Now.AddSeconds(-10))
                            {
                                ServerProtocol.RequestSoftwareKeys();
                                last = DateTime.Now;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Marks the key as in use and revalidates the field so the validator shows that error; an
        /// empty field is first filled with the current user's stored key, so the error refers to
        /// an actual key.
        /// </summary>
        public void SetKeyInUse()
        {
            if (this.SoftKeyInput.Text == "")
            {
                var user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                if (user != null)
                {
                    this.SoftKeyInput.Text = user.SoftwareKey;
                }
            }

            _isKeyInUse = true;
            this.SoftKeyInput.ValidateInput();
        }

        /// <summary>
        /// Handles client-side connection notices sent as comma-separated text whose first token is
        /// the kind. Control changes are only appended to uiAction, not made here.
        /// </summary>
        private void ProcessClientMessage(string message, ref Action uiAction)
        {
            var tokens = message.Split(',');
            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "CONNECT_ERROR")
            {
                // Connection failure: the server is marked not ready and the error banner shows
                // the server's text or a default message.
                uiAction += () =>
                {
                    MainWindow.Instance.ServerState = ServerState.NotReady;

                    if (_submittedOnce)
                    {
                        this.Button_Click(null, null);
                    }

                    if (tokens.Length > 1)
                    {
                        // Only the second token is shown, so text after a further comma is
                        // dropped. Example: "CONNECT_ERROR,Timed out, retry" shows "Timed out".
                        this.ErrorMessage.Text = tokens[1];
                    }
                    else
                    {
                        this.ErrorMessage.Text = "Connection to server failed.";
                    }

                    this.ErrorMessage.Visibility = Visibility.Visible;
                };
            }
            else if (tokens[0] == "CONNECTING")
            {
                uiAction += () =>
                {
                    MainWindow.Instance.ServerState = ServerState.Connecting;
                    this.HideErrorMessage();
                };
            }
        }

        /// <summary>
        /// Handles the plain-text server format: comma-separated tokens where the first names the
        /// message. Most replies queue their work onto uiAction; the LOG_SUCCESS branch also
        /// updates user data and may request keys on the calling thread.
        /// </summary>
        private void ProcessServerMessage(string message, ref Action uiAction)
        {
            var tokens = message.Split(',');
            if (tokens.Length == 0)
            {
                return;
            }

            if (tokens[0] == "AUTH_IN_USE")
            {
                // The key is already in use: the pending submit ends, the wait cursor clears and
                // the key field shows the in-use error.
                uiAction += () =>
                {
                    this._submittedOnce = false;
                    Mouse.OverrideCursor = null;
                    this.SetKeyInUse();
                };
            }
            else if (tokens[0] == "KILL_SWITCH")
            {
            }
            else if (tokens[0] == "ATR")
            {
                // ATR needs four tokens (kind, sub-kind, result, value); shorter messages are
                // ignored.
                if (tokens.Length < 4)
                {
                    return;
                }

                uiAction += () =>
                {
                    this.HideErrorMessage();

                    // Only ASI replies are acted on, and each ends the pending submit. KEY_INVALID
                    // marks the key field, REG_SUCCESS completes registration, and the cursor
                    // resets for any ASI result.
                    if (tokens[1] == "ASI")
                    {
                        this._submittedOnce = false;

                        if (tokens[2] == "KEY_INVALID")
                        {
                            this._isKeyInvalid = true;
                            this.SoftKeyInput.ValidateInput();
                        }
                        else if (tokens[2] == "REG_SUCCESS")
                        {
                            // The fourth token is stored as the serial; the name and key come from
                            // _sendModel, the request this reply answers, or empty strings if none
                            // is recorded.
                            DataManager.Instance.Serial = tokens[3];
                            DataManager.Instance.DeviceName = _sendModel?.Name ?? "";

                            var user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                            if (user != null)
                            {
                                // The key is written to the current user's config and saved
                                // through a new ServerConfigLoader; then this page is disabled,
                                // which stops polling, and the video feed page is shown.
                                user.SoftwareKey = _sendModel?.SoftwareKey ?? "";
                                var loader = new ServerConfigLoader();
                                loader.Save();
                            }

                            ((CustomPage)MainWindow.Instance.Content).DisablePage();
                            VideoFeedPage.Instance.EnablePage();
                        }
                        Mouse.OverrideCursor = null;
                    }
                };
            }
            else if (tokens[0] == "AUR")
            {
                // AUR also needs four tokens, and only the ULI sub-kind is handled.
                if (tokens.Length < 4)
                {
                    return;
                }

                if (tokens[1] == "ULI")
                {
                    if (tokens[2] == "LOG_SUCCESS")
                    {
                        // The user's details are kept in memory only, so each sign-in sets them,
                        // as on the login and splash pages.
                        UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                        if (user != null)
                            user.UserData = UserData.ProcessUserData(tokens[3]);

                        // After a login, a pending submit is resent from _sendModel through
                        // ActivateAccount(); otherwise the key list is requested again.
                        if (_submittedOnce)
                        {
                            uiAction += () =>
                            {
                                ActivateAccount();
                            };
                        }
                        else
                        {
                            ServerProtocol.RequestSoftwareKeys();
                        }
                    }
                    else
                    {
                        // Any other ULI result only clears the wait cursor; _submittedOnce stays
                        // as it was.
                        Console.WriteLine("Unable to auth");
                        uiAction += () =>
                        {
                            Mouse.OverrideCursor = null;
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Handles a deserialized JSON server message, looking only at replies whose Reply is 1. An
        /// acc/qry_keys reply with a "keys" entry is read into key models with case-insensitive
        /// property names and queued to update the list; other acc actions are ignored and other
        /// types are written to the console.
        /// </summary>
        private void ProcessServerMessage(ServerMessage message, ref Action uiAction)
        {
            if (message.Reply != 1)
            {
                return;
            }

            var payload = message.Payload;
            if (message.Type == "acc")
            {
                if (message.Action == "qry_keys" && payload != null && payload["keys"] != null)
                {
                    try
                    {
                        var options = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                        };
                        // A malformed keys array throws here and is caught below, leaving the
                        // current list as it is.
                        var list = JsonSerializer.Deserialize<List<SoftwareKeyModel>>(payload["keys"], options);
                        uiAction += () =>
                        {
                            this.UpdateKeysList(list);
                        };
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("JSON Device list exception: {0}", ex.Message);
                    }
                }
            }
            else
            {
                if (payload != null)
                {
                    Console.WriteLine("Msg not processed: " + message.Type + " " + message.Action + " " + message.Error + " " + payload.ToString());
                }
                else
                {
                    Console.WriteLine("Msg not processed: " + message.Type + " " + message.Action + " " + message.Error);
                }
            }
        }

        /// <summary>
        /// The raw text's prefix gives the format; both ENC_JSON and RAW_JSON are deserialized the
        /// same way into a ServerMessage, and any other prefix is dropped.
        /// </summary>
        private void ProcessJsonMessage(string raw, System.Text.Json.Nodes.JsonObject json, ref Action uiAction)
        {
            //ENC_JSON and RAW_JSON are handled the same atm
            if (raw.StartsWith("ENC_JSON") || raw.StartsWith("RAW_JSON"))
            {
                try
                {
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                    };
                    var msg = JsonSerializer.Deserialize<ServerMessage>(json, options);
                    this.ProcessServerMessage(msg, ref uiAction);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("JSON Server message exception: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Handler for the engine's message event, routing by shape. A server_msg that is not an
        /// object or lacks raw or json goes to the text handler; one whose json field is an object
        /// goes to ProcessJsonMessage; one whose json field is anything else is dropped. A
        /// client_msg goes to the client handler.
        /// </summary>
        private void GetLoginInfo(System.Text.Json.Nodes.JsonObject json, ref Action uiAction)
        {
            if (json["server_msg"] != null)
            {
                // need to check deeper for old vs new format
                if (!(json["server_msg"] is System.Text.Json.Nodes.JsonObject)
                    || json["server_msg"]["raw"] == null
                    || json["server_msg"]["json"] == null)
                {
                    this.ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
                }
                else
                {
                    if (json["server_msg"]["json"] is System.Text.Json.Nodes.JsonObject)
                    {
                        this.ProcessJsonMessage(json["server_msg"]["raw"].ToString(),
                                json["server_msg"]["json"].AsObject(),
                                ref uiAction);
                    }
                }
            }
            else if (json["client_msg"] != null)
            {
                this.ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
            }
        }

        private void HideErrorMessage()
        {
            if (this.ErrorMessage.Visibility == Visibility.Visible)
            {
                this.ErrorMessage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shared click handler that branches on the sender. ActivateButton registers the selected
        /// list key under its stored name; ActivateButton1 on the add view validates both fields
        /// first and sends the trimmed name with the key lower-cased. Both set the wait cursor and
        /// mark a submit as pending.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == this.ActivateButton)
            {
                // Acts only while the list view is shown.
                if (this.SelectDeviceParent.Visibility == Visibility.Visible)
                {
                    var model = KeysListBox.SelectedItem as SoftwareKeyModel;
                    if (model == null)
                    {
                        return;
                    }
                    this.ActivateAccount(model.Name, model.SoftwareKey);
                    Mouse.OverrideCursor = Cursors.Wait;
                    this._submittedOnce = true;
                }
            }
            else if (sender == this.GoToAddButton)
            {
                ToggleViews(false);
            }
            else if (sender == this.GoToListButton)
            {
                ToggleViews(true);
            }
            else if (sender == this.ActivateButton1)
            {
                // Set only around the two ValidateInput calls so Validate reports errors for this
                // submit, then cleared.
                this._submitButton = true;

                // Both fields are validated before the results are combined, so each shows its own
                // error; combining with && inside one expression would skip the key check when the
                // name fails.
                var nameValidated = DeviceNameInput.ValidateInput();
                var softKeyValidated = SoftKeyInput.ValidateInput();
                bool allValidated = softKeyValidated && nameValidated;
                if (allValidated)
                {
                    // The name is trimmed and the key sent in lower case with its hyphens kept.
                    this.ActivateAccount(DeviceNameInput.Text.Trim(), SoftKeyInput.Text.ToLower());

                    Mouse.OverrideCursor = Cursors.Wait;
                    this._submittedOnce = true;
                }
                this._submitButton = false;
            }
        }

        /// <summary>
        /// Switches between the list view and the add view and stores the choice in _isListView for
        /// the polling loop, which only polls while the list is shown. Returning to the list clears
        /// the add form and server flags and revalidates the key field, which with no flags shows
        /// no error; leaving it clears the selection, which disables ActivateButton through
        /// SelectionChanged.
        /// </summary>
        private void ToggleViews(bool isListView)
        {
            _isListView = isListView;
            if (isListView)
            {
                this.AddDeviceParent.Visibility = Visibility.Collapsed;
                this.SelectDeviceParent.Visibility = Visibility.Visible;

                this.DeviceNameInput.Reset();
                this.SoftKeyInput.Reset();
                this._isKeyInUse = false;
                this._isKeyInvalid = false;
                this.SoftKeyInput.ValidateInput();
            }
            else
            {
                this.AddDeviceParent.Visibility = Visibility.Visible;
                this.SelectDeviceParent.Visibility = Visibility.Collapsed;
                this.KeysListBox.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Applies a fresh key list while keeping the user's place. It remembers the selected key
        /// and, if that row's name is being edited, the typed text and caret; merges the list into
        /// _keys; then reselects the key and reopens the editor with the saved text. An empty list
        /// clears the collection, hides the button back to the list and switches to the add view.
        /// </summary>
        private void UpdateKeysList(List<SoftwareKeyModel> keys)
        {
            if (keys.Count > 0)
            {
                // Index in the new list of the selected key, matched by SoftwareKey, or -1 when
                // nothing is selected or the key is no longer listed.
                int selectedIndex = this.KeysListBox.SelectedItem != null
                    ? keys.FindIndex(x => x.SoftwareKey == (this.KeysListBox.SelectedItem as SoftwareKeyModel).SoftwareKey)
                    : -1;

                bool isNameEdited = false;
                string editedName = "";
                int editedCaret = 0;
                if (selectedIndex != -1)
                {
                    ListBoxItem listBoxItem = (ListBoxItem)KeysListBox.ItemContainerGenerator.ContainerFromItem(KeysListBox.SelectedItem);
                    if (listBoxItem != null)
                    {
                        StackPanel selectNameParent = listBoxItem.FindDescendantByName<StackPanel>("SelectNameParent");
                        // A collapsed SelectNameParent means the row is in edit mode
                        // (EditField_Click collapses it), so the unsaved name and caret are
                        // captured before the refresh.
                        if (selectNameParent != null
                            && selectNameParent.Visibility == Visibility.Collapsed)
                        {
                            isNameEdited = true;
                            TextBox nameTB = listBoxItem.FindDescendantByName<TextBox>("NameTextBox");
                            editedName = nameTB.Text;
                            editedCaret = nameTB.CaretIndex;
                        }
                    }
                }

                RefreshCollection(_keys, keys);

                if (selectedIndex != -1)
                {
                    // Reselects by key from _keys, because merged rows keep their existing objects
                    // rather than the ones in keys.
                    KeysListBox.SelectedItem = _keys.FirstOrDefault(x => x.SoftwareKey == keys[selectedIndex].SoftwareKey);

                    var model = KeysListBox.SelectedItem as SoftwareKeyModel;
                    // A selected key whose State became 1 is deselected, which also disables
                    // ActivateButton.
                    if (model == null
                        || model.State == 1)
                    {
                        KeysListBox.SelectedIndex = -1;
                    }
                    else if (isNameEdited)
                    {
                        Button? editButton = null;

                        if (selectedIndex != -1)
                        {
                            ListBoxItem listBoxItem = (ListBoxItem)KeysListBox.ItemContainerGenerator.ContainerFromItem(KeysListBox.SelectedItem);
                            if (listBoxItem != null)
                            {
                                // Applying the template makes the row's named parts available
                                // before they are searched.
                                listBoxItem.ApplyTemplate();
                                editButton = listBoxItem.FindDescendantByName<Button>("EditField");
                                if (editButton != null)
                                {
                                    var nameTB = listBoxItem.FindDescendantByName<TextBox>("NameTextBox");
                                    // Edit mode is reopened through the same handler the edit
                                    // button uses; that handler fills the box from the model's
                                    // name, so the captured text and caret are written back after
                                    // it.
                                    this.EditField_Click(editButton, null);
                                    nameTB.Text = editedName;
                                    nameTB.CaretIndex = editedCaret;
                                }
                            }
                        }
                    }
                }
                // With keys present the list view is reachable; if it is showing, the add form is
                // cleared.
                this.GoToListButton.Visibility = Visibility.Visible;
                if (this.SelectDeviceParent.Visibility == Visibility.Visible)
                {
                    this.DeviceNameInput.Reset();
                    this.SoftKeyInput.Reset();
                }
            }
            else
            {
                RefreshCollection(_keys, null);
                this.GoToListButton.Visibility = Visibility.Collapsed;
                this.ToggleViews(false);
            }
        }

        /// <summary>
        /// Opens a fixed web link through Utils.NavigateToLink.
        /// </summary>
        private void NoKeyButton_Click(object sender, RoutedEventArgs e)
        {
            Utils.NavigateToLink("https://www.devicevendor.example/contact-2");
        }

        /// <summary>
        /// Signs out: clears the remembered user key and saves the config, swaps to the login page,
        /// then restarts the engine with ForceClose followed by Setup.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ServerConfig.Instance.RememberMeUserKey = "";
            var loader = new ServerConfigLoader();
            loader.Save();

            ((CustomPage)MainWindow.Instance.Content).DisablePage();
            LoginPage.Instance.EnablePage();
            CSEngine.Instance.ForceClose();
            CSEngine.Instance.Setup();
        }

        /// <summary>
        /// Puts a row into name-edit mode: hides the StackPanel holding the button, shows
        /// EditNameParent inside the row's ViewParent, fills NameTextBox from the row's model and
        /// focuses it with the caret at the end. UpdateKeysList also calls it, passing a null event
        /// argument.
        /// </summary>
        private void EditField_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }

            if (button.Parent is StackPanel stackPanel)
            {
                stackPanel.Visibility = Visibility.Collapsed;

                var viewParent = stackPanel.FindParentByName<Border>("ViewParent");
                if (viewParent == null)
                {
                    return;
                }

                var editNameParent = viewParent.FindDescendantByName<Border>("EditNameParent");
                if (editNameParent != null)
                {
                    editNameParent.Visibility = Visibility.Visible;
                    var textBox = editNameParent.FindDescendantByName<TextBox>("NameTextBox");
                    if (textBox != null)
                    {
                        // The box is filled from the row that holds the button.
                        textBox.Text = ((SoftwareKeyModel)button.DataContext).Name;
                        textBox.CaretIndex = textBox.Text.Length;

                        Keyboard.Focus(textBox);
                        FocusManager.SetFocusedElement(textBox, null);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves edit mode without saving: the view panel returns and the row's error text is
        /// cleared, leaving the model's name untouched.
        /// </summary>
        private void StopEditButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
            {
                return;
            }

            if (!GetVisualElements(button,
                    out var viewParent,
                    out var editNameParent,
                    out var selectNameParent,
                    out var errorMessage)
                )
            {
                return;
            }

            selectNameParent.Visibility = Visibility.Visible;
            editNameParent.Visibility = Visibility.Collapsed;
            errorMessage.Text = "";
            errorMessage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Lets only letters and digits be typed into a name box; spaces and punctuation are
        /// blocked.
        /// </summary>
        private void NameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsLetter(e.Text, 0)
                && !char.IsNumber(e.Text, 0))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Merges list into collection by SoftwareKey instead of replacing it: new keys are
        /// appended, existing items keep their object and Name but take State and Group, and items
        /// missing from list are removed. A null list empties the collection. Example: collection
        /// {A,B} and list {B',C} update B from B', append C and remove A, leaving {B,C}.
        /// </summary>
        private void RefreshCollection(
            ObservableCollection<SoftwareKeyModel> collection,
            List<SoftwareKeyModel>? list)
        {
            if (list == null)
            {
                collection.Clear();
                this.KeysList.Refresh();
                return;
            }

            foreach (var item in list)
            {
                SoftwareKeyModel? existing = collection.FirstOrDefault(searchItem => item.SoftwareKey == searchItem.SoftwareKey);

                if (existing == null)
                {
                    collection.Add(item);
                }
                else
                {
                    int idx = collection.IndexOf(existing);
                    if (idx != -1)
                    {
                        // Name is not copied, so a name edited locally survives each poll.
                        collection.ElementAt(idx).State = item.State;
                        collection.ElementAt(idx).Group = item.Group;
                    }
                }
            }

            // remove stale items
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps RemoveAt from shifting indexes that are still to be
                // checked.
                if (list.FirstOrDefault(x => x.SoftwareKey == collection[i].SoftwareKey) == null)
                {
                    collection.RemoveAt(i);
                }
            }

            this.KeysList.Refresh();
        }

        /// <summary>
        /// On Enter in a name box, validates the text as a device name. A valid name is trimmed
        /// into the row's model and the row returns to view mode; an invalid one shows its message
        /// under the row and stays in edit mode. Only the local model changes; nothing is sent to
        /// the server here.
        /// </summary>
        private void NameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            if (!GetVisualElements(textBox,
                    out var viewParent,
                    out var editNameParent,
                    out var selectNameParent,
                    out var errorMessage)
                )
            {
                return;
            }

            if (editNameParent != null && selectNameParent != null)
            {
                editNameParent.Visibility = Visibility.Visible;

                var msg = UserSettingsValidator.ValidateDeviceName(textBox);
                // Null or empty from the validator both count as valid.
                if (msg == null || msg == "")
                {
                    editNameParent.Visibility = Visibility.Collapsed;
                    selectNameParent.Visibility = Visibility.Visible;
                    errorMessage.Visibility = Visibility.Collapsed;
                    (textBox.DataContext as SoftwareKeyModel).Name = textBox.Text.Trim();
                    KeysList.Refresh();
                }
                else
                {
                    errorMessage.Text = msg;
                    errorMessage.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Finds a row's parts by walking up to the element named ViewParent and then down to its
        /// named children; returns false if any is missing, so callers skip the row.
        /// </summary>
        private bool GetVisualElements(UIElement element,
            out Border? viewParent,
            out Border? editNameParent,
            out StackPanel? selectNameParent,
            out TextBlock? errorMessage)
        {
            viewParent = element.FindParentByName<Border>("ViewParent");
            editNameParent = viewParent.FindDescendantByName<Border>("EditNameParent");
            selectNameParent = viewParent.FindDescendantByName<StackPanel>("SelectNameParent");
            errorMessage = viewParent.FindDescendantByName<TextBlock>("ErrorMessage");

            if (viewParent == null || editNameParent == null || selectNameParent == null || errorMessage == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ActivateButton is enabled exactly when a row is selected.
        /// </summary>
        private void KeysListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.KeysListBox.SelectedIndex != -1)
            {
                this.ActivateButton.IsEnabled = true;
            }
            else
            {
                this.ActivateButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sends a REGISTER_KEY account message with payload "key,name" and records both in
        /// _sendModel for the reply handlers. Called with no arguments it resends the last recorded
        /// request, or does nothing if none exists. Example: name "Lab1" and key
        /// "abcd-efgh-ijkl-mnop" send "abcd-efgh-ijkl-mnop,Lab1".
        /// </summary>
        private void ActivateAccount(string? name = null, string? key = null)
        {
            if (name == null && key == null)
            {
                if (_sendModel == null)
                {
                    return;
                }
                name = _sendModel.Name;
                key = _sendModel.SoftwareKey;
            }

            _sendModel = new SoftwareKeyModel
            {
                Name = name,
                SoftwareKey = key,
            };

            CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.REGISTER_KEY, key + "," + name);
        }

        /// <summary>
        /// Replaces the default paste in the key field: text is reduced to letters, digits and
        /// hyphens, replaces the whole field with the caret at the end, and the default paste is
        /// cancelled; non-text data is refused. Setting Text raises TextChanged, which regroups it,
        /// so pasting " abcd efgh" ends as "abcd-efgh".
        /// </summary>
        private void SoftKeyInput_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var isText = e.DataObject.GetDataPresent(DataFormats.Text);
            if (isText == true)
            {
                var text = e.DataObject.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrEmpty(text))
                {
                    text = this.RemoveInvalidCharacters(text);
                    (sender as InputField).Text = text;
                    (sender as InputField).CaretIndex = (sender as InputField).Text.Length;
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Removes every character outside a-z, A-Z, 0-9 and the hyphen, including accented letters
        /// and spaces.
        /// </summary>
        private string RemoveInvalidCharacters(string text)
        {
            var pattern = "[^a-zA-Z0-9-]";
            var replacement = string.Empty;
            var regex = new Regex(pattern);
            var result = regex.Replace(text, replacement);
            return result;
        }
    }
}
