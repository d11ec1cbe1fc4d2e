/*
 * Menu header that shows the current user's name, initials, company and email through properties
 * that raise PropertyChanged, and forwards its buttons' clicks to ToggleButtonTriggered. The
 * constructor sets DataContext to the CustomMainMenuControl element for these bindings.
 * UpdateUserInfo fills the properties from the current user's stored data, ChooseToEnableInMenu
 * unchecks the four section toggles and then checks the given one, and the log-out button clears
 * the saved login and restarts the engine.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for MainMenuControl.xaml
	/// </summary>
	public partial class MainMenuControl : UserControl, INotifyPropertyChanged
	{
		public delegate void ToggleButtonClickEventHandler(object sender, RoutedEventArgs e);
		public event ToggleButtonClickEventHandler ToggleButtonTriggered = delegate {};
		public event PropertyChangedEventHandler PropertyChanged;
		private string _userName = "";
		private string _userInitials = "";
		private string _userCompany = "";
		private string _userEmail = "";

		public MainMenuControl()
		{
			InitializeComponent();
			DataContext = CustomMainMenuControl;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			ToggleButtonTriggered(sender, e);
		}

		/// <summary>
		/// The log-out flow of SplashPage's Switch Account: the key and remember-me are cleared and
		/// saved, LOGOUT is sent, and the engine restarts after the login page is shown.
		/// </summary>
		private void LogOutButton_Click(object sender, RoutedEventArgs e)
		{
			// A missing user is tolerated: the software key is cleared only when the user is
			// found, but remember-me is cleared and saved either way.
			UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
			if (user != null)
			{
				user.SoftwareKey = "";
			}
			ServerConfig.Instance.RememberMeUserKey = "";
			new ServerConfigLoader().Save();

			CSEngine.Instance.SendAccountMessage(CSEngine.AccountMessageType.LOGOUT, "");

			((Pages.CustomPage)MainWindow.Instance.Content).DisablePage();
			Pages.LoginPage.Instance.EnablePage();
			CSEngine.Instance.ForceClose();
			CSEngine.Instance.Setup();
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			// Raised only when something is subscribed.
			if (PropertyChanged != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				PropertyChanged(this, e);
			}
		}

		public string Initials
		{
			get { return _userInitials; }
		}

		public string UserName
		{
			get { return _userName; }
			set
			{
				_userName = value;
				OnPropertyChanged("UserName");

				// calculate initials
				string[] names = _userName.Split(' ');
				_userInitials = "";
				for (int i = 0; i < names.Length; i++)
				{
					// Empty parts from repeated spaces are skipped, e.g. "ann  van lee" gives
					// "AVL".
					if (names[i].Length > 0)
					{
						_userInitials += char.ToUpper(names[i][0]);
					}
				}
				// Initials has no setter, so its change is announced here after it is recomputed.
				OnPropertyChanged("Initials");
			}
		}

		public string Company
		{
			get { return _userCompany; }
			set
			{
				_userCompany = value;
				OnPropertyChanged("Company");
			}
		}

		public string Email
		{
			get { return _userEmail; }
			set
			{
				_userEmail = value;
				OnPropertyChanged("Email");
			}
		}

		public void UpdateUserInfo()
		{
			UserData userData = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey).UserData;
			if (userData == null)
			{
				return;
			}

			string userCompany = userData.Company;
			// A company equal to this literal is shown as empty.
			if (userCompany == "ExampleCompanyName")
				userCompany = "";

			// The name is first and last joined by one space, which the UserName setter splits
			// again for the initials.
			UserName = userData.FirstName + " " + userData.LastName;
			Email = userData.Email;
			Company = userCompany;
		}

		public void ChooseToEnableInMenu(System.Windows.Controls.Primitives.ToggleButton button)
		{
			ProfileToggle.IsChecked = false;
			AccountDetailsToggle.IsChecked = false;
			AboutUsToggle.IsChecked = false;
			PreferencesToggle.IsChecked = false;
			button.IsChecked = true;
		}
	}
}
