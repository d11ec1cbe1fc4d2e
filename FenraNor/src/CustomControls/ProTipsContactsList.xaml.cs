/*
 * Shows a pager of four fixed tips about streaming settings, with previous and next buttons whose
 * visibility comes from properties raised through PropertyChanged. The tips can be hidden per
 * user. Enable reads the current user's stored flag into IsProTipsHidden, and each change to that
 * property collapses or shows the tab control and then saves the flag through the server config.
 * DataContext is the control itself, so the XAML binds directly to these properties.
 */
using FenraNor;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static FenraNor.CustomControls.ProTipsContactsList;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for ProTipsContactsList.xaml
	/// </summary>
	public partial class ProTipsContactsList : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
			public ProTipsContactsList()
		{
			InitializeComponent();

			// The order of this list is the tab order. The selection and button logic below assume
			// exactly four items, at indexes 0 to 3.
			List<ProTipItem> proTips = new List<ProTipItem>();

			proTips.Add(new ProTipItem()
			{
				Title = "Frame Rate Adjustment",
				Tip = "The frame rate of your video influences the quality and smoothness of your stream. In some cases, reducing the frame rate can lead to significant bandwidth savings while potentially resulting in less smooth video."
			});

			proTips.Add(new ProTipItem()
			{
				Title = "Latency Buffer Adjustment",
				Tip = "Consider increasing latency during unstable network conditions to improve stream reliability. While this adjustment will delay the stream, it can provide a smoother and more consistent streaming experience."
			});

			proTips.Add(new ProTipItem()
			{
				Title = "Video Resolution",
				Tip = "Video resolution affects stream quality and bandwidth use. High resolution means better clarity but demands more bandwidth. If bandwidth is limited, lowering resolution can provide a more stable experience."
			});

			proTips.Add(new ProTipItem()
			{
				Title = "Bitrate Optimization",
				Tip = "Ensure your network has sufficient bandwidth for streaming. If you're facing bandwidth constraints, tweak your bitrate. Doing so can help prevent frame losses and enhance the overall quality and consistency of your streams."
			});

			DataContext = this;

			ProTipTabControl.ItemsSource = proTips;
		}
		/// <summary>
		/// Call this after the current user is known. The stored flag is assigned through the
		/// property setter, so if it differs from the current value the config is saved again. If
		/// the user is missing, the hidden state stays as it was.
		/// </summary>
		public void Enable()
		{
			UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);

			if (user != null)
			{
				IsProTipsHidden = user.IsContactsProTipsHidden;
			}
			else
			{
				Console.WriteLine("User not found in the list");
			}
		}
		// define the ProTipItem class with Title and Tip properties
		public class ProTipItem
		{
			public string Title { get; set; }
			public string Tip { get; set; }
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
		private Visibility _nextButtonVisibility;
		public Visibility NextButtonVisibility
		{
			get { return _nextButtonVisibility; }
			set
			{
				if (_nextButtonVisibility != value)
				{
					_nextButtonVisibility = value;
					OnPropertyChanged("NextButtonVisibility");
				}
			}
		}

		private Visibility _previousButtonVisibility;
		public Visibility PreviousButtonVisibility
		{
			get { return _previousButtonVisibility; }
			set
			{
				if (_previousButtonVisibility != value)
				{
					_previousButtonVisibility = value;
					OnPropertyChanged("PreviousButtonVisibility");
				}
			}
		}

		/// <summary>
		/// Keeps the buttons in step with the selection: index 0 hides Previous and index 3 hides
		/// Next. For example, moving from 2 to 3 shows Previous and hides Next.
		/// </summary>
		private void ProTipTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ProTipTabControl.SelectedIndex == 0)
			{
				PreviousButtonVisibility = Visibility.Collapsed;
			}
			else
			{
				PreviousButtonVisibility = Visibility.Visible;
			}

			if (ProTipTabControl.SelectedIndex == 3)
			{
				NextButtonVisibility = Visibility.Collapsed;
			}
			else
			{
				NextButtonVisibility = Visibility.Visible;
			}
		}

		private void PreviousButton_Click(object sender, RoutedEventArgs e)
		{
			int currentIndex = ProTipTabControl.SelectedIndex;
			// Clamping at 0 keeps Previous from moving before the first tip.
			currentIndex--;
			if (currentIndex < 0)
			{
				currentIndex = 0;
			}
			ProTipTabControl.SelectedIndex = currentIndex;
		}

		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			int currentIndex = ProTipTabControl.SelectedIndex;
			// Clamping at 3, the last of the four tips, keeps Next from selecting past the end.
			currentIndex++;
			if (currentIndex >= 4)
			{
				currentIndex = 3;
			}
			ProTipTabControl.SelectedIndex = currentIndex;
		}



		private bool _isProTipsHidden;
		public bool IsProTipsHidden
		{
			get { return _isProTipsHidden; }
			set
			{
				// Only a real change does any work, so setting the same value twice neither saves
				// nor raises PropertyChanged.
				if (_isProTipsHidden != value)
				{
					_isProTipsHidden = value;
					ProTipTabControl.Visibility = _isProTipsHidden ? Visibility.Collapsed : Visibility.Visible;

					// The save runs before PropertyChanged is raised, so bindings react only after
					// the config write has been called.
					SaveProTipsVisibilityState();

					OnPropertyChanged("IsProTipsHidden");
				}
			}
		}

		private void HideProTips_Click(object sender, RoutedEventArgs e)
		{
			IsProTipsHidden = !IsProTipsHidden;
		}

		/// <summary>
		/// Writes the flag into the current user's config entry, then saves through a new
		/// ServerConfigLoader. The save runs even when no user is found, in which case the flag
		/// itself is not written.
		/// </summary>
		private void SaveProTipsVisibilityState()
		{
			UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);

			if (user != null)
			{
				// Update the IsContactsProTipsHidden property based on the state of the toggle button
				user.IsContactsProTipsHidden = IsProTipsHidden;
			}
			else
			{
				Console.WriteLine("User not found in the list");
			}

			new ServerConfigLoader().Save();
		}
	}
}
