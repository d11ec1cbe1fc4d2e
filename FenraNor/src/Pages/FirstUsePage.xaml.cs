/*
 * A page that offers a choice between the Standard server and another server. One instance is
 * created in the static field and reached through Instance, and EnablePage places it in the main
 * window. Choosing Standard saves a non-enterprise configuration and goes to the login page. If
 * the previous setup was enterprise, it also clears the stored ID and key, reapplies the standard
 * server values and restarts the engine. The other button opens ServerPage.
 */
namespace FenraNor.Pages
{
    public partial class FirstUsePage : CustomPage
    {
        protected static FirstUsePage _instance = new FirstUsePage();

        public static FirstUsePage Instance
        {
            get
            {
                return _instance;
            }
        }

        private FirstUsePage()
        {
            InitializeComponent();
        }

        ~FirstUsePage()
        {

        }

        public override void EnablePage()
        {
            MainWindow.Instance.Content = _instance;
            MainWindow.Instance.Title = "";
        }

        public override void DisablePage()
        {
            // Leaving the page clears any override cursor so the next page starts with the default
            // pointer.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // These values are read before the branch below changes them, so the choice among the
            // three cases depends on the previous configuration.
            bool isConfigured = ServerConfig.Instance.IsConfigured;
            bool wasEnterprise = ServerConfig.Instance.IsEnterprise;

            if (sender == StandardButton)
            {
                ServerConfig.Instance.IsEnterprise = false;
                ServerConfig.Instance.IsConfigured = true;
                ServerConfigLoader loader = new ServerConfigLoader();
                loader.Save();

                // Not configured before
                if (!isConfigured)
                {
                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                    LoginPage.Instance.EnablePage();
                }

                // Was using a different backend
                else if (wasEnterprise)
                {
                    // Erase user data so users won't get mixed up
                    ServerConfig.Instance.Id = "";
                    ServerConfig.Instance.Key = "";
                    loader.Save();

                    Windows.GenericPopup popup = new Windows.GenericPopup(Windows.GenericPopup.PopupType.OKAY)
                    {
                        Question = "Configuration Updated",
                        Message = "The app is now configured to use the Standard server.",
                        Owner = MainWindow.Instance
                    };
                    popup.ShowDialog();

                    // Passes the stored IP, port and RdvPort to CSSettingsConfigurator before the
                    // engine restarts below.
                    CSSettingsConfigurator.SetServerConfig(ServerConfig.Instance.Ip, ServerConfig.Instance.Port, ServerConfig.Instance.RdvPort);
                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                    LoginPage.Instance.EnablePage();

                    CSEngine.Instance.ForceClose();
                    CSEngine.Instance.Setup();
                }
                else
                {
                    ((CustomPage)MainWindow.Instance.Content).DisablePage();
                    LoginPage.Instance.EnablePage();
                }

            }
            else
            {
                ((CustomPage)MainWindow.Instance.Content).DisablePage();
                // Any sender other than StandardButton disables the current page and opens
                // ServerPage.
                ServerPage.Instance.EnablePage();
            }
        }
    }
}
