using System;
using System.Collections.Generic;

namespace Thorlabs.TELDEVIA.Core
{
    public static class StandardRGB_LUTs
    {
        public const double NormalRootValueOfStandardRGBFormula = 2.4;

        private static double GetGammaForAnIntensity(double colorPixelIntensity, double rootValueOfStandardRGBFormula_normally2Point4)
        {
            var gammaExponent = 1.0 / rootValueOfStandardRGBFormula_normally2Point4;
            // Piecewise sRGB encoding, linear near black and a power curve above. With root 2.4,
            // intensity 0.5 gives about 0.735.
            var ret = colorPixelIntensity <= 0.0031308
                ? colorPixelIntensity * 12.92
                : 1.055 * Math.Pow(colorPixelIntensity, gammaExponent) - 0.055;

            // Rare do the ret = exp fail, so we get something above 1. Just write down the battle scar until we know the cause.
            if (ret > 1.0)
            {
                Debugging.Break();
            }

            // Only negatives are clamped here; results above 1 are returned unchanged.
            return Math.Max(ret, 0.0);
        }

        /// <summary>
        /// Gets the standard RGB look up table for intensity.
        /// </summary>
        /// <param name="bitDepth">The index of the look up table. and the range to return.  Supports 8-14 as reasonable values to request.</param>
        public static List<ushort> GetStandardRGB_LUT(int bitDepth, double rootValueOfStandardRGBFormula_normally2Point4)
        {
            // bitDepth 8 gives 256 entries whose values lie in 0..255.
            var numberOfColorLevels = 1 << bitDepth;

            var ret = new List<ushort>();
            var maxPixelValue = (double)numberOfColorLevels - 1;
            for (var colorLevel = 0; colorLevel < numberOfColorLevels; colorLevel++)
            {
                var gamma = GetGammaForAnIntensity(colorLevel / maxPixelValue, rootValueOfStandardRGBFormula_normally2Point4);
                // The cast truncates toward zero rather than rounding.
                ret.Add((ushort)(gamma * maxPixelValue));
            }

            return ret;
        }

    }
}
