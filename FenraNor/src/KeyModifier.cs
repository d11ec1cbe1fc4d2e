using System;

namespace FenraNor
{
    /// <summary>
    /// Modifier keys used in combination with keys to define a keybind
    /// </summary>
    [Flags]
    public enum KeyModifier
    {
        /// <summary>
        /// No modifier key is pressed
        /// </summary>
        None = 0x0000,
        /// <summary>
        /// The ALT key is pressed
        /// </summary>
        Alt = 0x0001,
        /// <summary>
        /// The CTRL key is pressed
        /// </summary>
        Ctrl = 0x0002,
        /// <summary>
        /// The no-repeat modifier is pressed
        /// </summary>
        NoRepeat = 0x4000,
        /// <summary>
        /// The SHIFT key is pressed
        /// </summary>
        Shift = 0x0004,
        /// <summary>
        /// The WIN key is pressed
        /// </summary>
        Win = 0x0008
    }
}
