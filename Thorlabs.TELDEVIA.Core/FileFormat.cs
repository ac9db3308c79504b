namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// The image file formats that images are saved in.
    /// </summary>
    public enum FileFormat
    {
        Bmp,
        Tiff,
        Jpeg
    }
}
