/*
 * Base for main-menu pages: EnableMenuItem and DisableMenuItem only set _isItemEnabled, and
 * subclasses override them.
 */
using System.Windows.Controls;

namespace FenraNor.CustomControls
{
	public class MainMenuItem : UserControl
	{
		protected bool _isItemEnabled;

		public virtual void EnableMenuItem()
		{
			_isItemEnabled = true;
		}

		public virtual void DisableMenuItem()
		{
			_isItemEnabled = false;
		}
	}
}
