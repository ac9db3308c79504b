using System;
using System.Diagnostics.CodeAnalysis;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.PolarizationInterfaces;

namespace Thorlabs.TELDEVIA.PolarizationProcessor
{
    /// <summary>
    /// The implementation of a PolarizationProcessorSDK and the associated dll imports.
    /// Used to initialize the PolarizationProcessor along with creating and destroying it.
    /// This class is NOT threadsafe (methods are not designed to run concurrently)
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class PolarizationProcessorSDK : DisposableBase, IPolarizationProcessorSDK
    {
        /// <summary>
        /// The native module is initialized once per SDK instance; a non-zero code throws and
        /// leaves isInitialized false.
        /// </summary>
        public PolarizationProcessorSDK()
        {
            var err = PolarizationDllImports.tl_polarization_processor_module_initialize();
            if (err != 0)
            {
                throw new InvalidOperationException($"Error initialize polar module. (Error Code {err})");
            }
            isInitialized = true;
        }
        /// <summary>
        /// Base disposal runs first, then the module is terminated only if initialization
        /// succeeded, so a failed constructor never leads to a terminate call.
        /// </summary>
        public override void Dispose()
        {
            using (var cleaner = new Cleaner())
            {
                cleaner.Clean(base.Dispose);

                if (isInitialized)
                {
                    cleaner.Clean(() =>
                            {
                                var err = PolarizationDllImports.tl_polarization_processor_module_terminate();
                                if (err != 0)
                                {
                                    throw new InvalidOperationException($"Error tl_polarization_processor_module_terminate. (Error Code {err})");
                                }
                                // Reset only after a successful terminate, so a failed terminate
                                // leaves the flag set.
                                isInitialized = false;
                            });
                }
            }
        }
        private bool isInitialized;

        /// <summary>
        ///  Public IPolarizationProcessor factory for a PolarizationProcessor
        /// </summary>
        public IPolarizationProcessor CreatePolarizationProcessor()
        {
            // Each processor creates its own native handle on first use; the SDK does not track or
            // dispose the processors it returns.
            return new PolarizationProcessor();
        }
    }
}
