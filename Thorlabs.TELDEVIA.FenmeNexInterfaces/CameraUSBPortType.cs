/*
 * Port kinds a camera reports; default(CameraUSBPortType) is USB1_0, not Unknown.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public enum CameraUSBPortType
    { 
        USB1_0,
        USB2_0,
        USB3_0,
        Unknown,
    }
}
