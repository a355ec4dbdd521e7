using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Only the command session members are declared; the reserved slots keep their native places.
    /// </summary>
    [Guid("B3BB9A71-DC70-4BE9-A4DA-7886AE8B191B")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceService
    {
        /// <summary>
        /// Placeholder for a native method that is never called here; COM calls go by vtable
        /// position, so removing or reordering any slot sends later calls to the wrong native
        /// method.
        /// </summary>
        void ReservedSlot1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OpenCommandSession(out uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void CloseCommandSession(out uint requestID);

        void ReservedSlot4();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void QueryCommand([In] uint commandID, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] Array deviceServiceData, out uint requestID);

        void ReservedSlot6();

        void ReservedSlot7();

        void ReservedSlot8();

        void ReservedSlot9();

        void ReservedSlot10();

        /// <summary>
        /// A native BOOL: nonzero while a command session is open.
        /// </summary>
        int IsCommandSessionOpen
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
