/*
 * Shows a single modal notice that the license is in use and acts on the answer. ShowInstance
 * keeps the open popup in a static field, so a second call while it is showing returns at once.
 * Any result other than true shuts the application down. A true result invokes updateLicense, and
 * if that returns true, the current user's SoftwareKey is cleared and the server config is saved.
 */
using FenraNor.Utilities;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
namespace FenraNor.Windows
{
    /// <summary>
    /// Interaction logic for LicenseInUsePopup.xaml
    /// </summary>
    public partial class LicenseInUsePopup : BlurWindow, INotifyPropertyChanged
    {
        static LicenseInUsePopup _licenseUpdatePopup;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        public LicenseInUsePopup()
        {
            InitializeComponent();
            DataContext = CustomWindow;
            // Exceptions from positioning are not caught here and propagate out of the
            // constructor.
            UiUtils.SetWindowPosition(this, false, 0, 0);
        }

        
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }


        public static void ShowInstance(Func<bool> updateLicense)
        {
            if (_licenseUpdatePopup == null)
            {
                _licenseUpdatePopup = new LicenseInUsePopup { Owner = MainWindow.Instance, Topmost = true };
                _licenseUpdatePopup.ShowDialog();
                var response = _licenseUpdatePopup.DialogResult;
                if (!response.HasValue || !response.Value)
                {
                    System.Windows.Application.Current?.Shutdown();
                }
                else if (response.Value && updateLicense.Invoke())
                {
                    UserConfig user = ServerConfig.Instance.GetCurrentUser(MainWindow.Instance.CurrentUserKey);
                    if (user != null)
                    {
                        user.SoftwareKey = "";
                        ServerConfigLoader configLoader = new ServerConfigLoader();
                        configLoader.Save();
                    }
                }
                // Cleared after handling so that a later call can show the popup again.
                _licenseUpdatePopup = null;
            }
        }
    }
}
