/*
 * Wraps a slider whose whole-number position indexes into the slider's Options array. It shows the
 * formatted tooltip text for the current position in a label and reports the chosen index and
 * option through ValueChangedTriggered. While the thumb is dragged, the IsValueChanging flag holds
 * back reports, so one report is sent when the drag ends. Outside a drag, each value change
 * reports at once unless IsAllowedToUpdate returns false. Style, tick placement, tooltip format
 * and lookup are passed on to the inner slider, while Title and TitleToolTip raise PropertyChanged
 * for the control's own bindings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for SliderWithText.xaml
    /// </summary>
    public partial class SliderWithText : UserControl, INotifyPropertyChanged
    {
        /* Property Notifyers */
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the event to a local before the null check, so the call uses the handlers
            // that were present when the check passed.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                handler(this, args);
            }
        }

        #region Value Changed Event Handling

        public delegate void ValueChangedEventHandler(int index, string value);
        /// <summary>
        /// Starts with an empty handler so the event is never null when raised.
        /// </summary>
        public event ValueChangedEventHandler ValueChangedTriggered = (index, value) => { };

        public delegate bool AllowedToUpdateEventHandler();
        /// <summary>
        /// The default returns true, so changes are reported when nobody subscribes. Calling a
        /// multicast delegate returns the last handler's result, which is a subscriber's because
        /// the default was added first.
        /// </summary>
        public event AllowedToUpdateEventHandler IsAllowedToUpdate = () => {
            return true;
        };

        #endregion

        public static readonly DependencyProperty SliderStyleProperty =
            DependencyProperty.Register("SliderStyle",
                                        typeof(Style),
                                        typeof(SliderWithText),
                                        new PropertyMetadata(null,
                                                             OnCustomSliderStyleChanged));

        /// <summary>
        /// True while the user drags the thumb or SetIndex moves it. Slider_ValueChanged sends no
        /// report while it is set.
        /// </summary>
        public bool IsValueChanging = false;

        /// <summary>
        /// -1 means no fixed maximum, so the ConversionLookup setter derives the maximum from the
        /// option count.
        /// </summary>
        private int _maximum = -1;
        private string _titleToolTip = "";
        private string _title = "";

        public SliderWithText()
        {
            InitializeComponent();
            // Makes the control its own binding source, so XAML bindings to Title and TitleToolTip
            // resolve against these properties.
            DataContext = this;
        }

        private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The cast truncates, so a value of 2.7 gives index 2. An out-of-range index or null
            // Options sends no report, but the flag is still cleared.
            int index = (int)Slider.Value;
            if (Slider.Options != null && index < Slider.Options.Length && index >= 0)
            {
                ValueChangedTriggered?.Invoke(index, Slider.Options[index]);
            }
            IsValueChanging = false;
        }

        private void Slider_DragStarted(object sender, DragStartedEventArgs e)
        {
            IsValueChanging = true;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int index = (int)Slider.Value;
            if (Slider.Options != null && index < Slider.Options.Length && index >= 0)
            {
                ValueLabel.Text = Slider.GetFormattedAutoToolTipText();
            }
            if (!IsValueChanging && IsAllowedToUpdate())
            {
                // Reuses the drag-end path to report a change made without dragging. The event
                // args are null because that handler never reads them.
                Slider_DragCompleted(sender, null);
            }
        }

        /**
        * Force the value of the slider
        */
        public void SetIndex(int index)
        {
            // Setting the flag around the assignment stops the resulting ValueChanged from
            // reporting, though the label still updates.
            IsValueChanging = true;
            Slider.Value = index;
            IsValueChanging = false;
        }

        #region Setter and Getters

        public String ConversionLookup
        {
            get => Slider.ConversionLookup;
            set
            {
                Slider.ConversionLookup = value;
                // if maximum is set (!= -1), then use that value as the maximum
                if (_maximum == -1)
                {
                    // With five options the maximum becomes 4, so every whole position maps to an
                    // option.
                    Slider.Maximum = Slider.Options.Length - 1;
                }
                OnPropertyChanged("ConversionLookup");
            }
        }

        public void SetMaximum(int maximum)
        {
            _maximum = maximum;
            // Passing -1 keeps the current maximum but lets the next ConversionLookup assignment
            // derive it again.
            if (_maximum == -1) { return; }
            Slider.Maximum = _maximum;
        }

        public String TitleToolTip
        {
            get => _titleToolTip;
            set 
            {
                _titleToolTip = value;
                OnPropertyChanged("TitleToolTip");
            }
        }
        
        public String Title
        {
            get => _title;
            set 
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public String AutoToolTipFormat
        {
            get => Slider.AutoToolTipFormat;
            set => Slider.AutoToolTipFormat = value;
        }

        public Style SliderStyle
        {
            get => (Style)GetValue(SliderStyleProperty);
            set => SetValue(SliderStyleProperty, value);
        }

        /// <summary>
        /// Passes the new style to the inner slider; a null value clears its style.
        /// </summary>
        private static void OnCustomSliderStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SliderWithText).Slider.Style = e.NewValue as Style;
        }

        public static readonly DependencyProperty TickPlacementProperty =
            DependencyProperty.Register("TickPlacement",
                                        typeof(TickPlacement),
                                        typeof(SliderWithText),
                                        new PropertyMetadata(TickPlacement.None,
                                                             OnTickPlacementChanged));

        public TickPlacement TickPlacement
        {
            get { return (TickPlacement)GetValue(TickPlacementProperty); }
            set { SetValue(TickPlacementProperty, value); }
        }

        /// <summary>
        /// Copies the new placement to the inner slider, whose ticks then follow this property,
        /// which defaults to None.
        /// </summary>
        private static void OnTickPlacementChanged(DependencyObject d, 
            DependencyPropertyChangedEventArgs e)
        {
            (d as SliderWithText).Slider.TickPlacement = (TickPlacement)e.NewValue;
        }

        #endregion
    }
}
