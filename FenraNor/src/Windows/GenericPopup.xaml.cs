/*
 * One modal popup serves several kinds of prompt, chosen by the PopupType passed to the
 * constructor. The constructor first collapses every optional control in HideControls. SelectType
 * then reveals the ones the type needs and sets up the Confirm button, so the order of those two
 * calls matters. Question, Value1, Value2, Message and PopupImage raise PropertyChanged so XAML
 * bindings can follow them. Confirm_Click checks the visible inputs for password and input-field
 * types before closing with a true DialogResult, while other types close at once; IsDelete marks a
 * close through the delete button.
 */
using FenraNor.Utilities;
using PhoneNumbers;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace FenraNor.Windows
{
    /// <summary>
    /// Interaction logic for GenericPopup.xaml
    /// </summary>
    public partial class GenericPopup : BlurWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Remembered so that Confirm_Click can pick the checks matching the controls SelectType
        /// showed.
        /// </summary>
        private PopupType _popupType;
        private BitmapImage _popupImage;
        private string _value1;
        private string _value2;
        private string _message;

        public GenericPopup(PopupType type)
        {
            InitializeComponent();
            DataContext = CustomWindow;
            HideControls();
            SelectType(type);

            // Passes a null message for the password box before any input. This is the same call
            // ValidatePwd makes once a password passes its checks.
            UserSettingsValidator.ShowError(PasswordInput, null);

            try
            {
                // Any exception from positioning is ignored, and the popup opens where WPF places
                // it.
                UiUtils.SetWindowPosition(this, true, 600, 300);
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default handler returns null, meaning no error message, so a non-empty password
        /// passes unless a subscriber returns text. With several subscribers, only the last one's
        /// string is used.
        /// </summary>
        public event ValidationEventHandler ValidatePassword = (field) => {
            return null;
        };
        private string _question = "";

        public BitmapImage PopupImage
        {
            get { return _popupImage; }
            set 
            { 
                _popupImage = value;
                OnPropertyChanged("PopupImage");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// Only makes controls visible and never collapses any, so it relies on HideControls having
        /// run first. OKAY shows the message with a centred Okay button. Every other type adds both
        /// cancel buttons and a right-aligned Confirm, then its own input controls.
        /// </summary>
        private void SelectType(PopupType type)
        {
            _popupType = type;
            if (type == PopupType.OKAY)
            {
                Confirm.Content = "Okay";
                Confirm.HorizontalAlignment = HorizontalAlignment.Center;
                MessageBlock.Visibility = Visibility.Visible;
            }
            else if (type == PopupType.QUESTION)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel1.Visibility = Visibility.Visible;
                Cancel.Visibility = Visibility.Visible;
                MessageBlock.Visibility = Visibility.Visible;
                
            }
            else if (type == PopupType.PASSWORD)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel1.Visibility = Visibility.Visible;
                Cancel.Visibility = Visibility.Visible;
                PasswordInput.Visibility = Visibility.Visible;
                MessageBlock.Visibility = Visibility.Visible;
                // Puts keyboard focus on the password box, the input this type adds.
                PasswordInput.Focus();
            }
            else if (type == PopupType.INPUT_FIELD)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel1.Visibility = Visibility.Visible;
                Cancel.Visibility = Visibility.Visible;
                InputField.Visibility = Visibility.Visible;
                MessageBlock.Visibility = Visibility.Visible;
                InputField.textBox.Focus();
            }
            else if (type == PopupType.INPUT_FIELD_2)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel1.Visibility = Visibility.Visible;
                Cancel.Visibility = Visibility.Visible;
                InputField.Visibility = Visibility.Visible;
                MessageBlock.Visibility = Visibility.Visible;
                InputField2.Visibility = Visibility.Visible;
                InputField.textBox.Focus();
            }
            else if (type == PopupType.INPUT_FIELD_2_DELETE)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel1.Visibility = Visibility.Visible;
                Cancel.Visibility = Visibility.Visible;
                InputField.Visibility = Visibility.Visible;
                MessageBlock.Visibility = Visibility.Visible;
                InputField2.Visibility = Visibility.Visible;
                DeleteButton.Visibility = Visibility.Visible;
                // HideControls never resets this margin, and SelectType runs once per popup, so
                // the shift lasts for the popup's lifetime.
                Cancel1.Margin = new Thickness(105,0,0,0);
                InputField.textBox.Focus();
            }
            else if (type == PopupType.RELATIONSHIP_QUESTION)
            {
                Confirm.Content = "Confirm";
                Confirm.HorizontalAlignment = HorizontalAlignment.Right;
                Cancel.Visibility = Visibility.Visible;
                Cancel1.Visibility = Visibility.Visible;
                // This type leaves MessageBlock collapsed and shows RelationshipQuestion instead.
                RelationshipQuestion.Visibility = Visibility.Visible;
            }
        }
        #region Properties
        public string Question
        {
            get
            {
                return _question;
            }
            set
            {
                _question = value;
                OnPropertyChanged("Question");

            }
        }
        public string Value1
        {
            get
            {
                return _value1;
            }
            set
            {
                _value1 = value;
                OnPropertyChanged("Value1");

            }
        }
        public string Value2
        {
            get
            {
                return _value2;
            }
            set
            {
                _value2 = value;
                OnPropertyChanged("Value2");

            }
        }
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("Message");

            }
        }
        /// <summary>
        /// Set only by DeleteButton_Click unless a caller sets it. A true DialogResult with
        /// IsDelete false therefore means Confirm was used.
        /// </summary>
        public bool IsDelete
        {
            get;set;
        }
        #endregion
        #region Events
        /// <summary>
        /// INPUT_FIELD_2 and INPUT_FIELD_2_DELETE need both fields to pass, and the second is
        /// checked only if the first does. OKAY, QUESTION and RELATIONSHIP_QUESTION close straight
        /// away with true.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_popupType == PopupType.PASSWORD)
            {
                if (ValidatePwd(PasswordInput))
                {
                    DialogResult = true;
                }
            }
            else if (_popupType == PopupType.INPUT_FIELD)
            {
                if (InputField.ValidateInput())
                {
                    DialogResult = true;
                }
            }
            else if (_popupType == PopupType.INPUT_FIELD_2 || _popupType == PopupType.INPUT_FIELD_2_DELETE)
            {
                if (InputField.ValidateInput() && InputField2.ValidateInput())
                {
                    DialogResult = true;
                }
            }
            else DialogResult = true;
        }

        /// <summary>
        /// The empty check runs first, so ValidatePassword never sees an empty password. Any
        /// PasswordBox other than PasswordInput gets a null message. ShowError's return value
        /// decides whether Confirm_Click closes the popup.
        /// </summary>
        private bool ValidatePwd(PasswordBox field)
        {
            string errorMessage = null;
            if (field == PasswordInput)
            {
                if (string.IsNullOrEmpty(field.Password))
                {
                    errorMessage = "Password cannot be empty.";
                }
                else
                {
                    errorMessage = ValidatePassword(field);
                }
            }

            return UserSettingsValidator.ShowError(field, errorMessage);
        }
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Forwards each password edit to UserSettingsValidator.OnPasswordChanged.
            UserSettingsValidator.OnPasswordChanged((PasswordBox)sender);
        }        
        private void HideControls()
        {
            Cancel1.Visibility = Visibility.Collapsed;
            Cancel.Visibility = Visibility.Collapsed;
            RelationshipQuestion.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = Visibility.Collapsed;
            InputField.Visibility = Visibility.Collapsed;
            MessageBlock.Visibility = Visibility.Collapsed;
            InputField2.Visibility = Visibility.Collapsed;
            DeleteButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Closes with a true result like Confirm but skips all validation, so callers must check
        /// IsDelete to tell the two apart.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            IsDelete = true;
            DialogResult = true;
        }
        #endregion
        public enum PopupType
        {
            OKAY,
            QUESTION,
            PASSWORD,
            INPUT_FIELD,
            INPUT_FIELD_2,
            INPUT_FIELD_2_DELETE,
            RELATIONSHIP_QUESTION
        }

        public delegate string ValidationEventHandler(PasswordBox thisField);
    }
}
