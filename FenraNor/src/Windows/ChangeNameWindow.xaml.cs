/*
 * Renames a device. Setting Device copies the device's name into the input field and chooses which
 * of the local and global radio buttons are enabled and checked. Validation of the input field is
 * forwarded to the Validate event along with whether global scope is selected. Confirm sets
 * DialogResult to true only when the input validates, and Text returns the entered name.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FenraNor.CustomControls;
using FenraNor.Utilities;
using FenraNorLib;

namespace FenraNor.Windows
{
    public partial class ChangeNameWindow : BlurWindow, INotifyPropertyChanged
    {
        public delegate string? ValidationEventHandler(InputField thisField, bool isGlobal);

        private MidaBexDevice? _device;

        private string _question = "";

        public ChangeNameWindow()
        {
            InitializeComponent();
            DataContext = CustomWindow;
            UiUtils.SetWindowPosition(this);
            InputField.Validate += InputField_Validate;
        }

        ~ChangeNameWindow()
        {
            InputField.Validate -= InputField_Validate;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null) return;
            PropertyChangedEventArgs args = new(propertyName);
            PropertyChanged(this, args);
        }

        /// <summary>
        /// The event starts with a handler that returns null, so Invoke has a target before anyone
        /// subscribes. With several handlers, the last handler's return value is used.
        /// </summary>
        public event ValidationEventHandler? Validate = (a, c) => null;

        private string? InputField_Validate(InputField thisField)
        {
            // isGlobal is true only when the global button is both checked and enabled.
            return Validate?.Invoke(thisField, GlobalRadioButton.IsChecked == true && GlobalRadioButton.IsEnabled);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!InputField.ValidateInput()) return;
            DialogResult = true;
        }

        public string Question
        {
            get => _question;
            set
            {
                _question = value;
                OnPropertyChanged("Question");
            }
        }

        public MidaBexDevice? Device
        {
            get => _device;
            set
            {
                // Assigning the same device again does not reset the input. Assigning null stores
                // null but changes no controls.
                if (_device == value) return;
                _device = value;
                DetermineVisibility();
            }
        }

        public string Text => InputField.Text;

        private void DetermineVisibility()
        {
            if (Device == null) return;
            InputField.Text = Device.Name;

            // The current device can only be renamed globally. An object whose exact type is
            // DDesktop can only be renamed locally. Any other device allows both, with local
            // preselected.
            if (Device.IsThisDevice)
            {
                LocalRadioButton.IsEnabled = false;
                LocalRadioButton.IsChecked = false;
                GlobalRadioButton.IsEnabled = true;
                GlobalRadioButton.IsChecked = true;
            }
            else if (Device.GetType() == typeof(FenraNorLib.DDesktop))
            {
                GlobalRadioButton.IsEnabled = false;
                GlobalRadioButton.IsChecked = false;
                LocalRadioButton.IsEnabled = true;
                LocalRadioButton.IsChecked = true;
            }
            else
            {
                GlobalRadioButton.IsEnabled = true;
                LocalRadioButton.IsEnabled = true;
                LocalRadioButton.IsChecked = true;
                GlobalRadioButton.IsChecked = false;
            }
        }
    }
}
