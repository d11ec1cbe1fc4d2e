/*
 * Keeps one preset's visual links between device controls in step with
 * DataManager.Instance.ConnectionsList. The canvas constructor subscribes to list changes and
 * filter changes, then runs RefreshConnections, which sends every connection through
 * AddConnection. AddConnection either updates a matching link's types or builds a new one from the
 * devices the filter can find. Paths go onto the group canvas only while this instance is the
 * static SelectedPreset. Removals drop links whose device pair has no remaining connection, and a
 * Reset clears all links. Destroy undoes the subscriptions, and Initialize gives each preset its
 * ID from a counter shared by all presets.
 */
using FenraNor.Utilities;
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for PresetControl.xaml
    /// </summary>
    public partial class PresetControl : UserControl, INotifyPropertyChanged
    {
        #region -- [ Attributes & Components ] ---------------
        private string _presetName = "New Preset";
        public List<GroupControl> ListGroups = new List<GroupControl>();
        public GroupControl    SelectedGroup;
        /// <summary>
        /// Shared by all presets; it decides which single preset draws its paths on the canvas.
        /// </summary>
        public static PresetControl SelectedPreset;

        /// <summary>
        /// Set only by the canvas constructor; when it is null, RefreshConnections does nothing.
        /// </summary>
        private readonly Canvas _groupCanvas;
        /// <summary>
        /// Devices are looked up here by FindDevice, and its changes trigger a full refresh.
        /// </summary>
        public DeviceFilterControl DeviceFilterCtrl = new DeviceFilterControl();
        public List<VisualConnection> VisualConnections = new List<VisualConnection>();

        /// <summary>
        /// Static, so IDs keep counting up across every preset instance.
        /// </summary>
        private static int _idCounter;

        #endregion

        #region -- [ Accessors ] -----------------------------

        public string PresetName
        {
            get => _presetName;
            set
            {
                _presetName = value;
                OnPropertyChanged(nameof(PresetName));
            }
        }

        public int ID { get; set; }
        #endregion

        #region -- [ Setup ] ---------------------------------
        /// <summary>
        /// This constructor makes no subscriptions, so the preset never builds links; calling
        /// Destroy on it only removes handlers that were never added, which has no effect.
        /// </summary>
        public PresetControl()
        {
            InitializeComponent();

            DataContext = CustomPresetControl;
        }

        public PresetControl(Canvas groupCanvas)
        {
            InitializeComponent();

            DataContext = CustomPresetControl;
            _groupCanvas = groupCanvas;

            // Subscribed before the first refresh, so connections added afterwards are still seen.
            DataManager.Instance.ConnectionsList.CollectionChanged += ConnectionsList_CollectionChanged;
            DeviceFilterCtrl.PropertyChanged+= DeviceFilterCtrl_PropertyChanged;
            RefreshConnections();
        }

        /// <summary>
        /// Unhooks the per-connection handlers and the ConnectionsList and filter subscriptions
        /// made in the constructor.
        /// </summary>
        public void Destroy()
        {
            // Walks the whole list, because AddConnection may have attached the handler to any
            // connection.
            for (int c = 0; c < DataManager.Instance.ConnectionsList.Count; c++)
            {
                DataManager.Instance.ConnectionsList[c].PropertyChanged -= Connection_PropertyChanged;
            }
            DataManager.Instance.ConnectionsList.CollectionChanged -= ConnectionsList_CollectionChanged;
            DeviceFilterCtrl.PropertyChanged -= DeviceFilterCtrl_PropertyChanged;
        }

        private void DeviceFilterCtrl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshConnections();
        }

        public void RefreshConnections()
        {
            // Checks devices and InitConnections list

            if (_groupCanvas != null)
            {
                // Forces a WPF layout pass on the canvas before any link or path is built.
                _groupCanvas.UpdateLayout();

                // Every connection is processed, not only new ones, so existing links also get
                // fresh types.
                for (int c = 0; c < DataManager.Instance.ConnectionsList.Count; c++)
                {
                    AddConnection(DataManager.Instance.ConnectionsList[c]);
                }
            }
        }

        private void AddConnection(NSConnection connection)
        {
            bool found = false;

            // Computed once, then used both to update a matching link and to build a new one.
            List<NSConnectionType> connectedTypes = DataManager.Instance.GetConnectedTypes(connection.Device1, connection.Device2);

            foreach (var visualConnection in VisualConnections)
            {
                // The order of devices is ignored: a connection with Device1 A and Device2 B
                // matches a link whose target is A and source is B, as well as the reverse.
                if (visualConnection.TargetControl.Device.Serial == connection.Device1.Serial ||
                    visualConnection.TargetControl.Device.Serial == connection.Device2.Serial)
                {
                    if (visualConnection.SourceControl.Device.Serial == connection.Device1.Serial ||
                        visualConnection.SourceControl.Device.Serial == connection.Device2.Serial)
                    {
                        found = true;
                        visualConnection.UpdateTypes(connectedTypes);

                        // Presets not on display update only the types and skip the path geometry.
                        if (SelectedPreset != this)
                        {
                            break;
                        }
                        visualConnection.UpdatePath();

                        break;
                    }
                }
            }

            // The handler is attached only when no visual link matched, even if a device was
            // missing from the filter, so a later change can retry adding it. It is detached
            // first, so repeated refreshes keep one handler per connection.
            if (!found)
            {
                // FindDevice can return null for a device that is not in the filter, and then no
                // link is made.
                var sourceControl = DeviceFilterCtrl.FindDevice(connection.Device1);
                var targetControl = DeviceFilterCtrl.FindDevice(connection.Device2);

                if (targetControl != null && sourceControl != null)
                {
                    // Device2 becomes the target and Device1 the source.
                    var vc = new VisualConnection(targetControl, sourceControl, connectedTypes);
                    VisualConnections.Add(vc);

                    if (SelectedPreset == this)
                    {
                        // This is the link just added, so its path is the same as vc.Path.
                        Path path = VisualConnections[VisualConnections.Count - 1].Path;
                        _groupCanvas.Children.Add(path);
                        vc.UpdatePath();
                    }
                }
                connection.PropertyChanged -= Connection_PropertyChanged;
                connection.PropertyChanged += Connection_PropertyChanged;
            }
        }

        /// <summary>
        /// Any change on a single connection re-runs the refresh for all connections.
        /// </summary>
        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshConnections();
        }

        private void ConnectionsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Presets not on display ignore additions, which they pick up on the next
            // RefreshConnections. Removals and resets apply to every preset, since a refresh only
            // adds or updates links.
            if (SelectedPreset != this && e.Action == NotifyCollectionChangedAction.Add) return;

            // sender -> list of InitConnections
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // The last item of the collection is taken as the added one, which matches an
                // append.
                var connections = sender as ObservableCollection<NSConnection>;
                AddConnection(connections[connections.Count - 1]);
            }
            // THE LIST ITEMS ARE NOT DELETED TRULY WHEN DISCONNECTED!
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                var dataCons = sender as ObservableCollection<NSConnection>;
                // Goes backwards because links are removed from the list inside the loop.
                for (int c = VisualConnections.Count - 1; c >= 0; c--)
                {
                    var visualCon = VisualConnections[c];
                    NSConnection? dataCon = null;
                    // Looks for any remaining connection between the link's two devices, in either
                    // order.
                    for (int i = 0; i < dataCons.Count; i++)
                    {
                        if (visualCon.TargetControl.Device.Serial == dataCons[i].Device1.Serial ||
                        visualCon.TargetControl.Device.Serial == dataCons[i].Device2.Serial)
                        {
                            if (visualCon.SourceControl.Device.Serial == dataCons[i].Device1.Serial ||
                                visualCon.SourceControl.Device.Serial == dataCons[i].Device2.Serial)
                            {
                                dataCon = dataCons[i];
                                break;
                            }
                        }
                    }

                    // No connection is left for the pair, so its path leaves the canvas and the
                    // link leaves its groups and the list.
                    if (dataCon == null)
                    {
                        if (visualCon.Path != null && _groupCanvas.Children.Contains(visualCon.Path)) _groupCanvas.Children.Remove(visualCon.Path);
                        visualCon.RemoveFromGroups();
                        VisualConnections.Remove(visualCon);
                    }
                    else
                    {
                        // The pair is still linked by another entry, so its types are recomputed
                        // and the link is kept.
                        var connectedTypes = DataManager.Instance.GetConnectedTypes(dataCon.Device1, dataCon.Device2);
                        visualCon.UpdateTypes(connectedTypes);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Every link is taken off the canvas and out of its groups before the list is
                // cleared.
                for (int c = 0; c < VisualConnections.Count; c++)
                {
                    var visualCon = VisualConnections[c];
                    if (visualCon.Path != null && _groupCanvas.Children.Contains(visualCon.Path)) _groupCanvas.Children.Remove(visualCon.Path);
                    visualCon.RemoveFromGroups();
                }
                VisualConnections.Clear();
            }

            // ObservableCollection.Clear raises Reset with OldItems set to null, so this loop
            // detaches handlers only where the event lists the old items.
            if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset) && e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (item != null)
                    {
                        var con = item as NSConnection;
                        if (con != null)
                        {
                            con.PropertyChanged -= Connection_PropertyChanged;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the next ID to hand out: after ResetCounter(5), Initialize gives ID 5 and leaves
        /// the counter at 6.
        /// </summary>
        public static void ResetCounter(int value) => _idCounter = value;

        /// <summary>
        /// Post-increment: the current counter becomes the ID, then the counter goes up by one.
        /// </summary>
        public void Initialize() => ID = _idCounter++;
        #endregion


        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised from the PresetName setter so that bindings see the new name.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }
    }
}
