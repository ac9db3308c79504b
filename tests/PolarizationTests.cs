using System;
using System.Linq;
using Thorlabs.TELDEVIA.PolarizationInterfaces;
using Thorlabs.TELDEVIA.PolarizationProcessor;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class PolarizationTests
    {
        private const int W = 6, H = 4, BitDepth = 12;
        /// <summary>
        /// Full scale of every output image, independent of BitDepth.
        /// </summary>
        private const ushort MaxValue = 1000;
        // 2x2 polarizer block (degrees) of the full sensor per PolarPhase, row by row.
        private static readonly int[][] Blocks = { new[] { 0, 135, 45, 90 }, new[] { 45, 90, 0, 135 }, new[] { 90, 45, 135, 0 }, new[] { 135, 0, 90, 45 } };

        // Light of total intensity s0, linear degree and angle, per pixel by Malus' law.
        private static ushort[] Frame(PolarPhase phase, int xOrigin, int yOrigin, double s0, double degree, double angle)
        {
            var frame = new ushort[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The block cell comes from the pixel's sensor position. An odd origin
                    // therefore selects a different polarizer angle for the same frame index.
                    double theta = Blocks[(int)phase][((y + yOrigin) & 1) * 2 + ((x + xOrigin) & 1)];
                    // With s0 of 4000, every value stays within the 12-bit maximum of 4095.
                    frame[y * W + x] = (ushort)Math.Round(s0 / 2 * (1 + degree * Math.Cos(2 * (theta - angle) * Math.PI / 180)));
                }
            return frame;
        }

        private static void AssertAll(double expected, ushort[] actual)
        {
            // The margin of 2 absorbs rounding of both input and output values.
            Assert.All(actual, v => Assert.InRange(v, expected - 2, expected + 2));
        }

        [Theory]
        [InlineData(PolarPhase.PolarPhase0, 0, 0, 30.0, 0.5)]
        [InlineData(PolarPhase.PolarPhase45, 0, 0, 120.0, 0.8)]
        [InlineData(PolarPhase.PolarPhase90, 1, 0, 75.0, 0.3)]
        [InlineData(PolarPhase.PolarPhase135, 1, 1, 160.0, 1.0)]
        [InlineData(PolarPhase.PolarPhase90, 0, 0, 0.0, 0.0)]
        public void Transform_PolarizedFrame_GivesIntensityDegreeAndAngle(PolarPhase phase, int xOrigin, int yOrigin, double angle, double degree)
        {
            var frame = Frame(phase, xOrigin, yOrigin, 4000, degree, angle);
            var intensity = new ushort[W * H];
            var dolp = new ushort[W * H];
            var azimuth = new ushort[W * H];
            using (var sdk = new PolarizationProcessorSDK())
            using (var p = sdk.CreatePolarizationProcessor())
            {
                p.TransformToIntensity(phase, frame, xOrigin, yOrigin, W, H, BitDepth, MaxValue, intensity);
                p.TransformToDoLP(phase, frame, xOrigin, yOrigin, W, H, BitDepth, MaxValue, dolp);
                p.TransformToAzimuth(phase, frame, xOrigin, yOrigin, W, H, BitDepth, MaxValue, azimuth);
            }
            // Intensity scales s0 against twice the pixel maximum: 4000 * 1000 / 8190 ≈ 488.4.
            AssertAll(4000.0 * MaxValue / (2 * ((1 << BitDepth) - 1)), intensity);
            // Degree 0.5 maps to 500.
            AssertAll(degree * MaxValue, dolp);
            // Unpolarized light has no angle, so azimuth is checked only when degree is above
            // zero. Angles 0 to 180 map onto 0 to MaxValue, e.g. 30 gives 166.7.
            if (degree > 0)
                AssertAll(angle * MaxValue / 180, azimuth);
        }

        [Fact]
        public void Transform_UnknownPhase_ThrowsWithNativeCode()
        {
            using (var sdk = new PolarizationProcessorSDK())
            using (var p = sdk.CreatePolarizationProcessor())
            {
                // Phase 7 lies outside the four defined phases; the native error code appears in
                // the message.
                var ex = Assert.Throws<InvalidOperationException>(() => p.TransformToDoLP((PolarPhase)7, new ushort[W * H], 0, 0, W, H, BitDepth, MaxValue, new ushort[W * H]));
                Assert.Contains("Error Code 3", ex.Message);
            }
        }
    }
}
