using System.Windows.Controls;

namespace FenraNor.CustomControls.Device.Settings.Data
{
    /// <summary>
    /// Interaction logic for DataHelpView.xaml
    /// </summary>
    public partial class DataHelpView : UserControl
    {
        /// <summary>
        /// Only loads the XAML. No DataContext is set here, so it is inherited from the parent
        /// element.
        /// </summary>
        public DataHelpView()
        {
            InitializeComponent();
        }
    }
}
