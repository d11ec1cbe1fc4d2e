using System;

namespace FenraNor.CustomControls
{
    /// <summary>
    /// Arguments of CustomComboboxSelectionChangedEventHandler (Delegates.cs).
    /// </summary>
    public class CustomComboboxSelectionChangedEventArgs : EventArgs
    {
    }
}
