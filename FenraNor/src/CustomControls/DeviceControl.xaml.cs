using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    public partial class DeviceControl : INotifyPropertyChanged
    {
        public readonly MidaBexDevice Device;
        /// <summary>
        /// Starts as GroupControl.Unassigned, so ConnectorVisibility stays Collapsed until some
        /// other group is assigned.
        /// </summary>
        private string _groupName = GroupControl.Unassigned;
        private bool _isSelected;

        public DeviceControl(MidaBexDevice dev)
        {
            InitializeComponent();
            DataContext = dev;
            // grid gets the device as its own DataContext, so its bindings resolve against the
            // device even if the control's DataContext is later replaced.
            grid.DataContext = dev;
            Device = dev;

            if (Device.IsThisDevice)
                thisDeviceTextBlock.Visibility = Visibility.Visible;

            // A weak subscription, so the device's PropertyChanged does not keep this control
            // alive.
            WeakEventManager<MidaBexDevice, PropertyChangedEventArgs>.AddHandler(Device,
                "PropertyChanged", Device_PropertyChanged);
        }

        ~DeviceControl()
        {
            WeakEventManager<MidaBexDevice, PropertyChangedEventArgs>.RemoveHandler(Device,
                "PropertyChanged", Device_PropertyChanged);
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // ConnectorVisibility depends on Device.IsOnline, so an IsOnline change is re-raised
            // as a change of that computed property; other device properties are ignored.
            if (e.PropertyName == "IsOnline") OnPropertyChanged("ConnectorVisibility");
        }

        public string Group
        {
            get => _groupName;
            set
            {
                _groupName = value;
                OnPropertyChanged("Group");
                // Group also feeds ConnectorVisibility, so bound views need both notifications to
                // refresh.
                OnPropertyChanged("ConnectorVisibility");
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Online but still Unassigned gives Collapsed; online and in any other group gives
        /// Visible.
        /// </summary>
        public Visibility ConnectorVisibility => Device.IsOnline && GroupControl.Unassigned != Group
            ? Visibility.Visible
            : Visibility.Collapsed;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var e = new PropertyChangedEventArgs(propertyName);
            PropertyChanged?.Invoke(this, e);
        }

        public void EnableDragConnectionIcon(bool isEnabled)
        {
            var brush = isEnabled
                ? TryFindResource("HighlightBlueDarkBrush") as Brush
                : TryFindResource("Gray01MedBrush") as Brush;

            // If the lookup fails, the icon keeps its current foreground instead of being set to
            // null.
            if (brush != null)
                DragConnectionIcon.Foreground = brush;
        }

        public void ResetDragConnectionIconInteraction()
        {
            // Clearing the local value lets the style or inherited foreground apply again, undoing
            // EnableDragConnectionIcon.
            DragConnectionIcon.ClearValue(TextBlock.ForegroundProperty);
        }

        private void DragConnectionParent_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled stops TouchDown from routing further up the tree.
            e.Handled = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
