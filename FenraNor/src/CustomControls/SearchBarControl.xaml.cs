/*
 * Provides a text box that takes part in WPF data-error validation. Its IDataErrorInfo indexer
 * runs the Validate event for the Text property and stores the returned message in Error.
 * ValidateInput and losing focus both push the text through its binding, and the clear button
 * empties the text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using static FenraNor.CustomControls.SearchBarControl;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for SearchBarControl.xaml
	/// </summary>
	public partial class SearchBarControl : TextBox, IDataErrorInfo, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private string _strHintText = "";
		private BitmapImage _bmpImage;
		public delegate string ValidationEventHandler(SearchBarControl thisField);
		/// <summary>
		/// Starts with a handler that returns null, so with no other subscriber the text counts as
		/// valid. With several subscribers, only the last one's return value is kept.
		/// </summary>
		public event ValidationEventHandler Validate = thisField => { return null; };

		public SearchBarControl()
		{
			InitializeComponent();			
			DataContext = InputField;
		}
		
		/// <summary>
		/// Hint text that shows up when there is no text.
		/// </summary>
		public string HintText { get { return _strHintText; } set { _strHintText = value; OnPropertyChanged("HintText"); } }
		/// <summary>
		/// Image shown by the control.
		/// </summary>
		public BitmapImage Bitmap { get { return _bmpImage; } set { _bmpImage = value; OnPropertyChanged("Bitmap"); } }

		public string Error { get; set; }

		public string this[string columnName]
		{
			get
			{
				if (columnName == "Text" && Validate != null)
				{ Error = Validate(this); }
				return Error;
			}
		}

		/// <summary>
		/// Returns true only when Error is null after the binding update, meaning the last
		/// validation returned no message.
		/// </summary>
		public bool ValidateInput()
		{
			GetBindingExpression(TextProperty).UpdateSource();
			return (Error == null);
		}
		
		private void InputField_LostFocus(object sender, RoutedEventArgs e)
		{			
			GetBindingExpression(TextProperty).UpdateSource();
		}

		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			Text = "";
		}
	}
}
