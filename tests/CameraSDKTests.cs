/*
 * Checks the combined camera SDK against two drivers: the managed SDK1 driver, whose cameras 10001
 * and 10002 are plugged and unplugged by reaching its private driver field through reflection, and
 * a native driver DLL with cameras 200101, 200202 and 200303, plugged through an exported
 * function. Each test opens the SDK in a using block, because only one instance may be open at a
 * time. The tests cover discovery order, lookups by serial number, connect and disconnect events,
 * reads made while another thread plugs cameras, and opening a camera only once per serial number.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.FenmeNex;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using thorlabs_teldevia_camera_sdk1_cli;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class CameraSDKTests
    {
        /// <summary>
        /// Exported by the native driver DLL; the tests pass 1 to plug a camera and 0 to unplug it,
        /// and expect 0 back.
        /// </summary>
        [DllImport("thorlabs_teldevia_camera_sdk.dll")]
        private static extern int tl_camera_stub_set_camera_connected(string serial_number, int is_connected);

        /// <summary>
        /// Reads the private fenmeNexSDK1DotNet field by reflection and calls the driver's plug
        /// hook. cameraIndex is the driver's fixed index (0 is 10001, 1 is 10002), not the camera's
        /// current place in the list, and the connect callback fires on the calling thread.
        /// </summary>
        private static void SetSDK1CameraConnected(IFenmeNexSDK sdk, int cameraIndex, bool isConnected) =>
            ((TeldeviaSDKDotNet)typeof(FenmeNexSDKInternal).GetField("fenmeNexSDK1DotNet", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(sdk)).SetCameraConnected(cameraIndex, isConnected);

        [Fact]
        public void OpenFenmeNexSDK_OneInstanceAtATime()
        {
            using (var sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                // The version text lists each connected SDK1 camera with its serial number.
                Assert.Contains("10001", sdk.GetVersionInfo());
                // A refused open must not free the place of the open instance.
                for (int i = 0; i < 2; i++)
                    Assert.Contains("already open", Assert.Throws<ConstructorException>(() => FenmeNexSDK.OpenFenmeNexSDK()).Message);
            }
            // Once the first instance is disposed, a new one opens and finds all five cameras of
            // both drivers.
            using (var sdk = FenmeNexSDK.OpenFenmeNexSDK())
                Assert.Equal(5, sdk.DiscoverAvailableCameras().Count);
        }

        [Fact]
        public void DiscoverAvailableCameras_ListsTheCamerasOfBothDrivers()
        {
            using (var sdk = (FenmeNexSDKInternal)FenmeNexSDK.OpenFenmeNexSDK())
            {
                // Lookups by serial number work only after a discovery, so here even a present
                // camera is unknown.
                Assert.Throws<InvalidOperationException>(() => sdk.GetCameraName("10001"));
                // SDK1 serials come first, in that driver's connection order, then the native
                // driver's.
                Assert.Equal(new[] { "10001", "10002", "200101", "200202", "200303" }, sdk.DiscoverAvailableCameras());
                Assert.Equal("Color CCD", sdk.GetCameraName("10002"));
                Assert.Equal("Polarization camera", sdk.GetCameraName("200303"));
                Assert.Equal("USB", sdk.GetCameraInterfaceTypeStr("10001"));
                // The colour camera sits on a USB 2.0 port, so the port type selector, passed as a
                // plain int, returns "2.0".
                Assert.Equal("2.0", sdk.GetCameraAddressStr("10002", (int)TELDEVIA_ADDRESS_SELECT.TELDEVIA_ADDRESS_SELECT_USB_PORT_TYPE));
                Assert.Throws<InvalidOperationException>(() => sdk.GetCameraName("999"));
            }
        }

        [Fact]
        public void ConnectAndDisconnect_RaiseEventsAndUpdateTheList()
        {
            using (var sdk = (FenmeNexSDKInternal)FenmeNexSDK.OpenFenmeNexSDK())
            {
                var events = new List<string>();
                sdk.OnCameraConnect += (s, e) => events.Add("+" + e.SerialNumber + " " + e.USBPortType);
                sdk.OnCameraDisconnect += (s, e) => events.Add("-" + e.SerialNumber);
                // Before any discovery a disconnect has nothing to remove; a connect discovers.
                SetSDK1CameraConnected(sdk, 1, false);
                SetSDK1CameraConnected(sdk, 1, true);
                sdk.DiscoverAvailableCameras();
                using (var open = sdk.OpenCamera("200303", false))
                {
                    SetSDK1CameraConnected(sdk, 1, false);
                    // Unplugs the native camera while it is open; reading its properties must then
                    // throw.
                    Assert.Equal(0, tl_camera_stub_set_camera_connected("200303", 0));
                    Assert.Throws<InvalidOperationException>(() => open.ExposureTime_us);
                }
                // Both unplugged cameras have left the list, so neither can be opened.
                Assert.Throws<InvalidOperationException>(() => sdk.OpenCamera("10002", false));
                Assert.Throws<InvalidOperationException>(() => sdk.OpenCamera("200303", false));
                SetSDK1CameraConnected(sdk, 1, true);
                Assert.Equal(0, tl_camera_stub_set_camera_connected("200303", 1));
                // Events arrive in call order across both drivers, and the colour camera's "2.0"
                // port is reported as USB2_0.
                Assert.Equal(new[] { "-10002", "+10002 USB2_0", "-10002", "-200303", "+10002 USB2_0", "+200303 USB2_0" }, events);
                Assert.Equal("Color CCD", sdk.GetCameraName("10002"));
                // The earlier handle was disposed, so the reconnected camera can be opened again.
                using (var camera = sdk.OpenCamera("200303", false))
                    Assert.Equal("200303", camera.SerialNumber);
            }
        }

        [Fact]
        public void PlugEventsOnAnotherThread_KeepTheListWhileItIsRead()
        {
            using (var sdk = (FenmeNexSDKInternal)FenmeNexSDK.OpenFenmeNexSDK())
            {
                sdk.DiscoverAvailableCameras();
                // Odd steps plug the camera in, so after the last step, 19999, it is connected, as
                // the final lookup needs.
                var plugging = Task.Run(() => { for (int i = 0; i < 20000; i++) SetSDK1CameraConnected(sdk, 1, i % 2 == 1); });
                // A lookup of a different camera must keep succeeding while the list changes on
                // the other thread.
                while (!plugging.IsCompleted)
                    Assert.Equal("Polarization camera", sdk.GetCameraName("200303"));
                plugging.Wait();
                Assert.Equal("Color CCD", sdk.GetCameraName("10002"));
            }
        }

        [Fact]
        public void OpenCamera_GivesAWorkingFenmeNex2_OncePerSerialNumber()
        {
            using (var sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                // No discovery comes first here, and an unknown serial number still throws.
                Assert.Throws<InvalidOperationException>(() => sdk.OpenCamera("999", false));
                var camera = sdk.OpenCamera("200202", false);
                Assert.IsType<FenmeNex2>(camera);
                Assert.Equal("200202", camera.SerialNumber);
                // A second open of the same serial number throws until the first handle is
                // disposed.
                Assert.Throws<InvalidOperationException>(() => sdk.OpenCamera("200202", false));
                camera.Dispose();
                using (camera = sdk.OpenCamera("200202", false))
                    Assert.Equal(CameraSensorType.Bayer, camera.CameraSensorType);
            }
        }
    }
}
