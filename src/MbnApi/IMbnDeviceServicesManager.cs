using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Gives the device services context for one network interface, named by its interface ID
    /// string.
    /// </summary>
    [Guid("20A26258-6811-4478-AC1D-13324E45E41C")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnDeviceServicesContext GetDeviceServicesContext([In][MarshalAs(UnmanagedType.BStr)] string networkInterfaceID);
    }
}
