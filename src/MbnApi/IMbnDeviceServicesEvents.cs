using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// Outgoing interface of the device services manager; a sink implements every method in this
    /// order because the native side calls them by slot.
    /// </summary>
    [Guid("0A900C19-6824-4E97-B76E-CF239D0CA642")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMbnDeviceServicesEvents
    {
        /// <summary>
        /// Every completion's requestID equals the one the matching call gave back through its out
        /// parameter, which is how a reply is paired with its request.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnQuerySupportedCommandsComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI4)] Array commandIDList, [In] int status, [In] uint requestID);

        /// <summary>
        /// status is an HRESULT: 0 means success, a negative value means failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnOpenCommandSessionComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] int status, [In] uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnCloseCommandSessionComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] int status, [In] uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnSetCommandComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] Array deviceServiceData, [In] int status, [In] uint requestID);

        /// <summary>
        /// deviceServiceData arrives as a SAFEARRAY of bytes. responseID identifies the reply, and
        /// status is an HRESULT as above.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnQueryCommandComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint responseID, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] Array deviceServiceData, [In] int status, [In] uint requestID);

        /// <summary>
        /// Unsolicited, so no requestID: eventID alone says what the data means.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnEventNotification([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] uint eventID, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] Array deviceServiceData);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnOpenDataSessionComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] int status, [In] uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnCloseDataSessionComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] int status, [In] uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnWriteDataComplete([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In] int status, [In] uint requestID);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnReadData([In][MarshalAs(UnmanagedType.Interface)] IMbnDeviceService deviceService, [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] Array deviceServiceData);

        /// <summary>
        /// The only event not tied to one service; it names the interface by its ID string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnInterfaceStateChange([In][MarshalAs(UnmanagedType.BStr)] string interfaceID, [In] MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange);
    }
}
