using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for LoginSidebar.xaml
    /// </summary>
    public partial class LoginSidebar : UserControl
    {
        public LoginSidebar()
        {
            // Layout only. The XAML holds an empty grid.
            InitializeComponent();
        }
    }
}
