using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// One row of DeviceCard's connection list: the connected device with the types that link it
    /// to the selected device. The row only raises its events; DeviceCard does the removal.
    /// </summary>
    public partial class ConnectionControl : UserControl
    {
        public delegate void ConnectionEventHandler(ConnectionControl ctrl);

        public event ConnectionEventHandler RemoveConnectionTriggered = delegate { };
        public event ConnectionEventHandler GoToConnectionTriggered = delegate { };

        private MidaBexDevice _device;
        private List<NSConnectionType> _connTypes = new List<NSConnectionType>();

        public ConnectionControl()
        {
            InitializeComponent();
        }

        public MidaBexDevice Device
        {
            get => _device;
            set
            {
                _device = value;
                DataContext = value;
            }
        }

        public List<NSConnectionType> ConnTypes
        {
            get => _connTypes;
            set
            {
                _connTypes = value;
                ConnTypesTextBlock.Text = string.Join(", ", value);
            }
        }

        private void GoToConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            GoToConnectionTriggered(this);
        }

        private void RemoveConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveConnectionTriggered(this);
        }
    }
}
