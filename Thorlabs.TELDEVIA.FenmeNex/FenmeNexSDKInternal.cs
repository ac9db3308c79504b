/*
 * Presents cameras from two driver generations through one SDK object: SDK1 through a managed
 * wrapper, and SDK2 through native calls, used only when its DLL is found and opens. Discovery
 * builds a shared list that maps each serial number to its generation and its index within that
 * SDK. Opening a camera and looking up its name, address or interface all go through that list.
 * Connect and disconnect callbacks from either driver run on driver threads; they update the same
 * list and raise this object's events. Dispose unregisters the callbacks and closes both SDKs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using Thorlabs.TELDEVIA.Core;

namespace Thorlabs.TELDEVIA.FenmeNex
{
    /// <summary>
    /// Wraps both driver generations behind one IFenmeNex SDK; only one instance may be open per
    /// process, enforced through a static flag.
    /// </summary>
    public class FenmeNexSDKInternal : DisposableBase, IFenmeNexSDK
    {
        /// <summary>
        /// Marks which driver generation a discovered camera belongs to; every per-camera lookup
        /// switches on it to pick the SDK1 wrapper or the SDK2 native calls.
        /// </summary>
        private enum CameraTypeEnum
        {
            SDK1,
            SDK2
        }

        /// <summary>
        /// Immutable record that ties a serial number to its cached name, its generation and its
        /// index, so that later lookups need no second driver query.
        /// </summary>
        private class FenmeNexIdentifier
        {
            public FenmeNexIdentifier(string name, string serialNumber, CameraTypeEnum cameraType, int cameraIndexWithinAnSDK)
            {
                Name = name;
                SerialNumber = serialNumber;
                CameraType = cameraType;
                CameraIndexWithinAnSDK = cameraIndexWithinAnSDK;
            }

            /// <summary>
            /// For SDK1 this is the index passed back to the wrapper when opening or querying. For
            /// SDK2 it is the position in the discovery string, or -1 when the camera was added
            /// from a connect callback, and it only appears in error messages.
            /// </summary>
            public int CameraIndexWithinAnSDK { get; }

            public CameraTypeEnum CameraType { get; }

            public string Name { get; }

            public string SerialNumber { get; }
        }

        /// <summary>
        /// Triggers on a separate thread when a FenmeNex is connected.
        /// </summary>
        public event OnCameraConnectDelegate OnCameraConnect = (f, x) => { };

        /// <summary>
        /// Triggers on a separate thread when a FenmeNex is disconnected.
        /// </summary>
        public event OnCameraDisconnectDelegate OnCameraDisconnect = (f, x) => { };

        /// <summary>
        /// Static, so it is shared by every instance in the process; the constructor sets it only
        /// as its last step, after both SDKs are open and callbacks are registered.
        /// </summary>
        private static bool isFenmeNexSDKInternalOpened;
        /// <summary>
        /// Native code keeps only a function pointer to these delegates, so they are held in fields
        /// to keep them reachable by the garbage collector for as long as they stay registered.
        /// </summary>
        readonly FenmeNexDLLImports.tl_camera_connect_callback keepSDK2CameraConnectCallbackAlive;
        readonly FenmeNexDLLImports.tl_camera_disconnect_callback keepSDK2CameraDisconnectCallbackAlive;
        /// <summary>
        /// Null until the first discovery; each discovery replaces it with a new list, and
        /// callbacks then add or remove entries.
        /// </summary>
        private List<FenmeNexIdentifier> discoveredCameraIdentifiers;
        /// <summary>
        /// Set at the start of discovery, so a discovery that throws part way still counts as done
        /// and is not retried automatically by OpenCamera or the callbacks.
        /// </summary>
        private bool isDiscoverAvailableCamerasAlreadyCalled;
        private bool isSDK2Opened;

        private thorlabs_teldevia_camera_sdk1_cli.TeldeviaSDKDotNet fenmeNexSDK1DotNet;

        internal unsafe FenmeNexSDKInternal()
        {
            try
            {
                // Checked before anything is opened, so a refused second instance never touches
                // either driver.
                if (isFenmeNexSDKInternalOpened)
                {
                    throw new InvalidOperationException("The FenmeNexSDK is already open.");
                }
                fenmeNexSDK1DotNet = new thorlabs_teldevia_camera_sdk1_cli.TeldeviaSDKDotNet();
                if (fenmeNexSDK1DotNet.Open() == false)
                {
                    throw new GeneralException("Unable to open the TELDEVIA SDK.");
                }

                // A relative path, resolved against the process's current directory; if the file
                // is absent, SDK2 stays closed and only SDK1 cameras are discovered.
                if (File.Exists("thorlabs_teldevia_camera_sdk.dll"))
                {
                    try
                    {
                        // A nonzero return means failure; the thrown exception is not a
                        // DllNotFoundException, so it escapes the inner catch and fails the whole
                        // constructor.
                        int retVal = FenmeNexDLLImports.tl_camera_open_sdk();
                        if (retVal != 0)
                        {
                            throw new InvalidOperationException(string.Format("Unable to open the TELDEVIA SDK2. (Error Code {0})", retVal));
                        }
                        isSDK2Opened = true;
                    }
                    catch (DllNotFoundException)
                    {
                        isSDK2Opened = false;
                    }
                }
                else
                {
                    isSDK2Opened = false;
                }

                // Adapts the SDK1 callback signature: the camera name and context are dropped, and
                // the event id is cast to int for comparison with the connection-event values.
                fenmeNexSDK1DotNet.SetCameraConnectCallback(
                    (eventID, cameraIndex, camera_name, cameraSerialNumber, busString, context) => CameraConnectCallback__invoked_on_sdk_thread((int)eventID, cameraIndex, cameraSerialNumber, busString), null);


                if (isSDK2Opened)
                {
                    // Stored before registration, so the instances passed to native code are
                    // exactly the ones kept alive by the fields.
                    keepSDK2CameraConnectCallbackAlive = CameraConnectCallbackSDK2;
                    keepSDK2CameraDisconnectCallbackAlive = CameraDisconnectCallbackSDK2;
                    FenmeNexDLLImports.tl_camera_set_camera_connect_callback(keepSDK2CameraConnectCallbackAlive, null);
                    FenmeNexDLLImports.tl_camera_set_camera_disconnect_callback(keepSDK2CameraDisconnectCallbackAlive, null);
                }

                // Reached only if every earlier step succeeded; any exception skips it and goes to
                // the catch below.
                isFenmeNexSDKInternalOpened = true;
            }
            catch (Exception ex)
            {
                // Any failure above, including the already-open check, is passed here with this
                // partly built instance.
                Cleaner.CleanConstructor(this, ex);
            }
        }

        public override unsafe void Dispose()
        {
            using (Cleaner cleaner = new Cleaner())
            {

                // Cleared first so a new instance can be made even if a later cleanup step fails;
                // only by an instance that opened SDK1, so a refused second instance (or a second
                // Dispose) leaves the flag of the open one set.
                if (fenmeNexSDK1DotNet != null)
                {
                    isFenmeNexSDKInternalOpened = false;
                }
                cleaner.Clean(() => fenmeNexSDK1DotNet?.Dispose());
                fenmeNexSDK1DotNet = null;



                // Callbacks are unregistered before the SDK is closed, so no connect or disconnect
                // notification targets this object once it is being torn down.
                if (isSDK2Opened)
                {
                    cleaner.Clean(() =>
                    {
                        FenmeNexDLLImports.tl_camera_set_camera_connect_callback(null, null);
                        FenmeNexDLLImports.tl_camera_set_camera_disconnect_callback(null, null);
                    });
                    // Cleared before the close call, so a second Dispose skips SDK2 even when the
                    // close reports an error.
                    isSDK2Opened = false;
                    // A nonzero result is recorded as a cleaner message rather than thrown, so
                    // base disposal and the collection below still run.
                    int retVal = FenmeNexDLLImports.tl_camera_close_sdk();
                    if (retVal != 0)
                    {
                        cleaner.AddMessage(string.Format("Error closing SDK2. (Error Code {0})", retVal));
                    }
                }
                cleaner.Clean(() => base.Dispose());

                // Collects, waits for pending finalizers, then collects again, so objects released
                // by those finalizers are also reclaimed before Dispose returns.
                cleaner.Clean(() =>
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                });
            }
        }


        /// <summary>
        /// Given to each FenmeNex1 as its dispose notification; it removes the disconnect
        /// subscription added when the camera was opened, so a disposed camera no longer forwards
        /// disconnects here.
        /// </summary>
        private void NotifyWhenSDK1CameraDisposed(FenmeNex1 camera)
        {
            camera.OnCameraDisconnect -= OnCameraDisconnectHandler;
        }

        /// <summary>
        ///  Discover all available cameras. This needs to be called before trying to open a camera.
        /// </summary>
        /// <returns>List of available camera serial numbers</returns>
        /// <remarks>Driver threads add and remove identifiers while callers discover and look them
        /// up, so every method that touches the list is synchronized on this object.</remarks>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<string> DiscoverAvailableCameras()
        {
            isDiscoverAvailableCamerasAlreadyCalled = true;
            // A fresh list drops entries added by callbacks or earlier discoveries. SDK1 cameras
            // are listed first, then SDK2, and the returned serial list keeps that same order.
            discoveredCameraIdentifiers = new List<FenmeNexIdentifier>();
            List<string> ret = new List<string>();

            int sdk1NumberOfCamera = fenmeNexSDK1DotNet.Get_Num_Cameras();

            for (int k = 0; k < sdk1NumberOfCamera; k++)
            {
                // Trimmed, so lookups compare against the serial without surrounding whitespace.
                string serialNumber = GetCameraSerialNumber(k, CameraTypeEnum.SDK1);
                ret.Add(serialNumber);
                discoveredCameraIdentifiers.Add(new FenmeNexIdentifier(GetCameraNameSDK1(k), serialNumber, CameraTypeEnum.SDK1, k));
            }

            if (isSDK2Opened)
            {
                // The same capacity is passed as the buffer size, so the driver cannot write more
                // characters than the builder holds.
                StringBuilder buf = new StringBuilder(1028);
                int retSdk2 = FenmeNexDLLImports.tl_camera_discover_available_cameras(buf, 1028);
                if (retSdk2 != 0)
                {
                    throw new InvalidOperationException(string.Format("{0}: {1} error. (Error Code {2})", "FenmeNexSDKInternal", "DiscoverAvailableCameras", retSdk2));
                }

                // A null separator array splits on whitespace, and empty entries are dropped. For
                // example, "A1 B2 " gives ["A1", "B2"], and an empty buffer gives no cameras.
                string[] sdk2CameraList = buf.ToString().Split((string[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int k = 0; k < sdk2CameraList.Count(); k++)
                {
                    string serialNumber = sdk2CameraList[k];
                    ret.Add(serialNumber);
                    // Reading the name opens and closes each SDK2 camera; if that fails, discovery
                    // throws and leaves the list holding only the entries added so far.
                    discoveredCameraIdentifiers.Add(new FenmeNexIdentifier(GetCameraNameSDK2(serialNumber), serialNumber, CameraTypeEnum.SDK2, k));
                }
            }

            return ret;
        }

        /// <summary>
        /// Return a string with the (SDK1) DLL version as well as information about each camera that is discovered on the PC.
        /// </summary>
        public string GetVersionInfo()
        {
            // Comes from SDK1 only; SDK2 cameras are not part of this text.
            return fenmeNexSDK1DotNet.GetVersionInfo();
        }

        /// <summary>
        /// Open a camera with the specified serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the camera. E.G. "0"</param>
        /// <param name="isDiagnosticsMessagesEnabled">Allows additional messages for diagnostics.</param>
        public IFenmeNex OpenCamera(string serialNumber, bool isDiagnosticsMessagesEnabled)
        {
            return OpenCameraOrOptimizedCamera(serialNumber, isDiagnosticsMessagesEnabled, false);
        }

        /// <summary>
        /// Open a camera with the specified serial number. Image thread acquisition is not part of this object.  It include optimized
        /// buffers and frames data from the camera.  The buffers and frames are passed by reference, and it is up to the caller to
        /// copy them accordingly to their own buffers.
        /// </summary>
        /// <param name="serialNumber">The serial number of the camera. E.G. "0"</param>
        /// <param name="isDiagnosticsMessagesEnabled">Allows additional messages for diagnostics.</param>
        public IFenmeNex OpenOptimizedCamera(string serialNumber, bool isDiagnosticsMessagesEnabled)
        {
            return OpenCameraOrOptimizedCamera(serialNumber, isDiagnosticsMessagesEnabled, true);
        }

        private unsafe IFenmeNex OpenCameraOrOptimizedCamera(string serialNumber, bool isDiagnosticsMessagesEnabled, bool isOptimizedCameraRequested)
        {
            // Lets callers open a camera without calling discovery first; the list is built once
            // on demand.
            if (!isDiscoverAvailableCamerasAlreadyCalled)
            {
                DiscoverAvailableCameras();
            }

            // Throws if the serial is unknown. With duplicate serials the first entry wins, which
            // after a discovery is an SDK1 entry ahead of an SDK2 one.
            FenmeNexIdentifier identifier = GetIdentifier(serialNumber);
            int index = identifier.CameraIndexWithinAnSDK;
            CameraTypeEnum cameraType = identifier.CameraType;

            switch (cameraType)
            {
                case CameraTypeEnum.SDK1:
                    // Uses the SDK1 index recorded at discovery or connect time, not the serial
                    // number.
                    thorlabs_teldevia_camera_sdk1_cli.TeldeviaCameraDotNet camera = fenmeNexSDK1DotNet.GetCamera(index);
                    if (camera == null)
                    {
                        throw new InvalidOperationException("Unable to get a handle to camera #" + index + ".");
                    }
                    if (camera.Open() == false)
                    {
                        throw new InvalidOperationException("Unable to open camera index " + index + ".  Please make sure the index is valid, and the camera is connected and powered on.");
                    }
                    // Receives this SDK and the dispose notifier, so the camera can unsubscribe
                    // itself when it is disposed.
                    FenmeNex1 camera1 = new FenmeNex1(serialNumber, NotifyWhenSDK1CameraDisposed, camera, isDiagnosticsMessagesEnabled, this);
                    // Turns the camera's own disconnect into this SDK's OnCameraDisconnect; only
                    // SDK1 cameras are wired this way.
                    camera1.OnCameraDisconnect += OnCameraDisconnectHandler;
                    if (isOptimizedCameraRequested == false)
                    {
                        return camera1;
                    }
                    // The optimized camera wraps the same open camera1, so both share one driver
                    // handle.
                    return new FenmeNexOptimized(camera1);

                case CameraTypeEnum.SDK2:
                    Verify.IsTrue(isSDK2Opened, "SDK2 is not open.");
                    void* cameraHandleSDK2 = null;
                    // A nonzero return and a null handle are each treated as failure.
                    if (FenmeNexDLLImports.tl_camera_open_camera(serialNumber, ref cameraHandleSDK2) != 0 || cameraHandleSDK2 == null)
                    {
                        throw new InvalidOperationException("Unable to open camera with serial number '" + serialNumber + "' and index " + index + ".  Please make sure the index is valid, the camera is connected and powered on, and that it is not already open.");
                    }
                    // No disconnect subscription here; SDK2 disconnects arrive through
                    // CameraDisconnectCallbackSDK2 instead.
                    return new FenmeNex2(serialNumber, cameraHandleSDK2, isDiagnosticsMessagesEnabled);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public unsafe void CameraConnectCallbackSDK2(string cameraSerialNumber, int usbPortType, void* context)
        {
            try
            {
                // The first connect seen before any discovery runs a full discovery rather than
                // adding a single entry; after that, each connect appends one identifier with
                // index -1.
                if (!isDiscoverAvailableCamerasAlreadyCalled)
                {
                    DiscoverAvailableCameras();
                }
                else
                {
                    AddDiscoveredCameraIdentifier(CameraTypeEnum.SDK2, -1, cameraSerialNumber);
                }

                // The native port value is cast straight to the enum without range checking.
                CameraConnectEventArgs args = new CameraConnectEventArgs(cameraSerialNumber, (CameraUSBPortType)usbPortType);
                OnCameraConnect(this, args);
            }
            catch (InvalidOperationException)
            {
                // OnCameraConnect callback can occur after the camera has been closed. Ignore it.
            }
        }

        /// <summary>
        /// Runs on the SDK2 driver thread; all exceptions, including ones from subscribers, are
        /// swallowed, so none reach the native caller.
        /// </summary>
        public unsafe void CameraDisconnectCallbackSDK2(string cameraSerialNumber, void* context)
        {
            try
            {

                RemoveDiscoveredCameraIdentifier(cameraSerialNumber);
                CameraDisconnectEventArgs args = new CameraDisconnectEventArgs(cameraSerialNumber);
                OnCameraDisconnect(this, args);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// For SDK2 cameras this returns a fixed string rather than querying the driver;
        /// addressSelect is used only for SDK1.
        /// </summary>
        public string GetCameraAddressStr(string serialNumber, int addressSelect)
        {
            FenmeNexIdentifier identifier = GetIdentifier(serialNumber);
            switch (identifier.CameraType)
            {
                case CameraTypeEnum.SDK1:
                    return fenmeNexSDK1DotNet.GetCameraAddressStr(identifier.CameraIndexWithinAnSDK, addressSelect);
                case CameraTypeEnum.SDK2:
                    return "SDK2 address";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// As with the address, SDK2 cameras get a fixed string instead of a driver query.
        /// </summary>
        public string GetCameraInterfaceTypeStr(string serialNumber)
        {
            FenmeNexIdentifier identifier = GetIdentifier(serialNumber);
            switch (identifier.CameraType)
            {
                case CameraTypeEnum.SDK1:
                    return fenmeNexSDK1DotNet.GetCameraInterfaceTypeStr(identifier.CameraIndexWithinAnSDK);
                case CameraTypeEnum.SDK2:
                    return "SDK2 CameraInterfaceTypeStr";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the name cached when the camera was discovered or connected, without a new
        /// driver call.
        /// </summary>
        public string GetCameraName(string serialNumber)
        {
            FenmeNexIdentifier identifier = GetIdentifier(serialNumber);
            return identifier.Name;
        }

        public void OnCameraDisconnectHandler(IFenmeNex sender, EventArgs eventArgs)
        {
            // Only SDK1 cameras subscribe this handler, which is why the sender cast to FenmeNex1
            // holds.
            CameraDisconnectEventArgs args = new CameraDisconnectEventArgs(((FenmeNex1)sender).CachedSerialNumber);
            OnCameraDisconnect(this, args);
        }

        /// <summary>
        /// Throws if no discovery has created the list yet. Being synchronized, it cannot
        /// interleave with discovery or lookups.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void AddDiscoveredCameraIdentifier(CameraTypeEnum cameraEnumType, int index, string serialNumber)
        {
            Verify.IsNotNull(discoveredCameraIdentifiers, "discoveredCameraIdentifiers");
            discoveredCameraIdentifiers.Add(new FenmeNexIdentifier(cameraEnumType == CameraTypeEnum.SDK1 ? GetCameraNameSDK1(index) : GetCameraNameSDK2(serialNumber), serialNumber, cameraEnumType, index));
        }

        /// <summary>
        /// Runs on the SDK1 driver thread and has no try block, so exceptions raised here,
        /// including from subscribers, go back to the wrapper's caller.
        /// </summary>
        private void CameraConnectCallback__invoked_on_sdk_thread(int eventID, int cameraIndex, string cameraSerialNumber, string busString)
        {
            if (eventID == (int)TELDEVIA_CAMERA_CONNECTION_EVENTS.CONNECT)
            {
                if (!isDiscoverAvailableCamerasAlreadyCalled)
                {
                    DiscoverAvailableCameras();
                }
                else
                {
                    AddDiscoveredCameraIdentifier(CameraTypeEnum.SDK1, cameraIndex, cameraSerialNumber);
                }

                CameraUSBPortType usbPortType;
                // The bus text must match exactly. For example, "USB 1.1" maps to USB1_0, while
                // any other text throws after the identifier has already been added, so that
                // camera is listed but no connect event is raised.
                switch (busString)
                {
                    case "USB 1.0":
                    case "USB 1.1":
                        usbPortType = CameraUSBPortType.USB1_0;
                        break;
                    case "USB 2.0":
                        usbPortType = CameraUSBPortType.USB2_0;
                        break;
                    case "USB 3.0":
                        usbPortType = CameraUSBPortType.USB3_0;
                        break;
                    default:
                        throw new ArgumentException("Unexpected USB bus speed '" + busString + "'.");
                }
                CameraConnectEventArgs args = new CameraConnectEventArgs(cameraSerialNumber, usbPortType);
                OnCameraConnect(this, args);
            }

            // SDK1 has a disconnect event. SDK2 handles disconnect in a separate callback.
            else if (eventID == (int)TELDEVIA_CAMERA_CONNECTION_EVENTS.DISCONNECT)
            {
                // Disconnects remove every entry for the serial before subscribers are told, so a
                // lookup made inside a handler no longer finds the camera.
                RemoveDiscoveredCameraIdentifier(cameraSerialNumber);
                CameraDisconnectEventArgs args = new CameraDisconnectEventArgs(cameraSerialNumber);
                OnCameraDisconnect(this, args);
            }
        }

        /// <summary>
        /// Asks the SDK1 wrapper for the name by index, so the index must match the wrapper's
        /// current numbering.
        /// </summary>
        private string GetCameraNameSDK1(int cameraIndex)
        {
            return fenmeNexSDK1DotNet.GetCameraName(cameraIndex);
        }


        /// <summary>
        /// Opens the camera just to read its name and closes it again, also when the name cannot be
        /// read; a failure at any step throws.
        /// </summary>
        private unsafe string GetCameraNameSDK2(string serialNumber)
        {
            StringBuilder buf = new StringBuilder(1024);
            void* cameraHandle = null;
            int retVal = FenmeNexDLLImports.tl_camera_open_camera(serialNumber, ref cameraHandle);
            if (retVal != 0)
            {
                throw new InvalidOperationException(string.Format("Error opening camera with serial number '{0}'. (Error Code {1})", serialNumber, retVal));
            }
            retVal = FenmeNexDLLImports.tl_camera_get_name(cameraHandle, buf, 1024);
            if (retVal != 0)
            {
                FenmeNexDLLImports.tl_camera_close_camera(cameraHandle);
                throw new InvalidOperationException(string.Format("Error querying camera name. (Error Code {0})", retVal));
            }
            retVal = FenmeNexDLLImports.tl_camera_close_camera(cameraHandle);
            if (retVal != 0)
            {
                throw new InvalidOperationException(string.Format("Error closing camera. (Error Code {0})", retVal));
            }
            return buf.ToString();
        }

        /// <summary>
        /// Only SDK1 is handled here, because SDK2 serial numbers come directly from the discovery
        /// string.
        /// </summary>
        private string GetCameraSerialNumber(int cameraIndex, CameraTypeEnum cameraType)
        {
            switch (cameraType)
            {
                case CameraTypeEnum.SDK1:
                    return fenmeNexSDK1DotNet.GetSerialNumber(cameraIndex).Trim();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Comparison is exact and case-sensitive; the first matching entry is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private FenmeNexIdentifier GetIdentifier(string serialNumber)
        {
            // Null only before the first discovery; an emptied list instead gives the "not found"
            // error below.
            if (discoveredCameraIdentifiers == null)
            {
                throw new InvalidOperationException("You need to call DiscoverAvailableCameras before opening a camera.");
            }
            FenmeNexIdentifier dci = discoveredCameraIdentifiers.FirstOrDefault(dci1 => dci1.SerialNumber == serialNumber);
            if (dci == null)
            {
                throw new InvalidOperationException("A camera with serial number '" + serialNumber + "' was not found.");
            }
            return dci;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RemoveDiscoveredCameraIdentifier(string serialNumber)
        {
            // Removes every entry with this serial number, so duplicates are cleared too. Before
            // the first discovery nothing is listed, so there is nothing to remove.
            discoveredCameraIdentifiers?.RemoveAll(dci => dci.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Runs only if the object is finalized. It disposes SDK1 and calls the SDK2 close without
        /// checking whether SDK2 was opened or what it returns, and it leaves the static open flag
        /// as it is.
        /// </summary>
        ~FenmeNexSDKInternal()
        {
            fenmeNexSDK1DotNet?.Dispose();
            FenmeNexDLLImports.tl_camera_close_sdk();
        }
    }
}
