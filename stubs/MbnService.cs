// Stand-in for the Windows Mobile Broadband service's COM classes MbnInterfaceManager and
// MbnDeviceServicesManager. It shows one interface while the simulated module (Modem.cs) is in mbim
// mode, hands the AT text of each device service command to Modem.At and raises the completions
// on the advised sink from another thread, as the service does.
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using Stubs;

namespace MbnApi
{
    public class MbnInterfaceManager : IMbnInterfaceManager
    {
        public void ReservedSlot1()
        {
        }

        public Array GetInterfaces()
        {
            return Modem.Get("mode") == "mbim" ? new IMbnInterface[] { new MbnInterface() } : new IMbnInterface[0];
        }
    }

    public class MbnInterface : IMbnInterface
    {
        public string InterfaceID
        {
            // A fixed interface ID for the one interface, whereas the service gives each adapter
            // its own ID.
            get { return "{2D8E1B4A-5C3F-4E6A-9B7D-0F1E2D3C4B5A}"; }
        }

        public MBN_INTERFACE_CAPS GetInterfaceCapability()
        {
            // Only these four fields are filled; the service also fills the other capability
            // fields.
            MBN_INTERFACE_CAPS caps = new MBN_INTERFACE_CAPS();
            caps.manufacturer = Modem.Maker;
            caps.model = Modem.Maker + " " + Modem.Get("model");
            caps.firmwareInfo = Modem.Get("revision");
            caps.deviceID = Modem.Get("imei");
            return caps;
        }

        public void ReservedSlot3()
        {
        }

        public MBN_READY_STATE GetReadyState()
        {
            // Always initialized here, whereas the service reports the device's actual ready
            // state.
            return MBN_READY_STATE.MBN_READY_STATE_INITIALIZED;
        }
    }

    public class MbnDeviceServicesManager : IMbnDeviceServicesManager, IConnectionPointContainer
    {
        private readonly MbnConnectionPoint connectionPoint = new MbnConnectionPoint();

        public IMbnDeviceServicesContext GetDeviceServicesContext(string networkInterfaceID)
        {
            // The interface ID is ignored, whereas the service gives the context of that
            // interface.
            return new MbnDeviceServicesContext(connectionPoint);
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // riid is ignored, whereas a COM container refuses an interface it has no connection
            // point for.
            ppCP = connectionPoint;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Holds the one advised sink and calls it on a pool thread; what the sink throws is dropped,
    /// as COM drops it.
    /// </summary>
    public class MbnConnectionPoint : IConnectionPoint
    {
        private IMbnDeviceServicesEvents sink;

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            sink = (IMbnDeviceServicesEvents)pUnkSink;
            // The cookie is always 1, and a second Advise replaces the first sink, whereas a COM
            // connection point keeps every sink under its own cookie.
            pdwCookie = 1;
        }

        public void Unadvise(int dwCookie)
        {
            sink = null;
        }

        public void Raise(Action<IMbnDeviceServicesEvents> callback)
        {
            IMbnDeviceServicesEvents target = sink;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    if (target != null)
                    {
                        callback(target);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = typeof(IMbnDeviceServicesEvents).GUID;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            throw new NotSupportedException();
        }

        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotSupportedException();
        }
    }

    public class MbnDeviceServicesContext : IMbnDeviceServicesContext
    {
        private readonly MbnConnectionPoint connectionPoint;

        public MbnDeviceServicesContext(MbnConnectionPoint connectionPoint)
        {
            this.connectionPoint = connectionPoint;
        }

        public void ReservedSlot1()
        {
        }

        public IMbnDeviceService GetDeviceService(string deviceServiceID)
        {
            return new MbnDeviceService(connectionPoint);
        }
    }

    public class MbnDeviceService : IMbnDeviceService
    {
        private static int lastRequestID = 0;
        private readonly MbnConnectionPoint connectionPoint;
        private int sessionOpen = 0;

        public MbnDeviceService(MbnConnectionPoint connectionPoint)
        {
            this.connectionPoint = connectionPoint;
        }

        public int IsCommandSessionOpen
        {
            get { return sessionOpen; }
        }

        public void OpenCommandSession(out uint requestID)
        {
            uint id = (uint)Interlocked.Increment(ref lastRequestID);
            requestID = id;
            sessionOpen = 1;
            connectionPoint.Raise(sink => sink.OnOpenCommandSessionComplete(this, 0, id));
        }

        public void CloseCommandSession(out uint requestID)
        {
            uint id = (uint)Interlocked.Increment(ref lastRequestID);
            requestID = id;
            sessionOpen = 0;
            connectionPoint.Raise(sink => sink.OnCloseCommandSessionComplete(this, 0, id));
        }

        /// <summary>
        /// The command is the text before the first zero byte; the reply is Modem.At's text, or a
        /// failure status when no module is attached.
        /// </summary>
        public void QueryCommand(uint commandID, Array deviceServiceData, out uint requestID)
        {
            uint id = (uint)Interlocked.Increment(ref lastRequestID);
            requestID = id;
            byte[] data = (byte[])deviceServiceData;
            int end = Array.IndexOf(data, (byte)0);
            string reply = Modem.At(Encoding.ASCII.GetString(data, 0, end < 0 ? data.Length : end));
            byte[] replyData = Encoding.ASCII.GetBytes(reply ?? "");
            int status = reply == null ? unchecked((int)0x80004005) : 0;
            connectionPoint.Raise(sink => sink.OnQueryCommandComplete(this, commandID, replyData, status, id));
        }

        public void ReservedSlot1()
        {
        }

        public void ReservedSlot4()
        {
        }

        public void ReservedSlot6()
        {
        }

        public void ReservedSlot7()
        {
        }

        public void ReservedSlot8()
        {
        }

        public void ReservedSlot9()
        {
        }

        public void ReservedSlot10()
        {
        }
    }
}
