using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FenraNor.Utilities;
using FenraNorLib;

namespace FenraNor.Windows
{
    /// <summary>
    /// Asks which of the link types between Value1 and Value2 to act on. Answer is the chosen
    /// type's value (Audio 1, Video 2, Data 3), or 0 when every type is chosen.
    /// </summary>
    public partial class CustomMultiOptionWindow : BlurWindow, INotifyPropertyChanged
    {
        private string _question = "";
        private string _value1 = "";
        private string _value2 = "";

        public CustomMultiOptionWindow(List<NSConnectionType> types)
        {
            InitializeComponent();
            DataContext = CustomWindow;

            // One option per type, then one for all of them. The first option starts checked.
            foreach (NSConnectionType type in types)
                AddOption(type.ToString(), (int)type);
            AddOption("All", 0);

            UiUtils.SetWindowPosition(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Question
        {
            get => _question;
            set { _question = value; OnPropertyChanged("Question"); }
        }

        public string Value1
        {
            get => _value1;
            set { _value1 = value; OnPropertyChanged("Value1"); }
        }

        public string Value2
        {
            get => _value2;
            set { _value2 = value; OnPropertyChanged("Value2"); }
        }

        public int Answer { get; private set; }

        private void AddOption(string text, int answer)
        {
            OptionsParent.Children.Add(new RadioButton
            {
                Content = text,
                Tag = answer,
                IsChecked = OptionsParent.Children.Count == 0
            });
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            foreach (RadioButton option in OptionsParent.Children)
            {
                if (option.IsChecked == true)
                    Answer = (int)option.Tag;
            }
            DialogResult = true;
        }
    }
}
