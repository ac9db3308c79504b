namespace Thorlabs.TELDEVIA.ImageDataInterfaces
{
    /// <summary>
    /// The pixels of one image and their size.
    /// </summary>
    public interface IImageData
    {
        int Width_pixels { get; }

        int Height_pixels { get; }

        int BitDepth { get; }
    }

    /// <summary>
    /// Image data held as one array of mono values, or of blue, green and red values a pixel.
    /// </summary>
    public interface IImageDataUShort1D : IImageData
    {
        ushort[] ImageData_monoOrBGR { get; }
    }
}
