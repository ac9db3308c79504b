using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Thorlabs.TELDEVIA.Core
{
    public static class DoubleArrayToImage
    {
        public enum ColorMaps
        {
            Gray,
            Hot,
            Jet
        };

        /// <summary>
        /// converts two dimensional double image to a Bitmap
        /// </summary>
        public static Bitmap DoubleArrayToBitImage(double[,] imageData, double colorLimitsLow, double colorLimitsHigh, ColorMaps cMap)
        {
            // Equal limits would divide by zero in the scaling below.
            if (colorLimitsLow >= colorLimitsHigh)
            {
                throw new GeneralException("Error in colorLimits", "");
            }

            // The 256-entry palette is rebuilt on every call.
            var colorIndex = GetColorIndex(cMap);

            //get pixel width and height of image
            var imageDataHeight = imageData.GetLength(0);
            var imageDataWidth = imageData.GetLength(1);

            //map data values to pixel color and set bitmap pixel values
            var bitmap = new Bitmap(imageDataWidth, imageDataHeight);
            // Dimension 0 is rows (y) and dimension 1 is columns (x), so SetPixel below takes j
            // before i.
            for (var i = 0; i < imageDataHeight; i++)
            {
                for (var j = 0; j < imageDataWidth; j++)
                {
                    // Maps low..high linearly onto palette indices 0..255, clamping values
                    // outside. With low 0 and high 1000, a value of 500 gives 127.5, which
                    // truncates to index 127.
                    var val = (imageData[i, j] - colorLimitsLow) / (colorLimitsHigh - colorLimitsLow) * 255.0;
                    if (val < 0.0)
                    {
                        val = 0.0;
                    }
                    else if (val > 255.0)
                    {
                        val = 255.0;
                    }
                    bitmap.SetPixel(j, i, colorIndex[(int)val]);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// converts two dimensional double image to a BitmapSource
        /// </summary>
        public static BitmapSource DoubleArrayToBitmapSource(double[,] imageData, double colorLimitsLow, double colorLimitsHigh, ColorMaps cMap)
        {
            using (var bitmap = DoubleArrayToBitImage(imageData, colorLimitsLow, colorLimitsHigh, cMap))
            {
                return ConvertBitmap(bitmap);
            }
        }

        #region private functions

        /// <summary>
        /// Returns a 256 index array of color values for the gray, hot or jet palette color maps
        /// </summary>
        private static Color[] GetColorIndex(ColorMaps cMap)
        {
            var colorIndex = new Color[256];
            for (var i = 0; i < 256; i++)
            {
                int red;
                int blue;
                int green;
                switch (cMap)
                {
                    case ColorMaps.Gray:
                        red = i;
                        green = i;
                        blue = i;
                        break;

                    case ColorMaps.Jet:
                        // Each channel is the same trapezoid shifted by 64. Index 0 is (0,0,127),
                        // index 128 is (127,255,127) and index 255 is (131,0,0).
                        red = (int)JetBaseColor(i - 64);
                        green = (int)JetBaseColor(i);
                        blue = (int)JetBaseColor(i + 64);
                        break;

                    case ColorMaps.Hot:
                        // Red ramps over 0..96 and green over 96..192. Blue starts at 192 at 1.5
                        // times the rate, so index 255 gives blue 249, not 255.
                        red = (int)HotBaseColor(i);
                        green = (int)HotBaseColor(i - 96);
                        blue = (int)HotBaseColor((int)((i - 192) * 1.5));
                        break;

                    default:
                        // An unknown map value yields an all-black palette.
                        colorIndex[i] = Color.Black;
                        continue;
                }

                colorIndex[i] = Color.FromArgb(red, green, blue);
            }

            return colorIndex;
        }

        /// <summary>
        /// Linear interpolation function
        /// </summary>
        private static double Interpolate(double val, double y0, double x0, double y1, double x1)
        {
            // The argument order is value, y at x0, x0, y at x1, x1, with y before x in each pair.
            return (val - x0) * (y1 - y0) / (x1 - x0) + y0;
        }

        /// <summary>
        /// Get a color value from the Jet color map
        /// </summary>
        private static double JetBaseColor(int pixelIndex)
        {
            // Trapezoid: 0 up to 32, rising to 255 at 96, flat to 160, then falling to 0 at 224.
            if (pixelIndex <= 32)
            {
                return 0;
            }
            if (pixelIndex <= 96)
            {
                return Interpolate(pixelIndex, 0.0, 32.0, 255.0, 96.0);
            }
            if (pixelIndex <= 160)
            {
                return 255;
            }
            if (pixelIndex <= 224)
            {
                return Interpolate(pixelIndex, 255.0, 160.0, 0.0, 224.0);
            }
            return 0;
        }

        /// <summary>
        /// Get a color value from the Hot color map
        /// </summary>
        private static double HotBaseColor(int pixelIndex)
        {
            if (pixelIndex <= 0)
            {
                return 0;
            }
            if (pixelIndex <= 96)
            {
                return Interpolate(pixelIndex, 0.0, 0.0, 255.0, 96.0);
            }
            return 255;
        }

        /// <summary>
        /// Converts a Bitmap image to BitmapSource
        /// </summary>
        private static BitmapSource ConvertBitmap(Bitmap source)
        {
            // GetHbitmap creates a GDI object the garbage collector does not free. The finally
            // block deletes it even when the conversion throws.
            var hBitmap = source.GetHbitmap();
            try
            {
                // The returned source holds its own copy of the pixels, so deleting the handle
                // afterwards is allowed.
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #endregion
    }
}
