/*
 * Forwards each click of its toggle button to ToggleButtonTriggered with the original sender and
 * arguments; the event starts with an empty handler, so raising it needs no null check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenraNor.CustomControls
{
	/// <summary>
	/// Interaction logic for DisplayModeControl.xaml
	/// </summary>
	public partial class DisplayModeControl : UserControl
	{
		public delegate void ToggleButtonClickEventHandler(object sender, RoutedEventArgs e);
		public event ToggleButtonClickEventHandler ToggleButtonTriggered = delegate {};

		public DisplayModeControl()
		{
			InitializeComponent();
		}

		private void QuadButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleButtonTriggered(sender, e);
		}
	}
}
