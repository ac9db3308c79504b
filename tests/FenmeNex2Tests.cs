/*
 * Tests the second camera class through cameras opened by serial number: 200101 is mono, 200202 is
 * Bayer colour and 200303 is polarized mono. WithCamera opens the SDK and camera, runs a test body
 * and disposes both. The tests cover description, settings that read back or are refused, and how
 * the region, exposure and gain shape pixel values. They also check the bounded frame queue with
 * continuous streaming, the hardware-triggered mode ignoring software triggers, and diagnostics
 * messages appearing only when enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Thorlabs.TELDEVIA.ColorInterfaces;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.FenmeNex;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using Thorlabs.TELDEVIA.ImageData;
using Thorlabs.TELDEVIA.PolarizationInterfaces;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class FenmeNex2Tests
    {
        private static void WithCamera(string serialNumber, Action<FenmeNex2> test, bool isDiagnosticsEnabled = false)
        {
            // The camera is disposed before the SDK; the cast throws InvalidCastException if the
            // serial opens another camera class.
            using (var sdk = FenmeNexSDK.OpenFenmeNexSDK())
            using (var camera = (FenmeNex2)sdk.OpenCamera(serialNumber, isDiagnosticsEnabled))
                test(camera);
        }

        private static Frame NextFrame(IFenmeNex camera)
        {
            var watch = Stopwatch.StartNew();
            Frame frame;
            // Polls about every millisecond for up to five seconds, then fails through
            // Assert.NotNull if no frame came.
            while ((frame = camera.GetPendingFrameOrNull()) == null && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(1);
            Assert.NotNull(frame);
            return frame;
        }

        private static ROIAndBin Roi(uint x, uint y, uint width, uint height, uint bin) =>
            new ROIAndBin { ROIOriginX_pixels = x, ROIOriginY_pixels = y, ROIWidth_pixels = width, ROIHeight_pixels = height, BinX = bin, BinY = bin };

        [Fact]
        public void Description_IsThatOfTheOpenedCamera()
        {
            WithCamera("200101", c =>
            {
                Assert.Equal(("SIM-M80", "200101", "2.1.0 stand-in"), (c.Model, c.SerialNumber, c.FirmwareVersion));
                c.Name = "Bench camera";
                Assert.Equal("Bench camera", c.Name);
                c.Name = "Mono camera";
                Assert.Equal((80u, 60u, 10u, 2u), (c.SensorWidth_pixels, c.SensorHeight_pixels, c.BitDepth, c.SensorPixelSize_bytes));
                Assert.Equal((5.04f, 5.04f), (c.SensorPixelWidth_um, c.SensorPixelHeight_um));
                Assert.Equal((CameraSensorType.Monochrome, CameraUSBPortType.USB3_0, CommunicationInterface.USB), (c.CameraSensorType, c.CameraUSBPortType, c.CommunicationInterface));
                Assert.Equal((1000000u, 11000f), (c.SensorReadoutTime_ns, c.FrameTime_us));
                Assert.Equal((true, true, true, false), (c.IsEEPSupported, c.IsLEDSupported, c.IsNIRBoostSupported, c.IsCoolingSupported));
                // A mono camera has no colour filter, so reading the phase throws.
                Assert.Throws<InvalidOperationException>(() => c.ColorFilterArrayPhase);
            });
            WithCamera("200202", c =>
            {
                Assert.Equal((CameraSensorType.Bayer, 12u, 64u, 48u), (c.CameraSensorType, c.BitDepth, c.SensorWidth_pixels, c.SensorHeight_pixels));
                Assert.Equal(ColorFilterArrayPhase.BayerGreenLeftRedPhase, c.ColorFilterArrayPhase);
                Assert.Equal(new[] { 1.62f, -0.41f, -0.21f, -0.28f, 1.49f, -0.21f, -0.05f, -0.52f, 1.57f }, c.GetCameraColorCorrectionMatrix());
                Assert.Equal(new[] { 1.45f, 0, 0, 0, 1, 0, 0, 0, 1.85f }, c.GetDefaultWhiteBalanceMatrix());
            });
            WithCamera("200303", c =>
            {
                Assert.Equal((CameraSensorType.MonochromePolarized, PolarPhase.PolarPhase90), (c.CameraSensorType, c.PolarPhase));
                Assert.Equal((CameraUSBPortType.USB2_0, "2.0.7 stand-in"), (c.CameraUSBPortType, c.FirmwareVersion));
                Assert.Equal((true, false, true), (c.IsCoolingSupported, c.IsNIRBoostSupported, c.IsEEPSupported));
                // The polarized camera throws here, while the mono camera of the other suite
                // returns an empty matrix.
                Assert.Throws<InvalidOperationException>(() => c.GetCameraColorCorrectionMatrix());
            });
        }

        [Fact]
        public void Settings_WithinTheirRanges_AreReadBack()
        {
            WithCamera("200101", c =>
            {
                Assert.Equal((20u, 10000000u), (c.ExposureTimeRange_us.Minimum, c.ExposureTimeRange_us.Maximum));
                c.ExposureTime_us = 5000;
                Assert.Equal(5000u, c.ExposureTime_us);
                Assert.Equal(480u, c.GainRange.Maximum);
                c.Gain = 60;
                Assert.Equal((60u, 6.0), (c.Gain, c.ConvertGainToDecibels((int)c.Gain)));
                Assert.Equal(200u, c.BlackLevelRange.Maximum);
                c.BlackLevel = 12;
                Assert.Equal(12u, c.BlackLevel);
                var roi = Roi(10, 6, 40, 24, 2);
                roi.BinY = 3;
                c.ROIAndBin = roi;
                Assert.Equal(roi, c.ROIAndBin);
                // Binning divides the region: 40 / 2 = 20 columns and 24 / 3 = 8 rows.
                Assert.Equal((20, 8), (c.ImageWidth_pixels, c.ImageHeight_pixels));
                Assert.Equal((0u, 72u, 0u, 52u), (c.ROIOriginXRange.Minimum, c.ROIOriginXRange.Maximum, c.ROIOriginYRange.Minimum, c.ROIOriginYRange.Maximum));
                c.GetROIRange(out uint ulxMin, out uint ulxMax, out uint ulyMin, out uint ulyMax, out uint lrxMin, out uint lrxMax, out uint lryMin, out uint lryMax);
                // On the 80x60 sensor, the largest upper-left corner and the smallest lower-right
                // corner each leave eight pixels: 80 - 72 = 8 and 7 - 0 + 1 = 8.
                Assert.Equal(new[] { 0u, 72u, 0u, 52u, 7u, 79u, 7u, 59u }, new[] { ulxMin, ulxMax, ulyMin, ulyMax, lrxMin, lrxMax, lryMin, lryMax });
                c.FramesPerTrigger_zeroForUnlimited = 7;
                Assert.Equal(7u, c.FramesPerTrigger_zeroForUnlimited);
                c.OperationMode = OperationMode.HardwareTriggered;
                c.TriggerPolarity = TriggerPolarity.ActiveLow;
                Assert.Equal((OperationMode.HardwareTriggered, TriggerPolarity.ActiveLow), (c.OperationMode, c.TriggerPolarity));
                // This camera supports the FPS50 data rate but not the 20 MHz readout rate that
                // the other class defaults to.
                Assert.Equal((false, true), (c.GetIsDataRateSupported(DataRate.ReadoutSpeed20MHz), c.GetIsDataRateSupported(DataRate.FPS50)));
                c.DataRate = DataRate.FPS50;
                Assert.Equal(DataRate.FPS50, c.DataRate);
                c.IsHotPixelCorrectionEnabled = true;
                c.HotPixelCorrectionThreshold = 1000;
                Assert.Equal((true, 1000u), (c.IsHotPixelCorrectionEnabled, c.HotPixelCorrectionThreshold));
                c.IsLEDOn = false;
                Assert.False(c.IsLEDOn);
                c.SetIsEEPEnabled(true);
                Assert.Equal(EEPStatus.EnabledActive, c.EEPStatus);
                Assert.Equal((1.0, 100.0), (c.FrameRateControlValueRange_fps.Minimum, c.FrameRateControlValueRange_fps.Maximum));
                c.IsFrameRateControlEnabled = true;
                c.FrameRateControlValue_fps = 20;
                // At 20 fps the frame time becomes 1,000,000 / 20 = 50,000 microseconds.
                Assert.Equal((true, 20.0, 50000f), (c.IsFrameRateControlEnabled, c.FrameRateControlValue_fps, c.FrameTime_us));
            });
        }

        [Fact]
        public void Settings_OutOfRange_AreRefused()
        {
            WithCamera("200202", c =>
            {
                Assert.Throws<InvalidOperationException>(() => c.ExposureTime_us = 10);
                Assert.Throws<InvalidOperationException>(() => c.Gain = 481);
                Assert.Throws<InvalidOperationException>(() => c.ConvertGainToDecibels(481));
                // Assert.Throws needs the exact type, and an out-of-range black level gives
                // NotSupportedException where the other refusals give InvalidOperationException.
                Assert.Throws<NotSupportedException>(() => c.BlackLevel = 201);
                // Origin 40 plus width 32 reaches column 72, past the 64-pixel width of the colour
                // sensor.
                Assert.Throws<InvalidOperationException>(() => c.ROIAndBin = Roi(40, 0, 32, 48, 1));
                Assert.Throws<InvalidOperationException>(() => c.FrameRateControlValue_fps = 0.5);
                Assert.Throws<InvalidOperationException>(() => c.DataRate = DataRate.FPS50);
                Assert.Throws<InvalidOperationException>(() => c.SetIsEEPEnabled(true));
                // Each refused write left the value of a freshly opened camera in place, including
                // the full 64x48 region.
                Assert.Equal((10000u, 0u, 0u, Roi(0, 0, 64, 48, 1)), (c.ExposureTime_us, c.Gain, c.BlackLevel, c.ROIAndBin));
                // Frames per trigger is clamped into its range instead.
                c.FramesPerTrigger_zeroForUnlimited = 2000000;
                Assert.Equal(c.FramesPerTriggerRange.Maximum, c.FramesPerTrigger_zeroForUnlimited);
            });
        }

        [Fact]
        public void SoftwareTriggeredFrames_HaveTheRoiAndFollowExposureAndGain()
        {
            WithCamera("200101", c =>
            {
                int events = 0;
                c.OnImageFrameAvailable += (s, e) => Interlocked.Increment(ref events);
                c.ExposureTime_us = 1000;
                c.Arm();
                c.IssueSoftwareTrigger();
                // The first frame uses the full sensor, so it serves as the reference for the
                // cropped frames.
                var full = (ImageDataUShort1D)NextFrame(c).ImageData;
                c.Disarm();
                c.ROIAndBin = Roi(8, 4, 40, 30, 1);
                c.Arm();
                var frames = new List<Frame>();
                foreach (var (exposure, gain) in new[] { (1000u, 0u), (2000u, 0u), (2000u, 60u) })
                {
                    c.ExposureTime_us = exposure;
                    c.Gain = gain;
                    c.IssueSoftwareTrigger();
                    frames.Add(NextFrame(c));
                }
                Assert.True(c.IsArmed);
                // Arm restarts numbering, so the three cropped frames are 1 to 3 even though a
                // frame came before them.
                Assert.Equal(new[] { 1u, 2u, 3u }, frames.ConvertAll(f => f.FrameNumber));
                Assert.True(events >= 3);
                var images = frames.ConvertAll(f => (ImageDataUShort1D)f.ImageData);
                Assert.Equal((40, 30, 1, ImageDataFormat.MonoChrome, 10), (images[0].Width_pixels, images[0].Height_pixels, images[0].NumberOfChannels, images[0].ImageDataFormat, images[0].BitDepth));
                for (int y = 0; y < 30; y += 7)
                    for (int x = 0; x < 40; x += 9)
                    {
                        int value = images[0][y, x, 0];
                        // The scene is steady between frames, so each cropped pixel equals the
                        // full-frame pixel offset by the region origin (4 rows, 8 columns). Rows 0
                        // to 28 in steps of 7 and columns 0 to 36 in steps of 9 are sampled.
                        Assert.Equal(full[y + 4, x + 8, 0], value);
                        Assert.InRange(images[1][y, x, 0], 2 * value - 1, 2 * value + 1);
                        // Gain 60 equals 6 dB (see the conversion above), an amplitude factor of
                        // about 1.995. Combined with the doubled exposure, that gives about 3.99
                        // times the first frame, with slack for rounding.
                        Assert.InRange(images[2][y, x, 0], 3.99 * value - 3, 3.99 * value + 3);
                    }
            });
        }

        [Fact]
        public void Queue_IsBoundedAndContinuousFramesStopOnDisarm()
        {
            WithCamera("200303", c =>
            {
                c.ExposureTime_us = 1000;
                c.MaximumNumberOfFramesToQueue = 3;
                c.FramesPerTrigger_zeroForUnlimited = 6;
                c.Arm();
                c.IssueSoftwareTrigger();
                var watch = Stopwatch.StartNew();
                while (c.NumberOfQueuedFrames < 3 && watch.ElapsedMilliseconds < 5000)
                    Thread.Sleep(1);
                // After three frames are queued, the wait lets the remaining three arrive. The
                // queue must still hold three, the newest being frames 4, 5 and 6.
                Thread.Sleep(200); // six frames take 12 ms
                Assert.Equal(3, c.NumberOfQueuedFrames);
                c.FreeAllButGivenNumberOfFrames(2);
                // Freeing keeps the newest frames, so dropping frame 4 makes 5 the next frame
                // returned.
                Assert.Equal(2, c.NumberOfQueuedFrames);
                Assert.Equal(5u, NextFrame(c).FrameNumber);
                Assert.Throws<ArgumentOutOfRangeException>(() => c.MaximumNumberOfFramesToQueue = 0);
                c.Disarm();

                // Arm drops frame 6, left over from the last run.
                c.FramesPerTrigger_zeroForUnlimited = 0;
                c.MaximumNumberOfFramesToQueue = 100;
                c.Arm();
                c.IssueSoftwareTrigger();
                uint last = NextFrame(c).FrameNumber;
                Assert.Equal(1u, last);
                for (int i = 0; i < 4; i++)
                {
                    uint number = NextFrame(c).FrameNumber;
                    Assert.True(number > last);
                    last = number;
                }
                Assert.True(c.GetMeasuredFrameRate() > 0);
                c.Disarm();
                Thread.Sleep(50); // lets a frame callback already under way finish
                c.FreeAllButGivenNumberOfFrames(0);
                Thread.Sleep(50);
                // After the queue is emptied and the stream has stopped, nothing is pending and
                // the camera reports itself disarmed.
                Assert.Null(c.GetPendingFrameOrNull());
                Assert.False(c.IsArmed);
            });
        }

        [Fact]
        public void IssueSoftwareTrigger_ArmedInHardwareTriggeredMode_DoesNothing()
        {
            WithCamera("200101", c =>
            {
                c.ExposureTime_us = 1000;
                c.OperationMode = OperationMode.HardwareTriggered;
                c.Arm();
                // In hardware-triggered mode the software trigger is ignored without throwing, so
                // no frame appears within 100 ms.
                c.IssueSoftwareTrigger();
                Thread.Sleep(100);
                Assert.Null(c.GetPendingFrameOrNull());
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DiagnosticsMessages_OnlyWhenEnabled(bool isDiagnosticsEnabled)
        {
            WithCamera("200202", c =>
            {
                var messages = new List<string>();
                c.OnDiagnosticsMessage += (s, e) => messages.Add(e.PublicErrorMessageOrNull);
                c.Arm();
                c.IssueSoftwareTrigger();
                c.Disarm();
                // Arm, trigger and Disarm together yield two diagnostics messages when the camera
                // was opened with diagnostics on, and none otherwise.
                Assert.Equal(isDiagnosticsEnabled ? 2 : 0, messages.Count);
            }, isDiagnosticsEnabled);
        }
    }
}
