/*
 * Displays one output name, showing "none" for an empty name, and stores an index that callers set
 * and read back.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for IpPortOutputControl.xaml
	/// </summary>
	public partial class IpPortOutputControl : UserControl
	{
		int _index = 0;

		public IpPortOutputControl()
		{
			InitializeComponent();
		}

		public void SetOutput(string name)
		{
			if (name.Length == 0)
			{
				OutputValue.Text = "none";
			}
			else
			{
				OutputValue.Text = name;
			}
		}

		public void SetIndex(int index)
		{
			_index = index;
		}

		public int GetIndex()
		{
			return _index;
		}
	}
}
