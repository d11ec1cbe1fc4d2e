/*
 * Shows a rich-text document with an agree checkbox that switches the Confirm button on and off;
 * Confirm closes with a true result. Setting Conditions loads the document. The value is read as a
 * URI to an application resource, whose stream is copied into memory and loaded into the rtf
 * control's selection as RTF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FenraNor.Utilities;

namespace FenraNor.Windows
{
    /// <summary>
    /// Interaction logic for ViewRtfPopup.xaml
    /// </summary>
    public partial class ViewRtfPopup : Window, INotifyPropertyChanged
    {

        public ViewRtfPopup()
        {
            InitializeComponent();
            DataContext = CustomWindow;
            UiUtils.SetWindowPosition(this, false, 0, 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }

        private string _question = "";
        private string _conditions = "";

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        private void AgreeCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            Confirm.IsEnabled = true;
        }

        private void AgreeCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            Confirm.IsEnabled = false;
        }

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
        public string Conditions
        {
            get
            {
                return _conditions;
            }
            set
            {
                _conditions = value;
                OnPropertyChanged("Conditions");

                // new Uri(value) accepts only an absolute URI, so a relative path throws here
                // before anything is loaded.
                var resInfo = System.Windows.Application.GetResourceStream(new Uri(value));
                var ms = new System.IO.MemoryStream();
                resInfo.Stream.CopyTo(ms);
                resInfo.Stream.Dispose();
                // CopyTo leaves the memory stream at its end. Without rewinding, Load would read
                // nothing.
                ms.Position = 0;
                // Loading into the selection replaces whatever it covers with the resource's
                // content.
                rtf.Selection.Load(ms, DataFormats.Rtf);
            }
        }
    }
}
