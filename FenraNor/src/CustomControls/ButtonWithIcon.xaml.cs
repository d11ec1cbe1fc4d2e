/*
 * A Button that carries an image and its width and height as plain properties, each raising
 * PropertyChanged when set, so bindings in its markup pick up new values through the DataContext
 * set in the constructor.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for ButtonWithIcon.xaml
    /// </summary>
    public partial class ButtonWithIcon : System.Windows.Controls.Button, INotifyPropertyChanged
    {
        #region Fields
        private ImageSource _image = null;
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
        #endregion

        public ButtonWithIcon()
        {
            this.InitializeComponent();
            // ButtonWithIconElement is assigned by InitializeComponent, so the DataContext can
            // only be set after that call; bindings then resolve against that element.
            this.DataContext = ButtonWithIconElement;
        }

        #region Properties

        /// <summary>
        /// Every set raises PropertyChanged, even when the new value equals the old one.
        /// </summary>
        public ImageSource SourceImage
        {
            get { return _image; }
            set
            {
                _image = value;
                OnPropertyChanged("SourceImage");
            }
        }

        /// <summary>
        /// Width and height both start at 20 until a caller sets them.
        /// </summary>
        private int _imageHeight = 20;
        public int ImageHeight
        {
            get { return _imageHeight; }
            set
            {
                _imageHeight = value;
                OnPropertyChanged("ImageHeight");
            }
        }

        private int _imageWidth = 20;
        public int ImageWidth
        {
            get { return _imageWidth; }
            set
            {
                _imageWidth = value;
                OnPropertyChanged("ImageWidth");
            }
        }
        #endregion
    }
}
