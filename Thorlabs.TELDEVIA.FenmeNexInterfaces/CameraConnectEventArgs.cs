/*
 * Immutable event data holding a connected camera's serial number and USB port type, both set once
 * in the constructor and read-only afterwards.
 */
using System;

namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public class CameraConnectEventArgs : EventArgs
    {
        public CameraConnectEventArgs(
            string serialNumber,
            CameraUSBPortType portType)
        {
            SerialNumber = serialNumber;
            USBPortType = portType;
        }

        public string SerialNumber { get; }
        public CameraUSBPortType USBPortType { get; }
    }
}
