using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.FenmeNex;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using Thorlabs.TELDEVIA.ImageData;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class FenmeNexOptimizedTests
    {
        /// <summary>
        /// Optimized cameras are opened only through the internal SDK type.
        /// </summary>
        private static FenmeNexOptimized OpenOptimized(IFenmeNexSDK sdk) => (FenmeNexOptimized)((FenmeNexSDKInternal)sdk).OpenOptimizedCamera("10001", false);

        [Fact]
        public void Settings_AreAppliedInOrderOnTheTask_FramesPassThrough_AndDisposeEndsTheCamera()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                FenmeNex1 underlying;
                using (FenmeNexOptimized camera = OpenOptimized(sdk))
                {
                    underlying = (FenmeNex1)camera._UnderlyingFenmeNex;
                    var applied = new List<(string Name, int Thread)>();
                    underlying.PropertyChanged += (s, e) => applied.Add((e.PropertyName, Thread.CurrentThread.ManagedThreadId));
                    var roi = new ROIAndBin { ROIOriginX_pixels = 8, ROIOriginY_pixels = 4, ROIWidth_pixels = 32, ROIHeight_pixels = 16, BinX = 2, BinY = 2 };
                    // This is the order in which settings must reach the underlying camera. Name
                    // and numberExposureAttempts are set but not part of it.
                    string[] order = { "OperationMode", "ExposureTime_us", "Gain", "BlackLevel", "MaximumNumberOfFramesToQueue", "ROIAndBin", "TriggerPolarity", "_ReservedParameter1" };
                    camera.OperationMode = OperationMode.SoftwareTriggered;
                    camera.ExposureTime_us = 1000;
                    camera.Gain = 7;
                    camera.BlackLevel = 3;
                    camera.MaximumNumberOfFramesToQueue = 2;
                    camera.Name = "Optimized";
                    camera.ROIAndBin = roi;
                    camera.TriggerPolarity = TriggerPolarity.ActiveLow;
                    camera._ReservedParameter1 = 4;
                    camera.numberExposureAttempts = 5;

                    Assert.Same(underlying, camera._UnderlyingFenmeNex);
                    // Filtering to these names ignores other notifications, but each listed name
                    // must appear exactly once and in this order.
                    Assert.Equal(order, applied.Select(a => a.Name).Where(order.Contains));
                    // None of the settings may be applied on the test thread.
                    Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, applied.Select(a => a.Thread));
                    // Name and numberExposureAttempts, left out of the order check, must also have
                    // reached the underlying camera.
                    Assert.Equal((1000u, 7u, 3u, 2, "Optimized", roi, 4u, 5u), (underlying.ExposureTime_us, underlying.Gain, underlying.BlackLevel, underlying.MaximumNumberOfFramesToQueue, underlying.Name, underlying.ROIAndBin, underlying._ReservedParameter1, underlying.numberExposureAttempts));
                    Assert.Equal((1000u, 7u, 2, roi, TriggerPolarity.ActiveLow), (camera.ExposureTime_us, camera.Gain, camera.MaximumNumberOfFramesToQueue, camera.ROIAndBin, camera.TriggerPolarity));

                    var senders = new List<IFenmeNex>();
                    camera.OnImageFrameAvailable += (s, e) => { lock (senders) senders.Add(s); };
                    camera.Arm();
                    Assert.True(camera.IsArmed);
                    camera.IssueSoftwareTrigger();
                    Frame frame = FenmeNex1Tests.NextFrame(camera);
                    var image = (ImageDataUShort1D)frame.ImageData;
                    // ROI 32x16 at bin 2 gives a 16x8 image.
                    Assert.Equal((1u, 16, 8), (frame.FrameNumber, image.Width_pixels, image.Height_pixels));
                    Assert.True(SpinWait.SpinUntil(() => { lock (senders) return senders.Count == 1; }, 5000));
                    // Frame events are raised with the wrapper as sender, not the underlying
                    // camera.
                    Assert.Same(camera, senders[0]);
                    camera.ReleaseImageData(image);
                }

                // Disposing the wrapper disposes the underlying camera, and the serial number can
                // then be opened again.
                Assert.True(underlying.IsDisposed);
                using (sdk.OpenCamera("10001", false))
                {
                }
            }
        }

        [Fact]
        public void ASettingTheCameraRefuses_EndsTheTask_AndDisposeReportsIt()
        {
            using (IFenmeNexSDK sdk = FenmeNexSDK.OpenFenmeNexSDK())
            {
                FenmeNexOptimized camera = OpenOptimized(sdk);
                var underlying = (FenmeNex1)camera._UnderlyingFenmeNex;
                // The camera refuses gain 5000, which ends the worker task.
                camera.Gain = 5000;
                // Still pending when the worker ends, or set after it: no pass clears it any more.
                camera.BlackLevel = 3;
                // Runs on another task with a 5 s limit, so a Dispose that blocks fails the test
                // instead of hanging it. Dispose reports the failure as CleanupException and still
                // disposes the underlying camera.
                Assert.True(Task.Run(() => Assert.Throws<CleanupException>(() => camera.Dispose())).Wait(5000));
                Assert.True(underlying.IsDisposed);
            }
        }
    }
}
