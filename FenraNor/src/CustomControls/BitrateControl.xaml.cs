/*
 * Provides a bitrate editor with up/down buttons and a text box, plus BitrateIn and BitrateOut
 * text properties for binding. Every local edit (button, typing) writes the value into the text
 * box and restarts a two-second DispatcherTimer. When it ticks, the value is clamped to 10–5000
 * and raised through SendBitrate. Pressing Enter sends at once. Values arriving through
 * ApplyBitrateFromRemote are held back while a local change is recent, so they do not overwrite
 * the user's choice. _isBitrateManualChange wraps every programmatic text write so TextChanged
 * does not treat it as a new user edit.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for BitrateControl.xaml
	/// </summary>
	public partial class BitrateControl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Inclusive range that GetNextBitrate clamps to; buttons move in steps of _bitrateStep.
		/// </summary>
		private static readonly int _minBitrate = 10;
		private static readonly int _maxBitrate = 5000;
		private static readonly int _bitrateStep = 32;
		private readonly DispatcherTimer _bitrateTimer;
		/// <summary>
		/// True while code, not the user, is writing the text box; TextChanged ignores edits made
		/// while it is set, and PreviewKeyDown returns early.
		/// </summary>
		private bool _isBitrateManualChange;

		public event PropertyChangedEventHandler PropertyChanged;
		private TimeSpan _bitrateTimeSpan = new TimeSpan(0, 0, 2);

		/// <summary>
		/// Initialised with an empty handler so SendBitrate can be invoked with no subscribers.
		/// </summary>
		public event SendBitrateEventHandler SendBitrate = delegate (int bitrate) { };

		/// <summary>
		/// 0 means no recent local change. A local change sets it to 1. Each remote update that
		/// arrives while it is 1–3 is ignored and bumps the count. So after a local change, three
		/// remote updates are skipped and the fourth is applied, resetting the count to 0.
		/// </summary>
		private int _bitrateChanged = 0;

		private string _bitrateIn = "0";
		private string _bitrateOut = "0";
		private int _bitrateSetting = 0;
		public string BitrateIn
		{
			get { return _bitrateIn; }
			set { _bitrateIn = value; OnPropertyChanged("BitrateIn"); }
		}

		public string BitrateOut
		{
			get { return _bitrateOut; }
			set { _bitrateOut = value; OnPropertyChanged("BitrateOut"); }
		}

		/// <summary>
		/// Writing this updates the text box directly but raises no PropertyChanged.
		/// </summary>
		public int BitrateSetting
		{
			get { return _bitrateSetting; }
			set
			{
				_bitrateSetting = value;
				SetBitrateTextbox.box.Text = _bitrateSetting.ToString();
			}
		}

		public BitrateControl()
		{
			InitializeComponent();
			DataContext = Bitrate;

			SetBitrateTextbox.UpClick += BitrateControl_UpClick;
			SetBitrateTextbox.DownClick += BitrateControl_DownClick;
			SetBitrateTextbox.TextChanged += BitrateControl_TextChanged;

			// The timer is not created yet at this point, so the TextChanged handler's null check
			// keeps this initial value from starting the send countdown.
			SetBitrateTextbox.box.Text = "32";

			if (_bitrateTimer == null)
			{
				_bitrateTimer = new DispatcherTimer();
				_bitrateTimer.Tick += new EventHandler(BitrateTimer_Tick);
				_bitrateTimer.Interval = _bitrateTimeSpan;
			}
		}

		~BitrateControl()
		{
			SetBitrateTextbox.UpClick -= BitrateControl_UpClick;
			SetBitrateTextbox.DownClick -= BitrateControl_DownClick;
			SetBitrateTextbox.TextChanged -= BitrateControl_TextChanged;
			_bitrateTimer.Stop();
		}


		/// <summary>
		/// Trace after a local change: calls with count 1, 2, 3 only increment it (to 4). The call
		/// with count 4 passes the first test, resets to 0 and applies the value, so the second
		/// test is then false.
		/// </summary>
		public void ApplyBitrateFromRemote(int bitrate)
		{
			if (_bitrateChanged == 0 || _bitrateChanged > 3)
			{
				_isBitrateManualChange = true;
				_bitrateChanged = 0;
				// The flag is set around this write so the resulting TextChanged does not start a
				// countdown and echo the remote value back through SendBitrate.
				BitrateSetting = bitrate;
				_isBitrateManualChange = false;
			}
			if (_bitrateChanged > 0)
			{
				_bitrateChanged = _bitrateChanged + 1;
			}
		}

		/// <summary>
		/// Marks a local change pending and starts the two-second wait; BitrateTimer_Tick does the
		/// sending.
		/// </summary>
		private void StartBitrateCounter(int bitrate)
		{
			SetBitrateTextbox.box.Text = bitrate.ToString();
			_bitrateChanged = 1;
			_bitrateTimer.Start();
		}

		private void BitrateTimer_Tick(object sender, EventArgs e)
		{
			// The timer is stopped before acting, so each countdown sends at most once. Empty or
			// non-numeric text stops the timer and sends nothing; _bitrateChanged is left as is,
			// so the next remote updates are still skipped.
			if (_bitrateChanged > 0)
			{
				_bitrateTimer.Stop();

				TextBox textBox = SetBitrateTextbox.box;
				if (textBox.Text != null && textBox.Text != "" && int.TryParse(textBox.Text, out int bitrate))
				{
					// Direction 0 only clamps, e.g. typed 6000 becomes 5000 and typed 3 becomes
					// 10, and the clamped value is written back before sending.
					bitrate = GetNextBitrate(bitrate, 0);
					_isBitrateManualChange = true;
					textBox.Text = bitrate.ToString();
					_isBitrateManualChange = false;
					SendBitrate(bitrate);
					ClearFocus();
				}
			}
		}

		private void BitrateControl_DownClick(object sender, EventArgs e)
		{
			TextBox textBox = SetBitrateTextbox.box;
			if (textBox.Text != null && textBox.Text != "" && int.TryParse(textBox.Text, out int bitrate))
			{
				bitrate = GetNextBitrate(bitrate, -1);
				StartBitrateCounter(bitrate);
			}
		}

		private void BitrateControl_TextChanged(object sender, EventArgs e)
		{
			TextBox textBox = (TextBox)sender;
			if (_isBitrateManualChange == false)
			{
				if (textBox.Text != null && textBox.Text != "" && int.TryParse(textBox.Text, out int bitrate))
				{
					if (_bitrateTimer != null)
					{
						// Stopping first makes the two-second wait count from this latest edit,
						// since Start alone does not restart a running DispatcherTimer.
						_bitrateTimer.Stop();
						StartBitrateCounter(bitrate);
					}
				}
			}
		}

		private void BitrateControl_UpClick(object sender, EventArgs e)
		{
			TextBox textBox = SetBitrateTextbox.box;
			if (textBox.Text != null && textBox.Text != "" && int.TryParse(textBox.Text, out int bitrate))
			{
				bitrate = GetNextBitrate(bitrate, 1);
				StartBitrateCounter(bitrate);
			}
		}

		/// <summary>
		/// Direction is reduced to its sign. Examples: up from 10 goes to 32, not 42; up from 32
		/// goes to 64; down from 40 gives 8, clamped to 10; direction 0 leaves the value and only
		/// clamps.
		/// </summary>
		private int GetNextBitrate(int current, int direction)
		{
			if (direction > 0)
			{
				direction = 1;
			}
			else if (direction < 0)
			{
				direction = -1;
			}

			if (direction == 1 && current < _bitrateStep)
			{
				current = _bitrateStep;
			}
			else if (direction != 0)
			{
				current += _bitrateStep * direction;
			}

			if (current < _minBitrate)
			{
				current = _minBitrate;
			}
			else if (current > _maxBitrate)
			{
				current = _maxBitrate;
			}

			return current;
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				PropertyChanged(this, e);
			}
		}

		public void ShowSetting(bool isVisible)
		{
			if (isVisible)
			{
				SettingParent.Visibility = Visibility.Visible;
			}
			else
			{
				SettingParent.Visibility = Visibility.Collapsed;
			}
		}

		private void SetBitrateTextbox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only Enter pressed on the bitrate box is handled; it sends immediately instead of
			// waiting for the timer.
			if (e.Key != Key.Return || sender != SetBitrateTextbox)
			{
				return;
			}

			if (_isBitrateManualChange == true)
			{
				return;
			}

			TextBox textBox = SetBitrateTextbox.box;
			if (textBox.Text != null && textBox.Text != "" && int.TryParse(textBox.Text, out int bitrate))
			{
				if (_bitrateTimer != null)
				{
					_bitrateTimer.Stop();
					// Marks a local change so the next three remote updates do not overwrite the
					// value just sent.
					_bitrateChanged = 1;
					bitrate = GetNextBitrate(bitrate, 0);
					_isBitrateManualChange = true;
					textBox.Text = bitrate.ToString();
					_isBitrateManualChange = false;
					SendBitrate(bitrate);
					ClearFocus();
				}
			}
		}

		/// <summary>
		/// Moves keyboard focus to the main window and clears its focused element so the bitrate
		/// text box loses focus after a send.
		/// </summary>
		private void ClearFocus()
		{
			Keyboard.Focus(MainWindow.Instance);
			FocusManager.SetFocusedElement(MainWindow.Instance, null);
			Keyboard.Focus(MainWindow.Instance);
			FocusManager.SetFocusedElement(MainWindow.Instance, null);
		}
		public delegate void SendBitrateEventHandler(int bitrate);
	}
}
