/*
 * ShowDialog hides the video feed's picture-in-picture window while a modal dialog is open, shows
 * it again afterward, clears the owner's Effect and returns the dialog result.
 */
using System.Windows;
using FenraNor.Pages;

namespace FenraNor.Windows
{
    public class BlurWindow : Window
    {
        public new bool? ShowDialog()
        {
            Window owner = this.Owner;
            bool willHidePip = VideoFeedPage.Instance?.Pip != null;
            if (willHidePip) VideoFeedPage.Instance?.Pip?.Hide();

            bool? result = base.ShowDialog();

            if (willHidePip) VideoFeedPage.Instance?.Pip?.Show();
            if (owner != null) owner.Effect = null;

            return result;
        }
    }
}
