/*
 * Menu item that starts configControl when enabled and destroys it on finalization.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for ServerMenuItem.xaml
    /// </summary>
    public partial class ServerMenuItem : MainMenuItem
    {
        public ServerMenuItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the finalizer thread when the item is collected, not when it is disabled.
        /// </summary>
        ~ServerMenuItem()
        {
            configControl.Destroy();
        }

        public override void EnableMenuItem()
        {
            configControl.Initialize();
        }

        public override void DisableMenuItem()
        {
            // Only the base behaviour runs; configControl is not touched here.
            base.DisableMenuItem();
        }
    }
}
