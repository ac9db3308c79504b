/*
 * Interfaces for turning a polarization sensor's raw image into per-pixel intensity, degree of
 * linear polarization or azimuth. The SDK interface creates processors, and both interfaces are
 * disposable. Each transform takes the sensor's polar phase, the image origin, size and bit depth,
 * and an output maximum, and writes into a caller-supplied array.
 */
using System;

namespace Thorlabs.TELDEVIA.PolarizationInterfaces
{
    /// <summary>
    /// The angle of the polarizer over the top-left pixel of a polarization sensor.
    /// </summary>
    public enum PolarPhase
    {
        PolarPhase0,
        PolarPhase45,
        PolarPhase90,
        PolarPhase135
    }

    /// <summary>
    /// The three transforms share one parameter list and differ only in the quantity written to the
    /// last array.
    /// </summary>
    public interface IPolarizationProcessor : IDisposable
    {
        void TransformToIntensity(PolarPhase sensorPolarPhase, ushort[] inputImage, int imageOriginX_pixels, int imageOriginY_pixels, int imageWidth_pixels, int imageHeight_pixels, int inputImageBitDepth, ushort outputMaxValue, ushort[] output_TotalOpticalPower);

        void TransformToDoLP(PolarPhase sensorPolarPhase, ushort[] inputImage, int imageOriginX_pixels, int imageOriginY_pixels, int imageWidth_pixels, int imageHeight_pixels, int inputImageBitDepth, ushort outputMaxValue, ushort[] output_DoLP);

        void TransformToAzimuth(PolarPhase sensorPolarPhase, ushort[] inputImage, int imageOriginX_pixels, int imageOriginY_pixels, int imageWidth_pixels, int imageHeight_pixels, int inputImageBitDepth, ushort outputMaxValue, ushort[] output_Azimuth);
    }

    public interface IPolarizationProcessorSDK : IDisposable
    {
        IPolarizationProcessor CreatePolarizationProcessor();
    }
}
