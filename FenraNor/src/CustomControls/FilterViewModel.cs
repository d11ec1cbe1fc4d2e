using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// State of the device filter: the status and type toggles of DeviceFilterControl bind to it,
    /// FilterHelper reads it and writes the status counts into the *Content texts. Every filter
    /// starts switched on, so nothing is hidden until the user unticks a toggle.
    /// </summary>
    public class FilterViewModel : INotifyPropertyChanged
    {
        private bool _isActive = true;
        private bool _isOnline = true;
        private bool _isOffline = true;
        private bool _isAudioSelected = true;
        private bool _isDataSelected = true;
        private bool _isDecoderSelected = true;
        private bool _isEncoderSelected = true;
        private bool _isHeadsetSelected = true;
        private bool _isSoftwareSelected = true;
        private string _activeContent = "Active";
        private string _onlineContent = "Online";
        private string _offlineContent = "Offline";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(); } }
        public bool IsOnline { get => _isOnline; set { _isOnline = value; OnPropertyChanged(); } }
        public bool IsOffline { get => _isOffline; set { _isOffline = value; OnPropertyChanged(); } }

        public bool IsAudioSelected { get => _isAudioSelected; set { _isAudioSelected = value; OnPropertyChanged(); } }
        public bool IsDataSelected { get => _isDataSelected; set { _isDataSelected = value; OnPropertyChanged(); } }
        public bool IsDecoderSelected { get => _isDecoderSelected; set { _isDecoderSelected = value; OnPropertyChanged(); } }
        public bool IsEncoderSelected { get => _isEncoderSelected; set { _isEncoderSelected = value; OnPropertyChanged(); } }
        public bool IsHeadsetSelected { get => _isHeadsetSelected; set { _isHeadsetSelected = value; OnPropertyChanged(); } }
        public bool IsSoftwareSelected { get => _isSoftwareSelected; set { _isSoftwareSelected = value; OnPropertyChanged(); } }

        public string ActiveContent { get => _activeContent; set { _activeContent = value; OnPropertyChanged(); } }
        public string OnlineContent { get => _onlineContent; set { _onlineContent = value; OnPropertyChanged(); } }
        public string OfflineContent { get => _offlineContent; set { _offlineContent = value; OnPropertyChanged(); } }

        /// <summary>
        /// Each type toggle paired with the MidaBexDevice.Type it lets through, in the order
        /// Audio, Data, Decoder, Encoder, Headset, Software that SaveFilters and LoadFilters use.
        /// </summary>
        public IEnumerable<Tuple<bool, string>> FilterTypes => new List<Tuple<bool, string>>
        {
            Tuple.Create(IsAudioSelected, "Audio"),
            Tuple.Create(IsDataSelected, "Data"),
            Tuple.Create(IsDecoderSelected, "Decoder"),
            Tuple.Create(IsEncoderSelected, "Encoder"),
            Tuple.Create(IsHeadsetSelected, "Headset"),
            Tuple.Create(IsSoftwareSelected, "Software"),
        };
    }
}
