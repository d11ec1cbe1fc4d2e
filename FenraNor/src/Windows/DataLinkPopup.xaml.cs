/*
 * Edits a data link in one of two modes picked by DataTypeComboBox: index 0 takes an IP address
 * and UDP port, index 1 a serial port and baud rate. Both modes share AddressField and PortField.
 * The Port and Baud properties each keep one mode's second value, and the selection handler swaps
 * the right one into PortField and relabels the fields. Confirm_Click runs the ValidateInputField
 * handler on both fields. Only if both pass does it store PortField into Port or Baud and close
 * with a true result.
 */
using FenraNor.CustomControls;
using FenraNor.Utilities;
using PhoneNumbers;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FenraNor.Windows
{
    /// <summary>
    ///     Interaction logic for DataLinkPopup.xaml
    /// </summary>
    public partial class DataLinkPopup : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The mode the popup opened in. The selection handler refills AddressField with Address
        /// only while the current mode equals it, and clears the field otherwise.
        /// </summary>
        private readonly int _startType = 0;
        private string _address = "";
        private string _port;
        private string _baud;

        public DataLinkPopup(int type, string header)
        {
            InitializeComponent();
            DataContext = CustomWindow;
            _startType = type;
            DataTypeComboBox.SelectedIndex = type;
            AddressField.LeadingIcon = null;
            PortField.LeadingIcon = null;
            TitleTextBlock.Text = header;

            try
            {
                // Any exception from positioning is swallowed, so the popup still opens.
                UiUtils.SetWindowPosition(this, false, 0, 0);
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Starts with a handler that accepts everything, so Confirm passes when nobody subscribes.
        /// With more subscribers, the multicast call returns the last handler's result.
        /// </summary>
        public event ValidationEventHandler ValidateInputField = (type, field, popup) => {
            return true;
        };

        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
                OnPropertyChanged("Address");
            }
        }
        public string Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
                // The value is shown in PortField only in UDP mode. In serial mode it is kept
                // until the selection handler copies it in.
                if (DataTypeComboBox.SelectedIndex == 0) PortField.Text = value;
            }
        }
        public string Baud
        {
            get
            {
                return _baud;
            }
            set
            {
                _baud = value;
                if (DataTypeComboBox.SelectedIndex == 1) PortField.Text = value;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Because of &&, PortField is validated only after AddressField passes.
            if (ValidateInputField.Invoke(DataTypeComboBox.SelectedIndex, AddressField, this) && ValidateInputField.Invoke(DataTypeComboBox.SelectedIndex, PortField, this))
            {
                if (DataTypeComboBox.SelectedIndex == 0)
                {
                    Port = PortField.Text;

                }
                else
                {
                    Baud = PortField.Text;
                }
                DialogResult = true;
            }
        }

        private void DataTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb.SelectedIndex == 0)
            {
                PortLabel.Content = "Port";
                PortField.Text = Port;
                AddressField.HintText = "Enter IP address...";
                PortField.HintText = "Enter UDP port...";


                if (_startType == 0) 
                {
                    AddressField.Text = Address;
                } else AddressField.Text = "";
                // Passes a null message for both fields, so no error from the previous mode's
                // input stays shown.
                UserSettingsValidator.ShowError(AddressField, null);
                UserSettingsValidator.ShowError(PortField, null);
            }
            else if (cb.SelectedIndex == 1)
            {
                PortLabel.Content = "Baud";
                PortField.Text = Baud;
                AddressField.HintText = "Enter serial port...";
                PortField.HintText = "Enter baud rate...";
                if (_startType == 1)
                {
                    AddressField.Text = Address;
                }
                else AddressField.Text = "";
                // Same reset as the UDP branch, for the serial mode's fields.
                UserSettingsValidator.ShowError(AddressField, null);
                UserSettingsValidator.ShowError(PortField, null);

            }
        }

        public delegate bool ValidationEventHandler(int type, InputField field, DataLinkPopup popup);
    }
}
