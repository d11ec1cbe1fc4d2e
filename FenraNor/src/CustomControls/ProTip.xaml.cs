/*
 * Displays a tip with title, text and hint strings bound through its own DataContext, and raises
 * PropertyChanged whenever one of them is set. It also exposes a Validate event whose handlers
 * receive an InputField and return a string.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for ProTip.xaml
	/// </summary>
	public partial class ProTip : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// The handler is copied to a local so the null check and the call use the same
			// delegate.
			var handler = PropertyChanged;
			if (handler != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}

		/// <summary>
		/// The default handler returns null, so invoking Validate with no subscribers yields null.
		/// </summary>
		public event ValidationEventHandler Validate = delegate (InputField field) { return null; };

		private string _text = "";
		public string Text
		{
			get { return _text; }
			set
			{
				_text = value;
				OnPropertyChanged("Text");
			}
		}

		private string _title = "";
		public string Title
		{
			get { return _title; }
			set
			{
				_title = value;
				OnPropertyChanged("Title");
			}
		}

		private string _hint = "";
		public string Hint
		{
			get { return _hint; }
			set
			{
				_hint = value;
				OnPropertyChanged("Hint");
			}
		}
		public ProTip()
		{
			InitializeComponent();
			// Makes the control its own binding source, so its XAML binds directly to Text, Title
			// and Hint.
			DataContext = this;
		}

		public delegate string ValidationEventHandler(InputField thisField);
	}
}
