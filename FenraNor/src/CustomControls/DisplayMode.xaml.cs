/*
 * Shows up to four output panels for the selected device's decode output mode and sends a new
 * output mode when the user picks a mode button. Configure reads DecodeCapability.OutMode, splits
 * it into one digit per display for a Decoder or uses it whole for other devices, and selects
 * buttons by calling QuadButton_Click with null event args so that nothing is sent. A real click
 * also reaches QuadButton_Click, which finds the panel that owns the button, checks only that
 * button in the panel, and sends the panel index, the mode and a four-digit string of every
 * panel's current mode through the view model. SetViewModel must be called before Configure or any
 * click.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FenraNor.Settings;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for DisplayMode.xaml
    /// </summary>
    public partial class DisplayMode
    {
        /// <summary>
        /// Supplies the selected device and SendOutputMode; set through SetViewModel.
        /// </summary>
        private DeviceSettingsViewModel _viewModel;

        // init
        public DisplayMode()
        {
            InitializeComponent();

            DisplayMode1.ToggleButtonTriggered += QuadButton_Click;
            DisplayMode2.ToggleButtonTriggered += QuadButton_Click;
            DisplayMode3.ToggleButtonTriggered += QuadButton_Click;
            DisplayMode4.ToggleButtonTriggered += QuadButton_Click;
        }

        // destructor
        ~DisplayMode()
        {
            DisplayMode1.ToggleButtonTriggered -= QuadButton_Click;
            DisplayMode2.ToggleButtonTriggered -= QuadButton_Click;
            DisplayMode3.ToggleButtonTriggered -= QuadButton_Click;
            DisplayMode4.ToggleButtonTriggered -= QuadButton_Click;
        }

        public void SetViewModel(DeviceSettingsViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        public void Configure()
        {
            // just don't bother if no settings available
            if (_viewModel.SelectedDevice == null || _viewModel.SelectedDevice.Settings == null || _viewModel.SelectedDevice.Settings.Decode == null)
                return;

            DecodeCapability decoderCapability = _viewModel.SelectedDevice.Settings.Decode;

            // supporting info
            if (decoderCapability.OutMode == -1)
            {
                // An OutMode of -1 hides the whole control and skips configuring the panels.
                Visibility = Visibility.Collapsed;
                return;
            }

            // get array of all displaymode controls
            var allDisplayMode = new DisplayModeControl[]{DisplayMode1, DisplayMode2, DisplayMode3, DisplayMode4};

            // determine the number of display output
            int displayCount;
            // A Decoder reports its own DisplayCount; any other device is treated as having one
            // output.
            if (_viewModel.SelectedDevice is Decoder matrix)
                displayCount = matrix.DisplayCount;
            else
                displayCount = 1;

            // get the conventional display modes for each display
            var displayModes = new int[4];
            if (_viewModel.SelectedDevice is Decoder)
            {
                // The digits are right-aligned into the four slots and unused leading slots stay
                // 0, e.g. OutMode 1234 gives [1,2,3,4] while 34 gives [0,0,3,4].
                string stringMerge = decoderCapability.OutMode.ToString();

                int offset = displayModes.Length - stringMerge.Length;
                for (int i = offset; i < displayModes.Length; ++i)
                {
                    displayModes[i] = stringMerge[i - offset] - '0';
                }
            }
            else
            {
                // Non-decoders keep the whole value for the first panel, so OutMode 3 selects
                // Mode3Button on panel 0.
                displayModes[0] = decoderCapability.OutMode;
            }

            // configure the visibility of the components and their values based on the output mode config given
            for (int i = 0; i < displayCount; ++i)
            {
                allDisplayMode[i].Visibility = Visibility.Visible;
                var buttonList = new ToggleButton[4]
                {
                    allDisplayMode[i].Mode1Button, allDisplayMode[i].Mode2Button, allDisplayMode[i].Mode3Button,
                    allDisplayMode[i].Mode4Button
                };
                // force select off mode first
                QuadButton_Click(allDisplayMode[i].Mode5Button, null);
                // Digits 1 to 4 map to Mode1Button through Mode4Button; a 0 or any other digit
                // matches none, so the off selection made just before stays.
                for (int j = 0; j < 4; ++j)
                {
                    if (displayModes[i] == j + 1)
                    {
                        QuadButton_Click(buttonList[j], null);
                    }
                }
            }

            // make the rest invisible
            for (int i = displayCount; i < allDisplayMode.Length; ++i)
                allDisplayMode[i].Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A huge algorithm that just select a certain displaymode button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void QuadButton_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every call so the owning panel can be found by scanning all four.
            var allDisplayMode = new DisplayModeControl[]{DisplayMode1, DisplayMode2, DisplayMode3, DisplayMode4};

            ToggleButton button = (ToggleButton) sender;

            var displayMode = -1;
            var matchingDisplayMode = -1;
            for (int i = 0; i < allDisplayMode.Length; ++i)
            {
                // GetDisplayMode checks the button inside its panel as a side effect, so stopping
                // at the first match changes only the owning panel; panels that do not contain the
                // button return -1 and are left alone.
                displayMode = GetDisplayMode(button, allDisplayMode[i]);
                if (displayMode != -1)
                {
                    matchingDisplayMode = i;
                    break;
                }
            }

            if (displayMode != -1 && matchingDisplayMode != -1)
            {
                // Null event args mark a selection made by Configure; only a real click, which
                // carries args, sends anything to the device.
                if (e != null)
                {
                    var displayIndex = "";
                    for (int i = 0; i < allDisplayMode.Length; ++i)
                    {
                        // A panel with nothing checked counts as 0, so each of the four panels
                        // adds one digit, e.g. panel 0 on Mode2 and the rest on off gives "2000".
                        var index = GetSelectedDisplayIndex(allDisplayMode[i]);
                        if (index == -1)
                            index = 0;
                        displayIndex += index;
                    }

                    if (displayIndex.Length == 0)
                        displayIndex = "0"; // unceremoniously placed single output device
                    
                    // Sends the panel index, the chosen mode (0 for off, 1 to 4 otherwise) and the
                    // combined string.
                    _viewModel.SendOutputMode(matchingDisplayMode, displayMode, displayIndex);
                }
            }
        }

        /// <summary>
        /// Checks the button at the given index and unchecks the other four, leaving one selected
        /// button per panel.
        /// </summary>
        private void SelectDisplayIndex(DisplayModeControl control, int index)
        {
            var outputButtons = new ToggleButton[5]
                {control.Mode1Button, control.Mode2Button, control.Mode3Button, control.Mode4Button, control.Mode5Button};
            for (int i = 0; i < 5; ++i)
            {
                if (i == index)
                    outputButtons[i].IsChecked = true;
                else
                    outputButtons[i].IsChecked = false;
            }
        }

        /// <summary>
        /// Maps Mode1Button through Mode4Button to 1 to 4 and Mode5Button to 0, checking that
        /// button as it goes; a button from another panel returns -1 and changes nothing.
        /// </summary>
        private int GetDisplayMode(ToggleButton button, DisplayModeControl control)
        {
            int mode = -1;

            if (button == control.Mode1Button)
            {
                SelectDisplayIndex(control, 0);
                mode = 1;
            }
            else if (button == control.Mode2Button)
            {
                SelectDisplayIndex(control, 1);
                mode = 2;
            }
            else if (button == control.Mode3Button)
            {
                SelectDisplayIndex(control, 2);
                mode = 3;
            }
            else if (button == control.Mode4Button)
            {
                SelectDisplayIndex(control, 3);
                mode = 4;
            }
            else if (button == control.Mode5Button)
            {
                SelectDisplayIndex(control, 4);
                mode = 0;
            }

            return mode;
        }

        /// <summary>
        /// Reverse of GetDisplayMode: returns the mode of the first checked button in the same
        /// 1,2,3,4,0 order, or -1 when none is checked.
        /// </summary>
        private int GetSelectedDisplayIndex(DisplayModeControl control)
        {
            var outputButtons = new ToggleButton[5]
                {control.Mode1Button, control.Mode2Button, control.Mode3Button, control.Mode4Button, control.Mode5Button};
            var inputArray = new int[]
                {1, 2, 3, 4, 0};

            for (int i = 0; i < outputButtons.Length; ++i)
            {
                if (outputButtons[i].IsChecked.GetValueOrDefault())
                {
                    return inputArray[i];
                }
            }
            return -1;
        }
    }
}
