/*
 * A preset holding groups, a device filter and the visual connections drawn between filtered
 * devices, mirroring DataManager's shared connection list. When built with a canvas, it listens to
 * that list, to the filter and to each connection, and any change reruns RefreshConnections, which
 * passes every connection to AddConnection to update a matching visual or create one. Only the
 * preset held in the static SelectedPreset puts paths on the canvas and reacts to additions and
 * removals in the list. Dispose undoes these subscriptions and disposes the owned groups, filter
 * and visuals. IDs come from a counter shared by all presets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using FenraNor.Utilities;
using FenraNorLib;

namespace FenraNor.CustomControls
{
    public class PresetModel : INotifyPropertyChanged, IDisposable
    {
        #region Properties

        private string _presetName = "New Preset";
        public string PresetName
        {
            get
            {
                return _presetName;
            }
            set
            {
                _presetName = value;
                OnPropertyChanged("PresetName");
            }
        }
        public int ID { get; set; }
        public List<GroupControl> ListGroups = new List<GroupControl>();
        public GroupControl SelectedGroup = null;
        public DeviceFilterControl DeviceFilterCtrl = new DeviceFilterControl();
        public List<VisualConnection> VisualConnections = new List<VisualConnection>();

        /// <summary>
        /// Shared by all presets; AddConnection and ConnectionsList_CollectionChanged compare
        /// against it to decide whether to draw or react.
        /// </summary>
        public static PresetModel SelectedPreset = null;

        /// <summary>
        /// Null for presets made with the parameterless constructor and after Dispose;
        /// RefreshConnections then does nothing.
        /// </summary>
        private Canvas _groupCanvas;

        #endregion

        #region Statics

        /// <summary>
        /// Holds the next ID that Initialize hands out, across all presets.
        /// </summary>
        static int _idCounter = 0;
        #endregion

        /// <summary>
        /// Subscribes to nothing and has no canvas, so connections are never refreshed for such a
        /// preset.
        /// </summary>
        public PresetModel()
        {
        }

        public PresetModel(Canvas groupCanvas)
        {
            // The canvas must be stored before RefreshConnections runs, because that method
            // returns early while it is null.
            _groupCanvas = groupCanvas;
            DataManager.Instance.ConnectionsList.CollectionChanged += ConnectionsList_CollectionChanged;
            DeviceFilterCtrl.PropertyChanged += DeviceFilterCtrl_PropertyChanged;
            RefreshConnections();
        }

        /// <summary>
        /// Dispose calls GC.SuppressFinalize, so this does not run again after an explicit Dispose.
        /// </summary>
        ~PresetModel()
        {
            Dispose();
        }

        public void Dispose()
        {
            DataManager.Instance.ConnectionsList.CollectionChanged -= ConnectionsList_CollectionChanged;
            // Unsubscribes from the connections currently in the list; those already removed were
            // unsubscribed when the removal was handled.
            for (var i = 0; i < DataManager.Instance.ConnectionsList.Count; i++)
            {
                DataManager.Instance.ConnectionsList[i].Unsubscribe(Connection_PropertyChanged);
            }
            DeviceFilterCtrl.PropertyChanged -= DeviceFilterCtrl_PropertyChanged;
            DeviceFilterCtrl.Dispose();
            foreach (var group in ListGroups)
            {
                group.Dispose();
            }
            ListGroups.Clear();
            foreach(var visConnection in VisualConnections)
            {
                visConnection.Dispose();
            }
            VisualConnections.Clear();
            
            _groupCanvas = null;
            GC.SuppressFinalize(this);
        }

        private void DeviceFilterCtrl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshConnections();
        }

        public void RefreshConnections()
        {
            // Forces a layout pass on the canvas before connections are matched and paths updated.
            if (_groupCanvas != null)
            {
                _groupCanvas.UpdateLayout();
                // AddConnection matches existing visuals by device serials, so repeated refreshes
                // update visuals instead of adding duplicates.
                for (var i = 0; i < DataManager.Instance.ConnectionsList.Count; i++)
                {
                    AddConnection(DataManager.Instance.ConnectionsList[i]);
                }
            }
        }

        private void AddConnection(NSConnection connection)
        {
            var hasConnection = false;
            // Computed once and used by both the update branch and the create branch.
            var connectedTypes = DataManager.Instance.GetConnectedTypes(connection.Device1, connection.Device2);

            foreach (var visConnection in VisualConnections)
            {
                // The match ignores direction: a connection between A and B matches a visual with
                // source B and target A as well as one with source A and target B.
                if (visConnection.TargetControl.Device.Serial == connection.Device1.Serial || visConnection.TargetControl.Device.Serial == connection.Device2.Serial)
                {
                    if (visConnection.SourceControl.Device.Serial == connection.Device1.Serial || visConnection.SourceControl.Device.Serial == connection.Device2.Serial)
                    {
                        hasConnection = true;
                        visConnection.UpdateTypes(connectedTypes);
                        // Presets other than the selected one get their types updated, but their
                        // paths are not redrawn.
                        if(this != PresetModel.SelectedPreset)
                            break;
                        visConnection.UpdatePath();
                        break;
                    }
                }
            }

            if(!hasConnection)
            {
                // FindDevice returns null when the filter has no control for a device, and then no
                // visual is made. The VisualConnection constructor takes the target control first.
                var sourceControl = DeviceFilterCtrl.FindDevice(connection.Device1);
                var targetControl = DeviceFilterCtrl.FindDevice(connection.Device2);
                if (targetControl != null && sourceControl != null)
                {
                    VisualConnections.Add(new VisualConnection(targetControl, sourceControl, connectedTypes));
                    // Only the selected preset adds the new path to the canvas; other presets keep
                    // the visual without drawing it.
                    if (PresetModel.SelectedPreset == this)
                    {
                        // The visual just added is the last item in the list.
                        var path = this.VisualConnections[this.VisualConnections.Count - 1].Path;
                        _groupCanvas.Children.Add(path);
                        VisualConnections[VisualConnections.Count - 1].UpdatePath();
                    }
                }

                // The connection is subscribed even when no visual could be made, so a later
                // change to it triggers another refresh. Any earlier subscription is dropped
                // first, so repeated refreshes keep one handler.
                connection.Unsubscribe(Connection_PropertyChanged);
                connection.Subscribe(Connection_PropertyChanged);
            }
            
        }

        /// <summary>
        /// A change to any single connection reruns the refresh for every connection.
        /// </summary>
        private void Connection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshConnections();
        }

        private void ConnectionsList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Presets that are not selected ignore changes to the shared list.
            if(PresetModel.SelectedPreset != this)
            {
                return;
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // The last item in the list is taken as the added one, which matches an append.
                var list = sender as System.Collections.ObjectModel.ObservableCollection<NSConnection>;
                AddConnection(list[list.Count - 1]);
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                var list = sender as System.Collections.ObjectModel.ObservableCollection<NSConnection>;
                // The loop runs backwards so that removing the visual at index i does not shift
                // the visuals still to be checked.
                for(var i = VisualConnections.Count -1; i >= 0; i--)
                {
                    var vc = VisualConnections[i];
                    NSConnection remainingConnection = null;
                    // Looks for any connection still in the list between the same two serials, in
                    // either order.
                    for(var j = 0; j < list.Count; j++)
                    {
                        if (vc.TargetControl.Device.Serial == list[j].Device1.Serial || vc.TargetControl.Device.Serial == list[j].Device2.Serial)
                        {
                            if (vc.SourceControl.Device.Serial == list[j].Device1.Serial || vc.SourceControl.Device.Serial == list[j].Device2.Serial)
                            {
                                remainingConnection = list[j];
                                break;
                            }
                        }
                    }
                    if (remainingConnection == null)
                    {
                        // Remove the visual connection, because there is nothing anymore to connect
                        if (vc.Path != null && _groupCanvas.Children.Contains(vc.Path))
                        {
                            _groupCanvas.Children.Remove(vc.Path);
                        }
                        vc.RemoveFromGroups();
                        VisualConnections.Remove(vc);
                    }
                    else
                    {
                        // Another connection still links the pair, so the visual stays and only
                        // its types are recomputed.
                        var connectedTypes = DataManager.Instance.GetConnectedTypes(remainingConnection.Device1, remainingConnection.Device2);
                        vc.UpdateTypes(connectedTypes);
                    }
                }
                // Removed connections are unsubscribed so they no longer trigger refreshes.
                if (e.OldItems != null)
                {
                    foreach (var old in e.OldItems)
                    {
                        if (old != null)
                        {
                            var connection = (old as NSConnection);
                            if (connection != null)
                            {
                                connection.Unsubscribe(Connection_PropertyChanged);
                            }
                        }
                    }
                }

            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // Every visual and its path are removed; nothing is rebuilt here until a later
                // RefreshConnections adds connections again.
                for (int i = 0; i < VisualConnections.Count; i++)
                {
                    var vc = VisualConnections[i];
                    if (vc.Path != null && _groupCanvas.Children.Contains(vc.Path))
                    {
                        _groupCanvas.Children.Remove(vc.Path);
                    }
                    vc.RemoveFromGroups();
                }
                VisualConnections.Clear();
                if (e.OldItems != null)
                {
                    foreach (var old in e.OldItems)
                    {
                        if (old != null)
                        {
                            var connection = (old as NSConnection);
                            if (connection != null)
                            {
                                connection.Unsubscribe(Connection_PropertyChanged);
                            }
                        }
                    }
                }
            }

        }

        #region Maths

        /// <summary>
        /// Sets the next ID; for example, ResetCounter(5) followed by two Initialize calls gives
        /// IDs 5 and 6.
        /// </summary>
        public static void ResetCounter(int value)
        {
            _idCounter = value;
        }
        
        public void Initialize()
        {
            // Post-increment: this preset takes the current value and the counter moves one ahead
            // for the next preset.
            ID = _idCounter++;
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// In this class only the PresetName setter raises it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
        #endregion
    }
}
