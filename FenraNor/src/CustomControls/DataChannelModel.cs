/*
 * Holds the display state of one data channel as bindable strings, raising PropertyChanged
 * whenever a setter actually changes a value so that bound WPF views refresh. Some setters do more
 * than store the value. Type rewrites raw type codes into display labels, State also announces the
 * computed StateIcon, and Error drives the read-only ErrorVisibility. Two groups of icon, title
 * and value strings give the view two free-form info slots.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    public class DataChannelModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument. Pass a name explicitly only for a property other than the caller, as State
        /// does.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _id;
        /// <summary>
        /// Every setter in this class compares first and raises the event only on a real change, so
        /// assigning the same value again produces no notification.
        /// </summary>
        public string Id { get => _id; set
            {
                if(_id != value)
                {
                    _id = value;
                    OnPropertyChanged();
                }
            } 
        }

        private string _type;
        public string Type { get => _type; set
            {
                // Known codes map to labels, so "tcp_client" becomes "TCP Client" and "udp"
                // becomes "UDP". Any other value, null included, is stored unchanged.
                var type = value;
                if(type == "tcp_client") { type = "TCP Client"; }
                else if (type == "serial") { type = "Serial"; }
                else if (type == "udp") { type = type.ToUpper(); }
                else if (type == "tcp_server") { type = "TCP Server"; }

                // The comparison uses the mapped label, so setting "serial" when "Serial" is
                // already stored raises nothing.
                if (_type != type)
                {
                    _type = type;
                    OnPropertyChanged();
                } } }

        private string _state;
        public string State { get => _state; set { 
                if(_state != value)
                {
                    _state = value;
                    OnPropertyChanged();
                    // StateIcon has no setter and is computed from _state, so its change must be
                    // announced here or bound icons would not update.
                    OnPropertyChanged("StateIcon");
                }
            } }

        public string StateIcon { get
            {
                // Only the exact text "Ready" shows the check icon, and every other state, null
                // included, shows the hourglass. TryFindResource yields null when the key is
                // absent, and the as cast yields null if the resource is not a string.
                if(_state == "Ready")
                {
                    return Application.Current.TryFindResource("icon_circle_check_outline") as string;
                } else
                {
                    return Application.Current.TryFindResource("icon_hourglass_bottom") as string;
                }
            } }

        private string _rx;
        public string Rx { get => _rx; set
            {
                if(_rx != value)
                {
                    _rx = value;
                    OnPropertyChanged();
                }
            } }

        private string _tx;
        public string Tx { get => _tx; set
            {
                if(_tx != value)
                {
                    _tx = value;
                    OnPropertyChanged();
                }
            } }

        private string _error;
        public string Error { get => _error; set
            {
                if(_error != value)
                {
                    _error = value;
                    // Visibility is updated before Error's own notification. Null or "" collapses
                    // it, and any other text, even whitespace, makes it visible.
                    ErrorVisibility = (_error == null || _error.Length == 0) ? Visibility.Collapsed : Visibility.Visible;
                    OnPropertyChanged();
                }
            }
        }

        private Visibility _errorVisibility = Visibility.Collapsed;

        /// <summary>
        /// The private setter means the only way to change this is by setting Error.
        /// </summary>
        public Visibility ErrorVisibility { get => _errorVisibility; private set
            {
                if(_errorVisibility != value)
                {
                    _errorVisibility = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Info slots 1 and 2 store their strings as given, with no mapping.
        /// </summary>
        private string _infoIcon1;
        public string InfoIcon1 { get => _infoIcon1; set
            {
                if(_infoIcon1 != value)
                {
                    _infoIcon1 = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _infoTitle1;
        public string InfoTitle1 { get => _infoTitle1; set
            {
                if (_infoTitle1 != value)
                {
                    _infoTitle1 = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _infoValue1;
        public string InfoValue1
        {
            get => _infoValue1; set
            {
                if (_infoValue1 != value)
                {
                    _infoValue1 = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _infoIcon2;
        public string InfoIcon2
        {
            get => _infoIcon2; set
            {
                if (_infoIcon2 != value)
                {
                    _infoIcon2 = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _infoTitle2;
        public string InfoTitle2
        {
            get => _infoTitle2; set
            {
                if (_infoTitle2 != value)
                {
                    _infoTitle2 = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _infoValue2;
        public string InfoValue2
        {
            get => _infoValue2; set
            {
                if (_infoValue2 != value)
                {
                    _infoValue2 = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
