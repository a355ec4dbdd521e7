using System;
using System.Runtime.InteropServices.ComTypes;
using MbnApi;

namespace priraria
{
    /// <summary>
    /// Advises itself on the device services connection point and hands the open, close and query
    /// completions to the delegates; the other events are not used by the tool.
    /// </summary>
    public class DeviceServicesEventsSink : IMbnDeviceServicesEvents
    {
        private OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionComplete;
        private OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionComplete;
        private OnQueryCommandCompleteHandler m_OnQueryCommandComplete;
        /// <summary>
        /// Cookie returned by Advise; Unadvise needs it to detach this sink.
        /// </summary>
        private int m_Cookie;

        public DeviceServicesEventsSink(OnOpenCommandSessionCompleteHandler onOpen, OnCloseCommandSessionCompleteHandler onClose, OnQueryCommandCompleteHandler onQuery, IConnectionPoint connectionPoint)
        {
            m_OnOpenCommandSessionComplete = onOpen;
            m_OnCloseCommandSessionComplete = onClose;
            m_OnQueryCommandComplete = onQuery;
            // Advise comes after the delegates are set, since the service may call back as soon as
            // the sink is advised.
            connectionPoint.Advise(this, out m_Cookie);
        }

        /// <summary>
        /// Empty bodies must still exist: the native side calls every slot, and an unused event has
        /// to return without effect.
        /// </summary>
        public void OnQuerySupportedCommandsComplete(IMbnDeviceService deviceService, Array commandIDList, int status, uint requestID) { }

        public void OnOpenCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            // The constructor does not check the delegates, so a null one throws here, on the
            // thread the service calls back on.
            m_OnOpenCommandSessionComplete(deviceService, status, requestID);
        }

        public void OnCloseCommandSessionComplete(IMbnDeviceService deviceService, int status, uint requestID)
        {
            m_OnCloseCommandSessionComplete(deviceService, status, requestID);
        }

        public void OnSetCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID) { }

        public void OnQueryCommandComplete(IMbnDeviceService deviceService, uint responseID, Array deviceServiceData, int status, uint requestID)
        {
            m_OnQueryCommandComplete(deviceService, responseID, deviceServiceData, status, requestID);
        }

        public void OnEventNotification(IMbnDeviceService deviceService, uint eventID, Array deviceServiceData) { }

        public void OnOpenDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { }

        public void OnCloseDataSessionComplete(IMbnDeviceService deviceService, int status, uint requestID) { }

        public void OnWriteDataComplete(IMbnDeviceService deviceService, int status, uint requestID) { }

        public void OnReadData(IMbnDeviceService deviceService, Array deviceServiceData) { }

        public void OnInterfaceStateChange(string interfaceID, MBN_DEVICE_SERVICES_INTERFACE_STATE stateChange) { }
    }
}
