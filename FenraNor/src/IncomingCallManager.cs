/*
 * Tracks the remote devices this client is linked with and decides whether an incoming link needs
 * the user to accept it through a modal call window. Three lists of ConnectedDevice hold serials:
 * links this client made, links the user accepted, and links the user declined. Connection strings
 * arrive as comma-separated ids with a header and a trailer token, and each id is mapped to the
 * far device through DataManager's connection list. A 2-unit throttle on _callRequest and a 5-unit
 * reset on LastConnectionTime control when popups may appear and when all state is dropped.
 */
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace FenraNor
{
    /// <summary>
    /// One remote serial and the time it was last heard. IsOld turns true once
    /// Utils.HasTimePassed(5, that time) does, and RefreshTime restarts the count.
    /// </summary>
    public class ConnectedDevice
    {
        private readonly string _serial;
        private DateTime _lastRequest;

        /// <summary>
        /// IsAudio marks that this client made an audio link to the serial. AudioAdded gives
        /// RemoveOutdatedAudioConnections a grace period before that mark is cleared.
        /// </summary>
        public bool IsAudio;
        public DateTime AudioAdded;

        public ConnectedDevice(string serial)
        {
            _serial = serial;
            _lastRequest = DateTime.Now;
        }

        /// <summary>
        /// Compares with a serial string, not with another ConnectedDevice. It is an overload, so
        /// it is not used by object.Equals or by list lookups.
        /// </summary>
        public bool Equals(string serial)
        {
            return _serial == serial;
        }

        public void RefreshTime()
        {
            _lastRequest = DateTime.Now;
        }

        public bool IsOld()
        {
            return Utils.HasTimePassed(5, _lastRequest);
        }
    }

    public class IncomingCallManager
    {
        /// <summary>
        /// Links this client started, added through AddToMyConnections. An incoming link from one
        /// of these serials passes without a popup.
        /// </summary>
        public List<ConnectedDevice> ConnectionsCreatedByMe = new List<ConnectedDevice>();

        /// <summary>
        /// Stamped when a connections list is processed or a new own link is added.
        /// ResetConnections clears everything once this stamp is 5 units old.
        /// </summary>
        public DateTime LastConnectionTime;

        private readonly List<ConnectedDevice> _acceptedDevices = new List<ConnectedDevice>();
        /// <summary>
        /// Serials the user declined. A repeat request from one of them shows no popup. These
        /// entries are never refreshed, so each lasts 5 units after the decline.
        /// </summary>
        private readonly List<ConnectedDevice> _pendingRemovalConnections = new List<ConnectedDevice>();

        private readonly object _syncLock = new object();

        /// <summary>
        /// Time of the last suppressed or declined request. ShowIncomingCall(string) does nothing
        /// until 2 units have passed since then.
        /// </summary>
        private DateTime _callRequest;
        private FenraNor.Windows.IncomingCallWindow _incomingCall;

        /// <summary>
        /// When set, devices of the types IsAllowedDevice lists need no popup.
        /// </summary>
        public bool CanAutoAcceptAll { get; set; }

        /// <summary>
        /// Copies the connection list under CSEngine.ConnectionsLock and then searches the copy
        /// without the lock. Returns the end of the first matching link that is not this device. A
        /// matching link that does not involve this device is skipped, and no match gives null.
        /// </summary>
        private MidaBexDevice GetConnectedDevice(string connectionId)
        {
            List<NSConnection> connections;
            lock(CSEngine.ConnectionsLock)
            {
                connections = DataManager.Instance.ConnectionsList.ToList();
            }

            for (int i = 0; i < connections.Count; i++)
            {
                if (!connections[i].CompareToConnectionIdentifier(connectionId)) continue;

                if (connections[i].Device2.Serial == DataManager.Instance.Serial)
                {
                    return connections[i].Device1;
                }
                else if (connections[i].Device1.Serial == DataManager.Instance.Serial)
                {
                    return connections[i].Device2;
                }
            }

            return null;
        }

        private void UpdateLastHeard(List<ConnectedDevice> devices, string[] tokens)
        {
            // Index 0 and the last token are the header and trailer, so only the ids between them
            // are read: "conn,A,B,qry_list" reads A and B.
            for (int i = 1; i < tokens.Length - 1; i++)
            {
                MidaBexDevice connected = GetConnectedDevice(tokens[i]);

                if (connected == null) continue;

                if (!devices.Any(item => item.Equals(connected.Serial))) continue;

                // Both the first and the last entry for the serial are refreshed. With a single
                // entry, that entry is refreshed twice; entries in between are left as they are.
                int index = devices.FindIndex(item => item.Equals(connected.Serial));

                if (index >= 0)
                {
                    devices[index].RefreshTime();
                }

                index = devices.FindLastIndex(item => item.Equals(connected.Serial));
                if (index >= 0)
                {
                    devices[index].RefreshTime();
                }
            }
        }

      
        private void ShowIncomingCall(string connections)
        {
            if (!Utils.HasTimePassed(2, _callRequest)) return;

            bool validCall = false;
            // True while an earlier call is still blocked in the call window's ShowDialog.
            bool hasOpenPopup = _incomingCall != null;

            string[] tokens = connections.Split(',');
            for (int i = 1; i < tokens.Length - 1; i++)
            {

                MidaBexDevice connected = GetConnectedDevice(tokens[i]);
                // An already accepted serial is refreshed and needs nothing more.
                if (UpdateAccepted(connected)) continue;

                if (!hasOpenPopup)
                {
                    // With no window open, each unaccepted id may open its own modal window in
                    // turn, and ShowDialog blocks this loop until the user answers.
                    ShowIncomingCall(connected);
                    continue;
                }

                if (validCall) continue;

                // With a window open, the call stays valid only if some listed id still belongs to
                // that window's device and still needs a popup. Otherwise the window is closed
                // below.
                validCall = _incomingCall?.Serial == connected?.Serial && IsCallPopupRequired(connected);
            }

            if (!validCall)
            {
                if (hasOpenPopup)
                {
                    _incomingCall?.Close();
                }
            }
        }

        /// <summary>
        /// For each own audio entry, checks that an audio link to its serial is still listed. The
        /// first id that resolves to no device stops all clearing, for this entry and every later
        /// one, and makes the method return false.
        /// </summary>
        public bool RemoveOutdatedAudioConnections(string connections)
        {
            bool anyInvalidConnections = false;
            ConnectionsCreatedByMe.ForEach(item =>
            {
                if (!item.IsAudio) return;

                string[] tokens = connections.Split(',');
                bool validAudio = false;
                for (int i = 1; i < tokens.Length - 1; i++)
                {
                    MidaBexDevice connected = GetConnectedDevice(tokens[i]);

                    if(connected == null)
                    {
                        anyInvalidConnections = true;
                        validAudio = true;
                        break;
                    }

                    if (!item.Equals(connected.Serial) || !IsAudioConnection(tokens[i])) continue;

                    validAudio = true;
                    break;
                }

                if (anyInvalidConnections) return;

                // For example, an entry marked audio at t=0 with no audio id listed keeps IsAudio
                // at t=1. It loses IsAudio at a check made after 2 units.
                if(!validAudio && Utils.HasTimePassed(2, item.AudioAdded)) 
                {
                    item.IsAudio = false;
                }
            }); 
            
            return !anyInvalidConnections;
        }

        private bool UpdateAccepted(MidaBexDevice device)
        {
            // Returns true for an accepted serial and refreshes its entry. A null device gives
            // false.
            if (device != null && _acceptedDevices.Any(item => item.Equals(device.Serial)))
            {
                int index = _acceptedDevices.FindIndex(item => item.Equals(device.Serial));

                if (index >= 0)
                {
                    lock(_syncLock)
                    {
                        _acceptedDevices[index].RefreshTime();
                    }
                }
                return true;
            }
            return false;
        }

        private bool IsCallPopupRequired(MidaBexDevice pendingAcceptDevice)
        {
            // No popup is needed for an unresolved id, an auto-accepted device, or an allowed type
            // under CanAutoAcceptAll.
            if(pendingAcceptDevice == null || pendingAcceptDevice.IsAutoAccepted || (CanAutoAcceptAll && IsAllowedDevice(pendingAcceptDevice))) 
            { 
                return false; 
            }

            var serial = pendingAcceptDevice.Serial;    

            // A serial that is not yet accepted needs no popup if this client made the link or the
            // user declined it recently, and both cases restart the throttle. Every other case,
            // including an accepted serial, returns true.
            if (!_acceptedDevices.Any(item => item.Equals(serial)))
            {
                if (ConnectionsCreatedByMe.Any(item => item.Equals(serial)))
                {
                    _callRequest = DateTime.Now;
                    return false;
                }
                else if (_pendingRemovalConnections.Any(item => item.Equals(serial)))
                {
                    _callRequest = DateTime.Now;
                    // Besides ResetConnections, this is the only place where expired declined
                    // entries are removed.
                    _pendingRemovalConnections.RemoveAll(item => item.IsOld());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accept adds the serial to the accepted list and brings the app forward. Decline removes
        /// the HID, video and audio links from this device to the caller, moves the serial from the
        /// accepted list to the declined list, and restarts the throttle. Any other way of closing
        /// the window does neither.
        /// </summary>
        void ShowIncomingCall(MidaBexDevice connected)
        {
            if (!IsCallPopupRequired(connected)) return;

            string serial = connected.Serial;
            _incomingCall = new FenraNor.Windows.IncomingCallWindow(connected.Name, serial);
            _incomingCall.Owner = MainWindow.Instance;
            // The window is kept above other windows only when the app runs in the background.
            _incomingCall.Topmost = MainWindow.Instance.IsRunningInBackground();
            _incomingCall.ShowDialog();

            if (_incomingCall.DialogResult != null)
            {
                if (_incomingCall.DialogResult.Value && !_incomingCall.IsDeclined)
                {
                    MainWindow.Instance.ForceApplicationShow();
                    Console.WriteLine("Accepted call: " + serial);
                    lock (_syncLock)
                    {
                        _acceptedDevices.Add(new ConnectedDevice(serial));
                    } 
                }
                else if (_incomingCall.IsDeclined)
                {
                    CSEngine.Instance.RemoveConnection(DataManager.Instance.Serial, serial, NSConnectionType.CONT_HID_DATA);
                    CSEngine.Instance.RemoveConnection(DataManager.Instance.Serial, serial, NSConnectionType.CONT_VIDEO);
                    CSEngine.Instance.RemoveConnection(DataManager.Instance.Serial, serial, NSConnectionType.CONT_AUDIO);
                    lock (_syncLock)
                    {
                        _acceptedDevices.RemoveAll(item => item.Equals(serial));
                        _pendingRemovalConnections.Add(new ConnectedDevice(serial));
                    }
                    _callRequest = DateTime.Now;
                }
            }

            // Cleared after the window closes, so the next ShowIncomingCall(string) sees no open
            // popup.
            _incomingCall = null;
        }

        /// <summary>
        /// LastConnectionTime is stamped only after the popup handling, which may block in
        /// ShowDialog.
        /// </summary>
        public void ProcessIncomingConnections(string info)
        {
            ShowIncomingCall(info);
            LastConnectionTime = DateTime.Now;
        }

        /// <summary>
        /// Adds an entry only when the serial is not already listed, which also refreshes
        /// LastConnectionTime. An audio link marks that serial's listed entry as audio.
        /// </summary>
        public void AddToMyConnections(string serial, bool isAudio)
        {
            lock (_syncLock)
            {
                // Count enumerates the whole list, so every entry matching the serial is marked as
                // audio, not only the first.
                if (ConnectionsCreatedByMe.Where(item => 
                {
                    
                    if(isAudio && item.Equals(serial))
                    {
                        item.IsAudio = true;
                        item.AudioAdded = DateTime.Now;
                    }
                    return item.Equals(serial); 
                }).Count() == 0)
                {
                    // A new entry gets AudioAdded even when it is not audio; that time is read
                    // only while IsAudio is set.
                    ConnectionsCreatedByMe.Add(new ConnectedDevice(serial) { IsAudio = isAudio, AudioAdded = DateTime.Now });
                    LastConnectionTime = DateTime.Now;
                }
            }          
        }

        /// <summary>
        /// Clears all three lists and closes any open call window once LastConnectionTime is 5
        /// units old. The stamp is renewed first, so the next reset waits another 5 units.
        /// </summary>
        public void ResetConnections()
        {
            if (Utils.HasTimePassed(5, LastConnectionTime) )
            {
                LastConnectionTime = DateTime.Now;
                lock (_syncLock)
                {
                    ConnectionsCreatedByMe.Clear();
                    _acceptedDevices.Clear();
                    _pendingRemovalConnections.Clear();
                }
                // Closing the window lets the blocked ShowDialog in
                // ShowIncomingCall(MidaBexDevice) return.
                _incomingCall?.Close();
            }
        }

        /// <summary>
        /// Entries heard in tokens are refreshed before the expiry sweep, so only serials that have
        /// been absent for 5 units are dropped. Declined entries are not touched here.
        /// </summary>
        public void RemoveOutdatedConnections(string[] tokens)
        {
            lock (_syncLock)
            {
                UpdateLastHeard(_acceptedDevices, tokens);
                _acceptedDevices.RemoveAll(item => item.IsOld());
                UpdateLastHeard(ConnectionsCreatedByMe, tokens);
                ConnectionsCreatedByMe.RemoveAll(item => item.IsOld());

            }
        }

        public bool HasThisDeviceCreatedAudioConnection(string serial)
        {
            lock (_syncLock)
            {
                return ConnectionsCreatedByMe.Any(item => item.Equals(serial) && item.IsAudio);
            }
        }

        /// <summary>
        /// True when any listed id resolves to a device that has an audio link with this device in
        /// DataManager's list, in either direction.
        /// </summary>
        public bool HasAnyAudioConnections(string[] tokens)
        {
            for (int i = 1; i < tokens.Length - 1; i++)
            {
                MidaBexDevice connected = GetConnectedDevice(tokens[i]);

                if (connected == null) continue;

                if (DataManager.Instance.ConnectionsList.ToList().Any(item => (item.Type == NSConnectionType.CONT_AUDIO) && (((item.Device1.Serial == connected.Serial) && (item.Device2.Serial == DataManager.Instance.Serial)) || ((item.Device1.Serial == DataManager.Instance.Serial) && (item.Device2.Serial == connected.Serial)))))
                    return true;                
            }
            return false;
        }

        /// <summary>
        /// A null device counts as accepted. So do auto-accepted devices, allowed types under
        /// CanAutoAcceptAll, and serials in the accepted list or the own list.
        /// </summary>
        public bool IsCallAccepted(MidaBexDevice other)
        {
            if ((CanAutoAcceptAll && other != null && IsAllowedDevice(other)) ||  (other == null || other.IsAutoAccepted)) return true;

            return _acceptedDevices.Any(item => item.Equals(other.Serial)) || ConnectionsCreatedByMe.Any(item => item.Equals(other.Serial));
        }

        /// <summary>
        /// Matches the exact type, so subclasses of Encoder, Decoder or NSData do not count.
        /// </summary>
        private bool IsAllowedDevice(MidaBexDevice device)
        {
           return device.GetType() == typeof(Encoder) || device.GetType() == typeof(Decoder) || device.GetType() == typeof(NSData);
        }
        
        /// <summary>
        /// Reads characters 1 and 2 of the id, so a shorter id can throw IndexOutOfRangeException.
        /// </summary>
        private bool IsAudioConnection(string connectionId)
        {
            if(connectionId[1] == '3' || connectionId[2] == '3')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns "" for non-audio links under CanAutoAcceptAll (except DDesktop or Headset),
        /// auto-accepted devices, and accepted or own serials. Otherwise it returns DeviceName,
        /// including when the id resolves to no device.
        /// </summary>
        public string OnConnectionAcceptedEvent(string connectionId)
        {
            MidaBexDevice device = GetConnectedDevice(connectionId);
            if (device == null)
            {
                return DataManager.Instance.DeviceName;
            }

            if (CanAutoAcceptAll && !IsAudioConnection(connectionId) && device.GetType() != typeof(DDesktop) && device.GetType() != typeof(Headset))
                return "";

            if (device.IsAutoAccepted)
            {
                return "";
            }

            string serial = device.Serial;

            List<ConnectedDevice> connections = new List<ConnectedDevice>();
            List<ConnectedDevice> accepted = new List<ConnectedDevice>();
            // Both lists are copied under the lock and searched after it is released.
            lock(_syncLock)
            {
                connections = ConnectionsCreatedByMe.ToList();
                accepted = _acceptedDevices.ToList();
            }

            if (accepted.Any(item => item.Equals(serial)))
            {
                return "";
            }

            if (connections.Any(item => item.Equals(serial)))
            {
                return "";
            }

            return DataManager.Instance.DeviceName;
        }

        /// <summary>
        /// Without an accepted entry, the next link from any of these serials goes through
        /// IsCallPopupRequired again.
        /// </summary>
        public void ResetAccepted()
        {
            lock (_syncLock)
            {
                _acceptedDevices.Clear();
            }      
        }
    }
}
