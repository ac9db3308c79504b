using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Thorlabs.TELDEVIA.PolarizationProcessor
{
    /// <summary>
    /// The dll imports of the native polarization processor library.
    /// Used to initialize and terminate the module, to create and destroy a processor and to run transforms.
    /// This class is NOT threadsafe (methods are not designed to run concurrently)
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class PolarizationDllImports
    {
        /// <summary>
        /// Every entry point returns an Int32 status, and callers treat any non-zero value as
        /// failure. All imports use the Cdecl calling convention.
        /// </summary>
        [DllImport("thorlabs_teldevia_polarization_processor.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern Int32 tl_polarization_processor_module_initialize();

        [DllImport("thorlabs_teldevia_polarization_processor.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern Int32 tl_polarization_processor_module_terminate();

        /// <summary>
        /// Writes a new native handle into the out parameter; it must later be released with the
        /// destroy call.
        /// </summary>
        [DllImport("thorlabs_teldevia_polarization_processor.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern unsafe Int32 tl_polarization_processor_create_polarization_processor(out void* handle);

        [DllImport("thorlabs_teldevia_polarization_processor.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern unsafe Int32 tl_polarization_processor_destroy_polarization_processor(void* handle);

        /// <summary>
        /// One call computes any subset of outputs: each output array may be null to skip that
        /// result. maxValue sets the top of the scale for the ushort outputs, and bitDepth
        /// describes the input pixel range.
        /// </summary>
        [DllImport("thorlabs_teldevia_polarization_processor.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern unsafe Int32 tl_polarization_processor_transform(
            void* handle,
            Int32 polarPhase, ushort[] inputBuffer,
            Int32 xOrigin, Int32 yOrigin, Int32 imageWidth, Int32 imageHeight, Int32 bitDepth,
            ushort maxValue,
            float[] stokesVectorx2Output,
            ushort[] totalOpticalPower,
            ushort[] horizontalVerticalLinearPolarization,
            ushort[] diagonalLinearPolarization,
            ushort[] azimuth,
            ushort[] DoLP);
    }
}
