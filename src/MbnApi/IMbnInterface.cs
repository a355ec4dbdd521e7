using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Embedded interop type; members keep the native vtable order, later slots are not declared.
    /// </summary>
    [Guid("DCBBBAB6-2001-4BBB-AAEE-338E368AF6FA")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnInterface
    {
        string InterfaceID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_INTERFACE_CAPS GetInterfaceCapability();

        void ReservedSlot3();

        [MethodImpl(MethodImplOptions.InternalCall)]
        MBN_READY_STATE GetReadyState();
    }
}
