using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Thorlabs.TELDEVIA.Core
{
    #region Utilities

    /// <summary>
    /// General utility methods
    /// </summary>
    public static class Utilities
    {
        #region Methods

        /// <summary>
        /// Retrieves information about the amount of space that is available on a disk volume, which is the total amount of space, the total amount of free space, and the total amount of free space available to the user that is associated with the calling thread.
        /// </summary>
        /// <param name="lpDirectoryName"></param>
        /// <param name="lpFreeBytesAvailable"></param>
        /// <param name="lpTotalNumberOfBytes"></param>
        /// <param name="lpTotalNumberOfFreeBytes"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Gets the wpf marching ants dash style array.
        /// </summary>
        /// <param name="dashLengthNotIncludingCaps_pixels">The dash length not including caps_pixels.</param>
        /// <param name="gapLength_pixels">The gap length_pixels.</param>
        /// <param name="animatedOffsetInterval_pixels">The animated offset interval_pixels.</param>
        /// <returns></returns>
        public static DashStyle[] GetWPFMarchingAntsDashStyleArray(double dashLengthNotIncludingCaps_pixels, double gapLength_pixels, double animatedOffsetInterval_pixels)
        {
            // Produces one dash style per animation frame. The count is how many offset steps fit
            // in one dash-plus-gap period, truncated; e.g. dash 4, gap 4, interval 2 gives 4
            // frames. An interval of zero makes the division infinite, and an interval larger than
            // the period gives an empty array.
            int lengthOfArray = (int)((dashLengthNotIncludingCaps_pixels + gapLength_pixels) / animatedOffsetInterval_pixels);
            DashStyle[] dashStyle = new DashStyle[lengthOfArray];

            for (int i = 0; i < dashStyle.Length; i++)
            {
                // Each frame shifts the pattern back by one more interval. Cycling through the
                // array in order makes the dashes appear to march, and the period repeats after
                // the last entry.
                dashStyle[i] = new DashStyle(new[] { dashLengthNotIncludingCaps_pixels, gapLength_pixels }, -i * animatedOffsetInterval_pixels);
            }

            return dashStyle;
        }

        /// <summary>
        /// Converts a BitmapImage to a byte array.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="imageHeight"></param>
        /// <param name="imageWidth"></param>
        /// <param name="bytesPerPixel"></param>
        /// <param name="pixelFormat"></param>
        /// <returns></returns>
        public static byte[] BitmapImageToByteArray(BitmapImage image, out int imageHeight, out int imageWidth, out int bytesPerPixel, out PixelFormat pixelFormat)
        {
            pixelFormat = image.Format;
            // Integer division assumes a whole number of bytes per pixel. Sub-byte formats such as
            // 1 bpp give 0 here, so the buffer would be empty.
            bytesPerPixel = image.Format.BitsPerPixel / 8;
            imageHeight = image.PixelHeight;
            imageWidth = image.PixelWidth;

            // The buffer is packed with no row padding, because the stride passed below is exactly
            // width times bytes per pixel.
            byte[] bitmapBytes = new byte[imageHeight * imageWidth * bytesPerPixel];

            // The stride here must match the one used to size the buffer. CopyPixels throws if the
            // buffer is too small for height times stride.
            image.CopyPixels(bitmapBytes, imageWidth * bytesPerPixel, 0);

            return bitmapBytes;
        }

        /// <summary>
        /// Converts a byte array to a System.Drawing.Bitmap image. The input byte array must store
        /// pixel values in 8 bits.
        /// </summary>
        /// <param name="inputBytes">A byte array representing each pixel in the image. Each byte
        /// must represent the 8 bit pixel value 
        /// as stored in the input file. The length of this array must be 
        /// equal to the imageWidth*imageHeight*NumOfChannels.</param>
        /// <param name="imageWidth">The image width in pixels.</param>
        /// <param name="imageHeight">The image height in pixels.</param>
        /// <param name="numberOfColorChannels">The number of color channels in the image. If only 
        /// one color channel is present each pixel will be assumed to represent intensity.  In the
        /// case that three color channels are supplied, the color channels must be specified in 
        /// the order of red green and blue.</param>
        /// <returns>A byte array representing the input image with an RGB color palette.</returns>
        public static Bitmap ByteArrayToBitmap(byte[] inputBytes, int imageWidth, int imageHeight, int numberOfColorChannels)
        {
            // The target is always 24 bpp no matter how many input channels there are. GDI+ lays
            // these pixels out in memory as blue, green, red.
            Bitmap tempBMP = new Bitmap(imageWidth, imageHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Rectangle bitmapRectangle = new Rectangle(0, 0, imageWidth, imageHeight);
            System.Drawing.Imaging.BitmapData bitmapData = tempBMP.LockBits(bitmapRectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, tempBMP.PixelFormat);

            try
            {
                IntPtr pointerToImageData = bitmapData.Scan0;
                int stride = bitmapData.Stride;
                // Stride is padded up to a multiple of 4 bytes. For example, width 5 at 3 bytes
                // per pixel gives 15 bytes of data but a stride of 16, so totalBytes can exceed
                // width*height*3.
                int totalBytes = stride * imageHeight;

                // This array will need to have a length equal to imageWidth * imageHeight * 3(RGB Channels)
                byte[] bitmapBytes = new byte[totalBytes];

                // if the image has three color channels copy them row by row
                if (numberOfColorChannels == 3)
                {
                    // The input rows are tightly packed in red, green, blue order. Each pixel is
                    // written at its output row's stride in the blue, green, red order of GDI+.
                    for (int row = 0; row < imageHeight; row++)
                    {
                        for (int col = 0; col < imageWidth; col++)
                        {
                            for (int channel = 0; channel < 3; channel++)
                            {
                                bitmapBytes[row * stride + col * 3 + channel] = inputBytes[(row * imageWidth + col) * 3 + 2 - channel];
                            }
                        }
                    }
                }
                // otherwise create a new array with three RGB channels
                else
                {
                    int inputIndex = 0;
                    for (int row = 0; row < imageHeight; row++)
                    {
                        // Each output row starts on a stride boundary, while the input rows are
                        // tightly packed. That is why inputIndex and startCol advance separately.
                        int startCol = row * stride;
                        for (int col = 0; col < imageWidth; col++)
                        {
                            byte pixel = inputBytes[inputIndex];
                            // A grey pixel is written to all three bytes, so the blue, green, red
                            // order does not matter here.
                            bitmapBytes[startCol] = pixel;
                            bitmapBytes[startCol + 1] = pixel;
                            bitmapBytes[startCol + 2] = pixel;
                            startCol += 3;
                            inputIndex++;
                        }
                    }
                }

                // If this is not called then your old data will not be overwritten
                Marshal.Copy(bitmapBytes, 0, pointerToImageData, totalBytes);
            }
            finally
            {
                // UnlockBits runs even if the copy throws, so the bitmap is never left locked. A
                // locked bitmap cannot be drawn or locked again.
                tempBMP.UnlockBits(bitmapData);
            }

            return tempBMP;
        }

        /// <summary>
        ///     Converts a byte array imported from the camera to a BitmapSource suitable for display/manipulations.
        /// </summary>
        public static BitmapSource ByteArrayToBitmapSource(byte[] imageData, int imageWidth, int imageHeight)
        {
            // primitive code to convert to bgr8 bitmap
            var format = System.Windows.Media.PixelFormats.Bgr24;
            // Bgr24 uses 3 bytes.
            var bytesPerPixel = 3;

            var dpiX = 96;
            var dpiY = 96;

            // This stride has no 4-byte padding. imageData must be exactly width*3 bytes per row
            // in blue, green, red order, and at least width*3*height bytes long, or Create throws.
            var stride = bytesPerPixel * imageWidth; // bytes size of each row in the image

            return BitmapSource.Create(imageWidth, imageHeight, dpiX, dpiY, format, null, imageData, stride);
        }

        /// <summary>
        /// Calibrates the current light source intensity to saturate a set percentage of pixels in the camera
        /// </summary>
        /// <param name="prevData">the data from which the intensity will be calculated</param>
        /// <param name="prevIntensity">the light intensity that was used to generate the pevData</param>
        /// <param name="bitsPerPixel">the number of bits in the camera</param>
        /// <param name="percentSaturation">the fraction of pixels to saturate</param>
        /// <returns></returns>
        public static double CalibrateLightIntensity(ushort[,] prevData, double prevIntensity, int bitsPerPixel, double percentSaturation)
        {
            // The histogram gets one bin for every value a pixel of this bit depth can hold; e.g.
            // 12 bits gives 4096 bins. A pixel value at or above 2^bitsPerPixel would index past
            // the array and throw.
            int saturatedValue = (int)Math.Pow(2, bitsPerPixel);

            int[] intensityArray = new int[saturatedValue];

            int rows = prevData.GetLength(0);
            int cols = prevData.GetLength(1);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    ++intensityArray[prevData[i, j]];
                }
            }

            int index = 0;
            double intensitySum = intensityArray[0];
            // This walks up the cumulative histogram until it covers the requested fraction of
            // pixels. index ends at the first intensity where that fraction is reached; e.g. with
            // 0.99 it is the 99th-percentile value. A fraction above 1 runs index off the end and
            // throws.
            while (intensitySum < (rows * cols * percentSaturation))
            {
                ++index;
                intensitySum += intensityArray[index];
            }

            double avgData = 0;
            double totalPixels = 0;
            // This averages only the pixels at or above the percentile value, that is, the
            // brightest tail.
            for (int i = index; i < saturatedValue; ++i)
            {
                totalPixels += intensityArray[i];
                avgData += intensityArray[i] * i;
            }
            // If every tail bin is empty, totalPixels is 0. The average is then NaN, and so is the
            // returned intensity.
            avgData /= totalPixels;

            // The new intensity is scaled linearly so that the tail average would land at
            // saturatedValue*percentSaturation. For example, 12 bits, fraction 0.5 and a tail
            // average of 1024 give prevIntensity*4096*0.5/1024, which is 2 times prevIntensity.
            double newIntensity = (prevIntensity * saturatedValue * percentSaturation) / avgData;
            return newIntensity;
        }

        /// <summary>
        ///  Checks the actual WAITS - so make sure you only do it in non-UI threads...
        /// </summary>
        /// <returns></returns>
        public static string CheckAndWaitToLimitTaskListSize_returnsErrorStringOrNull(List<Task> taskListToWait, int maxNumOfThreads, out string innerException)
        {
            string errorToReturn = null;
            innerException = null;

            // Completed tasks are picked up first, so finished work is always drained even when
            // the list is under the limit.
            Task firstTask = taskListToWait.FirstOrDefault(x => x.IsCompleted);

            // The loop runs while the list is over the limit or any task has completed. It blocks,
            // polling every 10 ms, until enough tasks finish, so it must not run on the UI thread.
            while (taskListToWait.Count > maxNumOfThreads || firstTask != null)
            {
                if (firstTask != null)
                {
                    try
                    {
                        // Wait on a completed task returns at once. It is used here to surface the
                        // task's exception, which arrives wrapped in an AggregateException; that
                        // is why the inner message is preferred.
                        firstTask.Wait();
                    }
                    catch (Exception e)
                    {
                        // errorToReturn begins as null, and concatenating null in C# gives an
                        // empty string. The first error therefore starts with a newline. The
                        // result stays null only when no task failed.
                        errorToReturn += Environment.NewLine + (e.InnerException == null ? e.Message : e.InnerException.Message);
                        innerException += e.InnerException != null ? Environment.NewLine + e.InnerException : string.Empty;
                    }

                    // A task is removed whether or not it faulted, so each failure is reported
                    // once.
                    taskListToWait.Remove(firstTask);
                }

                Thread.Sleep(10);
                firstTask = taskListToWait.FirstOrDefault(x => x.IsCompleted);
            }

            return errorToReturn;
        }

        /// <summary>
        /// Converts a file to a BitmapImage using a method that does not lock the file.
        /// 
        /// Can be used for little-endian or big-endian Tiff or Jpg images.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="isImageForViewer"></param>
        /// <param name="sourceBitDepth"></param>
        /// <returns></returns>
        public static BitmapSource CreateBitmapImage_nonLocking(string filePath, bool isImageForViewer, int sourceBitDepth)
        {
            // The method waits up to 10 seconds for the file to appear and throws TimeoutException
            // if it does not.
            Verify.IsNotNullOrWhitespace(filePath, "filePath");

            Utilities.WaitForFileExist(filePath, 10);

            BitmapSource bitmapImage;

            // NOTE:
            // Tiff images uses arrays instead of streams to load the images.
            // The user is finished with the file lock the minute the image is Initialized/Loaded.
            // Reading Bitmap pixels using array the minute after initializing BitmapImage, 
            // E.g:
            //    BitmapImage bmi = new BitmapImage(filePath);
            //    var pixel = bmi.Pixels[0];
            // The following throws a URI to StreamNotFoundException at the minute after BitmapImage has been loaded in memory
            if (Path.GetExtension(filePath).Contains(".tif"))
            {
                // OnLoad decodes all pixels before the stream is disposed. This is what lets the
                // file stay unlocked once the using block ends.
                using (FileStream streamTiff = File.OpenRead(filePath))
                {
                    var decoder = new TiffBitmapDecoder(streamTiff, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    bitmapImage = decoder.Frames[0]; // copy decoder buffer
                }

                // 16-bit frames are reduced to 8 bits for viewing. Other formats are returned
                // exactly as decoded.
                if (isImageForViewer && (bitmapImage.Format == PixelFormats.Gray16 || bitmapImage.Format == PixelFormats.Rgb48))
                {
                    int imageWidth = bitmapImage.PixelWidth,
                        imageHeight = bitmapImage.PixelHeight,
                        numberOfChannels = bitmapImage.Format == PixelFormats.Gray16 ? 1 : 3;

                    var pixelBuffer = new ushort[imageWidth * imageHeight * numberOfChannels];
                    // The stride is in bytes: 2 bytes per 16-bit sample times the channels per
                    // pixel.
                    bitmapImage.CopyPixels(pixelBuffer, 2 * imageWidth * numberOfChannels, 0);

                    var bytes = new byte[pixelBuffer.Length];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // Shifting right by the source depth minus 8 keeps the top 8 significant
                        // bits; e.g. a 12-bit value of 4095 becomes 4095 >> 4, which is 255.
                        // sourceBitDepth must be at least 8. Samples above the stated depth wrap
                        // when cast to byte.
                        bytes[i] = (byte)((pixelBuffer[i]) >> (sourceBitDepth - 8));
                    }

                    var wrappingFormat = numberOfChannels == 1 ? PixelFormats.Gray8 : PixelFormats.Rgb24;
                    // Adding 7 and then dividing by 8 rounds bits up to whole bytes. For 8-bit
                    // gray this equals the width; for Rgb24 it equals width*3.
                    int rowStride = (imageWidth * wrappingFormat.BitsPerPixel + 7) / 8; // 8-bit packing

                    return BitmapSource.Create(imageWidth, imageHeight, 96, 96, wrappingFormat, null, bytes, rowStride);
                }

                return bitmapImage;
            }

            //for all other (jpg, bmp) just grab the file.
            bitmapImage = new BitmapImage();
            using (FileStream stream = File.OpenRead(filePath))
            {
                // BitmapImage only accepts CacheOption and StreamSource between BeginInit and
                // EndInit. OnLoad makes EndInit read the whole stream before the stream is closed.
                var newBitmapImage = (BitmapImage)bitmapImage;
                newBitmapImage.BeginInit();
                newBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                newBitmapImage.StreamSource = stream;
                newBitmapImage.EndInit();
                stream.Close();
            }

            return bitmapImage;
        }

        /// <summary>
        /// Utility method to find the exponent for a power of 2 - must be a power of 2...
        /// </summary>
        /// <param name="n">integer that is a power of 2</param>
        /// <returns></returns>
        public static int ExponentPow2(int n)
        {
            int count = 0;

            // For n of 1 or less the result is 0. A number that is not a power of two gives the
            // floor of its base-2 logarithm; e.g. 12 gives 3.
            if (n == 1)
            {
                return 0;
            }

            while (n > 1)
            {
                // Each right shift halves n and counts one power of two; e.g. 8 needs three
                // shifts, so the result is 3.
                n = n >> 1;
                count++;
            }

            return count;
        }

        //The following is helpful if you want people to know which comm port to fill in - alternatively
        //could enumerate serial ports and choose any with a device in (then at least you're not choosing
        //Bluetooth ports)
        public static string FindSerialPortNameByDeviceInformationOrNull(string manufacturer, string vid, string pid)
        {
            string foundSerialPortName = null;

            StringBuilder selectQueryString = new StringBuilder(@"SELECT * FROM Win32_PNPEntity WHERE ");
            // Values are escaped before being put into the single-quoted WQL literal, so quotes or
            // backslashes in them cannot end the literal early. All three conditions must match.
            selectQueryString.AppendFormat(@"Manufacturer LIKE '%{0}%'", EscapeWqlStringValue(manufacturer));
            selectQueryString.Append(" AND ");
            selectQueryString.AppendFormat(@"DeviceID LIKE '%VID_{0}%'", EscapeWqlStringValue(vid));
            selectQueryString.Append(" AND ");
            selectQueryString.AppendFormat(@"DeviceID LIKE '%PID_{0}%'", EscapeWqlStringValue(pid));

            ManagementScope connectionScope = new ManagementScope { Path = new ManagementPath(@"\\localhost\root\cimv2") };
            connectionScope.Connect();

            ObjectQuery objectQuery = new ObjectQuery(selectQueryString.ToString());
            // With ReturnImmediately false, the query fully completes before enumeration starts.
            EnumerationOptions enumerationOptions = new EnumerationOptions { ReturnImmediately = false };

            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(connectionScope, objectQuery, enumerationOptions))
            {
                foreach (ManagementBaseObject managementBaseObject in objectSearcher.Get())
                {
                    string nameField = managementBaseObject["Name"] as string;
                    // Ports are identified by the "(COMn)" text that the device name contains.
                    // Devices without it are skipped.
                    if (nameField != null && nameField.Contains(@"(COM"))
                    {
                        // The search starts after "(" so the result is "COMn" without the
                        // parenthesis. The loop stops at the first matching device; the order of
                        // devices is whatever WMI returns.
                        nameField = nameField.Substring(nameField.IndexOf("(COM", StringComparison.InvariantCulture) + 1);
                        int indexOfClosingParenthesis = nameField.IndexOf(")", StringComparison.InvariantCulture);

                        if (indexOfClosingParenthesis > 0)
                        {
                            foundSerialPortName = nameField.Substring(0, indexOfClosingParenthesis);
                            break;
                        }
                    }
                }
            }

            return foundSerialPortName;
        }

        /// <summary>
        /// Escapes a value so it can be placed inside a single-quoted WQL string literal.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeWqlStringValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Backslashes are escaped first. If quotes were escaped first, the backslash added in
            // front of each quote would then be doubled.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public static void ForceGarbageCollectionAndWaitForFinalizers()
        {
            // The second Collect reclaims objects whose finalizers just ran during
            // WaitForPendingFinalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// This provides a solution to the problem where short, injected strings are evaluated using territory-dependent meanings.
        /// 
        /// In this particular case, values of 4E-05 are being evaluated as 4.0E-05.
        /// 
        /// Replacing the using System.String version of this method with System.String.FormatWith() solves the issue.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string FormatWith(this string value, params object[] args)
        {
            // This is an extension method, so it can be called either way: "x{0}".FormatWith(a) or
            // FormatWith("x{0}", a). It uses the current culture.
            return string.Format(value, args);
        }

        /// <summary>
        /// Constructs a lookup table for the image data
        /// </summary>
        /// <param name="sourceBitDepth"> bit depth of the source image data</param>
        /// <param name="sourceScaler"> scaling factor that is applied to the source image data to determine brightness includes exposure time scaling</param>
        /// <param name="minimumIntensity">minimum intensity level used to strecth the histogram</param>
        /// <param name="maximumIntensity">maximum intensity level used to strecth the histogram</param>
        /// <returns>A byte[] representing the data that can be displayed by our monitors</returns>
        public static byte[] GenerateCameraLookupTable(int sourceBitDepth, float sourceScaler, ushort minimumIntensity, ushort maximumIntensity)
        {
            // This is the right shift that maps the source depth down to 8 bits; e.g. 12 bits
            // shifts by 4. sourceBitDepth must be at least 8.
            int bitShift = sourceBitDepth - 8;
            int lutEntries = (int)Math.Pow(2, sourceBitDepth);
            int lutMaxValue = lutEntries - 1;

            //init the LUT
            byte[] lut = new byte[lutEntries];

            // If maximumIntensity equals minimumIntensity, the difference is zero and the float
            // factor is infinite. Values above the minimum then clamp to full scale, and values
            // below clamp to zero.
            float normalizationFactor = ((1f / (maximumIntensity - minimumIntensity)) * lutMaxValue);

            for (int i = 0; i < lutEntries; i++)
            {
                // The table stretches [min, max] across the full source range and then applies
                // sourceScaler. For example, 12 bits, min 100, max 1100 and scaler 1 map i = 600
                // to 500*4.095, which is 2047, then shifted gives 127.
                int scaledValue = (int)(((i - minimumIntensity) * normalizationFactor) * sourceScaler);

                // The value is clamped to the source range before the shift, so the byte cast can
                // never wrap.
                if (scaledValue < 0) scaledValue = 0;
                if (scaledValue > lutMaxValue) scaledValue = lutMaxValue;

                lut[i] = (byte)(scaledValue >> bitShift);
            }

            return lut;
        }

        /// <summary>
        /// Generates a histogram per color channel of the image data within the region of interest.
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        /// <param name="channelCount"></param>
        /// <param name="imageBitDepth"></param>
        /// <param name="imageDataFormat"></param>
        /// <param name="regionOfInterest"></param>
        /// <param name="histogram"></param>
        /// <param name="histogramTotalBins"></param>
        public static unsafe void GenerateHistogram(ushort[] imageData,
                                                    uint imageWidth,
                                                    uint imageHeight,
                                                    uint channelCount,
                                                    uint imageBitDepth,
                                                    ImageDataFormat imageDataFormat,
                                                    Rectangle regionOfInterest,
                                                    ref int[][] histogram,
                                                    ref int histogramTotalBins)
        {
            var generatedHistogram = new int[channelCount][];

            // Each channel writes only to its own histogram array, which lets the channels run in
            // parallel without locking.
            Action<int> colorChannelLoop = (colorChannelIndex) =>
            {
                fixed (ushort* pinnedImageDataPointerInformation = &imageData[0])
                {
                    fixed (int* pinnedHistogramInformation = &generatedHistogram[colorChannelIndex][0])
                    {
                        int currentRow;
                        // The samples are interleaved per pixel, so a row holds width*channels of them.
                        int samplesPerRow = (int)(imageWidth * channelCount);

                        var yEndPointExclusive = regionOfInterest.Y + regionOfInterest.Height;
                        var xEndPointExclusive = regionOfInterest.X + regionOfInterest.Width;

                        // The region must lie inside the image and every sample must be below
                        // 2^imageBitDepth. Pointer arithmetic has no bounds checks, so values
                        // outside these ranges read or write outside the arrays.
                        unchecked
                        {
                            for (int rowLoopIndex = regionOfInterest.Y; rowLoopIndex < yEndPointExclusive; rowLoopIndex++)
                            {
                                currentRow = rowLoopIndex * samplesPerRow;

                                for (int columnLoopIndex = regionOfInterest.X; columnLoopIndex < xEndPointExclusive; columnLoopIndex++)
                                {
                                    ushort pixelValueOnTheFly = *(pinnedImageDataPointerInformation + currentRow + columnLoopIndex * channelCount + colorChannelIndex);
                                    *(pinnedHistogramInformation + pixelValueOnTheFly)+= 1;
                                }
                            }
                        }
                    }
                }
            };

            //This is to guarantee that the array index out of bounds exception is avoided.
            if (imageData == null)
            {
                return;
            }

            //This is to guarantee that the executing thread is blocked until the
            // partitions of the job are completed

            for (int i = 0; i < channelCount; i++)
            {
                // Each channel gets 2^bitDepth bins, indexed directly by the sample value.
                generatedHistogram[i] = new int[(int)Math.Pow(2, imageBitDepth)];
            }

            histogramTotalBins = (int)Math.Pow(2, imageBitDepth);

            // Parallel.For returns only after every channel has finished, so the histogram is
            // complete when it is assigned below.
            Parallel.For(0, (int)channelCount, colorChannelLoop);

            // For Bgr24 input, channel 0 is blue. Swapping channels 0 and 2 makes the output
            // always red, green, blue.
            if (imageDataFormat == ImageDataFormat.Bgr24)
            {
                var blueBuffer = generatedHistogram[0];
                generatedHistogram[0] = generatedHistogram[2];
                generatedHistogram[2] = blueBuffer;
            }

            histogram = generatedHistogram;
        }

        /// <summary>
        /// Bins the RawHistogram data for display purposes. If not the histograms may look rough if width of display (i.e., 256) is less than number of bits in camera data (11 bits, i.e., 2048)
        /// </summary>
        /// <param name="inputRawIntensityHistogram"></param>
        /// <param name="lowLimit"></param>
        /// <param name="highLimit"></param>
        /// <param name="numberOfOutputBins"></param>
        /// <param name="histogramBinningOptions"></param>
        /// <param name="histogramBinIntensity"></param>
        /// <returns></returns> 
        public static float[][] GetBinnedHistogram(int[][] inputRawIntensityHistogram,
                                                   ushort lowLimit,
                                                   ushort highLimit,
                                                   int numberOfOutputBins,
                                                   HistogramBinningOptions histogramBinningOptions,
                                                   out float[][] histogramBinIntensity)
        {
            int numberOfColorChannels = inputRawIntensityHistogram.Length;

            // Only channel 0's length is checked. All channels are assumed to have the same number
            // of bins.
            if (lowLimit > highLimit || highLimit >= inputRawIntensityHistogram[0].Length)
            {
                throw new InvalidOperationException("Invalid intensity limits.");
            }

            if (numberOfOutputBins < 1)
            {
                throw new InvalidOperationException("Number of Bins cannot be less than one.");
            }

            // Both limits are inclusive; e.g. limits 0 to 2047 give 2048 raw bins.
            int histogramLengthInRaw = highLimit - lowLimit + 1;

            // This is raw bins per output bin and may be fractional; e.g. 2048 raw into 256 gives
            // 8, and 100 raw into 30 gives about 3.33.
            var binningWidth = (float)histogramLengthInRaw / numberOfOutputBins;

            float[][] outputHistogram = new float[numberOfColorChannels][];
            float[][] outputHistogramBinIntensity = new float[numberOfColorChannels][];

            Parallel.For(0,
                         numberOfColorChannels,
                         (colorLoop_parallel) =>
                         {
                             // When there are no more raw bins than requested bins, the raw range
                             // is returned unchanged. The output then has histogramLengthInRaw
                             // entries rather than numberOfOutputBins.
                             if (binningWidth <= 1f) // no binning necessary - just compress the arrays
                             {
                                 outputHistogram[colorLoop_parallel] = new float[histogramLengthInRaw];
                                 outputHistogramBinIntensity[colorLoop_parallel] = new float[histogramLengthInRaw];

                                 for (int i = 0; i < outputHistogram[colorLoop_parallel].Length; i++)
                                 {
                                     // for portions of image where this cutoff is outside the image. 
                                     outputHistogram[colorLoop_parallel][i] = inputRawIntensityHistogram[colorLoop_parallel][lowLimit + i];
                                     outputHistogramBinIntensity[colorLoop_parallel][i] = lowLimit + i;
                                 }
                             }
                             else
                             {
                                 outputHistogram[colorLoop_parallel] = new float[numberOfOutputBins];
                                 outputHistogramBinIntensity[colorLoop_parallel] = new float[numberOfOutputBins];

                                 switch (histogramBinningOptions)
                                 {
                                     case HistogramBinningOptions.BinAverage:
                                         for (int binLoopIndex = 0; binLoopIndex < numberOfOutputBins; binLoopIndex++)
                                         {
                                             // Bin edges are rounded from fractional positions, so
                                             // neighbouring bins share edges without gaps or
                                             // overlaps. With a fractional width, bins can differ
                                             // in size by one raw bin.
                                             int minIntensity = (int)Math.Round(lowLimit + binLoopIndex * binningWidth);
                                             int maxIntensity = (int)Math.Round(lowLimit + (binLoopIndex + 1) * binningWidth);
                                             outputHistogramBinIntensity[colorLoop_parallel][binLoopIndex] = (minIntensity + maxIntensity) / 2f;

                                             int totalOfEntries = 0;
                                             for (int i = minIntensity; i < maxIntensity; i++)
                                             {
                                                 outputHistogram[colorLoop_parallel][binLoopIndex] += inputRawIntensityHistogram[colorLoop_parallel][i];
                                                 totalOfEntries++;
                                             }

                                             // The width here is above 1, so every bin spans at
                                             // least one raw bin and totalOfEntries is never zero.
                                             outputHistogram[colorLoop_parallel][binLoopIndex] /= totalOfEntries;
                                         }
                                         break;

                                     case HistogramBinningOptions.BinSum:
                                         for (int binLoopIndex = 0; binLoopIndex < numberOfOutputBins; binLoopIndex++)
                                         {
                                             int minIntensity = (int)Math.Round(lowLimit + binLoopIndex * binningWidth);
                                             int maxIntensity = (int)Math.Round(lowLimit + (binLoopIndex + 1) * binningWidth);
                                             // The reported intensity is the midpoint of the bin's
                                             // half-open range.
                                             outputHistogramBinIntensity[colorLoop_parallel][binLoopIndex] = (minIntensity + maxIntensity) / 2f;

                                             for (int i = minIntensity; i < maxIntensity; i++)
                                             {
                                                 outputHistogram[colorLoop_parallel][binLoopIndex] += inputRawIntensityHistogram[colorLoop_parallel][i];
                                             }
                                         }
                                         break;

                                     case HistogramBinningOptions.BinMaximum:
                                         for (int binLoopIndex = 0; binLoopIndex < numberOfOutputBins; binLoopIndex++)
                                         {
                                             int minIntensity = (int)Math.Round(lowLimit + binLoopIndex * binningWidth);
                                             int maxIntensity = (int)Math.Round(lowLimit + (binLoopIndex + 1) * binningWidth);
                                             var windowMaximum = 0f;
                                             // If a bin is all zeros, it reports its lowest
                                             // intensity with a count of 0.
                                             var windowIntensityBinValue = minIntensity;

                                             for (int i = minIntensity; i < maxIntensity; i++)
                                             {
                                                 if (inputRawIntensityHistogram[colorLoop_parallel][i] > windowMaximum)
                                                 {
                                                     windowMaximum = inputRawIntensityHistogram[colorLoop_parallel][i];
                                                     // A strict greater-than keeps the first,
                                                     // lowest-intensity bin when counts tie.
                                                     windowIntensityBinValue = i;
                                                 }
                                             }

                                             outputHistogram[colorLoop_parallel][binLoopIndex] = windowMaximum;
                                             outputHistogramBinIntensity[colorLoop_parallel][binLoopIndex] = windowIntensityBinValue;
                                         }
                                         break;

                                     default:
                                         throw new InvalidOperationException("Unknown histogram binning option");
                                 }
                             }
                         });

            histogramBinIntensity = outputHistogramBinIntensity;
            return outputHistogram;
        }

        /// <summary>
        /// Get the size of a bitmap.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static System.Drawing.Size GetBitmapSize(string path)
        {
            // The Bitmap is disposed on return, which releases the lock GDI+ holds on the file
            // while it is open.
            using (var bmp = new Bitmap(path))
            {
                return bmp.Size;
            }
        }

        /// <summary>
        /// Converts a file to a BitmapImage using a method that does not lock the file, then passes it back on a delegate. 
        /// 
        /// Can be used for little-endian or big-endian Tiff or Jpg images.
        /// 
        /// </summary> 
        /// <param name="path"></param>
        /// <returns></returns>
        public static BitmapSource GetBitmapSourceDelegate(string path, int sourceBitDepth)
        {
            BitmapSource bitmapImage = Utilities.CreateBitmapImage_nonLocking(path, false, sourceBitDepth);
            // Freezing makes the image readable from other threads, such as the UI thread, once it
            // has been created on a worker thread.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// Delegate method to convert a System drawing image to a Bitmap Source 
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static BitmapSource GetBitmapSourceFromBitmap(Bitmap source)
        {
            // GetHbitmap creates a GDI handle that the garbage collector does not track. It must
            // be released with DeleteObject, or GDI handles leak on every call.
            IntPtr hBitmap = source.GetHbitmap();

            try
            {
                // WPF copies the pixels here, so the handle can be deleted in the finally block
                // while the returned source stays valid.
                return Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    new Int32Rect(0, 0, source.Width, source.Height),
                    BitmapSizeOptions.FromWidthAndHeight(source.Width, source.Height)
                );
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Gets the color of a wavelength.
        /// </summary>
        /// <param name="wavelength"></param>
        /// <returns></returns>
        public static Color? GetColorByWavelength(int wavelength)
        {
            double intensityMax = 255;
            double factor = 1d;
            double red = 0d, green = 0d, blue = 0d;

            // Wavelengths are clamped to 380–780 nm, so the method never returns null.
            wavelength = Math.Min(wavelength, 780);
            wavelength = Math.Max(wavelength, 380);

            // Piecewise linear ramps across the visible bands; e.g. 465 nm gives green 0.5 and
            // blue 1.
            if (wavelength < 441)
            {
                red = (440d - wavelength) / (440d - 380d);
                blue = 1d;
            }
            else if (wavelength < 491)
            {
                green = (wavelength - 440d) / (490d - 440d);
                blue = 1d;
            }
            else if (wavelength < 511)
            {
                green = 1d;
                blue = (510d - wavelength) / (510d - 490d);
            }
            else if (wavelength < 581)
            {
                red = (wavelength - 510d) / (580d - 510d);
                green = 1d;
            }
            else if (wavelength < 646)
            {
                red = 1d;
                green = (645d - wavelength) / (645d - 580d);
            }
            else
            {
                red = 1d;
            }

            // Brightness fades toward both ends of the range, down to 0.3 at 380 and at 780 nm;
            // e.g. 740 nm gives 0.3 + 0.7*0.5, which is 0.65.
            if (wavelength > 700)
            {
                factor = 0.3d + 0.7 * (780 - wavelength) / (780d - 700);
            }
            else if (wavelength < 420)
            {
                factor = 0.3d + 0.7 * (wavelength - 380) / (420d - 380);
            }

            red *= factor;
            green *= factor;
            blue *= factor;

            return Color.FromArgb(255, (byte) (red*intensityMax), (byte) (green*intensityMax), (byte) (blue*intensityMax));
        }

        /// <summary>
        /// csv parsing rules specify that you just duplicate " if you need it inside a field. 
        /// Line breaks (CR, LF or CRLF) are replaced with the marker &lt;CRLF&gt;.
        /// 
        /// 'original' should not include the leading and ending ", e.g., myVal1 if &quot;myVal1&quot; was a column in csv.
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static string GetCSVSafeColumn_doesNotIncludeDoubleQuoteDelimiters(string original)
        {
            // CRLF is replaced first, so a Windows line break becomes one marker instead of two.
            // original must not be null.
            return original.Replace("\"", "\"\"").Replace("\r\n", "<CRLF>").Replace("\r", "<CRLF>").Replace("\n", "<CRLF>");
        }

        /// <summary>
        /// Determines the disk free space from a directory name.
        /// </summary>
        /// <param name="directoryName">Directory name</param>
        /// <returns></returns>
        public static ulong GetDiskFreeSpaceEx(string directoryName)
        {
            ulong freeBytesAvailable;
            ulong totalNumberOfBytes;
            ulong totalNumberOfFreeBytes;

            if (GetDiskFreeSpaceEx(directoryName, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
            {
                return freeBytesAvailable;
            }

            // Win32Exception with no arguments picks up the last Win32 error, which SetLastError =
            // true preserves from the call above.
            throw new Win32Exception();
        }

        /// <summary>
        /// Subtracts the testpixel density from available disk space. Bit depth of test images saved becomes 16. 
        /// </summary>
        /// <param name="fileFormat"> current file format that the scan will be saved in</param>
        /// <param name="numberOfPixels">  amount of pixels that the scan will acquire</param>
        /// <param name="isColor">being true increases estmated disk size consumed for color images</param>
        public static long GetEstimatedDiskSpaceForScan(FileFormat fileFormat, long numberOfPixels, bool isColor, bool isSaveRawImages)
        {
            //additional disk space used for activity log image
            double activityLogDirectoryDiskSize = (numberOfPixels * 0.5);
           
            //increases estimated disk size by 2x if user selected saving raw images
            double saveRawImageMultiplier = (isSaveRawImages) ? 2.0 : 1.0;

            //increases estimated disk size for color images
            int colorChannelCount = (isColor || fileFormat == FileFormat.Jpeg) ? 3 : 1;

            //increases estimated disk size by 2x if user selected tiff
            int currentBitDepthScalar = (fileFormat == FileFormat.Tiff) ? 2 : 1;

            switch (fileFormat)
            {
                case FileFormat.Bmp: // 8 bit BMP
                    // For example, 10,000,000 mono pixels, no raw images: BMP gives 5,000,000 plus
                    // 5,000,000 for the log, which is 10,000,000 bytes.
                    return (long)( (numberOfPixels * colorChannelCount * saveRawImageMultiplier * 0.5) + activityLogDirectoryDiskSize );
                case FileFormat.Tiff: // 16 bit Tiff
                    // For example, 10,000,000 mono pixels as 16-bit TIFF with raw images:
                    // 10M*1*2*2 is 40M, plus 5M for the log, which is 45,000,000 bytes.
                    return (long)( (numberOfPixels * colorChannelCount * saveRawImageMultiplier * currentBitDepthScalar) + activityLogDirectoryDiskSize );
                case FileFormat.Jpeg: //Jpeg estimated at 0.2
                    return (long)( (numberOfPixels * colorChannelCount * saveRawImageMultiplier * 0.2) + activityLogDirectoryDiskSize );
                default:
                    // This constructor's single string is the parameter name, so the message
                    // appears as the paramName.
                    throw new ArgumentOutOfRangeException(string.Format("Unknown file format '{0}'.", fileFormat));
            }
        }

        /// <summary>
        /// Utility method to calculate the euclidian distance between 2 red,green,blue (RGB ) values.
        /// </summary>
        /// <param name="r">The red color channel (RGB)</param>
        /// <param name="g">The green color channel (RGB)</param>
        /// <param name="b">The blue color channel (RGB)</param>
        /// <param name="referenceR"> The reference red color channel (RGB)</param>
        /// <param name="referenceG"> The reference green color channel (RGB)</param>
        /// <param name="referenceB"> The reference blue color channel (RGB)</param>
        /// <returns>Euclidian distance</returns>
        public static double GetEuclidianDistance(double r, double g, double b, double referenceR, double referenceG, double referenceB)
        {
            return Math.Sqrt(((r - referenceR) * (r - referenceR)) + ((g - referenceG) * (g - referenceG)) + ((b - referenceB) * (b - referenceB)));
        }

        /// <summary>
        /// Gets the version of the current Git commit.
        /// 
        /// Example => 7d8aa1b
        /// </summary>
        /// <returns></returns>
        public static string GetGitVersion(Assembly executingAssembly, string nameSpace)
        {
            string gitVersionHash;

            // The resource name is the namespace plus ".version.txt". The method throws if that
            // embedded resource is missing.
            using (Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(nameSpace + ".version.txt"))
            {
                Verify.IsNotNull(manifestResourceStream, "manifestResourceStream");

                using (StreamReader versionsReader = new StreamReader(manifestResourceStream))
                {
                    gitVersionHash = versionsReader.ReadToEnd();
                }
            }

            // The first 8 characters are taken, so the file must hold at least 8 or Substring
            // throws. A trailing newline at character 8 would be included in them.
            return gitVersionHash.Substring(0, 8);
        }

        /// <summary>
        ///     returns a textural description of a measurement that is most natural for the "scale bar","graticule", etc in ImageOverlayViewmodel
        /// </summary>
        /// <param name="initialWidth_mm"></param>
        /// <param name="textToDisplay"></param>
        /// <param name="scaleBarWidth_mm"></param>
        public static void GetNearestLogicalUnitForScaleBar(double initialWidth_mm, out string textToDisplay, out double scaleBarWidth_mm)
        {
            // Below 1 µm, the bar uses the exact width shown to three decimals instead of a
            // rounded step.
            if (initialWidth_mm < 0.001)
            {
                textToDisplay = (initialWidth_mm * 1000.0).ToString("0.000") + "μm";
                scaleBarWidth_mm = initialWidth_mm;
            }
            else
            {
                string units = "μm";
                double magnitude = 1;
                int factor = 1;
                int multiplier = 1;

                // The width steps through a 1, 2, 5 pattern per decade in the current unit (1, 2,
                // 5, 10, 20, 50, …) until it reaches initialWidth. The result is the first such
                // value at or above it; e.g. 0.004 mm gives 5μm and 0.004 in scaleBarWidth_mm.
                while ((units == "μm" ? magnitude / 1000.0 : magnitude) < initialWidth_mm)
                {
                    magnitude += (multiplier * factor);
                    if (multiplier == 1)
                    {
                        multiplier = 3;
                    }
                    else if (multiplier == 3)
                    {
                        multiplier = 5;
                    }
                    else
                    {
                        multiplier = 1;
                        factor *= 10;
                        // At 1000 µm the unit switches to mm and the count restarts at 1. In mm
                        // the steps then continue without bound: 1, 2, 5, 10, 20, ….
                        if ((factor == 1000) && (units == "μm"))
                        {
                            factor = 1;
                            units = "mm";
                            magnitude = 1;
                        }

                        //Hopefully this never happens, unless scale is broken... In that case revisit this and hopefully will step up log to 10cm, 1m, 10km, 1Mm
                    }
                }

                scaleBarWidth_mm = units == "μm" ? magnitude / 1000.0 : magnitude;
                textToDisplay = magnitude + units;
            }
        }

        /// <summary>
        /// Returns a full path for a duplicate filename. 
        /// Duplicate filenames have _<#> suffixed at the end of the filename
        /// </summary>
        /// <param name="path">full path for the duplicate filename.</param>
        /// <returns>path that contains the new unique filename</returns>
        public static string GetNewPathForDuplicateFilename(string path)
        {
            string directoryPath = System.IO.Path.GetDirectoryName(path);
            string filenameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(path);
            string extension = System.IO.Path.GetExtension(path);

            // The first suffix tried is _2, because of the pre-increment. The loop keeps going
            // while that path exists, so the result names a file that does not exist yet.
            int duplicateFilenameSuffix = 1;
            string newFullPath = String.Empty;
            do
            {
                // A root path or null path gives a null directory. The method then returns an
                // empty string.
                if (directoryPath == null)
                {
                    break;
                }

                string newFilename = FormatWith("{0}_{1}{2}", filenameWithoutExtension, ++duplicateFilenameSuffix, extension);
                newFullPath = Path.Combine(directoryPath, newFilename);
            } while (File.Exists(newFullPath));

            return newFullPath;
        }

        /// <summary>
        /// Checks the remaining disk space
        /// </summary>
        /// <param name="slideFolderPathWithoutSlideName">path for the disk to check</param>
        /// <returns>amount of disk space free in bytes</returns>
        public static long GetRemainingDiskSpace(string slideFolderPathWithoutSlideName)
        {
            try
            {
                // The free space reported is for the current user, as with GetDiskFreeSpaceEx. Any
                // failure is rewrapped with the folder name in the message.
                DriveInfo dirInfoAtRoot = new DriveInfo(Directory.GetDirectoryRoot(slideFolderPathWithoutSlideName));

                return dirInfoAtRoot.AvailableFreeSpace;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Error querying remaining disk space on the disk containing folder '" + slideFolderPathWithoutSlideName + "': " + e.Message);
            }
        }

        /// <summary>
        /// Obtain the row and column data for objectives from the filename
        /// E.g., SAMPLE_02_03 returns column = 2 and row = 3 --> 2nd Column, 3rd Row
        /// </summary>
        /// <param name="filename">The filename to decompose</param>
        /// <param name="rowVal">Row Value</param>
        /// <param name="columnVal">Column Value</param>
        public static void GetRowColumnFromFilename(string filename, out int rowVal, out int columnVal)
        {
            rowVal = 0;
            columnVal = 0;

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
            if (fileNameWithoutExtension == null)
            {
                throw new ArgumentNullException(MethodBase.GetCurrentMethod().ToString(), "ERROR: Filename '" + filename + "' not found.");
            }

            // The name must have exactly three underscore-separated parts, as in NAME_col_row. The
            // second part is the column and the third is the row.
            string[] stringSubsetValues = fileNameWithoutExtension.Split('_');
            if (stringSubsetValues.Length != 3)
            {
                throw new FormatException(MethodBase.GetCurrentMethod() + "ERROR: Format of Filename '" + filename + "' is invalid.");
            }

            try
            {
                // int.Parse follows the current culture. Only FormatException is rewrapped; an
                // overflow propagates as OverflowException.
                columnVal = int.Parse(stringSubsetValues[1]);
            }
            catch (FormatException)
            {
                throw new ArgumentException(MethodBase.GetCurrentMethod() + "ERROR: Invalid column value '" + stringSubsetValues[1] + "'", "filename");
            }

            try
            {
                rowVal = int.Parse(stringSubsetValues[2]);
            }
            catch (FormatException)
            {
                throw new ArgumentException(MethodBase.GetCurrentMethod() + "ERROR: Invalid row value '" + stringSubsetValues[2] + "'", "filename");
            }
        }

        /// <summary>
        /// Scales the intentisty data for a single color channel.
        /// </summary>
        /// <param name="sourceBitmap"></param>
        /// <param name="scaler"></param>
        /// <param name="colorChannelIndex"></param>
        /// <returns></returns>
        public static unsafe byte[,] GetScaledIntensityDataPerColorChannel_expensive(Bitmap sourceBitmap, double scaler, int colorChannelIndex)
        {
            // Any format that is not 32 bpp ARGB is assumed to be 3 bytes per pixel.
            // colorChannelIndex is a byte offset in blue, green, red(, alpha) order.
            int bytesPerPixel = (sourceBitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb) ? 4 : 3;
            
            int width = sourceBitmap.Width;
            int height = sourceBitmap.Height;

            byte[,] result = new byte[height, width];
            
            var bitmapData = sourceBitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadWrite, sourceBitmap.PixelFormat);
            
            try
            {
                var scan0 = (byte*)bitmapData.Scan0.ToPointer();

                for (int i = 0; i < height; i++)
                {
                    int iStride = i * bitmapData.Stride;

                    for (int j = 0; j < width; j++)
                    {
                        double val = *(scan0 + iStride + j * bytesPerPixel + colorChannelIndex) * scaler;

                        //round before clamping
                        val = (float)Math.Round(val);

                        // bound value to between 0-255
                        val = Math.Min(val, 255);
                        val = Math.Max(val, 0);

                        //CAST to byte after rounding - directly casting a float to byte truncates to zero!
                        result[i, j] = (byte)val;
                    }
                }
            }
            finally
            {
                sourceBitmap.UnlockBits(bitmapData);
            }

            return result;
        }

        /// <summary>
        /// Gets a suffix to make the filename unique, e.g., (0006) for a filename that already has files with 0001-0005 suffices.
        /// </summary>
        /// <param name="filenameWithoutExtension"></param>
        /// <param name="extensionWithoutDot"></param>
        /// <param name="pathAtWhichAUniqueNameIsNeeded"></param>
        /// <returns></returns>
        public static string GetSuffixToMakeAUniqueFilename(string filenameWithoutExtension, string extensionWithoutDot, string pathAtWhichAUniqueNameIsNeeded)
        {
            //ATTN - this method unrealistically breaks when count > max int, i.e., numFiles > 4 billion

            int numFiles = 1;
            // Suffixes are zero-padded to four digits, starting at (0001). The first unused number
            // is returned, so a gap in the sequence is filled before higher numbers.
            while (File.Exists(Path.Combine(pathAtWhichAUniqueNameIsNeeded, filenameWithoutExtension + "(" + numFiles.ToString("0000") + (").") + extensionWithoutDot)))
            {
                numFiles++;
            }

            return string.Format("({0:0000})", numFiles);
        }

        /// <summary>
        /// Checks to see if the path given by folderPath has write access for the current user.
        /// </summary>
        /// <param name="folderPath">Root path to verify.</param>
        /// <returns></returns>
        public static bool HasWriteAccessToFolder(string folderPath)
        {
            // Code access permissions are all granted under full trust, so the folder itself is
            // asked: a file that is deleted when it is closed is created in it.
            try
            {
                using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a valid filename by replacing invalid file and path characters with a supplied character
        /// </summary>
        /// <param name="sourceString">String that is being checked for invalid chars</param>
        /// <param name="replacementCharacter">The replacement character for invalid chars</param>
        /// <returns></returns>
        public static string ToValidFilename(string sourceString, char replacementCharacter)
        {
            Verify.IsNotNullOrWhitespace(sourceString, "sourceString");

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sourceString = sourceString.Replace(c, replacementCharacter);
            }

            // Invalid path characters are a subset of invalid file name characters, so this second
            // pass changes nothing further.
            foreach (char c in Path.GetInvalidPathChars())
            {
                sourceString = sourceString.Replace(c, replacementCharacter);
            }

            return sourceString;
        }

        /// <summary>
        /// Checks filenames to ensure it does not have illegal chars in it
        /// </summary>
        /// <param name="fileNameToCheck">filename to be checked</param>
        /// <returns>true if filename is well-formed</returns>
        public static bool GetIsWellFormedFilename(string fileNameToCheck)
        {
            // Whitespace-only and null names are rejected before any other check.
            if (fileNameToCheck == null || fileNameToCheck.Trim() == String.Empty)
            {
                return false;
            }

            //Check for leading and ending whitespace
            if (fileNameToCheck.StartsWith(" ") || fileNameToCheck.EndsWith(" "))
            {
                return false;
            }

            //Check for illegal characters
            string allInvalidFileNameChars = new string(Path.GetInvalidFileNameChars());
            // Regex.Escape makes the characters safe to use inside the character class. For a name
            // that contains none of them, FileInfo makes the final check.
            Regex isIllegalFileNameRegex = new Regex("[" + Regex.Escape(allInvalidFileNameChars) + "]");

            if (isIllegalFileNameRegex.IsMatch(fileNameToCheck))
            {
                return false;
            }


            //FileInfo will check for everything else - will fail on new FileInfo(string)
            FileInfo fileInfoToTest = null;

            try
            {
                fileInfoToTest = new FileInfo(fileNameToCheck);
            }
            catch (ArgumentException){ }
            catch (PathTooLongException){ }
            catch (NotSupportedException){ }

            return fileInfoToTest != null;
        }

        /// <summary>
        /// Determines whether a full path is a valid windows path.
        /// </summary>
        /// <param name="pathToCheck">path to be checked</param>
        /// <returns>True, if the path is a valid windows path.</returns>
        public static bool GetIsWellFormedPath(string pathToCheck)
        {
            if (pathToCheck == null || pathToCheck.Trim() == String.Empty)
            {
                return false;
            }

            //Check for leading and ending whitespace
            string[] pathParts = pathToCheck.Split(Path.DirectorySeparatorChar);
            foreach (string pathPart in pathParts)
            {
                if (pathPart.StartsWith(" ") || pathPart.EndsWith(" "))
                {
                    return false;
                }
            }

            //Check for illegal characters
            string allInvalidPathChars = new string(Path.GetInvalidPathChars());
            var regex = new Regex("[" + Regex.Escape(allInvalidPathChars) + "]");

            if (regex.IsMatch(pathToCheck))
            {
                return false;
            }

            //FileInfo will check for everything else - will fail on new FileInfo(string)
            FileInfo fileInfoToTest = null;

            try
            {
                fileInfoToTest = new FileInfo(pathToCheck);
            }
            catch (ArgumentException){}
            catch (PathTooLongException){}
            catch (NotSupportedException){}

            return fileInfoToTest != null;
        }

        /// <summary>
        /// Normalizes the image data between the 0th percentile (black) and the 99.95 percentile (white)
        /// </summary>
        /// <param name="imageData">the unsigned 16 bit data that is to be normalized</param>
        /// <returns>the value that corresponds with the 99.95 percentile</returns>
        public static double NormalizeImageDataOnTheFly_expensive(double[,] imageData)
        {
            int imageHeight = imageData.GetLength(0);
            int imageWidth = imageData.GetLength(1);
            int histogramBinCount = (int)(Math.Pow(2, 16));
            int[] imageDataHistogram = new int[histogramBinCount];
            int numTotalPixels = 0;

            // Firstly, we generate a histogram of the image
            for (int row = 0; row < imageHeight; row++)
            {
                for (int col = 0; col < imageWidth; col++)
                {
                    // The cast truncates toward zero. The histogram has 2^16 bins, one for each
                    // unsigned 16-bit value.
                    imageDataHistogram[(ushort)imageData[row, col]]++;
                    numTotalPixels += 1;
                }
            }

            // Now calculate cutoff values  
            // Pixels beyond this count are cut off as being too intense to include in mapping to grayscale
            int pixelCountBelowPercentile = (int)(numTotalPixels * (1 - 0.0005f)); // This is how many pixels are below the 99.95 percentile       
            double maxSaturationValue = -1;
            int total = 0;

            for (int i = 0; i < imageDataHistogram.Length; i++) // Only the image histogram was generated previously and needs to be accessed here.
            {
                total += imageDataHistogram[i];
                // The cutoff is the first intensity whose cumulative count goes past that number.
                if (total > pixelCountBelowPercentile)
                {
                    maxSaturationValue = i;
                    break;
                }
            }

            // The following normalizes the image data between 0...1, with 1 being white (and greater numbers being blowout)    
            for (int row = 0; row < imageHeight; row++)
            {
                for (int col = 0; col < imageWidth; col++)
                {
                    // A cutoff of 0, as for an all-black image, divides by zero: zeros become NaN
                    // and positive values become infinity, which is then clamped to 1. If the loop
                    // found no cutoff, the -1 flips the sign of every value.
                    imageData[row, col] /= maxSaturationValue;
                    imageData[row, col] = Math.Min(imageData[row, col], 1.0);
                }
            }

            return maxSaturationValue;
        }

        /// <summary>
        /// Converts a Windows rect to a string.
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static string RectToString(Rect rect)
        {
            return string.Format("{0:0.0}, {1:0.0}, {2:0.0}, {3:0.0}", rect.Left, rect.Top, rect.Width, rect.Height);
        }

        /// <summary>
        /// Set or reset the file read-only property.
        /// IMPORTANT!: FileInfo has its own bug, where even though file is NOT read-only, you sometimes cannot write contents
        ///             to a new file with same file info object as the original (then it would not be read-only!)
        ///             Best-practices solution is to get a new FileInfo object for any writes and resets...
        /// </summary>
        public static void SetIsFileReadOnly(string filePath, bool isReadOnly)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                // ArgumentNullException takes the parameter name first, so the path itself goes
                // there and the text is the message.
                throw new ArgumentNullException(filePath, "Path cannot be empty.");
            }

            if (!File.Exists(filePath))
            {
                throw new ArgumentException("'" + filePath + "' does not exist.");
            }

            // A fresh FileInfo is used on every call, following the advice in the summary, and
            // setting IsReadOnly writes the attribute at once.
            new FileInfo(filePath) {IsReadOnly = isReadOnly};
        }

        public static bool GetIsFileReadOnly(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(filePath, "Path cannot be empty.");
            }

            if (!File.Exists(filePath))
            {
                throw new ArgumentException("'" + filePath + "' does not exist.");
            }

            return new FileInfo(filePath).IsReadOnly;
        }

        /// <summary>
        /// Converts an integer to a binary string.
        /// </summary>
        /// <param name="anyWholeNumber"></param>
        /// <param name="numberOfBits"></param>
        /// <returns></returns>
        public static string ToBinaryString(ulong anyWholeNumber, int numberOfBits)
        {
            string toReturn = string.Empty;

            for (int powerOf2 = 0; powerOf2 < numberOfBits; powerOf2++)
            {
                // Bits are prepended, so the most significant bit comes first; e.g. 5 with 4 bits
                // gives "0101". Bits beyond numberOfBits are dropped.
                toReturn = ((anyWholeNumber & (ulong)Math.Pow(2, powerOf2)) > 0 ? "1" : "0") + toReturn;
            }

            return toReturn;
        }

        /// <summary>
        /// Converts ushort to byte[] and interprets an bit depth appropriately
        /// </summary>
        /// <param name="colorImage"></param>
        /// <param name="imageBitDepth"></param>
        /// <returns></returns>
        public static Bitmap Ushort3DArrayToBitmapColorImage(ushort[][,] colorImage, int imageBitDepth)
        {
            //This causes an issue on interation 3 for very short colord tiff images.
            var systemPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            var imageWidth = colorImage[0].GetLength(1);
            var imageHeight = colorImage[0].GetLength(0);

            //Number of channels in a color image
            int bytesPerPixel = (systemPixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) ? 3 : 4;

            //This is a transformation from 16bit data (2^16) to 8bit data (2^8)
            int bitShift = imageBitDepth - 8;

            Bitmap bitmap = new Bitmap(imageWidth, imageHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            var rectangle = new Rectangle(0, 0, imageWidth, imageHeight);
            var bitmapData = bitmap.LockBits(rectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmap.PixelFormat);

            try
            {
                var pointerToImageData = bitmapData.Scan0;
                int totalBytes = bitmapData.Stride * imageHeight;

                //This is not fully change since Bitmap is not fully accessible through C#. NOT AT ALL GOOD
                byte[] bitmapBytes = new byte[totalBytes];

                int bitmapBytes_index = 0;
 
                // Only iterate through the Red, Green and Blue since these are the color channels for RGB display
                for (int rows = 0; rows < imageHeight; rows++)
                {
                    // each row starts at a stride boundary
                    bitmapBytes_index = rows * bitmapData.Stride;

                    for (int cols = 0; cols < imageWidth; cols++)
                    {
                        // In 24 bpp GDI+ memory, byte 0 is blue. Channel 0 is therefore shown as
                        // blue and channel 2 as red.
                        bitmapBytes[bitmapBytes_index] = (byte)((colorImage[0][rows, cols]) >> bitShift);
                        bitmapBytes[bitmapBytes_index + 1] = (byte)((colorImage[1][rows, cols]) >> bitShift);
                        bitmapBytes[bitmapBytes_index + 2] = (byte)((colorImage[2][rows, cols]) >> bitShift);
                        bitmapBytes_index += bytesPerPixel;
                    }
                }

                Marshal.Copy(bitmapBytes, 0, pointerToImageData, totalBytes);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }

        /// <summary>
        /// Wait for the file to be created.
        /// </summary>
        /// <param name="currentOriginalFilename"></param>
        /// <param name="waitTimeOut_seconds"></param>
        public static void WaitForFileExist(string currentOriginalFilename, int waitTimeOut_seconds)
        {
            int numberOfIterations_waitForFile = 0;

            while (!File.Exists(currentOriginalFilename))
            {
                // The file is polled every 100 ms, so the timeout in seconds times 10 gives the
                // number of polls; e.g. 10 seconds allows 100 polls.
                Thread.Sleep(100);
                numberOfIterations_waitForFile++;

                if (numberOfIterations_waitForFile > waitTimeOut_seconds * 10)
                {
                    throw new TimeoutException(string.Format("Timeout after {0} seconds waiting for image '{1}'.", waitTimeOut_seconds, currentOriginalFilename));
                }
            }
        }

        public static void WriteBitmapSource(BitmapSource bitmapSource, BitmapEncoder bitmapEncoder, string outputPathAndFilename)
        {
            using (var fs = new FileStream(outputPathAndFilename, FileMode.Create))
            {
                // The frame is added to the encoder the caller passes in. Reusing that encoder for
                // another call would fail, because a BitmapEncoder can only be saved once.
                bitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                bitmapEncoder.Save(fs);
            }
        }

        /// <summary>
        /// Returns the first item found in the collection that satisfies the target condition.
        /// </summary>
        /// <typeparam name="T">Type of the item to search for.</typeparam>
        /// <param name="collection">Collection to search.</param>
        /// <param name="collectionName">Name of the collection to search. This is strictly used to provide more 
        /// description in error messages.</param>
        /// <param name="predicateFunc">Anonymous predicate function to identify the object to return.</param>
        /// <param name="targetDescription">String description of the target object. This is strictly used to provide more 
        /// description in error messages.</param>
        public static T GetFirstItem<T>(IEnumerable<T> collection, string collectionName, Func<T, bool> predicateFunc,
                                        string targetDescription)
        {
            try
            {
                // No match or an empty collection makes First throw. That is rethrown with the
                // collection and target named; the original stack is not kept as an inner
                // exception.
                return collection.First(predicateFunc);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Error searching collection '{0}' of type '{1}' for " +
                                                                  "target condition '{2}': {3}", collectionName, typeof (T),
                    targetDescription, ex.Message));
            }
        }
        
        /// <summary>
        /// Calculates the mean, standard deviation, maximum and minimum light intensities of the camera data histogram,
        /// where each index in the histogram returns the count of pixels with that intensity value.
        /// </summary>
        /// <param name="minimumBinNumber"> minimum brightness intensity will be based on bins with pixel intensity values of this amount or greater. This effectively filters any noise.</param>
        /// <param name="maximumBinNumber">maximum bin number is based on the bit depth of the camera, for 12-bit cameras, this value is 4096</param>
        /// <param name="realHistogramData">Histogram in which each index corresponds to a pixel intensity value, and the actual value corresponds to the number of pixels with that intensity value.</param>
        /// <param name="histogramMean">x-validation calculted mean of the camera histogram data, used for validation in unit testing.</param>
        /// <param name="histogramStandardDeviation">Standard deviation calculated from the mean, used for figuring out what a reasonable range of intensities should be for cameras/light sources.</param>
        /// <param name="maximumLightIntensity">the highest intensity value recorded in the camera data histogram</param>
        /// <param name="minimumLightIntensity">the lowset intensity value recorded in the camera data histogram</param>
        /// <param name="histogramMaximumBinCount">the value of the highest pixel intensity count that occurs in the camera histogram, used for display purposes.</param>
        public static void CalculateHistogramMetrics(int minimumBinNumber, int maximumBinNumber, int[][] realHistogramData, out double[] histogramMean,
                                                     out double[] histogramStandardDeviation, out int[] maximumLightIntensity,
                                                     out int[] minimumLightIntensity, out int histogramMaximumBinCount)
        {
            Verify.IsNotNull(realHistogramData, "realHistogramData");

            double[] numerator = new double[realHistogramData.Length];
            double[] squaredNumerator = new double[realHistogramData.Length];
            double[] denominator = new double[realHistogramData.Length];

            histogramMean = new double[realHistogramData.Length];
            double[] histogramMeanOfSquares = new double[realHistogramData.Length];
            histogramStandardDeviation = new double[realHistogramData.Length]; // Standard Deviation of a histogram

            // The min and max arrays are fixed at three entries, so at most three channels are
            // supported. Any more index out of range.
            maximumLightIntensity = new[] { -1, -1, -1 };
            minimumLightIntensity = new[] { -1, -1, -1 };
            histogramMaximumBinCount = 0;

            for (int hInd = 0; hInd < realHistogramData.Length; hInd++)
            {
                // Both bin limits are inclusive, so maximumBinNumber must be the index of the last
                // bin, for example 4095 for 12 bits, not the bin count.
                for (int bin = minimumBinNumber; bin <= maximumBinNumber; bin++)
                {
                    numerator[hInd] += realHistogramData[hInd][bin] > 0 ? ((double)bin * realHistogramData[hInd][bin]) : 0;
                    // The cast to long is done before multiplying, so bin*bin*count cannot
                    // overflow int for high bins.
                    squaredNumerator[hInd] += (((long)bin) * bin * realHistogramData[hInd][bin]);
                    denominator[hInd] += realHistogramData[hInd][bin];

                    if (realHistogramData[hInd][bin] > 0)
                    {
                        maximumLightIntensity[hInd] = bin;
                    }
                    // Bins are visited in ascending order, so the first non-empty bin gives the
                    // minimum and the last gives the maximum. Both stay -1 when every bin in range
                    // is empty.
                    if ((minimumLightIntensity[hInd] == -1) && realHistogramData[hInd][bin] > 0)
                    {
                        minimumLightIntensity[hInd] = bin;
                    }

                    if (realHistogramData[hInd][bin] > histogramMaximumBinCount)
                        histogramMaximumBinCount = realHistogramData[hInd][bin];
                }

                //Mean of histogram = first moment
                histogramMean[hInd] = numerator[hInd] / denominator[hInd];

                //Mean of squares = second moment
                histogramMeanOfSquares[hInd] = squaredNumerator[hInd] / denominator[hInd];

                //Mean of squares - Mean^2
                histogramStandardDeviation[hInd] = Math.Sqrt(histogramMeanOfSquares[hInd] - (histogramMean[hInd] * histogramMean[hInd]));

                // Rounding can make the variance slightly negative, and Sqrt then returns NaN. NaN
                // from an empty range is also mapped to 0 here, but the mean stays NaN.
                histogramStandardDeviation[hInd] = double.IsNaN(histogramStandardDeviation[hInd]) ? 0 : histogramStandardDeviation[hInd];
            }
        }

        public const double DoubleEpsilon = 1e-8;

        public static bool IsEqualWithinEpsilon(Rect rect1, Rect rect2)
        {
            // Every field is compared by absolute difference. The epsilon is absolute, not
            // relative to the size of the rect.
            return Math.Abs(rect1.X - rect2.X) < DoubleEpsilon
                   && Math.Abs(rect1.Y - rect2.Y) < DoubleEpsilon
                   && Math.Abs(rect1.Width - rect2.Width) < DoubleEpsilon
                   && Math.Abs(rect1.Height - rect2.Height) < DoubleEpsilon;
        }

        #endregion Methods 

        #region Interface Pinvoke Stubs

        /// <summary>
        /// Required by the Bitmap Source code
        /// DLL Wrapper to give interface access to MS windows.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        [DllImport("gdi32")]
        static extern int DeleteObject(IntPtr o);

        #endregion Interface Pinvoke Stubs
    }

    #endregion
}
