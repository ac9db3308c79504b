using System;

namespace Thorlabs.TELDEVIA.ColorInterfaces
{
    /// <summary>
    /// The colour of the filter over the top-left pixel of a Bayer sensor.
    /// </summary>
    public enum ColorFilterArrayPhase
    {
        BayerRedPhase,
        BayerGreenLeftRedPhase,
        BayerGreenRightBluePhase,
        BayerBluePhase
    }

    /// <summary>
    /// The order of the colour values of each pixel that a demosaic writes.
    /// </summary>
    public enum ColorFormat
    {
        BGRPixel
    }

    /// <summary>
    /// The kind of colour filter array over the sensor.
    /// </summary>
    public enum ColorSensorType
    {
        Bayer
    }

    public interface IDemosaicker : IDisposable
    {
        void Demosaic(int width, int height, int xOrigin, int yOrigin, ColorFilterArrayPhase colorFilterArrayPhase, ColorFormat output_color_format, ColorSensorType colorSensorType, int bitDepth, ushort[] singleChannelMosaicPatternInputData, ushort[] outputBuffer);
    }
}
