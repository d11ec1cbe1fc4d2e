using System.ComponentModel;

namespace FenraNorLib
{
    /// <summary>
    /// One link between two devices. Device1 takes the first place (for video the decoding side),
    /// Device2 the second. ConnectionString names the pair as "serial1:serial2"; the old connection
    /// lists gave five fields, the fifth being the two devices' type ids.
    /// </summary>
    public class NSConnection : INotifyPropertyChanged
    {
        private NSConnectionType _type;

        private string _connectionString = "";

        public MidaBexDevice Device1 { get; set; }

        public MidaBexDevice Device2 { get; set; }

        public NSConnectionType Type
        {
            get
            {
                return _type;
            }

            set
            {
                if (_type == value)
                    return;

                _type = value;
                NotifyPropertyChanged(nameof(Type));
            }
        }

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }

            set
            {
                if (_connectionString == value)
                    return;

                _connectionString = value;
                NotifyPropertyChanged(nameof(ConnectionString));
            }
        }

        public bool IsVideoConnection()
        {
            return Type == NSConnectionType.Video;
        }

        /// <summary>
        /// An identifier names this connection when it is its connection string or holds both
        /// devices' serials.
        /// </summary>
        public bool CompareToConnectionIdentifier(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;

            if (id == ConnectionString)
                return true;

            return Device1 != null && Device2 != null && !string.IsNullOrEmpty(Device1.Serial) && !string.IsNullOrEmpty(Device2.Serial)
                && id.Contains(Device1.Serial) && id.Contains(Device2.Serial);
        }

        /// <summary>
        /// Reads the type of an old five-field connection entry from its fifth field, the two
        /// devices' type ids: an audio device ('3') makes it audio, a data device ('9') data (the
        /// USB link), anything else video. Fewer fields, or a shorter fifth field, give NONE.
        /// </summary>
        public static NSConnectionType GetConnectionType(string[] tokens)
        {
            if (tokens == null || tokens.Length < 5 || tokens[4].Length < 2)
                return NSConnectionType.NONE;

            char id1 = tokens[4][0];
            char id2 = tokens[4][1];

            if (id1 == '3' || id2 == '3')
                return NSConnectionType.Audio;

            if (id1 == '9' || id2 == '9')
                return NSConnectionType.NS_TYPE_USB;

            return NSConnectionType.Video;
        }

        // Subscribe to propertyChanged from external classes
        public void Subscribe(PropertyChangedEventHandler handler)
        {
            PropertyChanged += handler;
        }

        // unsubscribe from PropertyChanged
        public void Unsubscribe(PropertyChangedEventHandler handler)
        {
            PropertyChanged -= handler;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
