using FenraNor.Utilities;
using FenraNorLib;
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using static FenraNor.CustomControls.MainViewControlBar;

namespace FenraNor.CustomControls
{
	public partial class MainViewControlBar : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Replaced with a new timer on each activation and set to null on deactivation, so a
		/// non-null timer means the call clock is running.
		/// </summary>
		private DispatcherTimer _timer;
		private TimeSpan _time;
		public delegate void OpenCallEventHandler();
		public event OpenCallEventHandler OnCallOpened;
		public VideoOverlayControl Overlay;
		public ColumnDefinition SettingsColumn;
		#region Properties
		private bool _isActive = false;
		/// <summary>
		/// The event fires only when the value actually changes, and OnDeviceNamesChanged runs
		/// before PropertyChanged is raised.
		/// </summary>
		public string DeviceNames { get { return _deviceNames; } set { if (_deviceNames != value) { _deviceNames = value; OnDeviceNamesChanged(); OnPropertyChanged("DeviceNames"); } } }
		private string _deviceNames = "";
		#endregion
		#region Event Handlers
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
		#region Constructors
		public MainViewControlBar()
		{
			InitializeComponent();
			DataContext = this;
			// _deviceNames already starts as "", so on construction the DeviceNames assignment in
			// Reset raises nothing. SetActive(false) is also a no-op because _isActive starts
			// false.
			Reset();
		}
		~MainViewControlBar()
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer = null;
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Resets the control.
		/// </summary>
		public void Reset()
		{
			DeviceNames = "";
			CallTime.Text = "";
			OpenCallButton.Visibility = Visibility.Collapsed;
			CallTitleParent.Visibility = Visibility.Collapsed;
			snapshotButton.Visibility = Visibility.Collapsed;
			pipToggle.Visibility = Visibility.Collapsed;
			fullscreenButton.IsEnabled = false;
			audioStatusButton.IsEnabled = false;
			videoStatusButton.IsEnabled = false;			
			SetActive(false);
		}

		/// <summary>
		/// Enables or disables the video status buttons, fullscreen and snapshot buttons.
		/// </summary>
		/// <param name="isOn">True to enable the buttons.</param>
		public void SetVideoStatus(bool isOn)
		{
			videoStatusButton.IsEnabled = isOn;
			fullscreenButton.IsEnabled = isOn;
			snapshotButton.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
			pipToggle.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Sets the toggle state of the picture in picture button.
		/// </summary>
		/// <param name="isOn">True if PiP is active.</param>
		public void SetPipState(bool isOn)
		{
			pipToggle.IsChecked = isOn;
		}

		/// <summary>
		/// Receives the toggle's new checked state.
		/// </summary>
		public delegate void TogglePipEventHandler(bool isOn);		
		public event TogglePipEventHandler OnTogglePip;

		/// <summary>
		/// Activates the window or resets it if there are no device names.
		/// </summary>
		private void OnDeviceNamesChanged()
		{
			// Null or empty names mean no call. The end-call button is hidden and the clock stops,
			// and ShowCallButton hides the return-to-call button because the names are empty.
			if (_deviceNames == null || _deviceNames.Length == 0)
			{
				ShowCallButton();
				endCallButton.Visibility = Visibility.Collapsed;
				SetActive(false);
				return;
			}
			endCallButton.Visibility = Visibility.Visible;
			SetActive(true);
			ShowCallButton();
		}
		/// <summary>
		/// Starts the call timer.
		/// </summary>
		private void SetupTimer()
		{
			// Every new timer counts from zero, so a call that is deactivated and reactivated
			// restarts at 00:00:00.
			_time = TimeSpan.Zero;
			_timer = new DispatcherTimer(); _timer.Interval = TimeSpan.FromSeconds(1);
			_timer.Tick += Timer_Tick;
			_timer.Start();
		}
		/// <summary>
		/// Updates the time label.
		/// </summary>
		/// <param name="sender">Caller object.</param>
		/// <param name="e">Event arguments.</param>
		private void Timer_Tick(object sender, EventArgs e)
		{
			// The first tick comes one second after start and shows 00:00:01. The hh format shows
			// only the hours part of the span, so 25 hours reads 01:00:00.
			_time = _time.Add(TimeSpan.FromSeconds(1));
			CallTime.Text = _time.ToString(@"hh\:mm\:ss");
		}
		/// <summary>
		/// Hides the floating panel that can be activated from the top bar.
		/// </summary>
		public void HideFloatingWindows()
		{
			// Setting IsChecked in code does not raise Click, so the handler is called directly to
			// apply the overlay and the panel width.
			showSettingsToggle.IsChecked = false;
			TopBarToggleButton_Click(showSettingsToggle, null);
			Overlay?.SelectOverlay(-1);
		}
		/// <summary>
		/// Show device settings overlay from outside this component.
		/// </summary>
		public void OpenDeviceSettings()
		{
			showSettingsToggle.IsChecked = true;
			TopBarToggleButton_Click(showSettingsToggle, null);
		}

		/// <summary>
		/// Controls the active state of the bar.
		/// </summary>
		/// <param name="isActive">True if this control is not just placeholder information.</param>
		public void SetActive(bool isActive)
		{
			// Acts only on a change of state, so repeated calls with the same value leave the
			// running timer and the visibility untouched.
			if (_isActive != isActive)
			{
				_isActive = isActive;

				if (_isActive == true)
				{
					CallTime.Text = "00:00:00";
					CallTime.Visibility = Visibility.Visible;
					CallTitleParent.Visibility = Visibility.Visible;
					// Guards against starting a second timer that would tick alongside the first.
					if (_timer == null)
					{
						SetupTimer();
					}
					return;
				}
	
				CallTime.Visibility = Visibility.Collapsed;
				CallTitleParent.Visibility = Visibility.Collapsed;
				if(_timer != null)
				{
					_timer.Stop();
					_timer = null;
				}
			}
		}

		/// <summary>
		/// Changes the style of the control to show the call toolbar and open the device settings.
		/// </summary>
		public void ShowHomeBar()
		{
			// The toolbar must be visible before ShowCallButton runs, so the return-to-call button
			// stays hidden on the home bar.
			CallToolbarParent.Visibility = Visibility.Visible;
			CallTitleBorder.Background = null;
			CallTitleParent.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			ShowCallButton();
			OpenDeviceSettings();
		}
		/// <summary>
		/// Resets the device to the essential title and call button only.
		/// </summary>
		public void ShowNonHomeBar()
		{
			CallToolbarParent.Visibility = Visibility.Collapsed;
			// FindResource throws if the key is not found. The as cast gives null if the resource
			// is not a Brush.
			CallTitleBorder.Background = FindResource("PrimaryBrush") as Brush;
			CallTitleParent.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
			ShowCallButton();
		}
		/// <summary>
		/// Animates the call back button if it is visible.
		/// </summary>
		private void ShowCallButton()
		{
			// The return-to-call button shows only during a call while the toolbar is collapsed,
			// which means on the non-home bar.
			if (DeviceNames != null && DeviceNames.Length > 0 && CallToolbarParent.Visibility == Visibility.Collapsed) { OpenCallButton.Visibility = Visibility.Visible; StartAnimation(); }
			else { OpenCallButton.Visibility = Visibility.Collapsed; StopAnimation(); }
		}
		#endregion
		#region Event Handlers

		/// <summary>
		/// Toggles the overlay that controls the settings of the video and audio devices.
		/// </summary>
		/// <param name="sender">Button template that was pressed.</param>
		/// <param name="e">Arguments for the event hangler.</param>
		private void TopBarToggleButton_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as System.Windows.Controls.Primitives.ToggleButton;
			if (button != null)
			{
				// IsChecked.Value throws if the toggle is ever in the null (indeterminate) state.
				bool isChecked = (button.IsChecked.Value);
				if (button == showSettingsToggle)
				{
					if (isChecked)
					{
						Overlay?.SelectOverlay(0);
						Overlay?.SelectCurrentDevice();
						// 380 opens the settings column and 0 collapses it.
						SetSettingsWidth(380);
					}
					else
					{
						Overlay?.SelectOverlay(-1);
						SetSettingsWidth(0);
					}
				}
				else if (button == pipToggle)
				{					
					OnTogglePip?.Invoke(isChecked);
				}
			}
		}
		/// <summary>
		/// Call event to close the call.
		/// </summary>
		/// <param name="sender">Button that was clicked.</param>
		/// <param name="e">Routed event arguments.</param>
		private void Button_Click(object sender, RoutedEventArgs e)
		{			
			// One handler serves both buttons and tells them apart by sender.
			if (endCallButton == sender)
			{
				Dialogs.Instance.DisconnectAll(FenraNorLib.DataManager.Instance.Serial, "End Call", $"Would you like to terminate the existing call?");
			}
			else if (snapshotButton == sender)
			{				
				CSVideo.Instance.ExportImage();
			}
		}
		/// <summary>
		/// Changes the width of the setttings panel. Set to zero to collapse it.
		/// </summary>
		/// <param name="width">The width to set the panel to.</param>
		private void SetSettingsWidth(int width)
		{
			// SettingsColumn is assigned by the owner. While it is null, width changes are
			// ignored.
			if (SettingsColumn != null)
			{
				SettingsColumn.Width = new GridLength(width);
			}
		}
		/// <summary>
		/// Event to open the call page (return to current call). 
		/// </summary>
		/// <param name="sender">Button that was clicked.</param>
		/// <param name="e">Routed event arguments.</param>
		private void OpenCallButton_Click(object sender, RoutedEventArgs e)
		{
			if (OnCallOpened != null) { OnCallOpened(); }
		}

		private void StartAnimation()
		{
			Storyboard storyboard = FindResource("CallColorStoryboard") as Storyboard;
			// Begin is passed true (controllable) so that Stop on the same CallBorder can halt the
			// storyboard later.
			storyboard.Begin(this.CallBorder, true);
		}

		private void StopAnimation()
		{
			Storyboard storyboard = FindResource("CallColorStoryboard") as Storyboard;
			storyboard.Stop(this.CallBorder);
		}
		#endregion
	}
}
