using System;
using System.Drawing;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Thorlabs.TELDEVIA.ImageData;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class ImageDataTests
    {
        /// <summary>
        /// Drops the alpha byte so only RGB is compared.
        /// </summary>
        private static int Rgb(Bitmap bitmap, int x, int y) => bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF;

        [Fact]
        public void ImageDataUShort1D_ReadsPixelsAndMakes24BitBitmaps()
        {
            // Mono, 3x2, 12 bits: the bitmap keeps the top 8 bits, grey, rows at a padded stride.
            var mono = new ImageDataUShort1D(new ushort[] { 0, 16, 4095, 32, 64, 160 }, 3, 2, 12, ImageDataFormat.MonoChrome);
            Assert.Equal(1, mono.NumberOfChannels);
            // The indexer is [row, column]: [1, 2] is element 1 * 3 + 2 = 5.
            Assert.Equal(160, mono[1, 2]);
            Assert.Equal(16, mono[0, 1, 0]);
            using (var bitmap = mono.ToBitmap_Format24bppRgb())
            {
                Assert.Equal(new Size(3, 2), bitmap.Size);
                Assert.Equal(0xFFFFFF, Rgb(bitmap, 2, 0));
                // 12 bits shift right by 4: 4095 gives 255 and 160 gives 10.
                Assert.Equal(0x0A0A0A, Rgb(bitmap, 2, 1));
            }

            // BGR, 2x2: the grey value weighs red 0.3, green 0.6, blue 0.1, truncated.
            ushort[] bgr = { 100, 200, 305, 4095, 0, 16, 0, 0, 0, 16, 32, 48 };
            var colour = new ImageDataUShort1D(bgr, 2, 2, 12, ImageDataFormat.Bgr24);
            Assert.Equal(3, colour.NumberOfChannels);
            Assert.Equal(221, colour[0, 0]); // 91.5 + 120 + 10
            Assert.Equal(414, colour[0, 1]); // 4.8 + 0 + 409.5
            Assert.Equal(35, colour[1, 1]);  // 14.4 + 19.2 + 1.6
            Assert.Equal(305, colour[0, 0, 2]);
            Assert.Equal(16, colour[1, 1, 0]);
            using (var bitmap = colour.ToBitmap_Format24bppRgb())
            {
                // Each channel shifts right by 4: R 305 gives 0x13, G 200 gives 0x0C, B 100 gives
                // 0x06.
                Assert.Equal(0x130C06, Rgb(bitmap, 0, 0));
                Assert.Equal(0x0100FF, Rgb(bitmap, 1, 0));
                Assert.Equal(0x030201, Rgb(bitmap, 1, 1));
            }

            Assert.Throws<ArgumentNullException>(() => new ImageDataUShort1D(null, 1, 1, 8, ImageDataFormat.MonoChrome));
        }
    }
}
