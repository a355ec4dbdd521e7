/*
 * Names the two device-service interface events, arrival (0) and removal (1), tied by
 * TypeIdentifier to the MbnApi type of the same name.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("386077A0-275B-45B6-9B32-C343A6749E86")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_DEVICE_SERVICES_INTERFACE_STATE")]
    public enum MBN_DEVICE_SERVICES_INTERFACE_STATE
    {
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_ARRIVAL,
        MBN_DEVICE_SERVICES_CAPABLE_INTERFACE_REMOVAL
    }
}
