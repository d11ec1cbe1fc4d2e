/*
 * Holds a title and a checked state for a checkbox user control and raises PropertyChanged with
 * the property's name each time either one is set, so bindings to Title and IsChecked refresh. The
 * event fires on every set, even when the new value equals the old one.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for Customcheckbox.xaml
    /// </summary>
    public partial class CustomCheckbox : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        private string _strTitle = "";

        public CustomCheckbox()
        {
            InitializeComponent();
            // Bindings inside the control resolve against CustomCheckboxName instead of any data
            // context inherited from outside. This line must follow InitializeComponent, because
            // that call assigns the fields for named XAML elements.
            this.DataContext = CustomCheckboxName;
        }

        public string Title
        {
            set
            {
                _strTitle = value;
                OnPropertyChanged("Title");
            }
            get
            {
                return _strTitle;
            }
        }

        private bool _bIsChecked;

        public bool IsChecked
        {
            set
            {
                _bIsChecked = value;
                OnPropertyChanged("IsChecked");
            }
            get
            {
                return _bIsChecked;
            }
        }
    }
}
