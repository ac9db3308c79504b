/*
 * Wraps a single native polarization processor behind the managed interface. Each transform method
 * first calls GetHandle, which creates the native processor on first use. It then calls the one
 * native transform entry point, passing its own output buffer and null for every other output so
 * that only that image is produced. Dispose destroys the handle under handleLock and then runs the
 * base disposal, with both steps routed through a Cleaner. Any nonzero native return code becomes
 * an InvalidOperationException.
 */
using System;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.PolarizationInterfaces;

namespace Thorlabs.TELDEVIA.PolarizationProcessor
{
    /// <summary>
    ///  Real implementation of a PolarizationProcessor
    /// </summary>
    public unsafe class PolarizationProcessor : DisposableBase, IPolarizationProcessor
    {
        /// <summary>
        /// Taken only in Dispose, around the check, destroy and reset of handle.
        /// </summary>
        private readonly Object handleLock = new Object();
        /// <summary>
        /// Native processor pointer, where null means not created yet or already destroyed.
        /// GetHandle and Dispose both branch on that null test.
        /// </summary>
        private unsafe void* handle = null;

        public PolarizationProcessor()
        { }

        #region IDisposable Support

        public override unsafe void Dispose()
        {
            using (var cleaner = new Cleaner())
            {
                lock (handleLock)
                {
                    // The handle exists only after a transform has run, so disposing an unused
                    // processor makes no native call.
                    if (null != handle)
                    {
                        cleaner.Clean(() =>
                                {
                                    var err = PolarizationDllImports.tl_polarization_processor_destroy_polarization_processor(handle);
                                    if (err != 0)
                                    {
                                        throw new InvalidOperationException($"Error tl_polarization_processor_destroy_polarization_processor. (Error Code {err})");
                                    }
                                });
                        // Resetting the field means a repeated Dispose skips the destroy, and a
                        // later GetHandle would create a new processor.
                        handle = null;
                    }
                }
                // Base disposal runs after the native handle has been handled.
                cleaner.Clean(base.Dispose);
            }
        }

        #endregion
        public unsafe void TransformToAzimuth(PolarPhase sensorPolarPhase, ushort[] inputImage,
                                              Int32 imageOriginX_pixels, Int32 imageOriginY_pixels,
                                              Int32 imageWidth_pixels, Int32 imageHeight_pixels,
                                              Int32 inputImageBitDepth,
                                              ushort outputMaxValue,
                                              ushort[] output_Azimuth)
        {
            // Ensures handle is non-null before it is passed to native code.
            GetHandle();
            // The sensor phase enum is cast to its Int32 value. Azimuth is the second-to-last
            // output slot, and the Stokes, intensity, linear and DoLP slots are passed as null.
            var err = PolarizationDllImports.tl_polarization_processor_transform(handle,
                (Int32)sensorPolarPhase, inputImage,
                imageOriginX_pixels, imageOriginY_pixels, imageWidth_pixels, imageHeight_pixels,
                inputImageBitDepth, outputMaxValue, null, null, null, null, output_Azimuth, null);
            if (err != 0)
            {
                throw new InvalidOperationException($"Error Polarization call. (Error Code {err})");
            }
        }
        public unsafe void TransformToDoLP(PolarPhase sensorPolarPhase, ushort[] inputImage,
                                           Int32 imageOriginX_pixels, Int32 imageOriginY_pixels,
                                           Int32 imageWidth_pixels, Int32 imageHeight_pixels,
                                           Int32 inputImageBitDepth,
                                           ushort outputMaxValue,
                                           ushort[] output_DoLP)
        {
            GetHandle();
            // DoLP is the last output parameter, and every earlier output is null.
            var err = PolarizationDllImports.tl_polarization_processor_transform(handle,
                (Int32)sensorPolarPhase, inputImage,
                imageOriginX_pixels, imageOriginY_pixels, imageWidth_pixels, imageHeight_pixels,
                inputImageBitDepth, outputMaxValue, null, null, null, null, null, output_DoLP);
            if (err != 0)
            {
                throw new InvalidOperationException($"Error Polarization call. (Error Code {err})");
            }
        }
        public unsafe void TransformToIntensity(PolarPhase sensorPolarPhase, ushort[] inputImage,
                                                Int32 imageOriginX_pixels, Int32 imageOriginY_pixels,
                                                Int32 imageWidth_pixels, Int32 imageHeight_pixels,
                                                Int32 inputImageBitDepth,
                                                ushort outputMaxValue,
                                                ushort[] output_TotalOpticalPower)
        {
            GetHandle();
            // Total optical power takes the slot right after the null Stokes vector output, and
            // the remaining outputs are null.
            var err = PolarizationDllImports.tl_polarization_processor_transform(handle,
                (Int32)sensorPolarPhase, inputImage,
                imageOriginX_pixels, imageOriginY_pixels, imageWidth_pixels, imageHeight_pixels,
                inputImageBitDepth, outputMaxValue, null, output_TotalOpticalPower, null, null, null, null);
            if (err != 0)
            {
                throw new InvalidOperationException($"Error Polarization call. (Error Code {err})");
            }
        }
        /// <summary>
        /// Lazily creates the native processor, doing nothing once a handle exists.
        /// </summary>
        private unsafe void GetHandle()
        {
            if (null != handle)
            {
                return;
            }
            // The out argument writes straight into the handle field, so later transforms reuse
            // this pointer instead of creating another.
            var err = PolarizationDllImports.tl_polarization_processor_create_polarization_processor(out handle);
            if (err != 0)
            {
                throw new InvalidOperationException($"Error Polarization call. (Error Code {err})");
            }
        }
    }
}
