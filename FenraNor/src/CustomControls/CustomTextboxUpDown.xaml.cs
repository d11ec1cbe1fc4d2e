/*
 * Wraps a text input and up/down buttons in a user control, exposing the text and a title as
 * two-way dependency properties. Clicks and text edits are passed on unchanged through the
 * control's own events, so changing the value on a click is left to subscribers.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for CustomTextboxUpDown.xaml
    /// </summary>
    public partial class CustomTextboxUpDown : System.Windows.Controls.UserControl
    {
        public delegate void ClickEventHandler(object sender, EventArgs e);
        public delegate void TextChangedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// The empty delegate means raising the event with no subscribers does nothing instead of
        /// throwing.
        /// </summary>
        public event ClickEventHandler UpClick = delegate (object sender, EventArgs e) { };
        public event ClickEventHandler DownClick = delegate (object sender, EventArgs e) { };
        public event TextChangedEventHandler TextChanged = delegate (object sender, EventArgs e) { };
        public CustomTextboxUpDown()
        {
            InitializeComponent();
            // Bindings inside the control that have no explicit source resolve against
            // CustomTextboxUpDownName.
            this.DataContext = CustomTextboxUpDownName;
            // Starts the input at "0" rather than the metadata default of null; a binding set from
            // outside later replaces this local value.
            CustomInput = "0";
        }
        /// <summary>
        /// Registered as "CustomInput", the name that bindings use; two-way by default, so edits
        /// reach the bound source without setting Mode.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("CustomInput", typeof(string), typeof(CustomTextboxUpDown),
                    new FrameworkPropertyMetadata
                    (null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("CustomTitle", typeof(string), typeof(CustomTextboxUpDown),
                    new FrameworkPropertyMetadata
                    (null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string CustomInput
        {
            get { return (string)GetValue(TextProperty); }
            // Bindings write through SetValue directly, so PropertyChanged is raised only when
            // code assigns through this setter.
            set { SetValue(TextProperty, value); OnPropertyChanged("CustomInput"); }
        }
        public string CustomTitle
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
                OnPropertyChanged("CustomTitle");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy stops a subscriber that leaves after the null check from causing a
            // call on null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            UpClick(sender, e);
        }
        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            DownClick(sender, e);
        }
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextChanged(sender, e);
        }
    }
}
