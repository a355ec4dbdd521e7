/*
 * Holds the capabilities that a mobile broadband interface reports. Marshalling copies fields by
 * position, so the sequential layout, the 4-byte packing and the field order must all match the
 * native structure. Strings travel as BSTRs, and the uint fields hold raw numbers that are not
 * decoded here.
 */
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("CD1A4B17-BDC9-11DC-A8A8-001321F1405F")]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_INTERFACE_CAPS")]
    public struct MBN_INTERFACE_CAPS
    {
        public MBN_CELLULAR_CLASS cellularClass;
        public MBN_VOICE_CLASS voiceClass;
        public uint dataClass;

        [MarshalAs(UnmanagedType.BStr)]
        public string customDataClass;

        public uint gsmBandClass;
        public uint cdmaBandClass;

        [MarshalAs(UnmanagedType.BStr)]
        public string customBandClass;

        public uint smsCaps;
        public uint controlCaps;

        [MarshalAs(UnmanagedType.BStr)]
        public string deviceID;

        [MarshalAs(UnmanagedType.BStr)]
        public string manufacturer;

        [MarshalAs(UnmanagedType.BStr)]
        public string model;

        [MarshalAs(UnmanagedType.BStr)]
        public string firmwareInfo;
    }
}
