// Stand-in for the SDK1 camera driver's managed wrapper, written for this project so its code can
// run here. It simulates two USB CCD cameras (one monochrome, one colour); it is not the real driver.
using System;
using System.Collections.Generic;
using System.Linq;

namespace thorlabs_teldevia_camera_sdk1_cli
{
    /// <summary>Numbers as in the project's TELDEVIA_CAMERA_CONNECTION_EVENTS.</summary>
    public enum TELDEVIA_CAMERA_CONNECTION_EVENT_MANAGED
    {
        TELDEVIA_CAMERA_CONNECT = 1,
        TELDEVIA_CAMERA_DISCONNECT = 2
    }

    /// <summary>Numbers as in the project's TELDEVIA_CAMERA_CONTROL_EVENT_ID.</summary>
    public enum TELDEVIA_CAMERA_CONTROL_EVENT_ID_MANAGED
    {
        TELDEVIA_CAMERA_CONTROL_DISCONNECT = 6
    }

    public enum TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED
    {
        TELDEVIA_IMAGE_NOTIFICATION_IMAGE_READY = 0,
        TELDEVIA_IMAGE_NOTIFICATION_ACQUISITION_ERROR = 1
    }

    /// <summary>Only raw sensor data is simulated: one channel, a Bayer mosaic on the colour camera.</summary>
    public enum TELDEVIA_COLOR_PROCESSING
    {
        TELDEVIA_COLOR_PROCESSING_NONE = 0
    }

    /// <summary>Numbers as in the project's CommunicationInterface (GigE, CameraLink, USB).</summary>
    public enum TELDEVIA_COMMUNICATION_TYPE_MANAGED
    {
        TELDEVIA_COMMUNICATION_GIGE = 0,
        TELDEVIA_COMMUNICATION_CAMERALINK = 1,
        TELDEVIA_COMMUNICATION_USB = 2
    }

    /// <summary>Numbers as in the project's TELDEVIA_ADDRESS_SELECT.</summary>
    public enum TELDEVIA_ADDRESS_SELECT_MANAGED
    {
        TELDEVIA_ADDRESS_SELECT_IP = 0,
        TELDEVIA_ADDRESS_SELECT_MAC = 1,
        TELDEVIA_ADDRESS_SELECT_ADAPTER_ID = 2,
        TELDEVIA_ADDRESS_SELECT_USB_PORT_TYPE = 3
    }

    public delegate void ManagedCameraConnectCallBackDelegate(TELDEVIA_CAMERA_CONNECTION_EVENT_MANAGED eventID, int cameraIndex, string cameraName, string serialNumber, string busString, object context);

    public delegate void ManagedCameraControlCallBackDelegate(TELDEVIA_CAMERA_CONTROL_EVENT_ID_MANAGED controlID, int context);

    public delegate void ManagedNotificationCallBackDelegate(TELDEVIA_IMAGE_NOTIFICATION_EVENT_ID_MANAGED notification, int context);

    public delegate void ManagedTextCallBackDelegate(string text, int context);

    /// <summary>
    /// The driver: lists the connected cameras by index (0..n-1, in connection order) and reports
    /// plugging and unplugging through the connect callback.
    /// </summary>
    public class TeldeviaSDKDotNet : IDisposable
    {
        private readonly TeldeviaCameraDotNet[] allCameras;
        private readonly List<TeldeviaCameraDotNet> connected;
        private ManagedCameraConnectCallBackDelegate connectCallBack;
        private object connectContext;

        public TeldeviaSDKDotNet()
        {
            allCameras = new[]
            {
                new TeldeviaCameraDotNet(0, false, "SIM-CCD-M", "10001", "Mono CCD", 64, 48, 14, 7.4f, "3.0"),
                new TeldeviaCameraDotNet(1, true, "SIM-CCD-C", "10002", "Color CCD", 32, 24, 12, 4.65f, "2.0")
            };
            connected = allCameras.ToList();
        }

        public bool Open() => true;

        public void Dispose()
        {
            lock (this) { connectCallBack = null; }
            foreach (TeldeviaCameraDotNet camera in allCameras)
                camera.Close();
        }

        public void SetCameraConnectCallback(ManagedCameraConnectCallBackDelegate callBack, object context)
        {
            lock (this)
            {
                connectCallBack = callBack;
                connectContext = context;
            }
        }

        public string GetVersionInfo()
        {
            lock (this)
            {
                string text = "SDK1 driver stand-in 1.0 (simulated cameras), " + connected.Count + " camera(s) found";
                for (int i = 0; i < connected.Count; i++)
                    text += Environment.NewLine + string.Format("{0}: {1} serial {2} '{3}' on USB {4}", i, connected[i].Model, connected[i].SerialNumber, connected[i].GetCameraName(), connected[i].UsbPortType);
                return text;
            }
        }

        public int Get_Num_Cameras()
        {
            lock (this) { return connected.Count; }
        }

        public TeldeviaCameraDotNet GetCamera(int index)
        {
            lock (this) { return index >= 0 && index < connected.Count ? connected[index] : null; }
        }

        /// <summary>
        /// A USB camera has no IP, MAC or adapter address (empty texts); the USB port type is
        /// "3.0" or "2.0". Null for a bad index or selector.
        /// </summary>
        public string GetCameraAddressStr(int index, int addressSelect)
        {
            TeldeviaCameraDotNet camera = GetCamera(index);
            if (camera == null || addressSelect < 0 || addressSelect > (int)TELDEVIA_ADDRESS_SELECT_MANAGED.TELDEVIA_ADDRESS_SELECT_USB_PORT_TYPE)
                return null;
            return addressSelect == (int)TELDEVIA_ADDRESS_SELECT_MANAGED.TELDEVIA_ADDRESS_SELECT_USB_PORT_TYPE ? camera.UsbPortType : string.Empty;
        }

        public string GetCameraInterfaceTypeStr(int index) => GetCamera(index) == null ? null : "USB";

        public string GetCameraName(int index) => GetCamera(index)?.GetCameraName();

        public string GetSerialNumber(int index) => GetCamera(index)?.SerialNumber;

        /// <summary>
        /// Test hook: plugs the simulated camera with this fixed index (0 mono, 1 colour) in or
        /// pulls it out, and fires the connect callback on the calling thread.
        /// </summary>
        public void SetCameraConnected(int cameraIndex, bool isConnected)
        {
            TeldeviaCameraDotNet camera = allCameras[cameraIndex];
            ManagedCameraConnectCallBackDelegate callBack;
            object context;
            int listIndex;
            lock (this)
            {
                if (connected.Contains(camera) == isConnected)
                    return;
                if (isConnected)
                {
                    connected.Add(camera);
                    listIndex = connected.Count - 1;
                }
                else
                {
                    listIndex = connected.IndexOf(camera);
                    connected.Remove(camera);
                }
                callBack = connectCallBack;
                context = connectContext;
            }
            camera.SetConnected(isConnected);
            callBack?.Invoke(
                isConnected ? TELDEVIA_CAMERA_CONNECTION_EVENT_MANAGED.TELDEVIA_CAMERA_CONNECT : TELDEVIA_CAMERA_CONNECTION_EVENT_MANAGED.TELDEVIA_CAMERA_DISCONNECT,
                listIndex, camera.GetCameraName(), camera.SerialNumber, "USB " + camera.UsbPortType, context);
        }
    }
}
