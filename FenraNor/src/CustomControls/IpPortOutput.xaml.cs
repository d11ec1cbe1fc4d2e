/*
 * Presents four output rows and fills or edits them through two events the owner handles.
 * Configure pulls a list of strings from RetrieveConfiguration and writes them into the rows in
 * order, and an edit button click asks EditField for new text for that row's index. ControlTitle
 * raises PropertyChanged so bindings can follow it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FenraNor.Settings;
using FenraNor.Utilities;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// An editable control set that communicates with UDPOutput component's config in single device
    /// </summary>
    public partial class IpPortOutput : UserControl, INotifyPropertyChanged
    {
        public delegate List<string> RetrieveConfigurationDelegate();

        public delegate string EditFieldDelegate(int index);

        /// <summary>
        /// Rows in index order; each row stores its own index through SetIndex, and
        /// EditButton_Click reads it back.
        /// </summary>
        private readonly IpPortOutputControl[] _outputs;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Starts with an empty handler so Invoke never meets a null event; with several
        /// subscribers, the last one's list is used.
        /// </summary>
        public event RetrieveConfigurationDelegate RetrieveConfiguration = () => new List<string>();

        /// <summary>
        /// The default handler returns null, which EditButton_Click treats as leaving the row
        /// unchanged.
        /// </summary>
        public event EditFieldDelegate EditField = index => null;

        private string _controlTitle = "";

        public IpPortOutput()
        {
            InitializeComponent();

            _outputs = new IpPortOutputControl[]{Output1, Output2, Output3, Output4};
            for (int i = 0; i < _outputs.Length; ++i)
            {
                _outputs[i].SetIndex(i);
            }

            for (int i = 0; i < _outputs.Length; ++i)
            {
                _outputs[i].editButton.Click += EditButton_Click;
            }
        }

        // destructor
        ~IpPortOutput()
        {
            for (int i = 0; i < _outputs.Length; ++i)
            {
                _outputs[i].editButton.Click -= EditButton_Click;
            }
        }

        public string ControlTitle
        {
            get => _controlTitle;
            set
            {
                _controlTitle = value;
                OnPropertyChanged(nameof(ControlTitle));
            }
        }

        public void Configure()
        {
            List<string> configs = RetrieveConfiguration.Invoke();
            // Writes no more rows than MAX_UDP_OUTPUT_COUNT or the list's length, whichever is
            // smaller; rows past the end of the list keep their current text.
            for (int i = 0; i < Math.Min(DecodeCapability.MAX_UDP_OUTPUT_COUNT, configs.Count); ++i)
            {
                _outputs[i].SetOutput(configs[i]);
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // The click comes from the button inside a row, so the row is found by walking up from
            // the button; a button outside any row is ignored.
            IpPortOutputControl control = UiUtils.FindParent<IpPortOutputControl>(sender as Button);
            if (control == null)
            {
                return;
            }

            int index = control.GetIndex();
            string newText = EditField.Invoke(index);
            if (newText != null)
            {
                control.SetOutput(newText);   
            }
        }
    }
}
