/*
 * Immutable event data holding only the serial number of a disconnected camera, set once at
 * construction.
 */
using System;

namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public class CameraDisconnectEventArgs : EventArgs
    {
        public CameraDisconnectEventArgs(
            string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }
    }
}
