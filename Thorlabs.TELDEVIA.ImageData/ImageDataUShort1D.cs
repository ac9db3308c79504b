using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.ImageDataInterfaces;

namespace Thorlabs.TELDEVIA.ImageData
{
    /// <summary>
    /// Structure to hold mono or BGR image data.
    /// </summary>
    public class ImageDataUShort1D : IImageDataUShort1D, IImageData
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ImageDataUShort1D(ushort[] imageData_monoOrBGR, int width_pixels, int height_pixels, int bitDepth, ImageDataFormat imageDataFormat)
        {
            // Only null is rejected. The array length is not checked against width, height or
            // channels here, so a mismatch only shows up when the data is read.
            Verify.IsNotNull(imageData_monoOrBGR, nameof(imageData_monoOrBGR)); //imageData_monoOrBGR can be an empty array

            BitDepth = bitDepth;
            Width_pixels = width_pixels;
            Height_pixels = height_pixels;
            ImageData_monoOrBGR = imageData_monoOrBGR;
            ImageDataFormat = imageDataFormat;
            // Every format other than MonoChrome is treated as three-channel BGR.
            NumberOfChannels = (imageDataFormat == ImageDataFormat.MonoChrome) ? 1 : 3;
        }

        /// <summary>
        /// Bit depth.
        /// </summary>
        public int BitDepth { get; }

        /// <summary>
        /// Height of the image in pixels.
        /// </summary>
        public int Height_pixels { get; }

        /// <summary>
        /// Image data array.
        /// </summary>
        public ushort[] ImageData_monoOrBGR { get; }

        /// <summary>
        /// Values passed to the constructor.
        /// </summary>
        public ImageDataFormat ImageDataFormat { get; }

        /// <summary>
        /// Gets the ushort value located at the specified row, column, and channel.
        /// </summary>
        /// <param name="row">The row (vertical or y-axis).</param>
        /// <param name="column">The column (horizontal or x-axis).</param>
        /// <param name="channelIndex">The channel index (0 = Blue, 1 = Green, 2 = Red).</param>
        /// <returns>The value at the specified channel.</returns>
        public ushort this[int row, int column, int channelIndex]
        {
            get
            {
                // The data is interleaved row by row, with NumberOfChannels values per pixel. For
                // example, with width 10 and 3 channels, row 2, column 3, channel 1 reads index
                // 2*10*3 + 3*3 + 1 = 70. Indices are not checked here, so out-of-range values
                // surface as array exceptions.
                return this.ImageData_monoOrBGR[row * this.Width_pixels * this.NumberOfChannels + column * this.NumberOfChannels + channelIndex];
            }
        }

        /// <summary>
        /// Gets the ushort value located at the specified row and column.
        /// For multi-channel images the channel values will be combined in a weighted fashion and returned as value.
        /// </summary>
        /// <param name="row">The row (vertical or y-axis).</param>
        /// <param name="column">The column (horizontal or x-axis).</param>
        /// <returns>The value at the specified location.</returns>
        /// <remarks>For multi-channel images the channel values will be combined in a weighted fashion and returned as value.</remarks>
        public ushort this[int row, int column]
        {
            get
            {
                if (NumberOfChannels == 1)
                {
                    // The mono layout has one value per pixel, so the index is row * width +
                    // column.
                    return ImageData_monoOrBGR[row * Width_pixels + column];
                }

                // Grey value weights red 0.3, green 0.6 and blue 0.1 (BGR offsets 2, 1, 0). The
                // weights add to 1, so the result stays inside the ushort range. For example
                // B=100, G=200, R=300 gives 0.3*300 + 0.6*200 + 0.1*100 =
                // 90+120+10 = 220. The cast truncates, so 220.9 would become 220.
                return (ushort)(0.3 * ImageData_monoOrBGR[row * Width_pixels * NumberOfChannels + column * NumberOfChannels + 2] +
                                0.6 * ImageData_monoOrBGR[row * Width_pixels * NumberOfChannels + column * NumberOfChannels + 1] +
                                0.1 * ImageData_monoOrBGR[row * Width_pixels * NumberOfChannels + column * NumberOfChannels + 0]);
            }
        }

        /// <summary>
        /// Number of channels.
        /// </summary>
        public int NumberOfChannels { get; }

        /// <summary>
        /// Width of the image in pixels.
        /// </summary>
        public int Width_pixels { get; }

        /// <summary>
        /// Creates a new Bitmap from the camera image data using Format24bppRgb pixel format.
        /// </summary>
        /// <returns>New Bitmap from the camera image data.</returns>
        public Bitmap ToBitmap_Format24bppRgb()
        {
            int width_pixels = this.Width_pixels;
            int height_pixels = this.Height_pixels;
            int numberOfChannels = this.NumberOfChannels;
            // Each value is shifted down so that its top 8 bits remain. For example, BitDepth 12
            // gives a shift of 4, and 4095 >> 4 = 255.
            int numberOfBits_rightShift = this.BitDepth - 8;

            Bitmap bitmap = new Bitmap(width_pixels, height_pixels, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, width_pixels, height_pixels);
            BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, bitmap.PixelFormat);
            try
            {
                // Get the address of the first line.
                System.IntPtr ptr_firstLine = bitmapData.Scan0;

                // Declare an array to hold the bytes of the bitmap.
                // This code is specific to a bit map with 24 bits per pixels.
                var bitmapStride = bitmapData.Stride;
                // GDI+ pads each row to a multiple of 4 bytes. For example, width 5 gives 15 pixel
                // bytes but a stride of 16. So the buffer covers stride * height, and each row
                // restarts at y * stride rather than following on from the last pixel.
                var numberOfBytes = (bitmapStride * height_pixels);
                byte[] bitmapBytes = new byte[numberOfBytes];

                ushort[] sourceValues = this.ImageData_monoOrBGR;
                int srcIndex = 0;

                if (numberOfChannels == 3) // Color
                {
                    for (int y = 0; y < height_pixels; ++y)
                    {
                        int destIndex = y * bitmapStride;
                        for (int x = 0; x < width_pixels; ++x)
                        {
                            // Format24bppRgb is laid out in memory as blue, green, red, so the BGR
                            // source channels copy across in the same order.
                            bitmapBytes[destIndex + 0] = (byte)(sourceValues[srcIndex + 0] >> numberOfBits_rightShift);
                            bitmapBytes[destIndex + 1] = (byte)(sourceValues[srcIndex + 1] >> numberOfBits_rightShift);
                            bitmapBytes[destIndex + 2] = (byte)(sourceValues[srcIndex + 2] >> numberOfBits_rightShift);

                            destIndex += 3;
                            srcIndex += 3;
                        }
                    }
                }
                else // Mono
                {
                    for (int y = 0; y < height_pixels; ++y)
                    {
                        int destIndex = y * bitmapStride;
                        for (int x = 0; x < width_pixels; ++x)
                        {
                            // A mono pixel is written to all three bytes, which shows as grey.
                            byte b = (byte)(sourceValues[srcIndex] >> numberOfBits_rightShift);

                            // Make all three rgb bytes the same
                            bitmapBytes[destIndex + 0] = b;
                            bitmapBytes[destIndex + 1] = b;
                            bitmapBytes[destIndex + 2] = b;

                            destIndex += 3;
                            srcIndex++;
                        }
                    }
                }

                // The whole buffer, padding included, is copied in one call while the bits are
                // locked.
                Marshal.Copy(bitmapBytes, 0, ptr_firstLine, numberOfBytes);
            }
            finally
            {
                // The bitmap must be unlocked even if the copy throws, otherwise it cannot be used
                // or drawn afterwards.
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }
        /// <summary>
        /// Saves the current image into a TIFF
        /// </summary>
        /// <param name="filePath">The string value of the file path that you want to save the TIFF file to.</param>
        /// <param name="bitsPerPixel">The bits per pixel - should be 8, 16 or 48 bpp.</param>
        public void ToTiff(string filePath, int bitsPerPixel)
        {
            BitmapSource src;
            // Only exactly 8 selects the 8-bit Bgr24 output. Any other value, including 48, takes
            // the path that uses BitDepth.
            if (bitsPerPixel == 8)
            {
                src = ToBitmapSource_FormatBgr24();
            }
            else
            {
                src = ToBitmapSource_FormatRgb48OrGray16();
            }

            // FileMode.Create overwrites an existing file at filePath.
            using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
            {
                TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(src));
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Create BitmapSource containing image pixel data. Intended to be used as display images or when saving as TIF files.
        /// Creates BitmapSource with pixel format Bgr24.
        /// </summary>
        /// <returns>On success returns BitmapSource that represents image data as pixel format Bgr24, otherwise default(BitmapSource).</returns>
        public BitmapSource ToBitmapSource_FormatBgr24()
        {
            return ToBitmapSource_internal(8);
        }

        /// <summary>
        /// Create BitmapSource containing image pixel data. Intended to be used for calculations that require pixel data in 16 bpp format.
        /// Creates BitmapSource with pixel format Rgb48 or Gray16 depending on this.NumberOfChannels (3, 1 respectively).
        /// </summary>
        /// <returns>On success returns BitmapSource that represents image data as pixel format Rgb48 or Gray16, otherwise default(BitmapSource).</returns>
        public BitmapSource ToBitmapSource_FormatRgb48OrGray16()
        {
            return ToBitmapSource_internal(BitDepth);
        }



        public override string ToString()
        {
            return string.Format("{0}: {1}={2}, {3}={4}, {5}={6}, {7}={8}, {9}={10} (length)",
            nameof(IImageDataUShort1D),
            nameof(Width_pixels), Width_pixels, nameof(Height_pixels), Height_pixels, nameof(BitDepth), BitDepth, nameof(NumberOfChannels), NumberOfChannels,
            nameof(ImageData_monoOrBGR), ImageData_monoOrBGR.Length);
        }

        #region Private Methods

        private BitmapSource ToBitmapSource_internal(int targetBitDepth)
        {
            System.Windows.Media.PixelFormat pixelFormat;
            if (targetBitDepth > 8)
            {
                if (NumberOfChannels == 1)
                {
                    pixelFormat = PixelFormats.Gray16;
                }
                else
                {
                    pixelFormat = PixelFormats.Rgb48;
                }
            }
            else
            {
                pixelFormat = PixelFormats.Bgr24;
            }

            // Rounds bits up to whole bytes. Gray16 gives 2, Bgr24 gives 3 and Rgb48 gives 6. This
            // is used as bytes per pixel for the stride below.
            int bytesPerPixel = (pixelFormat.BitsPerPixel + 7) / 8; // 2, 3 or 6

            BitmapSource src;
            // Bgr24 takes bytes, so 8-bit output is always converted, with no shift from an 8-bit
            // source.
            if (targetBitDepth == 8)
            {
                int rightShift = BitDepth - targetBitDepth;

                // Transform the array data to match the target bit depth
                ushort[] originalArray = ImageData_monoOrBGR;
                // The output always holds three bytes per pixel, because Bgr24 is used for both
                // mono and colour input.
                int targetPixelCount = Height_pixels * Width_pixels;
                byte[] pixelData = new byte[targetPixelCount * 3];
                if (NumberOfChannels == 3)
                {
                    // Colour data already holds three values per pixel in BGR order, so the
                    // indices map one to one onto the Bgr24 bytes.
                    for (int i = 0; i < originalArray.Length; ++i)
                    {
                        pixelData[i] = (byte)(originalArray[i] >> rightShift);
                    }
                }
                else
                {
                    int destIdx = 0;
                    for (int i = 0; i < targetPixelCount; ++i)
                    {
                        byte val = (byte)(originalArray[i] >> rightShift);
                        pixelData[destIdx + 0] = val;
                        pixelData[destIdx + 1] = val;
                        pixelData[destIdx + 2] = val;
                        destIdx += 3;
                    }
                }
                // The stride is width * 3 with no padding. BitmapSource.Create accepts any stride
                // that covers a full row.
                src = BitmapSource.Create(Width_pixels, Height_pixels, 96.0, 96.0, pixelFormat, null, pixelData, Width_pixels * bytesPerPixel);
            }
            else
            {
                // Rgb48 takes red first, so the blue and red values of each BGR pixel trade places;
                // mono data is passed as it is. The stride is width * bytesPerPixel, the number of
                // bytes per row.
                ushort[] pixels = ImageData_monoOrBGR;
                if (NumberOfChannels == 3)
                {
                    pixels = (ushort[])ImageData_monoOrBGR.Clone();
                    for (int i = 0; i + 2 < pixels.Length; i += 3)
                    {
                        pixels[i] = ImageData_monoOrBGR[i + 2];
                        pixels[i + 2] = ImageData_monoOrBGR[i];
                    }
                }
                src = BitmapSource.Create(Width_pixels, Height_pixels, 96.0, 96.0, pixelFormat, null, pixels, Width_pixels * bytesPerPixel);
            }

            return src;
        }

        #endregion
    }
}
