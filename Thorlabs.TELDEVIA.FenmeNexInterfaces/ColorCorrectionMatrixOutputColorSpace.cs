/*
 * Output color spaces for the camera's color correction matrix; one value is defined.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public enum ColorCorrectionMatrixOutputColorSpace
    {
        CCIR_709,
    }
}
