/*
 * Enumerates readiness states numbered 0 to 8 in declaration order; for example
 * MBN_READY_STATE_BAD_SIM is 3 and MBN_READY_STATE_NO_ESIM_PROFILE is 8, and inserting a member
 * shifts every later value.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("DCBBBAB6-6003-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_READY_STATE")]
    public enum MBN_READY_STATE
    {
        MBN_READY_STATE_OFF,
        MBN_READY_STATE_INITIALIZED,
        MBN_READY_STATE_SIM_NOT_INSERTED,
        MBN_READY_STATE_BAD_SIM,
        MBN_READY_STATE_FAILURE,
        MBN_READY_STATE_NOT_ACTIVATED,
        MBN_READY_STATE_DEVICE_LOCKED,
        MBN_READY_STATE_DEVICE_BLOCKED,
        MBN_READY_STATE_NO_ESIM_PROFILE
    }
}
