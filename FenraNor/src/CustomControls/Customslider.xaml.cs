/*
 * Extends the WPF slider so that the tooltip shown while the thumb is dragged is formatted with
 * AutoToolTipFormat. The numeric value can be replaced by a label taken from a comma-separated
 * list. The base Slider's private tooltip is reached through reflection and then cached. On each
 * drag start and drag step, the base handler runs first and the tooltip content is reformatted
 * afterwards. ThumbSize maps the value's position within the range onto 0 to 18.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for Customslider.xaml
    /// </summary>
    public partial class CustomSlider : Slider, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        private ToolTip _autoToolTip;

        public CustomSlider()
        {
            InitializeComponent();
        }

        private string _autoToolTipFormat;
        public string AutoToolTipFormat
        {
            get
            {
                return this._autoToolTipFormat;
            }
            set
            {
                this._autoToolTipFormat = value;
            }
        }

        public string[] Options;
        private string _conversionLookup;
        public string ConversionLookup
        {
            get
            {
                return _conversionLookup;
            }
            set
            {
                _conversionLookup = value;
                // The value must not be null, since Split is called on it. For example, "Low, Mid,
                // High" gives Options {"Low", "Mid", "High"} once each entry is trimmed.
                Options = _conversionLookup.Split(',');
                for (int n = 0; n < Options.Length; n += 1)
                {
                    Options[n] = Options[n].Trim();
                }
            }
        }

        public int ThumbSize
        {
            get
            {
                // The value's percentage of the range is scaled to 0 to 18 and truncated. With
                // Minimum 0, Maximum 10 and Value 5, this gives 50 * 18 * .01 = 9.
                return (int)(((Value - Minimum) * 100.0 / (Maximum - Minimum)) * 18 * .01);
            }
        }

        protected override void OnThumbDragStarted(System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // The base handler shows and fills the built-in tooltip when AutoToolTipPlacement is
            // set, and only then is its text reformatted.
            base.OnThumbDragStarted(e);
            this.FormatAutoToolTipContent();
        }

        protected override void OnThumbDragDelta(System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            this.FormatAutoToolTipContent();
        }

        private void FormatAutoToolTipContent()
        {
            this.AutoToolTip.Content = this.GetFormattedAutoToolTipText();
        }

        public String GetFormattedAutoToolTipText()
        {
            if (!string.IsNullOrEmpty(this.AutoToolTipFormat))
            {
                if (!string.IsNullOrEmpty(ConversionLookup))
                {
                    // The value is truncated to an index, so 2.7 selects Options[2]. An index past
                    // the end of the list falls through to the numeric text.
                    int n = (int)Value;
                    if (Options != null)
                    {
                        if (Options.Length > n)
                        {
                            return string.Format(this.AutoToolTipFormat, Options[n].ToString());
                        }
                    }
                }

                // The tooltip's current content, which the base slider has filled with the value,
                // goes into the format.
                return string.Format(this.AutoToolTipFormat, this.AutoToolTip.Content);
            }

            // Without a format string the tooltip text is empty.
            return "";
        }

        private ToolTip AutoToolTip
        {
            get
            {
                if (this._autoToolTip == null)
                {
                    // Slider keeps its tooltip in a private instance field named _autoToolTip. It
                    // is read once and cached here. If the base slider has not yet created it, the
                    // result is null and the lookup runs again on the next access.
                    var info = typeof(Slider).GetField("_autoToolTip",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    this._autoToolTip = info.GetValue(this) as ToolTip;
                }

                return this._autoToolTip;
            }
        }

    }
}
