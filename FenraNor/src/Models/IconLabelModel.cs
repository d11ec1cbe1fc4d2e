using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace FenraNor.Models
{
    /// <summary>
    /// One stage label of the data flow diagram: a text after an icon. Id is the stage's index
    /// in the diagram's Flows. The diagram restyles the labels on hover, so every setter notifies.
    /// </summary>
    public class IconLabelModel : INotifyPropertyChanged
    {
        private FontWeight _fontWeight = FontWeights.Regular;
        private Brush _foreground;
        private Brush _iconForeground;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int Id { get; set; }

        public string Text { get; set; }

        public FontWeight FontWeight
        {
            get => _fontWeight;
            set
            {
                _fontWeight = value;
                OnPropertyChanged();
            }
        }

        public Brush Foreground
        {
            get => _foreground;
            set
            {
                _foreground = value;
                OnPropertyChanged();
            }
        }

        public Brush IconForeground
        {
            get => _iconForeground;
            set
            {
                _iconForeground = value;
                OnPropertyChanged();
            }
        }
    }
}
