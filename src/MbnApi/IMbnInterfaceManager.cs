/*
 * Declares the COM interface that hands out the Mobile Broadband device interfaces. Calls go
 * through an IUnknown-based vtable, so the order of members fixes which native slot each method
 * calls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    [Guid("DCBBBAB6-201B-4BBB-AAEE-338E368AF6FA")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnInterfaceManager
    {
        /// <summary>
        /// Holds the first slot after IUnknown; removing it would shift GetInterfaces onto the
        /// wrong native method.
        /// </summary>
        void ReservedSlot1();

        /// <summary>
        /// The native SAFEARRAY of IUnknown pointers arrives as an untyped Array whose elements are
        /// IMbnInterface objects.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType = typeof(IMbnInterface))]
        Array GetInterfaces();
    }
}
