/*
 * Static entry point where each OpenFenmeNexSDK call returns a new FenmeNexSDKInternal.
 */
namespace Thorlabs.TELDEVIA.FenmeNex
{
    using Thorlabs.TELDEVIA.FenmeNexInterfaces;

    public static class FenmeNexSDK
    {
        public static IFenmeNexSDK OpenFenmeNexSDK()
        {
            return new FenmeNexSDKInternal();
        }
    }
}
