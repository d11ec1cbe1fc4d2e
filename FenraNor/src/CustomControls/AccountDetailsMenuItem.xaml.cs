/*
 * Shows the signed-in user's software key, device, group and server address, and lets the user
 * change their password or delete their account, each after a password popup. Requests go out
 * through CSEngine, and replies come back later to GetLoginInfo, which EnableMenuItem subscribes
 * to OnServerMsgEvent and DisableMenuItem and Destroy unsubscribe. Comma-split server replies
 * finish the work: AUR,UPU ends a password change or the delete password check, and AIR ends a
 * deletion by removing the stored user and returning to the login page. UI work is appended to the
 * ref uiAction delegate rather than done inline.
 */
using FenraNor;
using FenraNor.CustomControls;
using FenraNor.Windows;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for AccountDetailsMenuItem.xaml
	/// </summary>
	public partial class AccountDetailsMenuItem : MainMenuItem
	{
		public AccountDetailsMenuItem()
		{
			InitializeComponent();

			// Both inputs validate through Validate, which stays silent until UpdateAccount sets
			// _isSubmitting.
			NewPasswordInput.Validate += Validate;
			ConfirmPasswordInput.Validate += Validate;

			// Hidden until a failed save or an AUR,UPU failure reply shows it.
			ErrorMessage.Visibility = Visibility.Collapsed;
		}
		
		/// <summary>
		/// True only while UpdateAccount runs, so validation errors appear on submit and not while
		/// the user types.
		/// </summary>
		bool _isSubmitting = false;
		/// <summary>
		/// True while a change of password is pending; only then is an AUR,UPU success a saved
		/// change. The delete check sends the same request and leaves it false.
		/// </summary>
		bool _isPasswordChangePending = false;
		bool _isDestroyed = false;
		/// <summary>
		/// Arms the connection error popup: a CONNECT_ERROR shows it only while this is true, and a
		/// popup actually shown clears it; CONNECTING and the end of each button action set it
		/// again, while EnableMenuItem starts it false.
		/// </summary>
		bool _hasUserClosedConnectionError = true;

		public void Destroy()
		{
			// The flag makes Destroy run its unsubscribing once, whether it is called directly or
			// from the finalizer.
			if (!_isDestroyed)
			{
				_isDestroyed = true;
				NewPasswordInput.Validate -= Validate;
				ConfirmPasswordInput.Validate -= Validate;
				CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
			}
		}

		~AccountDetailsMenuItem()
		{
			Destroy();
		}

		private void ProcessClientMessage(string message, ref Action uiAction)
		{
			var values = message.Split(',');
			if (values.Length == 0)
				return;

			// A connection failure clears the wait cursor and drops any pending password change,
			// so a later AUR,UPU success is not taken as a saved change.
			if (values[0] == "CONNECT_ERROR")
			{
				uiAction += () =>
				{
					Mouse.OverrideCursor = null;
					if (_hasUserClosedConnectionError)
					{
						if (ServerMessageParser.ShowServerConnectionError())
							_hasUserClosedConnectionError = false;
					}
					_isPasswordChangePending = false;
				};
			}
			else if (values[0] == "CONNECTING")
			{
				_hasUserClosedConnectionError = true;
			}
			else
			{
				// Any other client message cancels the connection error popup.
				uiAction += ServerMessageParser.CancelServerConnectionError;
			}
		}

		private void ProcessServerMessage(string message, ref Action uiAction)
		{
			string[] tokens = message.Split(',');
			if (tokens.Length == 0)
			{
				return;
			}

			// AUTH_IN_USE and KILL_SWITCH replies are ignored here.
			if ((tokens[0] != "AUTH_IN_USE") && (tokens[0] != "KILL_SWITCH"))
			{
				if (tokens[0] == "AUR")
				{
					// An AUR reply needs at least four tokens, with UPU second and the result
					// third; shorter replies are dropped.
					if (tokens.Length < 4)
					{
						return;
					}
					if (tokens[1] == "UPU")
					{
						uiAction += delegate ()
						{
							// The third token holds the result: PRO_FAIL and PRO_EXISTS are
							// failures, and any other value counts as success of a pending change.
							if (tokens[2] == "PRO_FAIL")
							{
								Mouse.OverrideCursor = null;
								ErrorMessage.Visibility = Visibility.Visible;
								ErrorMessage.Text = "Invalid password entered.";
							}
							else if (tokens[2] == "PRO_EXISTS")
							{
								Mouse.OverrideCursor = null;
								ErrorMessage.Visibility = Visibility.Visible;
								ErrorMessage.Text = "Email address is already in use.";
							}
							else if (_isPasswordChangePending)
							{
								NewPasswordInput.Reset();
								ConfirmPasswordInput.Reset();

								ShowChangesSavedPopup();

								UserConfig currentUser = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
								if (currentUser != null)
								{
									currentUser.Password = CSEngine.Instance.GetEncryptedPassword();

									ServerConfigLoader loader = new ServerConfigLoader();
									loader.Save();
								}
							}
							// Cleared on every outcome, so the reply to a later delete check
							// cannot count as a saved change.
							_isPasswordChangePending = false;
						};
					}
				}
				else if (tokens[0] == "AIR")
				{
					// Three tokens mean the deletion succeeded and four with ERROR as the third
					// token mean it failed; any other shape is ignored.
					if (tokens.Length == 3)
					{
						uiAction += delegate ()
						{
							Mouse.OverrideCursor = null;
							GenericPopup removedPopup = new GenericPopup(GenericPopup.PopupType.OKAY);
							removedPopup.Question = "Account Deleted";
							removedPopup.Message = "The account was deleted successfully. Returning to Login screen.";
							removedPopup.Owner = MainWindow.Instance;
							removedPopup.ShowDialog();
							// Any close of the OK popup that sets a result goes on to remove the
							// local account.
							if (removedPopup.DialogResult.HasValue)
							{
								List<UserConfig> users = ServerConfig.Instance.Users;
								// The user is removed by key, remember-me and group features are
								// cleared, and the config is saved before the page is left.
								users.RemoveAll(u => u.UserKey == MainWindow.Instance.CurrentUserKey);
								ServerConfig.Instance.Users = users;
								ServerConfig.Instance.RememberMeUserKey = "";
								if (ServerConfig.Instance.GroupFeatures != "")
								{
									ServerConfig.Instance.GroupFeatures = "";
								}

								ServerConfigLoader loader = new ServerConfigLoader();
								loader.Save();

								// This item stops receiving messages before the engine is
								// force-closed and set up again for the login page.
								CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
								((FenraNor.Pages.CustomPage)MainWindow.Instance.Content).DisablePage();
								FenraNor.Pages.LoginPage.Instance.EnablePage();
								CSEngine.Instance.ForceClose();
								CSEngine.Instance.Setup();
							}
						};
					}
					else if ((tokens.Length == 4) && (tokens[2] == "ERROR"))
					{
						uiAction += delegate ()
						{
							Mouse.OverrideCursor = null;
							GenericPopup removedErr = new GenericPopup(GenericPopup.PopupType.OKAY);
							removedErr.Question = "Error Occurred";
							removedErr.Message = "Unable to process account removal request. Please try again later or contact support.";
							removedErr.Owner = MainWindow.Instance;
							removedErr.ShowDialog();
						};
					}
				}
			}
		}

		private void GetLoginInfo(JsonObject json, ref Action uiAction)
		{
			// A server_msg that is a JsonObject with both raw and json parts is not parsed here;
			// any other server_msg is parsed as comma text, and in both cases the connection error
			// popup is cancelled.
			if (json["server_msg"] != null)
			{
					if (!(json["server_msg"] is JsonObject) ||
						(json["server_msg"]["raw"] == null) ||
						(json["server_msg"]["json"] == null))
					{
						ProcessServerMessage(json["server_msg"].ToString(), ref uiAction);
					}
					uiAction += ServerMessageParser.CancelServerConnectionError;
			}
			else if (json["client_msg"] != null)
			{
				ProcessClientMessage(json["client_msg"].ToString(), ref uiAction);
			}
		}

		public void ShowChangesSavedPopup()
		{
			Mouse.OverrideCursor = null;
			GenericPopup successPopup = new GenericPopup(GenericPopup.PopupType.OKAY);
			successPopup.Question = "Changes Saved";
			successPopup.Message = "Account & Security details successfully updated.";
			successPopup.Owner = MainWindow.Instance;
			successPopup.ShowDialog();
		}

		public override void EnableMenuItem()
		{
			// With no current user the key stays empty, so the line shows only the device name in
			// parentheses after a space.
			string softwareKey = "";
			UserConfig currentUser = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
			if (currentUser != null)
			{
				softwareKey = currentUser.SoftwareKey;
			}
			SoftwareKeyTextBlock.Text = softwareKey + " (" + FenraNorLib.DataManager.Instance.DeviceName + ")";
			GroupNameTextBlock.Text = FenraNorLib.DataManager.Instance.GroupName;
			ServerIpTextBlock.Text = CSEngine.ServerIp;

			// The connection error popup stays off until a button action or a CONNECTING message
			// re-arms it.
			_hasUserClosedConnectionError = false;
			// Removing before adding leaves a single subscription when the item is enabled again.
			CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
			CSEngine.Instance.OnServerMsgEvent += GetLoginInfo;
			ConfirmPasswordInput.Reset();
			NewPasswordInput.Reset();
			AccountTabControl.SelectedIndex = 0;
		}

		public override void DisableMenuItem()
		{
			base.DisableMenuItem();
			CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
			CSEngine.Instance.OnServerMsgEvent -= GetLoginInfo;
		}

		private void PasswordInput_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Marking the preview handled stops the bubbling MouseWheel event from reaching
			// handlers that skip handled events.
			e.Handled = true;
		}

		#region Input Validation

		/// <summary>
		/// Password check for the delete popup: sends the user data with the entered password in
		/// both password slots. A false return gives the popup an error message; otherwise the wait
		/// cursor shows until the AUR,UPU reply, which saves nothing because
		/// _isPasswordChangePending is false.
		/// </summary>
		private string ValidatePassword(PasswordBox thisField)
		{
			string jsonData = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey).
				UserData.ToUserDataString(thisField.Password, thisField.Password);

			if (!CSEngine.Instance.UpdateUserAccount(jsonData))
			{
				return "Invalid password entered.";
			}
			else
			{
				Mouse.OverrideCursor = Cursors.Wait;
			}
			return null;
		}

		/// <summary>
		/// Returns an error message or null, and null for any other field or while not submitting.
		/// </summary>
		private string Validate(CustomPasswordBox field)
		{
			if (!_isSubmitting)
				return null;

			if (field == NewPasswordInput)
			{
				return UserSettingsValidator.ValidatePassword(NewPasswordInput);
			}
			else if (field == ConfirmPasswordInput)
			{
				return UserSettingsValidator.ValidateConfirmPassword(ConfirmPasswordInput, NewPasswordInput.Password);
			}
			return null;
		}

		#endregion

		#region Buttons

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (sender == UpdateButton)
			{
				UpdateAccount();
			}
			else if (sender == DeleteButton)
			{
				DeleteAccount();
			}
		}

		/// <summary>
		/// The popup is given ValidatePassword as its password check; only a true dialog result
		/// sends DELETE_ACCOUNT, and the AIR reply finishes the deletion.
		/// </summary>
		private void DeleteAccount()
		{
			GenericPopup popup = new GenericPopup(GenericPopup.PopupType.PASSWORD);
			popup.Question = "Delete Account";
			popup.Owner = MainWindow.Instance;
			popup.Message = "Password required to proceed with account deletion.";
			popup.PasswordInput.Tag = "";
			popup.Confirm.Content = "Delete";
			popup.ValidatePassword += ValidatePassword;
			popup.ShowDialog();
			if (popup.DialogResult.HasValue)
			{
				if (popup.DialogResult.Value == true)
				{
					CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.DELETE_ACCOUNT, popup.PasswordInput.Password);
				}
			}
			// Unhooked after the dialog whatever the result, and connection errors are re-armed.
			popup.ValidatePassword -= ValidatePassword;
			_hasUserClosedConnectionError = true;
		}

		private void UpdateAccount()
		{
			UserData userData = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey).UserData;
			_isSubmitting = true;
			// hasError starts true, so with both password fields empty nothing is validated and no
			// popup opens.
			bool hasError = true;
			if (NewPasswordInput.Password.Length > 0 || ConfirmPasswordInput.Password.Length > 0)
			{
				hasError = !NewPasswordInput.ValidateInput();
				// The non-short-circuit | runs the confirm validation even when the new password
				// fails, so both fields show their errors.
				hasError = (!ConfirmPasswordInput.ValidateInput()) | hasError;
			}

			if (!hasError)
			{
				GenericPopup popup = new GenericPopup(GenericPopup.PopupType.PASSWORD);
				popup.Question = "Confirm Changes";
				popup.Owner = MainWindow.Instance;
				popup.Message = "Password required to make changes to Account & Security.";
				popup.PasswordInput.Tag = "";
				popup.ShowDialog();
				if (popup.DialogResult.HasValue)
				{
					if (popup.DialogResult.Value == true && NewPasswordInput.Password.Length > 0)
					{
						// Nine fields joined by _:_, namely the seven profile fields, the new
						// password taken from the confirm field and the current password from the
						// popup, e.g. Ann_:_Lee_:_..._:_newPass_:_oldPass.
						string data = userData.FirstName + "_:_" +
							userData.LastName + "_:_" +
							userData.Dob + "_:_" +
							userData.PhoneNumber + "_:_" +
							userData.Email + "_:_" +
							userData.Company + "_:_" +
							userData.Position + "_:_" +
							ConfirmPasswordInput.Password + "_:_" +
							popup.PasswordInput.Password;
						SaveNewPassword(data);
					}
				}
				popup.ValidatePassword -= ValidatePassword;
			}

			_isSubmitting = false;
			_hasUserClosedConnectionError = true;
		}

		private void SaveNewPassword(string data)
		{
			// A false return shows the error at once; true marks the change pending and shows the
			// wait cursor until the AUR,UPU reply clears it.
			if (!CSEngine.Instance.UpdateUserAccount(data))
			{
				ErrorMessage.Visibility = Visibility.Visible;
				ErrorMessage.Text = "Unable to save changes. Please try again.";
			}
			else
			{
				_isPasswordChangePending = true;
				Mouse.OverrideCursor = Cursors.Wait;
			}
		}

		#endregion
	}
}
