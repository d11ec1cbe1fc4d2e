/*
 * A TextBox that exposes a title, hint text, an icon and clear-button visibility as
 * change-notifying properties, and reports validation through IDataErrorInfo. Owners attach to
 * Validate. ValidateInput runs those handlers, stores the returned message in Error and pushes the
 * Text binding so WPF reads the error indexer again. A null message means the input is valid.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for CustomInputField.xaml
    /// </summary>
    public partial class CustomInputField : TextBox, IDataErrorInfo, INotifyPropertyChanged
    {
        private Visibility _clearButtonVisibility;

        private BitmapImage _bmpImage = null;
        private Visibility _iconVisibility;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        public delegate string ValidationEventHandler(CustomInputField thisField);
        /// <summary>
        /// Starts with a handler that returns null. With several handlers, invoking the event
        /// yields the last one's result, so a subscriber's message replaces this default.
        /// </summary>
        public event ValidationEventHandler Validate = new ValidationEventHandler(delegate { return null; });

        public bool IsAllowedToResetErrorOnLostFocus { get; set; } = true;

        public CustomInputField()
        {
            InitializeComponent();

            DataContext = InputField;

            // Walks up the logical Parent chain to the nearest focusable ancestor and makes it the
            // focused element of this control's focus scope. If no ancestor is focusable, the loop
            // ends with null.
            UIElement requestedFocusRoot = (UIElement)Parent;
            while (requestedFocusRoot != null && !requestedFocusRoot.Focusable)
            {
                requestedFocusRoot = (UIElement)((FrameworkElement)requestedFocusRoot).Parent;
            }

            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), requestedFocusRoot);
            this.Loaded += CustomInputField_Loaded;
        }

        private void CustomInputField_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the fallback below runs only on the first Loaded.
            this.Loaded -= CustomInputField_Loaded;

            // Example: with Title "Server ID" and HintText left at "", the hint becomes "Server
            // ID". A hint set in markup is kept.
            if (HintText.Length == 0)
            {
                HintText = Title;
            }
        }

        private string _hintText = "";
        public string HintText
        {
            get { return _hintText; }
            // Raises PropertyChanged on every set, even for an unchanged value, unlike Title.
            set { 
                _hintText = value;
                OnPropertyChanged("HintText");
            }
        }

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set
            {
                if(_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public Visibility ClearButtonVisibility
        {
            get { return _clearButtonVisibility; }
            set
            {
                _clearButtonVisibility = value;
                OnPropertyChanged("ClearButtonVisibility");
            }
        }
        /// <summary>
        /// Reading the image also re-syncs IconVisibility (collapsed for null, otherwise visible),
        /// so each get raises an IconVisibility notification.
        /// </summary>
        public BitmapImage Bitmap
        {
            get {
                if (_bmpImage == null)
                {
                    IconVisibility = Visibility.Collapsed;
                }
                else
                {
                    IconVisibility = Visibility.Visible;
                }

                return _bmpImage;
            }
            set {
                _bmpImage = value;

                if(value == null)
                {
                    IconVisibility = Visibility.Collapsed;
                }
                else
                {
                    IconVisibility = Visibility.Visible;
                }

                OnPropertyChanged("Bitmap");
            }
        }
        public Visibility IconVisibility
        {
            get { return _iconVisibility; }
            set
            {
                _iconVisibility = value;
                OnPropertyChanged("IconVisibility");
            }
        }

        public string Error { get; set; }

        /// <summary>
        /// Every column name maps to the same Error, so any bound property shows the one current
        /// result.
        /// </summary>
        public string this[string columnName] => Error;

        public bool ValidateInput()
        {
            if (Validate != null)
            {
                Error = Validate(this);
            }

            // Pushing Text to its source makes the binding validate again and read the indexer,
            // which refreshes the displayed error.
            GetBindingExpression(TextBox.TextProperty).UpdateSource();

            return Error == null;
        }

        public void Reset()
        {
            // Validation reruns after clearing, so a handler that rejects empty text sets Error
            // again.
            this.Text = "";
            Error = null;
            ValidateInput();
        }

        private void InputField_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void ClearTextButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the text. Error stays as it is until the next ValidateInput.
            this.Text = "";
        }

        private void InputField_GotFocus(object sender, RoutedEventArgs e)
        {
            CaretIndex = Text.Length;
        }
    }
}
