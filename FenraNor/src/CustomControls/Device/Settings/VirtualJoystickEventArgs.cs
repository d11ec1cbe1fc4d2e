/*
 * Event data that carries two settable double values, Angle and Distance.
 */
using System;
using System.Runtime.CompilerServices;

namespace FenraNor.CustomControls.Device.Settings
{
    public class VirtualJoystickEventArgs : EventArgs
    {
        public double Angle { get; set; }
        public double Distance { get; set; }
    }
}
