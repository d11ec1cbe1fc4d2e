/*
 * A window built from its XAML with nothing added; OverlayControl fills it with content, and its
 * Dispose does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenraNor.Windows
{
    /// <summary>
    /// Interaction logic for OverlayWindow.xaml
    /// </summary>
    public partial class OverlayWindow : Window, IDisposable
    {
        public OverlayWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }
    }
}
