/*
 * A title made of an icon and text. Each setter raises PropertyChanged so XAML bindings on
 * ThisElement refresh. The icon defaults to size 16 with a 4-unit right margin.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Interaction logic for PageTitleWithIcon.xaml
    /// </summary>
	public partial class PageTitleWithIcon : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				PropertyChanged(this, e);
			}
		}

		string _icon;
		string _text;
		private int _iconSize = 16;
		private Thickness _iconMargin = new Thickness(0, 0, 4, 0);

		public PageTitleWithIcon()
		{
			InitializeComponent();
			// Bindings in the control's XAML resolve against ThisElement, so they read the
			// properties below.
			DataContext = ThisElement;
		}

		public string Icon
		{
			get { return _icon; }
			set { _icon = value; OnPropertyChanged("Icon"); }
		}

		public string Text
		{
			get { return _text; }
			set { _text = value; OnPropertyChanged("Text"); }
		}
		public int IconSize
		{
			get { return _iconSize; }
			set
			{
				_iconSize = value;
				OnPropertyChanged("IconSize");
			}
		}

		public Thickness IconMargin
		{
			get { return _iconMargin; }
			set
			{
				_iconMargin = value;
				OnPropertyChanged("IconMargin");
			}
		}
	}
}
