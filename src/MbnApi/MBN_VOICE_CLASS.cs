/*
 * Lists voice support classes 0 to 3; MBN_VOICE_CLASS_NONE (0) and MBN_VOICE_CLASS_NO_VOICE (1)
 * are separate values.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("DCBBBAB6-6012-4BBB-AAEE-338E368AF6FA")]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_VOICE_CLASS")]
    public enum MBN_VOICE_CLASS
    {
        MBN_VOICE_CLASS_NONE,
        MBN_VOICE_CLASS_NO_VOICE,
        MBN_VOICE_CLASS_SEPARATE_VOICE_DATA,
        MBN_VOICE_CLASS_SIMULTANEOUS_VOICE_DATA
    }
}
