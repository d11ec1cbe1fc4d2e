/*
 * Lets the user enter a server ID and key, validates both fields, and checks the pair with
 * CSSettingsConfigurator. On success it saves them to the shared ServerConfig singleton as an
 * enterprise setup. The control's Validate method is attached to both fields in the constructor
 * and detached once by Destroy, which the finalizer also calls. After saving, it shows a popup,
 * moves the window from the current page to the login page and restarts the CSEngine instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for ServerConfigurationControl.xaml
    /// </summary>
    public partial class ServerConfigurationControl : UserControl
    {
        /// <summary>
        /// Guards Destroy so the handlers are detached only once, whether Destroy is called
        /// directly or from the finalizer.
        /// </summary>
        private bool _isDestroyed = false;

        public ServerConfigurationControl()
        {
            InitializeComponent();
            ServerIdInput.Validate += Validate;
            ServerKeyInput.Validate += Validate;
        }

        public void Destroy()
        {
            if (_isDestroyed)
            {
                return;
            }

            _isDestroyed = true;

            ServerIdInput.Validate -= Validate;
            ServerKeyInput.Validate -= Validate;
        }

        public void Initialize()
        {
            ServerIdInput.Text = ServerConfig.Instance.Id;
            ServerKeyInput.Text = ServerConfig.Instance.Key;
            ErrorMessage.Visibility = Visibility.Hidden;
        }

        ~ServerConfigurationControl()
        {
            Destroy();
        }

        /// <summary>
        /// Dispatches by field identity. It also hides the server-rejection message whenever either
        /// field is validated again.
        /// </summary>
        private string Validate(CustomInputField field)
        {
            ErrorMessage.Visibility = Visibility.Hidden;

            if (field == ServerIdInput)
            {
                return UserSettingsValidator.ValidateServerId(field);
            }
            else if (field == ServerKeyInput)
            {
                return UserSettingsValidator.ValidateServerKey(field);
            }

            return null;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // &= does not short-circuit, so the key field is still validated and shows its error
            // even when the ID field fails.
            bool success = ServerIdInput.ValidateInput();
            success &= ServerKeyInput.ValidateInput();

            if (success)
            {
                string userId = ServerIdInput.Text.Trim();
                string key = ServerKeyInput.Text.Trim();

                // An empty result means the pair was rejected. The method returns before anything
                // is saved and leaves the message visible.
                if (CSSettingsConfigurator.ValidateServerConfig(userId, key).Length == 0)
                {
                    ErrorMessage.Visibility = Visibility.Visible;
                    return;
                }

                // The singleton is updated first, then persisted by the loader, and only then
                // passed to the configurator.
                ServerConfig.Instance.IsConfigured = true;
                ServerConfig.Instance.IsEnterprise = true;
                ServerConfig.Instance.Id = userId;
                ServerConfig.Instance.Key = key;
                ServerConfig.Instance.GroupFeatures = "";
                ServerConfigLoader loader = new ServerConfigLoader();
                loader.Save();

                CSSettingsConfigurator.SetServerConfig(ServerConfig.Instance.Id, ServerConfig.Instance.Key);

                Windows.GenericPopup popup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.OKAY)
                {
                    Question = "Configuration Updated",
                    Message = "The app will now use the server at " + CSEngine.ServerIp + ".",
                    Owner = MainWindow.Instance
                };
                popup.ShowDialog();

                ((Pages.CustomPage)MainWindow.Instance.Content).DisablePage();

                Pages.LoginPage.Instance.EnablePage();

                CSEngine.Instance.ForceClose();
                // Closes the engine and sets it up again after the new settings have been saved
                // and applied.
                CSEngine.Instance.Setup();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == SubmitButton)
            {
                Confirm_Click(sender, e);
            }
        }
    }
}
