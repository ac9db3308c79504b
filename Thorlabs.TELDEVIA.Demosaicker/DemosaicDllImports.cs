namespace Thorlabs.TELDEVIA.Demosaicker
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// These are the Demosaicking DLL direct imports.
    /// </summary>
    public static class DemosaicDllImports
    {
        #region Demosaic Main Interface

        /// <summary>
        /// This function needs to be called before calling tl_demosaic_transform_16_to_48().
        /// </summary>
        /// <returns>
        /// This function will return error code.
        /// </returns>
        [DllImport("thorlabs_teldevia_demosaic.dll",
                   CallingConvention = CallingConvention.Cdecl,
                   SetLastError = true,
                   EntryPoint = "tl_demosaic_module_initialize")]
        public static extern int tl_demosaic_module_initialize();

        /// <summary>
        /// This function needs to be called after finishing calling tl_demosaic_transform_16_to_48().
        /// </summary>
        /// <returns>
        /// This function will return error code.
        /// </returns>
        [DllImport("thorlabs_teldevia_demosaic.dll",
                   CallingConvention = CallingConvention.Cdecl,
                   SetLastError = true,
                   EntryPoint = "tl_demosaic_module_terminate")]
        public static extern int tl_demosaic_module_terminate();

        /// <summary>
        /// This function takes the 12-bit single-channel mosaic-pattern input and converts it to 16-bit
        /// output in the color format specified.
        /// </summary>
        /// <param name="width">Width of the input buffer.</param>
        /// <param name="height">Height of the input buffer.</param>
        /// <param name="xOrigin">The image left offset in pixels relative to the full sensor array.</param>
        /// <param name="yOrigin">The image top offset in pixels relative to the full sensor array.</param>
        /// <param name="colorPhase">The color phase.</param>
        /// <param name="output_color_format">Format of the color filter array.</param>
        /// <param name="color_filter_type">Type of the color filter (RGB vs CYGM)</param>
        /// <param name="bitDepth">The bit depth of the image (from the camera); for example, an unpacked
        /// mono12 image is transferred in 16 bits, so the bit depth would be 12, while a packed mono12 image
        /// is transferred in 12 bits, so the bit depth would also be 12.</param>
        /// <param name="inputBuffer">Raw image from camera with bayer pattern.</param>
        /// <param name="outputBuffer">Output buffer.</param>
        /// <returns>
        /// Returns an error code
        /// </returns>
        [DllImport("thorlabs_teldevia_demosaic.dll",
                   CallingConvention = CallingConvention.Cdecl,
                   SetLastError = true,
                   EntryPoint = "tl_demosaic_transform_16_to_48")]
        public static extern int tl_demosaic_transform_16_to_48(int width, int height, int xOrigin, int yOrigin, int colorPhase, int output_color_format, int color_filter_type, int bitDepth, ushort[] inputBuffer, ushort[] outputBuffer);     
        #endregion
    }
}
