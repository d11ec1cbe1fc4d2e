/*
 * Shows a row of selectable segments built from comma-separated Options and Ids, paired by
 * position into OptionId entries exposed through the Items dependency property. ConfigureRange can
 * narrow the shown entries to a subset by id, and SetSelectedId then searches that subset instead
 * of all segments. Corner radii are reapplied after each item change and on load so only the outer
 * ends are rounded, and mouse-wheel input is passed to the nearest enclosing ScrollViewer.
 * Selection changes are re-raised as this control's SelectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;


namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for SegmentedControl.xaml
    /// </summary>
    public partial class SegmentedControl : UserControl, INotifyPropertyChanged
    {
        public bool IsValueChanging = false;
        /// <summary>
        /// Option and id pairs; Options and Ids each fill their half by index.
        /// </summary>
        public OptionId[] Segments;
        private string _ids;
        /// <summary>
        /// Entries shown after ConfigureRange; while null, SetSelectedId searches Segments.
        /// </summary>
        private OptionId[] _rangeIds;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        private string _options = "";
        private string _title = "";
        private string _titleToolTip = "";
        public SegmentedControl()
        {
            InitializeComponent();
            ApplyCornerRadius(listbox);
        }

        public string Options
        {
            get => _options;
            set
            {
                _options = value;

                var options = _options.Split(',');

                // A different count replaces the array and drops what the other setter stored;
                // e.g. after Ids "a,b", Options "X,Y" keeps a and b, but Options "X,Y,Z" gives
                // three entries with empty ids.
                if (Segments == null || Segments.Length != options.Length)
                {
                    Segments = new OptionId[options.Length];
                }

                for (int i = 0; i < options.Length; i++)
                {
                    Segments[i] = Segments[i] == null
                        ? new OptionId(options[i].Trim(), "")
                        : new OptionId(options[i].Trim(), Segments[i].Id);
                }
                Items = Segments;
                // Containers may not exist yet here, in which case ApplyCornerRadius stops early
                // and ListBox_Loaded applies it later.
                ApplyCornerRadius(listbox);
            }
        }

        /// <summary>
        /// A list of Ids (seperated by commas) - these have to match the Options properity count
        /// </summary>
        public string Ids
        {
            get => _ids;
            set
            {
                _ids = value;

                var ids = _ids.Split(',');
                if (Segments == null || Segments.Length != ids.Length)
                {
                    Segments = new OptionId[ids.Length];
                }

                for (int i = 0; i < ids.Length; i++)
                {
                    // Keeps each existing option text and replaces its id; a different count
                    // starts fresh with empty option text.
                    Segments[i] = Segments[i] == null
                        ? new OptionId("", ids[i].Trim())
                        : new OptionId(Segments[i].Option, ids[i].Trim());
                }
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public string TitleToolTip
        {
            get => _titleToolTip;
            set
            {
                _titleToolTip = value;
                OnPropertyChanged(nameof(TitleToolTip));
            }
        }

        public void ConfigureRange(string[] ids )
        {
            List<OptionId> list = new List<OptionId>();

            for (int i = 0; i < ids.Length; i++)
            {
                // An id with no matching segment adds a null entry, which SetSelectedId passes
                // over through ?.
                OptionId option = Segments.FirstOrDefault(o => o.Id == ids[i]);
                list.Add(option);
            }
            _rangeIds = list.ToArray();   
            Items = list;
            ApplyCornerRadius(listbox);
        }

        public void SetSelectedId(string id)
        {
            OptionId[] ids;
            if (_rangeIds == null)
            {
                ids = Segments;
            }
            else
            {
                ids = _rangeIds;
            }

            for (int i = 0; i < ids.Length; i++)
            {
                // The first matching id wins; with no match the selection is left as it was.
                if (ids[i]?.Id == id)
                {
                    listbox.SelectedIndex = i;
                    return;
                }
            }
        }

        public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register("Items", typeof(System.Collections.IEnumerable), typeof(SegmentedControl));

        public System.Collections.IEnumerable Items
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        private void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            ApplyCornerRadius(listBox);
        }

        private void ApplyCornerRadius(ListBox listBox)
        {
            if (listBox == null || listBox.Items.Count == 0) return; // yea we don't care because this is to avert and error check


            for (var i = 0; i < listBox.Items.Count; i++)
            {
                var listBoxItem = (ListBoxItem)listBox.ItemContainerGenerator.ContainerFromIndex(i);

                // Stops at the first item whose container isn't generated yet, so later items keep
                // their old radius.
                if (listBoxItem == null) return;
                CornerRadius radius = new CornerRadius(0);
                // The first item rounds its left corners, the last its right, the rest stay
                // square; a single item gets only the left corners because the first test wins.
                if (i == 0)
                {
                    radius = new CornerRadius(3, 0, 0, 3);
                }
                else if (i == listBox.Items.Count - 1)
                {
                    radius = new CornerRadius(0, 3, 3, 0);
                }

                ListBoxItemExtensions.SetCornerRadius(listBoxItem, radius);

            }
        }


        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            var scrollViewer = FindParentScrollViewer(listBox);
            if (scrollViewer != null)
            {
                // Scrolls one line per wheel event whatever the delta and marks it handled so the
                // list box doesn't take it; with no ScrollViewer ancestor the event passes on.
                if (e.Delta > 0)
                    scrollViewer.LineUp();
                else
                    scrollViewer.LineDown();
                e.Handled = true;
            }
        }

        // Helper method to find the ScrollViewer parent of the ListBox
        private ScrollViewer FindParentScrollViewer(DependencyObject child)
        {
            // Starts from the parent, so only ancestors are searched.
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is ScrollViewer))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as ScrollViewer;
        }

        public event SelectionChangedEventHandler SelectionChanged;

        protected virtual void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised with this control as sender instead of the inner list box.
            SelectionChanged?.Invoke(this, e);
        }

        //event listner
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSelectionChanged(sender, e);
        }

        public class OptionId
        {
            public OptionId(string option, string id)
            {
                Option = option;
                Id     = id;
            }
            public string Option { get; set; }
            public string Id { get; set; }
        }
    }

    public static class ListBoxItemExtensions
    {
        /// <summary>
        /// Attached to each ListBoxItem by ApplyCornerRadius; the default is zero radius on every
        /// corner.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ListBoxItemExtensions), new PropertyMetadata(new CornerRadius()));

        public static void SetCornerRadius(DependencyObject element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        public static CornerRadius GetCornerRadius(DependencyObject element)
        {
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }
    }
}
