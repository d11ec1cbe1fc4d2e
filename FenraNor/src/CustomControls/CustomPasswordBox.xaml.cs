/*
 * A password input that swaps between a masked PasswordBox (PasswordInput) and a plain input field
 * (PasswordInputUnmask) when its toggle button is clicked. The visibility of VisibilityOffImage
 * records the mode: visible means masked. Password reads whichever field is showing and writes to
 * both, so switching modes keeps the text. Validation runs through the Validate event, asked both
 * directly by ValidateInput and by the inner field through its own Validate event;
 * UserSettingsValidator shows the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows.Input;

namespace FenraNor.CustomControls
{
    public partial class CustomPasswordBox : UserControl, INotifyPropertyChanged
    {
        #region INotife
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;        
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion

        public delegate string ValidationEventHandler(CustomPasswordBox thisField);
        /// <summary>
        /// The no-op default makes Validate return null when nothing else is attached; with
        /// subscribers, the multicast call returns the last handler's string.
        /// </summary>
        public event ValidationEventHandler Validate = delegate (CustomPasswordBox a) { return null; };
        string _title = "Password";
        public CustomPasswordBox()
        {
            InitializeComponent();

            this.DataContext = InputField;
            // The inner field's validation is routed to this control's Validate subscribers, which
            // receive this control rather than the inner field.
            PasswordInputUnmask.Validate += PasswordInputUnmask_Validate;
            UserSettingsValidator.ShowError(PasswordInput, null);
            // The Title setter never runs for the default "Password", so it is copied to the inner
            // field here.
            PasswordInputUnmask.Title = Title;
        }
        /// <summary>
        /// Detaches the handler attached in the constructor.
        /// </summary>
        ~CustomPasswordBox()
        {
            PasswordInputUnmask.Validate -= PasswordInputUnmask_Validate;
        }

        public string Password
        {
            get
            {
                // A visible VisibilityOffImage means masked mode, so the PasswordBox holds the
                // current text; otherwise the unmasked field does.
                if (VisibilityOffImage.Visibility != Visibility.Visible)
                    return PasswordInputUnmask.Text;
                else
                    return PasswordInput.Password;
            }

            set
            {
                // Both fields get the value so either mode shows it; the inequality checks skip
                // writes that would only raise change events again, such as PasswordChanged coming
                // back through PasswordBox_PasswordChanged.
                if (PasswordInput.Password != value)
                    PasswordInput.Password = value;
                if (PasswordInputUnmask.Text != value)
                    PasswordInputUnmask.Text = value;
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                PasswordInputUnmask.Title = _title;
                OnPropertyChanged("Title");
            }
        }

        string PasswordInputUnmask_Validate(InputField thisField)
        {
            return Validate?.Invoke(this);
        }

        #region Controls

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UserSettingsValidator.OnPasswordChanged((PasswordBox)sender);
            // In masked mode the getter already returns PasswordInput.Password, so nothing
            // happens; in unmasked mode this copies the new text into the unmasked field.
            if (Password != PasswordInput.Password)
                Password = PasswordInput.Password;
        }

        public bool ValidateInput()
        {
            string error = Validate?.Invoke(this);
            bool isValid = UserSettingsValidator.ShowError(PasswordInput, error);
            // The non-short-circuit & makes the inner field validate and show its own error even
            // when isValid is false.
            return PasswordInputUnmask.ValidateInput() & isValid;
        }
        /// <summary>
        /// The value is cleared and validated before the inner field is reset and the mode returns
        /// to masked; the PasswordInput error is set to null last, after ValidateInput has shown
        /// whatever the empty value produced.
        /// </summary>
        public void Reset()
        {
            Password = "";
            ValidateInput();
            PasswordInputUnmask.Reset();
            EnableUnmask(false);
            UserSettingsValidator.ShowError(PasswordInput, null);
        }


        /// <summary>
        /// A visible VisibilityOffImage means the box is masked, so the click unmasks. The caret
        /// goes to the end either way: through CaretIndex on the inner field, and through
        /// MoveToLineEnd on the PasswordBox, which has no public caret index.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (VisibilityOffImage.Visibility == Visibility.Visible)
            {
                EnableUnmask(true);
                Keyboard.Focus(PasswordInputUnmask.textBox);
                FocusManager.SetFocusedElement(PasswordInputUnmask.textBox, null);
                PasswordInputUnmask.textBox.Focus();
                PasswordInputUnmask.CaretIndex = Password.Length;
            }
            else
            {
                EnableUnmask(false);
                Keyboard.Focus(PasswordInput);
                FocusManager.SetFocusedElement(PasswordInput as DependencyObject, null);
                PasswordInput.Focus();
                if (EditingCommands.MoveToLineEnd.CanExecute(null, PasswordInput))
                    EditingCommands.MoveToLineEnd.Execute(null, PasswordInput);

            }
        }

        /// <summary>
        /// The images are swapped before the Password getter is read, so the getter already reads
        /// the field being switched to. When enabling, a differing PasswordBox value is copied over
        /// the unmasked text; when disabling, the unmasked text is copied into both fields.
        /// </summary>
        private void EnableUnmask(bool enable)
        {
            if (enable)
            {
                VisibilityOffImage.Visibility = Visibility.Hidden;
                VisibilityOnImage.Visibility = Visibility.Visible;

                if (Password != PasswordInput.Password)
                    Password = PasswordInput.Password;

                PasswordInput.Visibility = Visibility.Hidden;
                PasswordInputUnmask.Visibility = Visibility.Visible;
            }
            else
            {
                VisibilityOffImage.Visibility = Visibility.Visible;
                VisibilityOnImage.Visibility = Visibility.Hidden;
                if (Password != PasswordInputUnmask.Text)
                    Password = PasswordInputUnmask.Text;
                PasswordInput.Visibility = Visibility.Visible;
                PasswordInputUnmask.Visibility = Visibility.Hidden;
            }

        }

        #endregion
        private void PasswordInput_LostFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
