/*
 * Tests the first camera class through the SDK: cameras are opened by serial number, with 10001 a
 * mono camera and 10002 a Bayer colour camera. The tests read descriptions, check that settings
 * read back or are refused, map operation modes onto the driver's op-mode parameter, and trigger
 * frames that NextFrame polls from the queue. Driver reaches the driver object behind the SDK by
 * reflection. Its SimulateCameraError and SetCameraConnected hooks let the tests provoke
 * disconnect events and failed parameter updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using thorlabs_teldevia_camera_sdk1_cli;
using Thorlabs.TELDEVIA.ColorInterfaces;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.FenmeNex;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using Thorlabs.TELDEVIA.ImageData;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class FenmeNex1Tests
    {
        // The SDK1 driver stand-in the SDK opened (its test hooks are not reachable otherwise).
        internal static TeldeviaSDKDotNet Driver(IFenmeNexSDK sdk) =>
            (TeldeviaSDKDotNet)typeof(FenmeNexSDKInternal).GetField("fenmeNexSDK1DotNet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sdk);

        internal static Frame NextFrame(IFenmeNex camera)
        {
            // Polls about every millisecond for up to five seconds and fails through
            // Assert.NotNull if nothing comes. A frame found on the last pass is still returned,
            // because the frame is checked before the clock.
            var clock = Stopwatch.StartNew();
            Frame frame;
            while ((frame = camera.GetPendingFrameOrNull()) == null && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(1);
            Assert.NotNull(frame);
            return frame;
        }

        [Fact]
        public void OpenCamera_GivesAWorkingFenmeNex1_WhoseOwnDisconnectTheSdkReports()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (IFenmeNex camera = sdk.OpenCamera("10001", false))
            {
                var disconnected = new List<string>();
                // The handler is attached after opening, and the assertion follows
                // SimulateCameraError with no wait, so the disconnect event must be raised before
                // that call returns.
                sdk.OnCameraDisconnect += (s, e) => disconnected.Add(e.SerialNumber);
                Assert.IsType<FenmeNex1>(camera);
                camera.ExposureTime_us = 1000;
                camera.Arm();
                camera.IssueSoftwareTrigger();
                // Frame numbering starts at 1 for the first frame after Arm.
                Assert.Equal(1u, NextFrame(camera).FrameNumber);

                // Index 0 is the only camera opened here, so the error is raised on camera 10001.
                Driver(sdk).GetCamera(0).SimulateCameraError();
                Assert.Equal(new[] { "10001" }, disconnected);
            }
        }

        [Fact]
        public void Description_ComesFromTheCameraAndItsDriverAddress()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                using (IFenmeNex mono = sdk.OpenCamera("10001", false))
                {
                    Assert.Equal(("SIM-CCD-M", "10001", "1.0.3", "Mono CCD"), (mono.Model, mono.SerialNumber, mono.FirmwareVersion, mono.Name));
                    Assert.Equal((64u, 48u, 7.4f, 7.4f, 14u), (mono.SensorWidth_pixels, mono.SensorHeight_pixels, mono.SensorPixelWidth_um, mono.SensorPixelHeight_um, mono.BitDepth));
                    Assert.Equal((CameraSensorType.Monochrome, CameraUSBPortType.USB3_0, CommunicationInterface.USB), (mono.CameraSensorType, mono.CameraUSBPortType, mono.CommunicationInterface));
                    // The mono camera gives an empty colour correction matrix rather than
                    // throwing; the colour camera below gives nine values for it and for its white
                    // balance.
                    Assert.Empty(mono.GetCameraColorCorrectionMatrix());
                    mono.Name = "Left";
                    Assert.Equal("Left", mono.Name);
                }

                using (IFenmeNex color = sdk.OpenCamera("10002", false))
                {
                    Assert.Equal((32u, 24u, 4.65f, 12u), (color.SensorWidth_pixels, color.SensorHeight_pixels, color.SensorPixelWidth_um, color.BitDepth));
                    Assert.Equal((CameraSensorType.Bayer, ColorFilterArrayPhase.BayerRedPhase, CameraUSBPortType.USB2_0), (color.CameraSensorType, color.ColorFilterArrayPhase, color.CameraUSBPortType));
                    Assert.Equal(new[] { 1.7f, -0.5f, -0.2f, -0.3f, 1.6f, -0.3f, -0.1f, -0.5f, 1.6f }, color.GetCameraColorCorrectionMatrix());
                    Assert.Equal(new[] { 0.7f, 0, 0, 0, 1, 0, 0, 0, 1.75f }, color.GetDefaultWhiteBalanceMatrix());
                }
            }
        }

        [Fact]
        public void Settings_WithinTheirRanges_ReadBack()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (IFenmeNex camera = sdk.OpenCamera("10001", false))
            {
                Assert.Equal((20u, 5000000u, 1023u, 1023u, 4294967280u), (camera.ExposureTimeRange_us.Minimum, camera.ExposureTimeRange_us.Maximum, camera.GainRange.Maximum, camera.BlackLevelRange.Maximum, camera.FramesPerTriggerRange.Maximum));
                // The region fits the 64x48 sensor: 8 + 32 = 40 columns and 4 + 16 = 20 rows.
                var roi = new ROIAndBin { ROIOriginX_pixels = 8, ROIOriginY_pixels = 4, ROIWidth_pixels = 32, ROIHeight_pixels = 16, BinX = 2, BinY = 4 };
                Assert.True(camera.GetIsDataRateSupported(DataRate.ReadoutSpeed40MHz) && camera.GetIsTapsSupported(Taps.DualTap));
                // IsTapBalanceSupported is reached through the FenmeNex1 cast because the
                // interface does not expose it.
                Assert.True(camera.IsCoolingSupported && camera.IsNIRBoostSupported && camera.IsLEDSupported && ((FenmeNex1)camera).IsTapBalanceSupported);

                camera.ExposureTime_us = 5000;
                camera.Gain = 100;
                camera.BlackLevel = 10;
                camera.ROIAndBin = roi;
                camera.FramesPerTrigger_zeroForUnlimited = 5;
                camera.TriggerPolarity = TriggerPolarity.ActiveLow;
                camera.DataRate = DataRate.ReadoutSpeed40MHz;
                camera.Taps = Taps.DualTap;
                camera.IsTapBalanceEnabled = true;
                camera.IsHotPixelCorrectionEnabled = true;
                camera.IsLEDOn = false;
                camera.IsCoolingEnabled = true;
                camera.IsNIRBoostEnabled = true;

                // Every value set above reads back unchanged, including the whole region and
                // binning.
                Assert.Equal((5000u, 100u, 10u, roi, 5u), (camera.ExposureTime_us, camera.Gain, camera.BlackLevel, camera.ROIAndBin, camera.FramesPerTrigger_zeroForUnlimited));
                Assert.Equal((TriggerPolarity.ActiveLow, DataRate.ReadoutSpeed40MHz, Taps.DualTap, true), (camera.TriggerPolarity, camera.DataRate, camera.Taps, camera.IsTapBalanceEnabled));
                Assert.Equal((true, false, true, true), (camera.IsHotPixelCorrectionEnabled, camera.IsLEDOn, camera.IsCoolingEnabled, camera.IsNIRBoostEnabled));
            }
        }

        [Theory]
        [InlineData(OperationMode.SoftwareTriggered, TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_NORMAL, false)]
        [InlineData(OperationMode.HardwareTriggered, TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_NORMAL, true)]
        [InlineData(OperationMode.Bulb, TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_PDX, true)]
        [InlineData(OperationMode.Reserved1, TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_TOE, true)]
        [InlineData(OperationMode.Reserved2, TELDEVIA_OP_MODE.TELDEVIA_OP_MODE_RESERVED_1, true)]
        public void OperationMode_MapsToAnOpModeAndBack(OperationMode mode, TELDEVIA_OP_MODE opMode, bool isHardwareTriggerActive)
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (var camera = (FenmeNex1)sdk.OpenCamera("10001", false))
            {
                Assert.True(camera.GetIsOperationModeSupported(mode));
                camera.OperationMode = mode;
                // The op-mode parameter is read straight from the driver, so the test checks what
                // was sent as well as what the property reports. Only software triggering leaves
                // IsHardwareTriggerActive false.
                var sdkOpMode = (TELDEVIA_OP_MODE)camera._GetParameter_uint((int)TELDEVIA_PARAM_ID.TELDEVIA_PARAM_OP_MODE);
                Assert.Equal((mode, opMode, isHardwareTriggerActive), (camera.OperationMode, sdkOpMode, camera.IsHardwareTriggerActive));
            }
        }

        [Fact]
        public void Settings_OutOfRangeOrUnsupported_AreRefused()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                using (IFenmeNex mono = sdk.OpenCamera("10001", false))
                {
                    Assert.Throws<InvalidOperationException>(() => mono.ExposureTime_us = 10);
                    Assert.Throws<InvalidOperationException>(() => mono.Gain = 1024);
                    // Origin 40 plus width 32 reaches column 72, past the 64-pixel sensor width,
                    // so the region is refused.
                    Assert.Throws<InvalidOperationException>(() => mono.ROIAndBin = new ROIAndBin { ROIOriginX_pixels = 40, ROIWidth_pixels = 32, ROIHeight_pixels = 48, BinX = 1, BinY = 1 });
                    Assert.False(mono.GetIsDataRateSupported(DataRate.FPS30) || mono.GetIsTapsSupported(Taps.QuadTap));
                    Assert.Throws<InvalidOperationException>(() => mono.DataRate = DataRate.FPS30);
                    Assert.Throws<InvalidOperationException>(() => mono.Taps = Taps.QuadTap);
                    Assert.Throws<ArgumentOutOfRangeException>(() => mono.MaximumNumberOfFramesToQueue = 0);
                    // None of the refused writes changed anything: these are still the values of a
                    // freshly opened camera, including a queue of one frame.
                    Assert.Equal((10000u, 0u, 64u, DataRate.ReadoutSpeed20MHz, Taps.SingleTap, 1), (mono.ExposureTime_us, mono.Gain, mono.ROIAndBin.ROIWidth_pixels, mono.DataRate, mono.Taps, mono.MaximumNumberOfFramesToQueue));
                    mono.Arm();
                    // Changing the operation mode while armed is refused.
                    Assert.Throws<InvalidOperationException>(() => mono.OperationMode = OperationMode.Bulb);
                }

                using (IFenmeNex color = sdk.OpenCamera("10002", false))
                {
                    Assert.False(color.IsCoolingSupported || color.IsNIRBoostSupported || ((FenmeNex1)color).IsTapBalanceSupported);
                    Assert.Throws<InvalidOperationException>(() => color.IsCoolingEnabled = true);
                    Assert.Throws<InvalidOperationException>(() => color.IsNIRBoostEnabled = true);
                    Assert.Throws<InvalidOperationException>(() => color.IsTapBalanceEnabled = true);
                    // Disabling an unsupported feature is accepted; only enabling it throws.
                    color.IsCoolingEnabled = false;
                    Assert.False(color.IsCoolingEnabled);
                }
            }
        }

        [Fact]
        public void SoftwareTriggers_GiveOneMonoFrameEach_InOrderOrOnlyTheLatest()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (IFenmeNex camera = sdk.OpenCamera("10001", false))
            {
                var arrived = new SemaphoreSlim(0);
                camera.OnImageFrameAvailable += (s, e) => arrived.Release();
                // Each trigger waits for its frame event, so the five frames are in the queue
                // before the next step runs.
                Action trigger = () => { camera.IssueSoftwareTrigger(); Assert.True(arrived.Wait(5000)); };
                camera.ExposureTime_us = 1000;
                camera.MaximumNumberOfFramesToQueue = 3;
                Assert.False(((FenmeNex1)camera).IsUsingOnlyLatestPendingImage);
                camera.Arm();
                for (int i = 0; i < 5; i++)
                    trigger();

                // With a queue of 3 and five frames, the two oldest are dropped, which leaves
                // frames 3, 4 and 5 in arrival order.
                Assert.Equal(3, camera.NumberOfQueuedFrames);
                Frame[] frames = { camera.GetPendingFrameOrNull(), camera.GetPendingFrameOrNull(), camera.GetPendingFrameOrNull() };
                Assert.Equal(new uint[] { 3, 4, 5 }, frames.Select(f => f.FrameNumber));
                var image = Assert.IsType<ImageDataUShort1D>(frames[0].ImageData);
                Assert.Equal((ImageDataFormat.MonoChrome, 1, 64, 48, 14), (image.ImageDataFormat, image.NumberOfChannels, image.Width_pixels, image.Height_pixels, image.BitDepth));
                // The indexer takes row then column, so [47, 63] is the last pixel of the 64x48
                // image.
                Assert.Equal(new ushort[] { 20, 99 }, new[] { image[0, 0], image[47, 63] });

                camera.Disarm();
                Assert.Throws<InvalidOperationException>(() => camera.IssueSoftwareTrigger());
                camera.MaximumNumberOfFramesToQueue = 1;
                // A queue size of 1 switches the camera to keeping only the latest frame.
                Assert.True(((FenmeNex1)camera).IsUsingOnlyLatestPendingImage);
                camera.Arm();
                trigger();
                trigger();
                // Numbering restarts at Arm, and the second frame replaced the first, so one frame
                // numbered 2 remains.
                Assert.Equal((1, 2u), (camera.NumberOfQueuedFrames, camera.GetPendingFrameOrNull().FrameNumber));
            }
        }

        [Fact]
        public void ContinuousAcquisition_StartsOnTheTrigger_AndStopsOnDisarm()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (IFenmeNex camera = sdk.OpenCamera("10001", false))
            {
                camera.ExposureTime_us = 1000;
                // Zero frames per trigger means unlimited, so the single trigger below starts a
                // continuous stream.
                camera.FramesPerTrigger_zeroForUnlimited = 0;
                camera.Arm();
                camera.IssueSoftwareTrigger();
                uint last = 0;
                while (last < 10)
                {
                    // With the default queue of one frame, newer frames replace older ones.
                    // Numbers therefore rise strictly but may skip.
                    Assert.True(camera.NumberOfQueuedFrames <= 1);
                    uint number = NextFrame(camera).FrameNumber;
                    Assert.True(number > last);
                    last = number;
                }

                camera.Gain = 50; // Applied while frames keep coming.
                Assert.Equal(50u, camera.Gain);
                camera.Disarm();
                // The first wait lets an announced frame arrive before the queue is emptied. The
                // second wait gives any later frame time to show up, so a count of zero shows the
                // stream has stopped.
                Thread.Sleep(50); // A frame already announced may still arrive.
                camera.FreeAllButGivenNumberOfFrames(0);
                Thread.Sleep(50);
                Assert.Equal(0, camera.NumberOfQueuedFrames);
            }
        }

        [Fact]
        public void InternalInterface_SendsReservedCommands_AndReadsReservedParameters()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (var camera = (FenmeNex1)sdk.OpenCamera("10001", false))
            {
                IFenmeNexInternal internalCamera = camera;
                var replies = new List<string>();
                internalCamera._SetReservedCommandCallBack((text, context) => replies.Add(text));
                // Lines run in order and the blank line between them is skipped. Each set or get
                // sends a reply such as 43=7 to the callback, and setting 43 is what makes
                // _ReservedParameter1 read 7.
                internalCamera.InternalCommand("set 43 7" + Environment.NewLine + Environment.NewLine + "get 44");
                internalCamera._ReservedParameter2 = 2;
                internalCamera._ReservedParameter3 = 3;
                Assert.Equal(new[] { "43=7", "44=0" }, replies);
                Assert.Equal((7u, 2u, 3u, 0f, 0f), (internalCamera._ReservedParameter1, internalCamera._ReservedParameter2, internalCamera._ReservedParameter3, internalCamera._ReservedParameter5, internalCamera._ReservedParameter6));

                // The unknown reset line throws after its error reply, and the line after it is
                // not run, so _ReservedParameter3 keeps 3. The earlier set of 44 has already moved
                // _ReservedParameter2 to 5.
                Assert.Throws<InvalidOperationException>(() => internalCamera.InternalCommand("set 44 5" + Environment.NewLine + "reset" + Environment.NewLine + "set 45 9"));
                Assert.Equal(("ERROR: reset", 5u, 3u), (replies.Last(), internalCamera._ReservedParameter2, internalCamera._ReservedParameter3));

                camera.FeatureList = 0x15;
                camera.FeatureValidFlags = 0x11;
                // Values written on the class read back unchanged through the internal interface.
                Assert.Equal((0x15u, 0x11u), (internalCamera.FeatureList, internalCamera.FeatureValidFlags));

                camera.UpdateParameters();
                var messages = new List<string>();
                camera.OnDiagnosticsMessage += (s, e) => messages.Add(e.PublicErrorMessageOrNull);
                // After the driver marks camera 0 as disconnected, UpdateParameters throws. By
                // then, three diagnostics messages naming the failure have been raised.
                Driver(sdk).SetCameraConnected(0, false);
                Assert.Throws<InvalidOperationException>(() => camera.UpdateParameters());
                Assert.Equal(3, messages.Count(m => m.Contains("UpdateParameters failed")));
            }
        }
    }
}
