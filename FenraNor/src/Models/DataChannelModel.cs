/*
 * Holds the display state of one data channel row and tells bound views about changes through
 * PropertyChanged. Each setter compares the new value with the stored one and raises the event
 * under its own property name only when they differ. Three setters do more: Type turns raw type
 * strings into display text, State also announces the computed Status, and Error sets
 * ErrorVisibility through a private setter. Because Status reads the stored state text, State has
 * to be assigned before anything binds to Status.
 */
using System;
using System.Linq;
using System.Windows;

namespace FenraNor.Models
{
    /// <summary>
    /// Bindable view state for one data channel row. Setters raise a change only when the value
    /// actually changes.
    /// </summary>
    public class DataChannelModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id = null;
        private string _idText = null;
        private string _type = null;
        private string _state = null;
        private string _name = null;
        private string _rx = null;
        private string _tx = null;
        private string _error = null;
        private string _infoTitle1 = null;
        private string _infoValue1 = null;
        private string _infoTitle2 = null;
        private string _infoValue2 = null;
        private bool _isSelected = false;
        /// <summary>
        /// Starts collapsed to match the initial null _error, so the two agree before Error is ever
        /// assigned.
        /// </summary>
        private Visibility _errorVisibility = Visibility.Collapsed;
        /// <summary>
        /// _isOn starts true while _hasIsOn starts false, so the default on value does not count as
        /// reported until HasIsOn is set.
        /// </summary>
        private bool _isOn = true;
        private bool _hasIsOn = false;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass their names explicitly, so the CallerMemberName default only matters
        /// when a caller leaves the argument out. The null-conditional invoke makes this a no-op
        /// when nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string Id {
            get { 
                return _id; 
            } set
            {
                // String inequality compares contents, so assigning an equal string or null over
                // null raises nothing. The other setters use the same check.
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string IdText
        {
            get
            {
                return _idText;
            }
            set
            {
                if (_idText != value)
                {
                    _idText = value;
                    OnPropertyChanged("IdText");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value) {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Raw channel types are turned into display names; any colon is dropped before matching
        /// and then put back at the end, so "udp:" becomes "UDP:". A null value throws on Contains.
        /// </summary>
        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                String displayType = value;
                bool hasColon = false;

                // Replace removes every colon but only one is added back, so "tcp_client:" becomes
                // "TCP Client:" and "a:b:" becomes "ab:". Unknown types such as "usb" keep their
                // text.
                if (displayType.Contains(":"))
                {
                    hasColon = true;
                    displayType = displayType.Replace(":", "");
                }
                if (displayType == "tcp_client")
                {
                    displayType = "TCP Client";
                }
                else if (displayType == "serial")
                {
                    displayType = "Serial";
                }
                else if (displayType == "udp")
                {
                    // Upper-casing "udp" gives "UDP". A later raw "UDP" matches no branch and
                    // passes through as the same text.
                    displayType = displayType.ToUpper();
                }
                else if (displayType == "tcp_server")
                {
                    displayType = "TCP Server";
                }
                if (hasColon)
                    displayType += ":";

                // The check runs on the display text, so setting "udp" and then "UDP" stores "UDP"
                // both times and raises Type only once.
                if (_type != displayType)
                {
                    _type = displayType;
                    OnPropertyChanged("Type");
                }
            }
        }

        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    // Status is derived from State, so both are notified together.
                    OnPropertyChanged("Status");
                    OnPropertyChanged("State");
                }
            }
        }


        /// <summary>
        /// Matched by substring in the order Ready, Waiting, Disabled; any other text counts as
        /// Error. Reading this while State is null throws.
        /// </summary>
        public ChannelStatus Status
        {
            get
            {
                // Contains is case-sensitive and the checks run in order, so "Not Ready" maps to
                // Ready, "ready" falls through to Error and so does an empty string.
                if (_state.Contains("Ready"))
                {
                        return ChannelStatus.Ready;
                } else
                {
                    if (_state.Contains("Waiting"))
                    {
                        return ChannelStatus.Waiting;
                    } else {
                        if (_state.Contains("Disabled"))
                        {
                            return ChannelStatus.Disabled;
                        } else
                        {
                            return ChannelStatus.Error;
                        }
                    }
                }                    
            }

        }

        public string Rx
        {
            get
            {
                return _rx;
            }
            set
            {
                if (_rx != value)
                {
                    _rx = value;
                    OnPropertyChanged("Rx");
                }
            }
        }

        public string Tx
        {
            get
            {
                return _tx;
            }
            set
            {
                if (_tx != value)
                {
                    _tx = value;
                    OnPropertyChanged("Tx");
                }
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (_error != value)
                {
                    // ErrorVisibility is assigned before Error is announced, so its own change
                    // event fires first.
                    _error = value;
                    // Visibility follows the error text: an empty or null message hides it.
                    ErrorVisibility = (_error == null || _error.Length == 0) ? Visibility.Collapsed : Visibility.Visible;
                    OnPropertyChanged("Error");
                }
            }
        }

        public Visibility ErrorVisibility
        {
            get
            {
                return _errorVisibility;
            }
            // The private setter means visibility changes only through Error.
            private set
            {
                if (_errorVisibility != value)
                {
                    _errorVisibility = value;
                    OnPropertyChanged("ErrorVisibility");
                }
            }
        }

        public string InfoTitle1
        {
            get
            {
                return _infoTitle1;
            }
            set
            {
                if (_infoTitle1 != value)
                {
                    _infoTitle1 = value;
                    OnPropertyChanged("InfoTitle1");
                }
            }
        }

        public string InfoValue1
        {
            get
            {
                return _infoValue1;
            }
            set
            {
                if (_infoValue1 != value)
                {
                    _infoValue1 = value;
                    OnPropertyChanged("InfoValue1");
                }
            }
        }

        public string InfoTitle2
        {
            get
            {
                return _infoTitle2;
            }
            set
            {
                if (_infoTitle2 != value)
                {
                    _infoTitle2 = value;
                    OnPropertyChanged("InfoTitle2");
                }
            }
        }

        public string InfoValue2
        {
            get
            {
                return _infoValue2;
            }
            set
            {
                if (_infoValue2 != value)
                {
                    _infoValue2 = value;
                    OnPropertyChanged("InfoValue2");
                }
            }
        }

        /// <summary>
        /// Unlike the other flags, selection has no derived property; it only raises IsSelected.
        /// </summary>
        public bool IsSelected {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsOn
        {
            get
            {
                return _isOn;
            }
            set
            {
                if (_isOn != value)
                {
                    _isOn = value;
                    OnPropertyChanged("IsOn");
                }
            }
        }

        /// <summary>
        /// Tells the view whether IsOn holds a value reported for this channel.
        /// </summary>
        public bool HasIsOn {
            get
            {
                return _hasIsOn;
            }
            // HasIsOn and IsOn are separate setters, so each raises only its own change and either
            // can be set first.
            set
            {
                if (_hasIsOn != value)
                {
                    _hasIsOn = value;
                    OnPropertyChanged("HasIsOn");
                }
            }
        }
    }
}
