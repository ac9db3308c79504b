/*
 * Readout clock speeds and frame rates share this enum; check GetIsDataRateSupported before
 * assigning DataRate.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public enum DataRate
    {
        ReadoutSpeed20MHz,
        ReadoutSpeed40MHz,
        FPS30,
        FPS50,
    }
}
