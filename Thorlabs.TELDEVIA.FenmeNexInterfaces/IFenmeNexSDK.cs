using System;
using System.Collections.Generic;

namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public delegate void OnCameraConnectDelegate(IFenmeNexSDK sender, CameraConnectEventArgs eventArgs);
    public delegate void OnCameraDisconnectDelegate(IFenmeNexSDK sender, CameraDisconnectEventArgs eventArgs);

    /// <summary>
    /// Cameras should only be controlled by a IFenmeNexSDK instance.
    /// Never call OpenCamera while another instance of opening the same camera already exists.
    /// </summary>
    public interface IFenmeNexSDK : IDisposable
    {
        /// <summary>
        /// Serial numbers of available cameras are returned, so the camera can be opened using IFenmeNexSDK::OpenCamera.
        /// </summary>
        IList<string> DiscoverAvailableCameras();

        /// <summary>
        /// Intended for diagnostics and support reports.
        /// </summary>
        string GetVersionInfo();

        /// <summary>
        /// Opening the same serial number twice is forbidden; dispose the camera before reopening
        /// it.
        /// </summary>
        IFenmeNex OpenCamera(string serialNumber, bool isDiagnosticsMessagesEnabled);
        /// <summary>
        /// Handlers receive the SDK instance as sender, not a camera.
        /// </summary>
        event OnCameraConnectDelegate OnCameraConnect;
        event OnCameraDisconnectDelegate OnCameraDisconnect;
    }
}
