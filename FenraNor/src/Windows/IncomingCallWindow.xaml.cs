using System.Windows;

namespace FenraNor.Windows
{
    /// <summary>
    /// Asks whether to accept a call from a device. Accept closes with DialogResult true; Decline
    /// sets IsDeclined and closes with false. Closed from code, DialogResult stays null.
    /// </summary>
    public partial class IncomingCallWindow : BlurWindow
    {
        /// <summary>
        /// The calling device's serial, which IncomingCallManager passes as the connection id.
        /// </summary>
        public string Serial { get; }
        public bool IsDeclined { get; private set; }

        public IncomingCallWindow(string deviceName, string connectionId)
        {
            InitializeComponent();
            Serial = connectionId;
            DeviceNameTextBlock.Text = deviceName + " is calling.";
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            IsDeclined = true;
            DialogResult = false;
        }
    }
}
