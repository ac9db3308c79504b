/*
 * Checks the demosaicker on a small synthetic image. A 6x4 mosaic of a uniform scene is built for
 * a given colour-filter phase and image origin, then demosaicked into BGR and compared with the
 * scene colour at every pixel. Further tests check that null buffers, an out-of-range phase and
 * use after Dispose are refused with specific exception types.
 */
using System;
using System.Linq;
using Thorlabs.TELDEVIA.ColorInterfaces;
using Thorlabs.TELDEVIA.Demosaicker;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class DemosaickerTests
    {
        private const int W = 6, H = 4;
        // 2x2 colour block of the full sensor per phase, row by row.
        private static readonly string[] Blocks = { "RGGB", "GRBG", "GBRG", "BGGR" };

        // A uniform scene (red 1000, green 2000, blue 3000) seen through the mosaic of an image at the origin.
        private static ushort[] Mosaic(ColorFilterArrayPhase phase, int xOrigin, int yOrigin)
        {
            var mosaic = new ushort[W * H];
            // Each pixel keeps one channel: the phase's numeric value picks a block, the pixel's
            // sensor parity picks a letter, and that letter's index in " RGB" times 1000 gives the
            // value. For example, with block RGGB and xOrigin 1, pixel (0,0) uses index 0*2+1,
            // letter G, so it holds 2000.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    mosaic[y * W + x] = (ushort)(1000 * (" RGB".IndexOf(Blocks[(int)phase][((y + yOrigin) & 1) * 2 + ((x + xOrigin) & 1)])));
            return mosaic;
        }

        private static ushort[] Demosaic(Demosaicker.Demosaicker d, ColorFilterArrayPhase phase, int xOrigin, int yOrigin, ushort[] mosaic)
        {
            var bgr = new ushort[3 * W * H];
            // The output holds three values per pixel in blue, green, red order, so the expected
            // pixel is 3000, 2000, 1000; at bit depth 12 the largest value, 3000, stays below
            // 4095.
            d.Demosaic(W, H, xOrigin, yOrigin, phase, ColorFormat.BGRPixel, ColorSensorType.Bayer, 12, mosaic, bgr);
            return bgr;
        }

        [Theory]
        [InlineData(ColorFilterArrayPhase.BayerRedPhase, 0, 0)]
        [InlineData(ColorFilterArrayPhase.BayerGreenLeftRedPhase, 0, 0)]
        [InlineData(ColorFilterArrayPhase.BayerGreenRightBluePhase, 0, 0)]
        [InlineData(ColorFilterArrayPhase.BayerBluePhase, 0, 0)]
        [InlineData(ColorFilterArrayPhase.BayerRedPhase, 1, 0)]
        [InlineData(ColorFilterArrayPhase.BayerGreenRightBluePhase, 1, 1)]
        public void Demosaic_UniformScene_GivesItsColourEverywhere(ColorFilterArrayPhase phase, int xOrigin, int yOrigin)
        {
            var expected = Enumerable.Repeat(new ushort[] { 3000, 2000, 1000 }, W * H).SelectMany(p => p).ToArray();
            var mosaic = Mosaic(phase, xOrigin, yOrigin);
            using (var d = new Demosaicker.Demosaicker())
            {
                Assert.Equal(expected, Demosaic(d, phase, xOrigin, yOrigin, mosaic));
                // Reading the same mosaic as if it started at (0,0) must give a different result,
                // which shows that a non-zero origin shifts the filter pattern rather than being
                // ignored.
                if (xOrigin != 0 || yOrigin != 0)
                    Assert.NotEqual(expected, Demosaic(d, phase, 0, 0, mosaic));
            }
        }

        [Fact]
        public void Demosaic_NullBuffers_AreRefused()
        {
            using (var d = new Demosaicker.Demosaicker())
            {
                var phase = ColorFilterArrayPhase.BayerRedPhase;
                // The parameter name must match the null argument, so each buffer is reported on
                // its own.
                Assert.Equal("singleChannelMosaicPatternInputData", Assert.Throws<ArgumentNullException>(() => d.Demosaic(W, H, 0, 0, phase, ColorFormat.BGRPixel, ColorSensorType.Bayer, 12, null, new ushort[3 * W * H])).ParamName);
                Assert.Equal("outputBuffer", Assert.Throws<ArgumentNullException>(() => d.Demosaic(W, H, 0, 0, phase, ColorFormat.BGRPixel, ColorSensorType.Bayer, 12, new ushort[W * H], null)).ParamName);
            }
        }

        [Fact]
        public void Demosaic_NativeError_BecomesInvalidOperationWithCode()
        {
            using (var d = new Demosaicker.Demosaicker())
            {
                // Phase value 7 is outside the four defined phases, so the call fails; it must
                // fail as InvalidOperationException with the returned code in its message.
                var ex = Assert.Throws<InvalidOperationException>(() => Demosaic(d, (ColorFilterArrayPhase)7, 0, 0, new ushort[W * H]));
                Assert.Contains("Error Code 2", ex.Message);
            }
        }

        [Fact]
        public void Demosaic_AfterDispose_IsRefused()
        {
            var d = new Demosaicker.Demosaicker();
            d.Dispose();
            // Assert.Throws needs the exact type, so a disposed instance must throw
            // InvalidOperationException itself, not a subclass.
            Assert.Throws<InvalidOperationException>(() => Demosaic(d, ColorFilterArrayPhase.BayerRedPhase, 0, 0, new ushort[W * H]));
        }
    }
}
