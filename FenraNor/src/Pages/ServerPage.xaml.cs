/*
 * Lets the user choose, add, rename and delete saved server configurations, backed by the list in
 * ServerConfig.Instance.Servers. EnablePage resets the page and mirrors that list into _servers,
 * which the ListBox shows through its default collection view. Activating a server or adding a new
 * id and key both end in SelectServer, which checks the server, saves the config, applies it to
 * the client, restarts the engine and goes back to the login page. Renames and deletes edit the
 * shared config list, save it with ServerConfigLoader and, for deletes, re-sync the list view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FenraNor.CustomControls;
using FenraNor.Utilities;
using FenraNor.Windows;

namespace FenraNor.Pages
{
	public partial class ServerPage : CustomPage
	{
		/// <summary>
		/// Single page object built when the class is first used; EnablePage puts this instance,
		/// not the calling object, into the main window.
		/// </summary>
		protected static ServerPage _instance = new ServerPage();
		public static ServerPage Instance => _instance;
		
		/// <summary>
		/// True only while the add section's activate button is running its checks, so Validate
		/// does real work only then.
		/// </summary>
		private bool _submitButton = false;
		private readonly ObservableCollection<ServerModel> _servers = new ObservableCollection<ServerModel>();

		/// <summary>
		/// Default view over _servers; the ListBox is bound to it and each Refresh call re-reads
		/// the collection.
		/// </summary>
		public ICollectionView ServersList
		{
			get { return CollectionViewSource.GetDefaultView(_servers); }
		}

		public ServerPage()
		{
			InitializeComponent();
			ServerIdInput.Validate += Validate;
			ServerKeyInput.Validate += Validate;
			ServersListBox.ItemsSource = ServersList;
		}

		private bool _isDestroyed = false;
		/// <summary>
		/// Removes the two validation handlers; the flag keeps this from running twice.
		/// </summary>
		~ServerPage()
		{
			if (!_isDestroyed)
			{
				_isDestroyed = true;
				ServerIdInput.Validate -= Validate;
				ServerKeyInput.Validate -= Validate;
			}
		}

		/// <summary>
		/// Resets the page to a known state each time it is shown: login button, hidden error,
		/// empty inputs and a rebuilt list.
		/// </summary>
		public override void EnablePage()
		{
			ShowLoginButton();
			MainWindow.Instance.Content = _instance;
			ErrorMessage.Visibility = Visibility.Collapsed;

			// Emptying the collection first clears the ListBox selection, so UpdateServersList
			// skips its edit-state restore.
			RefreshCollection(_servers, null);

			ActivateButton.IsEnabled = false;

			UpdateServersList();
			ServerIdInput.Reset();
			ServerKeyInput.Reset();

			if (_servers.Count > 0)
			{
				ToggleViews(true);

				// The active server's position in the config list is used as a ListBox position;
				// this lines up because the list was just rebuilt from empty in config-list order.
				int index = ServerConfig.Instance.Servers.FindIndex(x => x.Id == ServerConfig.Instance.Id);
				if (index != -1 && _servers.Count > index)
				{
					ServersListBox.SelectedIndex = index;
				}
			}
		}

		public override void DisablePage()
		{
			// Nothing to do here
		}

		private void ShowLoginButton()
		{
			// No need to show the login button if the app hasn't been activated
			if (!ServerConfig.Instance.IsConfigured)
			{
				LoginButton.Visibility = Visibility.Collapsed;
			}
			else
			{
				LoginButton.Visibility = Visibility.Visible;
			}
		}

		// Return to the login page
		private void LoginButton_Click(object sender, RoutedEventArgs e)
		{
			((CustomPage) MainWindow.Instance.Content).DisablePage();
			LoginPage.Instance.EnablePage();
		}

		/// <summary>
		/// Re-syncs the ListBox with the config list while keeping the selection and any name edit
		/// in progress. With no saved servers it empties the list and switches to the add view.
		/// </summary>
		private void UpdateServersList()
		{
			List<ServerModel> list = ServerConfig.Instance.Servers;

			if (list.Count > 0)
			{
				// Get the selected item
				int selectionIndex = ServersListBox.SelectedItem != null ? list.FindIndex(x => x.Id == ((ServerModel) ServersListBox.SelectedItem).Id) : -1;
				bool wasEditing = false;
				string text = "";
				int caretIndex = 0;

				// Check if we're in name edit mode
				if (selectionIndex != -1)
				{
					// Find the item
					var item = (ListBoxItem) ServersListBox.ItemContainerGenerator.ContainerFromItem(ServersListBox.SelectedItem);
					if (item != null)
					{
						// Check if we're in name edit mode
						var nameStackPanel = UiUtils.FindDescendantByName<StackPanel>(item, "SelectNameParent");
						if (nameStackPanel != null)
						{
							// A collapsed name panel means EditField_Click switched this row into
							// edit mode, so the typed text and caret are saved before the refresh.
							if (nameStackPanel.Visibility == Visibility.Collapsed)
							{
								wasEditing = true;

								var nameTextBox = UiUtils.FindDescendantByName<TextBox>(item, "NameTextBox");
								text = nameTextBox.Text;
								caretIndex = nameTextBox.CaretIndex;
							}
						}
					}
				}

				// Refresh the list view
				RefreshCollection(_servers, list);

				// Restore the selected item
				if (selectionIndex != -1)
				{
					// Get the new selected item
					ServersListBox.SelectedIndex = selectionIndex;
					if (wasEditing && selectionIndex != -1)
					{
						// Find the item
						var item = (ListBoxItem) ServersListBox.ItemContainerGenerator.ContainerFromItem(ServersListBox.SelectedItem);
						if (item != null)
						{
							// Applies the row template so the named elements exist before they are
							// searched for.
							item.ApplyTemplate();

							// Check if we're still in edit mode
							var editFieldButton = UiUtils.FindDescendantByName<Button>(item, "EditField");
							if (editFieldButton != null)
							{
								var nameTextBox = UiUtils.FindDescendantByName<TextBox>(item, "NameTextBox");
								nameTextBox.Text = text;
								nameTextBox.CaretIndex = caretIndex;
							}
						}
					}
				}

				GoToListButton.Visibility = Visibility.Visible;

				// Clear the fields while the list is shown
				if (SelectServerParent.Visibility == Visibility.Visible)
				{
					ServerIdInput.Reset();
					ServerKeyInput.Reset();
				}
			}
			else
			{
				RefreshCollection(_servers, null);
				GoToListButton.Visibility = Visibility.Collapsed;
				ToggleViews(false);
			}
		}

		/// <summary>
		/// Handler for both input fields' Validate events. Any call outside a submit returns null
		/// at once after hiding the page error.
		/// </summary>
		private string Validate(InputField field)
		{
			ErrorMessage.Visibility = Visibility.Collapsed;

			// Not our job to validate
			if (!_submitButton)
			{
				return null;
			}

			if (field == ServerIdInput)
			{
				return UserSettingsValidator.ValidateServerId(field, ServerConfig.Instance.Servers);
			}
			if (field == ServerKeyInput)
			{
				// The second argument is true when the trimmed server id is not exactly 15
				// characters long.
				return UserSettingsValidator.ValidateServerKey(field, ServerIdInput.Text.Trim().Length != 15);
			}

			return null;
		}

		/// <summary>
		/// Checks the id and key first; an empty returned IP counts as failure and only shows the
		/// page error. On success it stores the id as the active one, adds or renames the saved
		/// entry, clears GroupFeatures, saves the config, applies it to the client, shows a
		/// confirmation, returns to the login page and restarts the engine.
		/// </summary>
		private void SelectServer(string id, string key, string name)
		{
			// First check if the server exists
			string ip = CSSettingsConfigurator.ValidateServerConfig(id, key);

			// The validation has failed
			if (ip.Length == 0)
			{
				ErrorMessage.Visibility = Visibility.Visible;
				return;
			}

			// Save the server config
			ServerConfig.Instance.IsConfigured = true;
			ServerConfig.Instance.IsEnterprise = true;
			ServerConfig.Instance.Id = id;

			ServerModel serverModel = ServerConfig.Instance.Servers.Find(x => x.Id == id);

			// Check if we've already used this server id once
			if (serverModel == null)
			{
				// A new entry is named from the count before the add, so with two saved servers it
				// becomes "Server 3"; the name argument is unused here.
				ServerConfig.Instance.Servers.Add(new ServerModel
				{
					Id = id,
					Key = key,
					Ip = ip,
					Name = "Server " + (ServerConfig.Instance.Servers.Count + 1)
				});

				// The entry just added is the last one, so later steps can use its Id and Key.
				serverModel = ServerConfig.Instance.Servers.Last();
			}
			// Update its name
			else
			{
				// An existing entry takes the passed name, so re-adding an already saved id from
				// the add section sets its name to an empty string.
				serverModel.Name = name;
			}

			// Reset the Group Features.
			ServerConfig.Instance.GroupFeatures = "";

			ServerConfigLoader loader = new ServerConfigLoader();
			loader.Save();

			CSSettingsConfigurator.SetServerConfig(serverModel.Id, serverModel.Key);

			// Display infomation
			var popup = new GenericPopup(GenericPopup.PopupType.OKAY)
			{
				Question = "Configuration Updated",
				Message = "The app will now use the server at " + CSEngine.ServerIp + ".",
				Owner = MainWindow.Instance
			};
			popup.ShowDialog();

			// Go back to the login page
			((CustomPage) MainWindow.Instance.Content).DisablePage();
			LoginPage.Instance.EnablePage();

			// Restart the client so the changes apply
			CSEngine.Instance.ForceClose();
			CSEngine.Instance.Setup();
		}

		/// <summary>
		/// One click handler for the page buttons, routed by comparing the sender.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Activate button
			if (sender == ActivateButton)
			{
				// The list activate button only acts while the list view is shown and a server is
				// selected.
				if (SelectServerParent.Visibility == Visibility.Visible)
				{
					var server = (ServerModel) ServersListBox.SelectedItem;
					if (server == null)
					{
						return;
					}

					SelectServer(server.Id, server.Key, server.Name);
				}
			}
			// Show the add server fields
			else if (sender == GoToAddButton)
			{
				ToggleViews(false);
			}
			// Show the server list
			else if (sender == GoToListButton)
			{
				ToggleViews(true);
			}
			// Activate button in the Add section
			else if (sender == ActivateButton1)
			{
				_submitButton = true;
				// Each field's ValidateInput is called before the && so the key is still checked,
				// and can show its error, even when the id fails.
				bool validated = ServerIdInput.ValidateInput();
				validated = ServerKeyInput.ValidateInput() && validated;

				// All good, add the server
				if (validated)
				{
					string id = ServerIdInput.Text.Trim();
					string key = ServerKeyInput.Text.Trim();

					SelectServer(id, key, "");
				}

				// Cleared after the attempt so later validation events go back to returning null.
				_submitButton = false;
			}
		}

		/// <summary>
		/// Shows either the list view or the add view. Entering the list clears the add inputs;
		/// entering the add view clears the list selection, which also disables ActivateButton.
		/// </summary>
		private void ToggleViews(bool isListView)
		{
			if (isListView)
			{
				AddServerParent.Visibility = Visibility.Collapsed;
				SelectServerParent.Visibility = Visibility.Visible;

				ServerIdInput.Reset();
				ServerKeyInput.Reset();
			}
			else
			{
				AddServerParent.Visibility = Visibility.Visible;
				SelectServerParent.Visibility = Visibility.Collapsed;

				ServersListBox.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Syncs the collection with the list by Id, keeping existing objects in place. Example:
		/// collection [A, B] and list [B, C] gives [A, B, C] after adding, then [B, C] after
		/// removal. A null list just empties it.
		/// </summary>
		private void RefreshCollection(ObservableCollection<ServerModel> collection, List<ServerModel> list)
		{
			if (list == null)
			{
				collection.Clear();
				ServersList.Refresh();
				return;
			}

			// Add new entries in the list
			foreach (var item in list)
			{
				if (collection.FirstOrDefault(searchItem => item.Id == searchItem.Id) == null)
				{
					collection.Add(item);
				}
			}

			// Remove outdated entries in the collection
			for (int i = collection.Count - 1; i >= 0; i--)
			{
				if (list.FirstOrDefault(x => x.Id == collection[i].Id) == null)
				{
					collection.RemoveAt(i);
				}
			}

			// Refresh the collection
			ServersList.Refresh();
		}

		private void ServersListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (ServersListBox.SelectedIndex != -1)
			{
				ActivateButton.IsEnabled = true;
			}
			else
			{
				ActivateButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// Switches a row into rename mode: hides the name panel, shows the edit border, fills the
		/// text box with the current name, puts the caret at the end and gives it keyboard focus.
		/// </summary>
		private void EditField_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			if (button != null)
			{
				var parent = button.Parent as StackPanel;
				if (parent != null)
				{
					// Collapse the SelectNameParent
					parent.Visibility = Visibility.Collapsed;

					// Get the parent element
					var viewParentElement = UiUtils.FindParentByName<Border>(parent, "ViewParent");
					if (viewParentElement == null)
					{
						return;
					}

					var editNameParent = UiUtils.FindDescendantByName<Border>(viewParentElement, "EditNameParent");
					if (editNameParent != null)
					{
						// Set the EditNameParent to visible
						editNameParent.Visibility = Visibility.Visible;

						// Focus the text input
						var nameTextBox = UiUtils.FindDescendantByName<TextBox>(editNameParent, "NameTextBox");
						if (nameTextBox != null)
						{
							// Preset the name
							nameTextBox.Text = ((ServerModel) button.DataContext).Name;

							// Move the caret
							nameTextBox.CaretIndex = nameTextBox.Text.Length;

							// Focus the element
							Keyboard.Focus(nameTextBox);
							FocusManager.SetFocusedElement(nameTextBox, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Leaves rename mode without saving and clears the row's error text.
		/// </summary>
		private void StopEditButton_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			if (button != null)
			{
				if (GetVisualElements(button, out Border viewParent, out Border editNameParent, out StackPanel selectNameParent, out TextBlock errorMessage))
				{
					selectNameParent.Visibility = Visibility.Visible;
					editNameParent.Visibility = Visibility.Collapsed;

					errorMessage.Text = "";
					errorMessage.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void NameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Blocks any typed text whose first character is not a letter or digit, so a space or
			// "-" never reaches the box.
			if (!char.IsLetter(e.Text, 0) && !char.IsNumber(e.Text, 0))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Enter saves the rename if ValidateServerName returns null or empty; otherwise the row
		/// shows the returned error and stays in edit mode.
		/// </summary>
		private void NameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return && sender is TextBox nameTextBox)
			{
				if (GetVisualElements(nameTextBox, out Border viewParent, out Border editNameParent, out StackPanel selectNameParent, out TextBlock errorMessage))
				{
					if (editNameParent != null && selectNameParent != null)
					{
						// Keep the edit fields visible while validating
						editNameParent.Visibility = Visibility.Visible;

						string error = UserSettingsValidator.ValidateServerName(nameTextBox);

						// All good, save the new name
						if (error == null || error == "")
						{
							// Return to the original state
							editNameParent.Visibility = Visibility.Collapsed;
							selectNameParent.Visibility = Visibility.Visible;

							// Hide the error message
							errorMessage.Visibility = Visibility.Collapsed;

							// Refresh the list so the bindings become visible
							((ServerModel)nameTextBox.DataContext).Name = nameTextBox.Text.Trim();
							ServersList.Refresh();

							ServerModel serverBinding = (ServerModel) nameTextBox.DataContext;
							serverBinding.Name = nameTextBox.Text.Trim();

							// The edited name is copied to the config entry with the same Id
							// before saving to disk.
							ServerModel serverModel = ServerConfig.Instance.Servers.Find(x => x.Id == serverBinding.Id);
							if (serverModel != null)
							{
								serverModel.Name = serverBinding.Name;
							}

							ServerConfigLoader loader = new ServerConfigLoader();
							loader.Save();
						}
						else
						{
							// Show the app's error
							errorMessage.Text = error;
							errorMessage.Visibility = Visibility.Visible;
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds the row's ViewParent ancestor and its named parts. Returns false if any is
		/// missing, and then some out values may be null.
		/// </summary>
		private bool GetVisualElements(UIElement element, out Border viewParent, out Border editNameParent, out StackPanel selectNameParent, out TextBlock errorMessage)
		{
			viewParent = UiUtils.FindParentByName<Border>(element, "ViewParent");
			editNameParent = UiUtils.FindDescendantByName<Border>(viewParent, "EditNameParent");
			selectNameParent = UiUtils.FindDescendantByName<StackPanel>(viewParent, "SelectNameParent");
			errorMessage = UiUtils.FindDescendantByName<TextBlock>(viewParent, "ErrorMessage");

			if (viewParent == null || editNameParent == null || selectNameParent == null || errorMessage == null)
			{
				return false;
			}

			return true;
		}

		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			if (button != null)
			{
				var model = button.DataContext as ServerModel;
				if (model != null)
				{
					string serverName = string.IsNullOrEmpty(model.Name) ? "server" : model.Name;

					var popup = new GenericPopup(GenericPopup.PopupType.QUESTION)
					{
						Question = "Delete Server",
						Message = "Are you sure you want to delete the " + serverName + " configuration?",
						Owner = MainWindow.Instance
					};
					popup.ShowDialog();

					// Only a confirmed dialog deletes; a false or unset result does nothing.
					if (popup.DialogResult.HasValue)
					{
						if (popup.DialogResult.Value)
						{
							// Deleting the active server first clears the active id and key,
							// removes the client server settings, restarts the engine and hides
							// the login button.
							if (ServerConfig.Instance.Id == model.Id)
							{
								ServerConfig.Instance.IsConfigured = false;
								ServerConfig.Instance.Id = "";
								ServerConfig.Instance.Key = "";

								CSSettingsConfigurator.RemoveServerConfig();
								CSEngine.Instance.ForceClose();
								CSEngine.Instance.Setup();

								ShowLoginButton();
							}

							// Remove the model
							ServerConfig.Instance.Servers.Remove(model);

							ServerConfigLoader loader = new ServerConfigLoader();
							loader.Save();

							// Rebuilds the list; if this was the last server, the page switches to
							// the add view.
							UpdateServersList();
						}
					}
				}
			}
		}
	}
}
