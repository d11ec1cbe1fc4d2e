/*
 * A notice dialog that loads its XAML, binds to CustomWindow and positions itself through UiUtils;
 * its only handler closes it with a true result.
 */
using System.Windows;
using FenraNor.Utilities;

namespace FenraNor.Windows
{
    /// <summary>
    /// Interaction logic for SlowDecoderPopup.xaml
    /// </summary>
    public partial class SlowDecoderPopup : BlurWindow
    {

        public SlowDecoderPopup()
        {
            InitializeComponent();
            DataContext = CustomWindow;
            UiUtils.SetWindowPosition(this, false, 0, 0);
        }
        
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
