/*
 * Opens a ContextMenu from the owner's resources below a toggle button, or closes it, and unchecks
 * the button when the menu closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenraNor.Utilities
{
    public static class ContextMenuHelper
    {
        public static void SetContextMenuVisibility(string resourceKey, FrameworkElement owner, ToggleButton toggleButton, bool isOpen, double offsetX = 0, double offsetY = 0)
        {
            // A missing key or a resource that isn't a ContextMenu makes this do nothing.
            ContextMenu menu = owner.Resources[resourceKey] as ContextMenu;
            if (menu == null)
                return;

            if (isOpen == false)
            {
                menu.IsOpen = false;
                return;
            }

            menu.IsOpen = false;
            menu.PlacementTarget = toggleButton;
            menu.Placement = PlacementMode.Bottom;
            menu.HorizontalOffset = offsetX;
            menu.VerticalOffset = offsetY;
            // Declared before assignment so the handler can unsubscribe itself, firing once per
            // opening.
            RoutedEventHandler onClosed = null;
            onClosed = (s, e) =>
            {
                toggleButton.IsChecked = false;
                menu.Closed -= onClosed;
            };
            menu.Closed += onClosed;

            // Opening is queued on the button's dispatcher, so it happens after the current
            // handler returns.
            toggleButton.Dispatcher.InvokeAsync(() =>
            {
                menu.IsOpen = true;
            });
        }
    }
}
