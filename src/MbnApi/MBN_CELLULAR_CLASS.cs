/*
 * Lists cellular technology classes with implicit values 0, 1 and 2 in declaration order, so
 * reordering members changes each name's value.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("DCBBBAB6-6002-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_CELLULAR_CLASS")]
    public enum MBN_CELLULAR_CLASS
    {
        MBN_CELLULAR_CLASS_NONE,
        MBN_CELLULAR_CLASS_GSM,
        MBN_CELLULAR_CLASS_CDMA
    }
}
