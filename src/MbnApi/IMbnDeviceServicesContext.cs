using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Comes from IMbnDeviceServicesManager for one network interface; only its second vtable slot
    /// is called.
    /// </summary>
    [Guid("FC5AC347-1592-4068-80BB-6A57580150D8")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesContext
    {
        /// <summary>
        /// Holds the EnumerateDeviceServices slot so GetDeviceService keeps its native position.
        /// </summary>
        void ReservedSlot1();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceService GetDeviceService([In][MarshalAs(UnmanagedType.BStr)] string deviceServiceID);
    }
}
