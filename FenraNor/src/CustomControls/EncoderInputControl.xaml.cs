/*
 * Shows the input settings of one encoder: resolution, frame rate and aspect ratio segmented
 * controls, an input-name combo box and an optional PTZ panel. Values from the encoder are pushed
 * in through Configure. User choices are raised through SendValue with the encoder index given by
 * SetIndex. Each segmented control's IsValueChanging flag is set around programmatic selections
 * and around SendValue, so a value is not echoed back in either direction. The static
 * IsInputChanging is shared by all instances and blocks input-name selections from being sent
 * while it is set.
 */
using FenraNorLib;
using FenraNor.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for EncoderInputControl.xaml
	/// </summary>
	public partial class EncoderInputControl : UserControl
	{
		public static bool IsInputChanging { get; private set; } = false;

		public enum EventType
		{
			Resolution,
			FrameRate,
			AspectRatio,
			InputName
		}

		/// <summary>
		/// Must match the frame-rate options configured in the constructor; Configure ignores any
		/// frame rate not in this list.
		/// </summary>
		private static readonly int[] _framerates = new Int32[]
		{
			1, 5, 10, 15, 30, 60
		};

		public event SendValueEventHandler SendValue = delegate (EventType type, int index, string value) { };
		/// <summary>
		/// These default handlers let the events be raised with no subscribers; IsAllowedToUpdate
		/// then answers true.
		/// </summary>
		public event AllowedToUpdateEventHandler IsAllowedToUpdate = delegate { return true; };
		public event EditAddedInputEventHandler EditAddedInput = delegate (string inputName) { };

		/// <summary>
		/// Stays -1 until SetIndex is called; it is sent with every SendValue and used for the PTZ
		/// channel.
		/// </summary>
		private int _index = -1; // index of encoder

		public EncoderInputControl()
		{
			InitializeComponent();
			DataContext = EncoderInput;

			ResolutionControl.ConfigureRange(new string[]
			{
				"144", "240", "360", "480", "720", "1080"
			});

			FrameRateControl.ConfigureRange(new string[]
			{
				"1", "5", "10", "15", "30", "60"
			});
		}

		~EncoderInputControl()
		{
		}

		public void SetIndex(int index)
		{
			_index = index;
		}

		public static void SetInputsChanging(bool changing)
		{
			IsInputChanging = changing;
		}

		/// <summary>
		/// The PTZ channel is one-based, so index 0 gives channel 1, and the default -1 gives 0;
		/// call SetIndex first. When the panel is hidden it is also collapsed, so it starts closed
		/// if support appears later.
		/// </summary>
		public void ConfigurePtz(FenraNorLib.Encoder encoder)
		{
			ptzControl.Encoder = encoder;
			ptzControl.Channel = _index + 1;
			if (ptzControl.HasPtzSupport())
			{
				PtzControlExpander.Visibility = Visibility.Visible;
			}
			else
			{
				PtzControlExpander.Visibility = Visibility.Collapsed;
				PtzControlExpander.IsExpanded = false;
			}
		}

		/// <summary>
		/// The notification is dropped unless this control is visible and the PTZ panel applies.
		/// </summary>
		public void ShowPtzError(string notification)
		{
			if (Visibility == Visibility.Visible && ptzControl.HasPtzSupport())
			{
				notificationBar.AddNotification("", notification, true);
			}
		}

		public void Configure(EventType type, string value)
		{
			// A failed parse leaves intValue at 0, which matches no resolution or frame rate, so
			// those cases then change nothing.
			Int32.TryParse(value, out int intValue);
			switch (type)
			{
				case EventType.Resolution:
					// A selection the user is making right now (flag set in
					// SegmentedControl_SelectionChanged) is not overwritten by an incoming value.
					if (ResolutionControl.IsValueChanging == false)
					{
						// Only resolutions listed in MidaBexDevice.SupportedResolutions are
						// selected; for example, 900 would be ignored and the current choice kept.
						for (int i = 0; i < MidaBexDevice.SupportedResolutions.Length; i++)
						{
							if (MidaBexDevice.SupportedResolutions[i] == intValue)
							{
								ResolutionControl.IsValueChanging = true;
								ResolutionControl.SetSelectedId(intValue.ToString());
								ResolutionControl.IsValueChanging = false;
								break;
							}
						}
					}
					break;

				case EventType.FrameRate:
					if (FrameRateControl.IsValueChanging == false)
					{
						for (int i = 0; i < _framerates.Length; i++)
						{
							if (_framerates[i] == intValue)
							{
								FrameRateControl.IsValueChanging = true;
								FrameRateControl.SetSelectedId(intValue.ToString());
								FrameRateControl.IsValueChanging = false;
								break;
							}
						}
					}
					break;

				case EventType.InputName:
					// Skipped when nothing is selected yet or the name already matches. Otherwise
					// the first item whose text equals the value is selected, and an unknown name
					// leaves the selection unchanged. Changing SelectedItem raises
					// SelectionChanged, which is only suppressed if IsInputChanging is set.
					if (InputCombobox.SelectedItem != null && InputCombobox.Text != value)
					{
						ObservableCollection<ComboBoxItem> items = (ObservableCollection<ComboBoxItem>)InputCombobox.ItemsSource;

						for (int i = 0; i < items.Count; i++)
						{
							if (items[i].Content as string == value)
							{
								InputCombobox.SelectedItem = items[i];
								break;
							}
						}
					}
					break;

				case EventType.AspectRatio:
					{
						if (AspectRatioControl.IsValueChanging == false)
						{
							// -1 hides the aspect-ratio control and leaves its selection as it
							// was. Any other number shows it and is selected with no list check.
							if (intValue == -1)
							{
								AspectRatioControl.Visibility = Visibility.Collapsed;
								break;
							}
							else
							{
								AspectRatioControl.Visibility = Visibility.Visible;
							}

							AspectRatioControl.IsValueChanging = true;
							AspectRatioControl.SetSelectedId(intValue.ToString());
							AspectRatioControl.IsValueChanging = false;
						}

						break;
					}
			} // end switch
		}

		/// <summary>
		/// The button sits inside a combo-box item, so the enclosing ComboBoxItem is found to learn
		/// which input name to raise. Marking the event handled stops the routed Click from
		/// bubbling further.
		/// </summary>
		private void ComboBoxItemDeleteButton_Click(object sender, RoutedEventArgs e)
		{
			ComboBoxItem comboBoxItem = UiUtils.FindParent<ComboBoxItem>(sender as DependencyObject);
			if (comboBoxItem != null)
			{
				EditAddedInput(comboBoxItem.Content as string);
			}
			e.Handled = true;
		}

		private void Inputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (IsInputChanging == true)
			{
				return;
			}

			// Setting the shared flag while sending keeps a selection change caused during
			// SendValue from being sent again.
			IsInputChanging = true;
			if (sender != null && InputCombobox.SelectedItem != null)
			{
				string inputName = (InputCombobox.SelectedItem as ComboBoxItem).Content as string;
				SendValue(EventType.InputName, _index, inputName);
			}
			IsInputChanging = false;
		}

		private void InputCombobox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			ComboBox comboBox = (ComboBox)sender;
			// Scrolling the wheel over a closed combo box is swallowed so it cannot change the
			// input; an open drop-down still scrolls.
			e.Handled = !comboBox.IsDropDownOpen;
		}

		private void SegmentedControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SegmentedControl segmentedControl = sender as SegmentedControl;
			if (segmentedControl == null)
			{
				return;
			}

			var selectedOption = e.AddedItems[0] as SegmentedControl.OptionId;
			if (selectedOption == null)
			{
				return;
			}

			if (segmentedControl.IsValueChanging == true)
			{
				return;
			}
			// While the flag is set, a Configure call made back into this control during SendValue
			// leaves this control's selection alone. The selected option's Id string is sent
			// unchanged as the value.
			segmentedControl.IsValueChanging = true;
			if (segmentedControl == AspectRatioControl)
			{
				SendValue(EventType.AspectRatio, _index, selectedOption.Id);
			}
			else if (segmentedControl == ResolutionControl)
			{
				SendValue(EventType.Resolution, _index, selectedOption.Id);
			}
			else if (segmentedControl == FrameRateControl)
			{
				SendValue(EventType.FrameRate, _index, selectedOption.Id);
			}
			segmentedControl.IsValueChanging = false;
		}

		private void OpenPtzButton_Click(object sender, RoutedEventArgs e)
		{
			PtzControlExpander.IsExpanded = !PtzControlExpander.IsExpanded;
		}
		public delegate void EditAddedInputEventHandler(string inputName);
		public delegate void SendValueEventHandler(EventType type, int index, string value);
		public delegate bool AllowedToUpdateEventHandler();
	}
}
