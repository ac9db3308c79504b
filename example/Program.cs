/*
 * A console example that lists the discovered cameras and opens the one with serial number 200202.
 * It takes one software-triggered frame at a 20 ms exposure, demosaics the Bayer mosaic into blue,
 * green and red values, and saves the result as frame.bmp. The camera is disarmed before
 * processing, and the using blocks close the demosaicker, the camera and the SDK in reverse order
 * of opening.
 */
using System;
using System.Drawing.Imaging;
using System.Threading;
using Thorlabs.TELDEVIA.ColorInterfaces;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.Demosaicker;
using Thorlabs.TELDEVIA.FenmeNex;
using Thorlabs.TELDEVIA.FenmeNexInterfaces;
using Thorlabs.TELDEVIA.ImageData;

// Opens the SDK, takes one frame from the Bayer camera, demosaics it and saves it as a 24-bit bitmap.
public static class Program
{
    public static void Main()
    {
        using (var sdk = FenmeNexSDK.OpenFenmeNexSDK())
        {
            var serialNumbers = sdk.DiscoverAvailableCameras();
            Console.WriteLine("Cameras: " + string.Join(", ", serialNumbers));

            using (var camera = sdk.OpenCamera("200202", false))
            {
                camera.ExposureTime_us = 20000;
                camera.Arm();
                camera.IssueSoftwareTrigger();

                Frame frame;
                // Polls every 10 ms until the frame arrives, with no time limit.
                while ((frame = camera.GetPendingFrameOrNull()) == null)
                {
                    Thread.Sleep(10);
                }
                camera.Disarm();

                var mosaic = (ImageDataUShort1D)frame.ImageData;
                var roi = camera.ROIAndBin;
                // The array holds three values a pixel for the BGR output; for example, 1920 x
                // 1080 gives 6,220,800 values.
                var bgr = new ushort[mosaic.Width_pixels * mosaic.Height_pixels * 3];
                using (var demosaicker = new Demosaicker())
                {
                    // The ROI origin is passed with the camera's filter phase, because that phase
                    // describes the sensor's top-left pixel, not the ROI's.
                    demosaicker.Demosaic(mosaic.Width_pixels, mosaic.Height_pixels, (int)roi.ROIOriginX_pixels, (int)roi.ROIOriginY_pixels, camera.ColorFilterArrayPhase, ColorFormat.BGRPixel, ColorSensorType.Bayer, mosaic.BitDepth, mosaic.ImageData_monoOrBGR, bgr);
                }

                var colorImage = new ImageDataUShort1D(bgr, mosaic.Width_pixels, mosaic.Height_pixels, mosaic.BitDepth, ImageDataFormat.Bgr24);
                using (var bitmap = colorImage.ToBitmap_Format24bppRgb())
                {
                    bitmap.Save("frame.bmp", ImageFormat.Bmp);
                }
                Console.WriteLine($"Frame {frame.FrameNumber}: {mosaic.Width_pixels} x {mosaic.Height_pixels}, saved as frame.bmp");
            }
        }
    }
}
