/*
 * A labelled text box control that binds to itself. It exposes title, hint, error, leading icon
 * and size properties, each with change notification. Text mirrors the inner textBox, and the
 * inner box's TextChanged is re-raised through this control's own TextChanged before being copied
 * back. Validation goes through the Validate event: the returned string becomes Error, and only
 * null counts as valid. Size sets the inner box height and raises notifications for the derived
 * margin and font size. On first load, an empty hint falls back to the title.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for InputField.xaml
    /// </summary>
    public partial class InputField : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns an error message to show, or null when the field's content is acceptable.
        /// </summary>
        public delegate string ValidationEventHandler(InputField thisField);

        public ValidationEventHandler ValidationHandler { get; set; }
        /// <summary>
        /// Starts with a handler returning null, so ValidateInput reports valid until a subscriber
        /// returns a message. With several subscribers, invoking the event yields only the last
        /// one's return value.
        /// </summary>
        public event ValidationEventHandler Validate = delegate (InputField a) { return null; };

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Write-only pass-throughs to the inner textBox.
        /// </summary>
        public int CaretIndex
        {
            set { textBox.CaretIndex = value; }
        }
        public int MaxLength
        {
            set { textBox.MaxLength = value; }
        }

        // Hint
        string _hintText = "";
        /// <summary>
        /// Raises a notification on every set, even when the value is unchanged.
        /// </summary>
        public string HintText
        {
            get { return _hintText; }
            set 
            { 
                _hintText = value;
                OnPropertyChanged("HintText");
            }
        }

        string _title = "";
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Reads straight from the inner box. The inequality check makes the write-back in
        /// TextBox_TextChanged a no-op when the text came from the box itself, so setting Text does
        /// not loop.
        /// </summary>
        public string Text
        {
            get { return textBox.Text; }
            set {
                if (textBox.Text != value)
                {
                    textBox.Text = value;
                    OnPropertyChanged("Text");
                }
                
            }
        }

        private Visibility _clearButtonVisibility;
        public Visibility ClearButtonVisibility
        {
            get { return _clearButtonVisibility; }
            set
            { 
                _clearButtonVisibility = value;
                OnPropertyChanged("ClearButtonVisibility");
            }
        }

        // Sets an icon on the left if the value is updated
        private string _leadingIcon;
        /// <summary>
        /// Every set also updates IconVisibility: null collapses the icon and any string shows it.
        /// </summary>
        public new string LeadingIcon
        {
            get 
            {
                // Reading the icon also re-applies IconVisibility and raises its change
                // notification as a side effect.
                if (_leadingIcon == null)
                {
                    IconVisibility = Visibility.Collapsed;
                }
                else
                {
                    IconVisibility = Visibility.Visible;
                }
                return _leadingIcon; 
            }
            set 
            {
                _leadingIcon = value;
                if(value == null)
                {
                    IconVisibility = Visibility.Collapsed;
                }
                else
                {
                    IconVisibility = Visibility.Visible;
                }
                OnPropertyChanged("LeadingIcon"); 
            }
        }

        private Visibility _iconVisibility;
        public Visibility IconVisibility
        {
            get { return _iconVisibility; }
            set
            {
                _iconVisibility = value;
                OnPropertyChanged("IconVisibility");
            }
        }

        private string _error = "";
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                // Null means valid (see ValidateInput). The initial value is the empty string,
                // which ValidateInput treats as invalid.
                if(_error != value)
                {
                    _error = value;
                    OnPropertyChanged("Error");
                }
                
            }
        }

        private string _size = "Medium";
        public string Size
        {
            get { return _size; }

            // set will also set the height of the input
            set {
                // Example: "Small" gives height 32, margin (0,0,4,0) and font size 16. Any other
                // value gives 56, (16,0,16,0) and 18. The derived properties have no setters, so
                // their notifications are raised here.
                if (_size != value)
                {
                    _size = value;
                    SetStyleBasedOnSize(_size);
                    OnPropertyChanged("Size");
                    OnPropertyChanged("TextBoxMargin");
                    OnPropertyChanged("TextBoxFontSize");
                }
            }
        }

        private Thickness _contentMargin = new Thickness(8, 0, 0, 0);
        public Thickness ContentMargin
        {
            get { return _contentMargin; }
            set
            {
                _contentMargin = value;
                OnPropertyChanged("ContentMargin");
            }
        }

        public Thickness TextBoxMargin
        {
            get {
                // Every size other than "Small", including unknown strings, gets the Medium
                // layout.
                if (Size == "Small")
                {
                    return new Thickness(0, 0, 4, 0);
                }
                else
                {
                    return new Thickness(16, 0, 16, 0);
                }
            }
        }

        public int TextBoxFontSize
        {
            get {
                if (Size == "Small")
                {
                    return 16;
                }
                else
                {
                    return 18;
                }

            }
        }

        public CornerRadius CornerRadius
        {
            get
            {
                // A fixed value, exposed for the XAML to bind to.
                return new CornerRadius(6);
            }
        }

        public InputField()
        {
            InitializeComponent();
            // Set binding
            DataContext = this;

            // Set initial focus
            FrameworkElement next = (FrameworkElement)Parent;
            // Walks up the logical parents to the first focusable one, or to null when none is
            // found, and makes it the focused element of this control's focus scope.
            while (next != null && (next != null && !next.Focusable))
            {
                next = (FrameworkElement)next.Parent;
            }
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), next);
            // The Loaded handler removes itself, so the hint fallback runs on the first load only.
            Loaded += InputField_Loaded;
            textBox.TextChanged += TextBox_TextChanged;
        }

        /// <summary>
        /// The finalizer runs off the UI thread, so removing the handlers is posted to the
        /// dispatcher. Without a running Application it does nothing.
        /// </summary>
        ~InputField()
        {
            if (Application.Current == null)
                return;

            // Ensure UI-related logic is invoked on the UI thread
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                Loaded -= InputField_Loaded;
                textBox.TextChanged -= TextBox_TextChanged;
            }));
        }

        private void InputField_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= InputField_Loaded;
            // If hint text is not defined, then use the title as the hint value
            if (HintText.Length == 0)
            {
                // Example: with Title "Name" and no HintText set, the hint shows "Name".
                HintText = Title;
            }
        }

        public bool ValidateInput()
        {
            // Error takes the handler's return value. Only null returns true, so a handler
            // returning the empty string still makes the input invalid.
            if(Validate != null)
            {
                Error = Validate(this);
            }
            return Error == null;
        }

        public void Reset()
        {
            // Text is cleared before validating, so Error ends up reflecting what the handlers say
            // about an empty field rather than staying null.
            Text = "";
            Error = null;
            ValidateInput();
        }

        /// <summary>
        /// The clear text when called, will reset the text to empty
        /// </summary>
        private void ClearTextButton_Click(object sender, RoutedEventArgs e)
        {
            Text = "";
        }

        private void InputField_GotFocus(object sender, RoutedEventArgs e)
        {
            // Puts the caret after the last character when the control gains focus.
            textBox.CaretIndex = this.Text.Length;
        }

        public new event TextChangedEventHandler TextChanged;

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Outside subscribers hear about the change first, with the inner box as sender. Then
            // Text is synced.
            TextChanged?.Invoke(sender, e);
            // Update the text field
            Text = textBox.Text;
        }


        /// <summary>
        /// Sets the TextBox height according to the size value
        /// </summary>
        /// <param name="size">It may be Medium or Small</param>
        private void SetStyleBasedOnSize(string size)
        {
            switch (size)
            {
                case "Small":
                    textBox.Height = 32;
                    break;
                case "Medium":
                    textBox.Height = 56;
                    break;
                // Unknown sizes fall back to the Medium height, matching the fallback in
                // TextBoxMargin and TextBoxFontSize.
                default:
                    textBox.Height = 56;
                    break;
            }
        }
    }
}
