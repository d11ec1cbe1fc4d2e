/*
 * Lets the user pick a decoder input, one of four single inputs or a quad view, and sends the
 * choice through the view model. InputButton_Click makes the picked toggle the only checked one
 * and, for a real click, sends the mode and raises InputModeChangedEvent. Configure calls it with
 * null event args to show the device's current InMode without sending it.
 * UpdateInputModeVisibility hides the control or its unused buttons based on the connected encoder
 * peer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FenraNor.Settings;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for InputMode.xaml
    /// </summary>
    public partial class InputMode
    {
        /// <summary>
        /// Raised after a user-chosen input mode has been sent; not raised when Configure selects a
        /// button.
        /// </summary>
        public event InputModeChangedCallback InputModeChangedEvent;

        private DeviceSettingsViewModel _viewModel;

        // init
        public InputMode()
        {
            InitializeComponent();
        }

        public void SetViewModel(DeviceSettingsViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// Input1Button through Input4Button give modes 1 to 4 and InputQuadButton gives 0; any
        /// other sender leaves inputMode at -1, so nothing is checked or sent.
        /// </summary>
        private void InputButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (ToggleButton) sender;

            var inputMode = -1;

            if (button == Input1Button)
            {
                Input1Button.IsChecked = true;
                Input2Button.IsChecked = false;
                Input3Button.IsChecked = false;
                Input4Button.IsChecked = false;
                InputQuadButton.IsChecked = false;
                inputMode = 1;
            }
            else if (button == Input2Button)
            {
                Input1Button.IsChecked = false;
                Input2Button.IsChecked = true;
                Input3Button.IsChecked = false;
                Input4Button.IsChecked = false;
                InputQuadButton.IsChecked = false;
                inputMode = 2;
            }
            else if (button == Input3Button)
            {
                Input1Button.IsChecked = false;
                Input2Button.IsChecked = false;
                Input3Button.IsChecked = true;
                Input4Button.IsChecked = false;
                InputQuadButton.IsChecked = false;
                inputMode = 3;
            }
            else if (button == Input4Button)
            {
                Input1Button.IsChecked = false;
                Input2Button.IsChecked = false;
                Input3Button.IsChecked = false;
                Input4Button.IsChecked = true;
                InputQuadButton.IsChecked = false;
                inputMode = 4;
            }
            else if (button == InputQuadButton)
            {
                Input1Button.IsChecked = false;
                Input2Button.IsChecked = false;
                Input3Button.IsChecked = false;
                Input4Button.IsChecked = false;
                InputQuadButton.IsChecked = true;
                inputMode = 0;
            }

            if (inputMode != -1)
            {
                // Null event args come from Configure, so the stored mode is shown without being
                // sent back to the device.
                if (e != null)
                {
                    _viewModel.SendInputMode(inputMode);
                    InputModeChangedEvent?.Invoke();
                }
            }
        }

        public void Configure()
        {
            // no need to bother if its collapsed
            if (Visibility != Visibility.Visible)
            {
                return;
            }

            // just don't bother if no settings available
            if (_viewModel.SelectedDevice == null || _viewModel.SelectedDevice.Settings == null || _viewModel.SelectedDevice.Settings.Decode == null)
                return;

            DecodeCapability decoderCapability = _viewModel.SelectedDevice.Settings.Decode;

            // A button's position in this array equals its InMode value, so InMode 0 selects the
            // quad button and 3 selects Input3Button; a value outside 0 to 4 selects nothing.
            ToggleButton[] buttons =
                {InputQuadButton, Input1Button, Input2Button, Input3Button, Input4Button};

            for (int i = 0; i < buttons.Length; i++)
            {
                if (decoderCapability.InMode == i)
                {
                    InputButton_Click(buttons[i], null);
                    break;
                }
            }
        }

        public void UpdateInputModeVisibility(MidaBexDevice peer)
        {
            // Only Encoder peers are handled; null or any other device type leaves the control as
            // it is.
            if (peer == null || !(peer is Encoder encoder))
            {
                return;
            }

            var buttons = new ToggleButton[]
                {Input1Button, Input2Button, Input3Button, Input4Button};

            // When the second entry of the peer's VersionArray is 21, the whole control is
            // collapsed and the buttons are left untouched.
            if (peer.VersionArray[1] == 21)
            {
                Visibility = Visibility.Collapsed;
            }
            else
            {
                // An input count of zero or less triggers a device info request and leaves the
                // control's visibility unchanged.
                if (encoder.AllowedInput <= 0)
                {
                    CSEngine.Instance.RequestDeviceInfo(peer, true);
                }
                else
                {
                    Visibility = Visibility.Visible;
                }

                // The first AllowedInput buttons are shown and the rest collapsed, e.g.
                // AllowedInput 2 shows Input1Button and Input2Button and hides the other two; the
                // quad button is never changed here.
                for (int i = 0; i < encoder.AllowedInput; ++i)
                {
                    buttons[i].Visibility = Visibility.Visible;
                }

                for (int i = encoder.AllowedInput; i < 4; ++i)
                {
                    buttons[i].Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
