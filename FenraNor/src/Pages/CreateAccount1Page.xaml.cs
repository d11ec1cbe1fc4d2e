/*
 * First step of account creation: a singleton WPF page that collects first name, second name, date
 * of birth, company and position, checks them when the button is pressed, and then hands over to
 * CreateAccount2Page. The date combo boxes are filled through UserSettingsValidator. Changing the
 * month or year rebuilds the day list so it only offers days that exist in that month. Validate
 * returns an error only while the _submitButton flag is set inside Button_Click. EnablePage clears
 * the form unless the user is coming back from step two.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;

namespace FenraNor.Pages
{
    /// <summary>
    /// Interaction logic for CreateAccount1Page.xaml
    /// </summary>
    public partial class CreateAccount1Page : CustomPage
    {
        /// <summary>
        /// The single instance is built when the class is first used, and the private constructor
        /// stops other code from making more.
        /// </summary>
        protected static CreateAccount1Page _instance = new CreateAccount1Page();
        /// <summary>
        /// Set only for the duration of Button_Click, so Validate reports field errors only during
        /// a submit.
        /// </summary>
        private bool _submitButton = false;

        public static CreateAccount1Page Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// True when EnablePage found CreateAccount2Page on screen, meaning the user came back from
        /// step two; GoToLogin_Click clears it.
        /// </summary>
        public bool HasReturnedBack { get; set; }

        private CreateAccount1Page()
        {
            InitializeComponent();
            FNameInput.Validate += Validate;
            SNameInput.Validate += Validate;

            UserSettingsValidator.InitializeComboBox(DayComboBox);
            UserSettingsValidator.InitializeComboBox(MonthComboBox);
            UserSettingsValidator.InitializeComboBox(YearComboBox);

            UserSettingsValidator.AddMonths(MonthComboBox);
            MonthComboBox.SelectedIndex = 0;
            // Starts with 31 days until a month is chosen, after which the SelectionChanged
            // handlers rebuild the list.
            UserSettingsValidator.AddDays(DayComboBox, 31);
            DayComboBox.SelectedIndex = 0;
            UserSettingsValidator.AddYears(YearComboBox);
            YearComboBox.SelectedIndex = 0;

            CompanyInput.Validate += Validate;
            PositionInput.Validate += Validate;
        }

        /// <summary>
        /// Detaches the four Validate handlers that the constructor attached.
        /// </summary>
        ~CreateAccount1Page()
        {
            FNameInput.Validate -= Validate;
            SNameInput.Validate -= Validate;
            CompanyInput.Validate -= Validate;
            PositionInput.Validate -= Validate;
        }

        public override void EnablePage()
        {
            bool fresh = false;

            // This must be checked before Content is replaced below; coming back from step two
            // keeps the entries, and arriving from any other page resets the form.
            if (MainWindow.Instance.Content != CreateAccount2Page.Instance)
            {
                fresh = true;
                HasReturnedBack = false;
            }
            else
            {
                HasReturnedBack = true;
            }

            MainWindow.Instance.Content = _instance;
            pageScrollViewer.ScrollToHome();

            if (fresh)
            {
                DayComboBox.SelectedIndex = 0;
                MonthComboBox.SelectedIndex = 0;
                YearComboBox.SelectedIndex = 0;
                DOBErrorMessage.Visibility = Visibility.Hidden;
                FNameInput.Reset();
                SNameInput.Reset();
                CompanyInput.Reset();
                PositionInput.Reset();
                ErrorMessage.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Clears any override cursor, such as the wait cursor set in Button_Click.
        /// </summary>
        public override void DisablePage()
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Returns true when ValidateDOB gives an empty message; otherwise it shows that message
        /// beside the date boxes and returns false.
        /// </summary>
        private bool CheckDOB()
        {
            string day = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year = (string)YearComboBox.SelectedItem;
            string errorMessage = UserSettingsValidator.ValidateDOB(day, month, year);

            if (errorMessage.Length == 0)
            {
                DOBErrorMessage.Visibility = Visibility.Hidden;
                return true;
            }

            DOBErrorMessage.Text = errorMessage;
            DOBErrorMessage.Visibility = Visibility.Visible;
            return false;
        }

        /// <summary>
        /// With all three placeholders selected this returns "1900-01-01". Otherwise it parses the
        /// month abbreviation in the current culture, so "5", "Mar", "1990" gives "1990-03-05".
        /// </summary>
        public string GetDate()
        {
            string day = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year = (string)YearComboBox.SelectedItem;

            if (day == "Day" && month == "Month" && year == "Year")
            {
                return "1900-01-01";
            }

            int iMonth = DateTime.ParseExact(month, "MMM", CultureInfo.CurrentCulture).Month;
            DateTime date = new DateTime(int.Parse(year), iMonth, int.Parse(day));
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Rebuilds the day list for the month's length and keeps the chosen day, clamped to the
        /// last valid one. This relies on day n sitting at index n, with index 0 for "Day": day 31
        /// followed by choosing February 2001 gives 28 days and selects index 28.
        /// </summary>
        private void UpdateDaysSelection(string strDay, int year, int month)
        {
            int days = DateTime.DaysInMonth(year, month);
            UserSettingsValidator.AddDays(DayComboBox, days);

            if (strDay != "Day")
            {
                int day = int.Parse(strDay);

                if (day <= days)
                {
                    DayComboBox.SelectedIndex = day;
                }
                else
                {
                    DayComboBox.SelectedIndex = days;
                }
            }
            else
            {
                DayComboBox.SelectedIndex = 0;
            }
        }

        private void YearComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string day = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year = (string)YearComboBox.SelectedItem;

            // While the month is still the placeholder, the day list is left as it is.
            if (month != "Month")
            {
                int monthInt = DateTime.ParseExact(month, "MMM", CultureInfo.CurrentCulture).Month;

                if (year == "Year")
                {
                    // With no year chosen, the leap year 2000 is used, so February offers 29 days.
                    UpdateDaysSelection(day, 2000, monthInt);
                }
                else
                {
                    int yearInt = int.Parse(year);

                    UpdateDaysSelection(day, yearInt, monthInt);
                }
            }
        }

        /// <summary>
        /// Mirrors the year handler, so changing either box re-checks the day against the new month
        /// length.
        /// </summary>
        private void MonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string day = (string)DayComboBox.SelectedItem;
            string month = (string)MonthComboBox.SelectedItem;
            string year = (string)YearComboBox.SelectedItem;

            if (month != "Month")
            {
                int monthInt = DateTime.ParseExact(month, "MMM", CultureInfo.CurrentCulture).Month;

                if (year == "Year")
                {
                    UpdateDaysSelection(day, 2000, monthInt);
                }
                else
                {
                    int yearInt = int.Parse(year);

                    UpdateDaysSelection(day, yearInt, monthInt);
                }
            }
        }

        private string Validate(CustomControls.InputField field)
        {
            ErrorMessage.Visibility = Visibility.Hidden;

            // Outside a submit, no error text is returned.
            if (!this._submitButton) return null;

            if (field == FNameInput)
            {
                return UserSettingsValidator.ValidateFirstName(FNameInput);
            }
            else if (field == SNameInput)
            {
                return UserSettingsValidator.ValidateSecondName(SNameInput);
            }
            else if (field == CompanyInput)
            {
                return UserSettingsValidator.ValidateCompany(CompanyInput);
            }
            else if (field == PositionInput)
            {
                return UserSettingsValidator.ValidatePosition(PositionInput);
            }

            return null;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this._submitButton = true;
            // The non-short-circuit & makes every field validate and show its own error, even
            // after an earlier one has failed.
            bool valid = FNameInput.ValidateInput();
            valid = SNameInput.ValidateInput() & valid;
            valid = CheckDOB() & valid;
            valid = CompanyInput.ValidateInput() & valid;
            valid = PositionInput.ValidateInput() & valid;

            if (valid)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The current page is disabled before step two is enabled, the same hand-over used
                // for going to the login page.
                var activePage = (CustomPage)MainWindow.Instance.Content;
                activePage.DisablePage();
                CreateAccount2Page.Instance.EnablePage();
            }

            // Cleared afterwards so later calls to Validate return no error text.
            this._submitButton = false;
        }

        private void GoToLogin_Click(object sender, RoutedEventArgs e)
        {
            var activePage = (CustomPage)MainWindow.Instance.Content;
            activePage.DisablePage();
            LoginPage.Instance.EnablePage();
            // Leaving for the login page means the next visit to this page starts with a fresh
            // form.
            HasReturnedBack = false;
        }
    }
}
