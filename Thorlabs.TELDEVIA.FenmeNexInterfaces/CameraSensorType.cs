/*
 * Sensor kinds a camera reports, numbered from zero in declared order.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public enum CameraSensorType
    {
        Monochrome,
        Bayer,
        MonochromePolarized,
    }
}
