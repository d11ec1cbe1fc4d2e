/*
 * Defines a toggle user control whose on/off state and title are two-way dependency properties, so
 * a bound source receives changes made in the control.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for CustomToggle.xaml
    /// </summary>
    public partial class CustomToggle : System.Windows.Controls.UserControl
    {
        public CustomToggle()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Registered as "CustomInput" with a default of false; bindings refer to that name, not to
        /// the field name.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("CustomInput", typeof(bool), typeof(CustomToggle),
                    new FrameworkPropertyMetadata
                    (false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("CustomTitle", typeof(string), typeof(CustomToggle),
                    new FrameworkPropertyMetadata
                    (null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// These are plain wrappers over GetValue and SetValue with no change notification; WPF
        /// bindings read and write the dependency property itself.
        /// </summary>
        public bool CustomInput
        {
            get { return (bool)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public string CustomTitle
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
    }
}
