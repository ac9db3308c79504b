namespace Thorlabs.TELDEVIA.Demosaicker
{
    using System;

    using Thorlabs.TELDEVIA.Core;
    using Thorlabs.TELDEVIA.ColorInterfaces;

    /// <summary>
    /// This class wraps the demosaicing of color detector input.
    /// </summary>
    public class Demosaicker : DisposableBase, IDemosaicker
    {
        #region Fields

        private bool isInitialized;

        #endregion

        #region SDK Interface

        /// <summary>
        /// Initializes a new instance of the <see cref="Demosaicker" /> class.
        /// </summary>
        /// <exception cref="InvalidOperationException">Error tl_demosaic_module_initialize.</exception>
        public Demosaicker()
        {
            // The native module must be initialized before any transform call; if this fails the
            // constructor throws, so no instance exists to dispose.
            int tlResult = DemosaicDllImports.tl_demosaic_module_initialize();
            if (tlResult != 0)
            {
                throw new InvalidOperationException(string.Format("Error tl_demosaic_module_initialize. (Error Code {0})", tlResult));
            }

            this.isInitialized = true;
        }

        /// <summary>
        /// Terminates the native demosaic module and releases the base resources.
        /// </summary>
        public override void Dispose()
        {
            // The Cleaner wraps the teardown so that base.Dispose is still run through it even
            // when terminate fails and throws.
            using (var cleaner = new Cleaner())
            {
                if (this.isInitialized)
                {
                    cleaner.Clean(() =>
                    {
                        int tlResult = DemosaicDllImports.tl_demosaic_module_terminate();
                        if (tlResult != 0)
                        {
                            throw new InvalidOperationException(string.Format("Error tl_demosaic_module_terminate. (Error Code {0})", tlResult));
                        }

                        // The flag is cleared only after a successful terminate, so a failed
                        // terminate leaves it set and a later Dispose calls terminate again.
                        this.isInitialized = false;
                    });
                }

                cleaner.Clean(() => base.Dispose());
            }
        }

        /// <summary>
        /// Takes the 12-bit single-channel mosaic-pattern input and converts it to 16-bit
        /// output in the color format specified.
        /// </summary>
        /// <param name="width">Width of the input buffer.</param>
        /// <param name="height">Height of the input buffer.</param>
        /// <param name="xOrigin">The image left offset in pixels relative to the full sensor array.</param>
        /// <param name="yOrigin">The image top offset in pixels relative to the full sensor array.</param>
        /// <param name="colorFilterArrayPhase">The color filter array phase.</param>
        /// <param name="output_color_format">Format of the color.</param>
        /// <param name="colorSensorType">Type of the color filter.</param>
        /// <param name="bitDepth">The bit depth of the image (from the camera); for example, an unpacked
        /// mono12 image is transferred in 16 bits, so the bit depth would be 12, while a packed mono12 image
        /// is transferred in 12 bits, so the bit depth would also be 12.</param>
        /// <param name="singleChannelMosaicPatternInputData">Raw image from camera with bayer pattern.</param>
        /// <param name="outputBuffer">Output buffer.</param>
        /// <exception cref="InvalidOperationException">Error Demosaic call.</exception>
        public void Demosaic(int width, int height, int xOrigin, int yOrigin, ColorFilterArrayPhase colorFilterArrayPhase, ColorFormat output_color_format, ColorSensorType colorSensorType, int bitDepth, ushort[] singleChannelMosaicPatternInputData, ushort[] outputBuffer)
        {
            // Demosaic is refused after Dispose has cleared the flag, so the native transform is
            // never called on a terminated module.
            Verify.IsTrue(this.isInitialized, "Demosaicker is already disposed.");
            Verify.IsNotNull(singleChannelMosaicPatternInputData, "singleChannelMosaicPatternInputData");
            Verify.IsNotNull(outputBuffer, "outputBuffer");

            // The enums are passed as their integer values, so their numbering must match what the
            // native module expects. The buffer sizes are not checked here; the native call relies
            // on the input and output arrays being large enough for the given width, height and
            // output format.
            int tlResult = DemosaicDllImports.tl_demosaic_transform_16_to_48(width, height, xOrigin, yOrigin, (int)colorFilterArrayPhase, (int)output_color_format, (int)colorSensorType, bitDepth, singleChannelMosaicPatternInputData, outputBuffer);
            // Any nonzero result is treated as failure and reported with its code.
            if (tlResult != 0)
            {
                throw new InvalidOperationException(string.Format("Error Demosaic call. (Error Code {0})", tlResult));
            }
        }
        #endregion
    }
}
