/*
 * Link types a camera may use: GigE, CameraLink or USB.
 */
namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    public enum CommunicationInterface
    {
        GigE,
        CameraLink,
        USB,
    }
}
