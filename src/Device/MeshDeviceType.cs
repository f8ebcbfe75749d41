/*
 * Names three kinds of mesh device, numbered from one, so zero matches no member.
 */
namespace Device
{
    public enum MeshDeviceType
    {
        mA = 1,
        Wireless = 2,
        PRISARENMet = 3
    }
}
