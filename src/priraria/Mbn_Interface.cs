/*
 * Drives modems exposed through the Windows Mobile Broadband API by sending AT command text as
 * device-service queries and parsing the text replies. init builds the interface and
 * device-services managers and hooks up a callback sink. getMbimDeviceCount then records which
 * ready interfaces report a matching model in Global.mbnInterfaceIDList, and MBIM_QueryCmd sends
 * one command to each recorded interface. processOemPriReboot runs its own multi-step command
 * sequence on each interface and reports whether a reset was sent. Every request blocks on one
 * shared AutoResetEvent that the completion callbacks set, so calls must run one at a time; the
 * query callback stores what it parses in Global fields and the static flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using MbnApi;

namespace priraria
{
    /// <summary>
    /// All state is static, so the class acts as one shared session driver; init must run before
    /// any other public method, because the managers it creates are dereferenced without null
    /// checks.
    /// </summary>
    public class Mbn_Interface
    {
        /// <summary>
        /// Enumerates the mobile broadband interfaces; getMbimDeviceCount and processOemPriReboot
        /// both walk its GetInterfaces result.
        /// </summary>
        private static IMbnInterfaceManager m_MbnInterfaceManager = null;
        private static IMbnDeviceServicesManager m_MbnDeviceServicesManager = null;
        /// <summary>
        /// Event sink attached to the device-services connection point; it routes open, close and
        /// query completions to the three Process callbacks below.
        /// </summary>
        private static DeviceServicesEventsSink m_DeviceServicesEventsSink = null;

        /// <summary>
        /// Keeping the delegates in static fields keeps them reachable for as long as the sink can
        /// call them.
        /// </summary>
        private static OnOpenCommandSessionCompleteHandler m_OnOpenCommandSessionCompleteEventDelegate = null;
        private static OnCloseCommandSessionCompleteHandler m_OnCloseCommandSessionCompleteEventDelegate = null;
        private static OnQueryCommandCompleteHandler m_OnQueryCommandCompleteEventDelegate = null;

        /// <summary>
        /// Single handshake between a request and its completion callback: each request is followed
        /// by WaitOne, and each callback ends with Set. Because it auto-resets, a Set releases
        /// exactly one wait, so a late reply from a timed-out request can release the next wait
        /// instead.
        /// </summary>
        private static AutoResetEvent autoReset = new AutoResetEvent(false);
        /// <summary>
        /// Request ID of the latest processOemPriReboot request. The query callback compares
        /// incoming request IDs with it to choose between the reboot-sequence parsing and the
        /// general parsing.
        /// </summary>
        private static uint reqId_OemPriReboot;

        /// <summary>
        /// Set by the open and query callbacks on any nonzero completion status;
        /// processOemPriReboot checks it after each ati reply and gives up when it is set.
        /// </summary>
        public static bool isMbimErrorStatus = false;
        /// <summary>
        /// Set by the query callback when an ati reply in the reboot sequence carries a Revision
        /// term that Utility.isOemPriRebootReady accepts; it ends the ati polling loop in
        /// processOemPriReboot.
        /// </summary>
        private static bool oemPriRebootReady = false;
        private static bool retryMbimCmd = false;
        /// <summary>
        /// Set or cleared by the query callback from the second line of an at!boothold reply;
        /// MBIM_QueryCmd keeps resending while it is true.
        /// </summary>
        private static bool isBootholdError = false;

        /// <summary>
        /// Creates only the pieces that are still null, so repeated calls are harmless. The sink
        /// must be built after the device-services manager, because the connection point it
        /// attaches to is looked up on that manager.
        /// </summary>
        public static void init()
        {
            if (m_MbnInterfaceManager == null)
            {
                m_MbnInterfaceManager = new MbnInterfaceManager() as IMbnInterfaceManager;
            }
            if (m_MbnDeviceServicesManager == null)
            {
                m_MbnDeviceServicesManager = new MbnDeviceServicesManager() as IMbnDeviceServicesManager;
            }
            if (m_DeviceServicesEventsSink == null)
            {
                m_OnOpenCommandSessionCompleteEventDelegate = new OnOpenCommandSessionCompleteHandler(ProcessOnOpenCommandSessionComplete);
                m_OnCloseCommandSessionCompleteEventDelegate = new OnCloseCommandSessionCompleteHandler(ProcessOnCloseCommandSessionComplete);
                m_OnQueryCommandCompleteEventDelegate = new OnQueryCommandCompleteHandler(ProcessOnQueryCommandComplete);
                // Building the sink with the connection point subscribes the three delegates to
                // device-service events; from here on, completions arrive through the Process
                // callbacks.
                m_DeviceServicesEventsSink = new DeviceServicesEventsSink(m_OnOpenCommandSessionCompleteEventDelegate, m_OnCloseCommandSessionCompleteEventDelegate, m_OnQueryCommandCompleteEventDelegate, GetMbnDeviceServicesEventsConnectionPoint());
            }
        }

        /// <summary>
        /// Drops every reference, so the next init builds fresh managers, delegates and sink, since
        /// init only fills fields that are null. Calling any other method after clear and before
        /// init dereferences a null manager.
        /// </summary>
        public static void clear()
        {
            m_MbnInterfaceManager = null;
            m_MbnDeviceServicesManager = null;
            m_DeviceServicesEventsSink = null;
            m_OnOpenCommandSessionCompleteEventDelegate = null;
            m_OnCloseCommandSessionCompleteEventDelegate = null;
            m_OnQueryCommandCompleteEventDelegate = null;
        }

        /// <summary>
        /// Counts ready interfaces whose model string starts with the fixed prefix checked below,
        /// and when scanDownloadableDevice is true also appends each such interface ID to
        /// Global.mbnInterfaceIDList for MBIM_QueryCmd. Example: three interfaces, one OFF, one
        /// matching and one with another model, return 1. A failure in GetInterfaces returns 0.
        /// </summary>
        public static int getMbimDeviceCount(bool scanDownloadableDevice)
        {
            int retVal = 0;

            // interfaces is IMbnInterfaceCollection
            IMbnInterface[] mobileInterfaces = null;
            Array interfaces;
            try
            {
                // GetInterfaces returns an untyped Array; the loop below copies it into a typed
                // IMbnInterface array.
                interfaces = m_MbnInterfaceManager.GetInterfaces();
            }
            catch (Exception e)
            {
                Utility.writeLog("[getMbimDeviceCount] Mbim interface getInterface exception " + e.Message + " , return 0");
                return 0;
            }
            mobileInterfaces = new IMbnInterface[interfaces.Length];
            int index = 0;
            foreach (IMbnInterface item in interfaces)
            {
                mobileInterfaces[index] = item;
                index++;
            }

            if (mobileInterfaces != null && mobileInterfaces.Length != 0)
            {
                Utility.writeLog("[getMbimDeviceCount] MBIM interface count " + mobileInterfaces.Length);
                foreach (IMbnInterface mobileInterface in mobileInterfaces)
                {
                    MBN_READY_STATE state = mobileInterface.GetReadyState();
                    Utility.writeLog("[getMbimDeviceCount] MBIM GetReadyState : " + state.ToString());
                    // Interfaces that are off, failed or not activated are skipped and are not
                    // counted; any other ready state goes on to the model check.
                    switch (state)
                    {
                        case MBN_READY_STATE.MBN_READY_STATE_OFF:
                        case MBN_READY_STATE.MBN_READY_STATE_FAILURE:
                        case MBN_READY_STATE.MBN_READY_STATE_NOT_ACTIVATED:
                            Utility.writeLog("[getMbimDeviceCount] MBIM device not ready, state=" + state.ToString());
                            continue;

                        default:
                            break;
                    }

                    // Interface capabilities carry the model string; an empty or null model is
                    // logged and the interface is not counted.
                    MBN_INTERFACE_CAPS imbnCapabilities = mobileInterface.GetInterfaceCapability();

                    String imodel = imbnCapabilities.model;

                    if (!string.IsNullOrEmpty(imodel))
                    {
                        if (imodel.StartsWith("Sierra Wireless EM759"))
                        {
                            // Matching interfaces are always counted, but their IDs are recorded
                            // only on a scan, so a plain count leaves the global list unchanged.
                            if (scanDownloadableDevice)
                            {
                                Global.mbnInterfaceIDList.Add(mobileInterface.InterfaceID);
                            }
                            retVal++;
                        }
                    }
                    else
                    {
                        Utility.writeLog("[getMbimDeviceCount] model is empty");
                    }
                }

                Utility.writeLog("[getMbimDeviceCount] return count : " + retVal);
                return retVal;
            }
            else
            {
                Utility.writeLog("[getMbimDeviceCount] mobileInterfaces NULL or length zero , return 0");
                return 0;
            }
        }

        /// <summary>
        /// Sends one AT command to each interface in Global.mbnInterfaceIDList: get the device
        /// service, open a command session if none is open, send the query, wait for the reply,
        /// resend boothold while it errors, then close the session. Returns -1 on the first hard
        /// failure, which stops the loop; it returns 0 after all interfaces are handled and removes
        /// those whose final close timed out.
        /// </summary>
        public static int MBIM_QueryCmd(Mbn_CmdID cmdID)
        {
            Utility.writeLog("[MBIM_QueryCmd] cmdID=" + cmdID.ToString());
            Utility.writeLog("[MBIM_QueryCmd] Global.mbnInterfaceIDList.Count=" + Global.mbnInterfaceIDList.Count);
            List<string> removeList = new List<string>();
            Utility.writeLog("[MBIM_QueryCmd] mbn interface count" + Global.mbnInterfaceIDList.Count);

            // Interfaces that fail are collected in removeList and removed only after the loop,
            // because removing from the list while foreach walks it would throw.
            foreach (string interfaceID in Global.mbnInterfaceIDList)
            {
                IMbnDeviceService mbnDeviceService = null;
                try
                {
                    // The device service is looked up by the fixed service GUID; the same GUID is
                    // used in processOemPriReboot.
                    mbnDeviceService = m_MbnDeviceServicesManager.GetDeviceServicesContext(interfaceID).GetDeviceService("{2D0C12C9-0E6A-495A-915C-8D174FE5D63C}");
                }
                catch (Exception e)
                {
                    Utility.writeLog("[MBIM_QueryCmd] Exception in GetDeviceService, e=" + e.Message);
                    removeList.Add(interfaceID);
                    return -1;
                }

                // A session is opened only when none is open; an already-open session is reused
                // without waiting.
                if (mbnDeviceService.IsCommandSessionOpen == 0)
                {
                    Utility.writeLog("[MBIM_QueryCmd] IsCommandSessionOpen == 0 , prepare to OpenCommandSession");

                    mbnDeviceService.OpenCommandSession(out uint reqId);

                    Utility.writeLog("[MBIM_QueryCmd] OpenCommandSession done , waiting");

                    // The open waits up to 600000 ms (ten minutes) for
                    // ProcessOnOpenCommandSessionComplete to set the event; the later waits in
                    // this method use 10000 ms.
                    bool gotSignal = autoReset.WaitOne(600000);
                    if (!gotSignal)
                    {
                        Utility.writeLog("[MBIM_QueryCmd] OpenCommandSession timeout");
                        removeList.Add(interfaceID);
                        return -1;
                    }
                }

                // Commands go in a zeroed 32-byte buffer, so the bytes after the command text stay
                // zero and terminate it. The longest command here, the GPIOSARENABLE set, is 27
                // bytes and fits.
                byte[] buf = new byte[32];
                Array.Clear(buf, 0, 32);
                byte[] returnBuf = new byte[0];

                // Maps the enum to its AT text. For AT_CUSTOM_GPIPSARENABLE with
                // Global.restore_gpiosar false, and for unmapped IDs, returnBuf stays empty and
                // the all-zero buffer is sent.
                switch (cmdID)
                {
                    case Mbn_CmdID.ATE:
                        returnBuf = Encoding.ASCII.GetBytes("ate");
                        break;
                    case Mbn_CmdID.ATI:
                        returnBuf = Encoding.ASCII.GetBytes("ati");
                        break;
                    case Mbn_CmdID.AT_IMAGE:
                        returnBuf = Encoding.ASCII.GetBytes("at!image?");
                        break;
                    case Mbn_CmdID.AT_BOOTHOLD:
                        returnBuf = Encoding.ASCII.GetBytes("at!boothold");
                        break;
                    case Mbn_CmdID.AT_RESET:
                        returnBuf = Encoding.ASCII.GetBytes("at!reset");
                        break;
                    case Mbn_CmdID.AT_GETOEMPRIINFO:
                        returnBuf = Encoding.ASCII.GetBytes("at!getoempriinfo=1");
                        break;
                    case Mbn_CmdID.AT_CUSTOM:
                        returnBuf = Encoding.ASCII.GetBytes("at!custom?");
                        break;
                    case Mbn_CmdID.AT_CUSTOM_GPIPSARENABLE:
                        // Global.restore_gpiosar is set by the callback when an earlier at!custom?
                        // reply listed GPIOSARENABLE, so this command is only built after that
                        // query.
                        if (Global.restore_gpiosar)
                        {
                            returnBuf = Encoding.ASCII.GetBytes("AT!CUSTOM=\"GPIOSARENABLE\",1");

                        }
                        break;

                    default:
                        break;
                }

                // Copies only returnBuf.Length bytes, leaving the rest of the 32 bytes at zero.
                Array.Copy(returnBuf, buf, returnBuf.Length);

                try
                {
                    Utility.writeLog("[MBIM_QueryCmd] prepare to QueryCommand");

                    // Command ID 7 is used for every query in this class; the reply arrives in
                    // ProcessOnQueryCommandComplete, which parses it and sets the event.
                    mbnDeviceService.QueryCommand(7, buf, out uint reqIdQuery);

                    Utility.writeLog("[MBIM_QueryCmd] QueryCommand done , waiting");
                }
                catch (Exception e)
                {
                    Utility.writeLog("[MBIM_QueryCmd] QueryCommand exception " + e.Message);
                    removeList.Add(interfaceID);
                    return -1;
                }

                // Waits 10 seconds for the reply. The callback has parsed it by the time the event
                // is set, so the flags it sets, such as isBootholdError, can be read next.
                bool gotSignal_querycommand = autoReset.WaitOne(10000);
                if (!gotSignal_querycommand)
                {
                    Utility.writeLog("[MBIM_QueryCmd] QueryCommand timeout");
                    removeList.Add(interfaceID);
                    return -1;
                }

                // Retry boothold command
                int retry = 6;
                // Resends the same buffer up to 6 times while the callback still reports a
                // boothold ERROR. Each try waits up to 10 seconds, ignoring a timeout, then sleeps
                // 5 seconds, so the worst case is about 6 × (10 + 5) = 90 seconds. For any other
                // command the flag is normally false and the loop is skipped.
                while (isBootholdError && retry > 0)
                {

                    try
                    {
                        Utility.writeLog("[MBIM_QueryCmd] prepare to QueryCommand , retry boothold " + retry);

                        mbnDeviceService.QueryCommand(7, buf, out uint reqIdQuery);

                        Utility.writeLog("[MBIM_QueryCmd] QueryCommand done , waiting");
                        // The wait result is not checked here; the loop condition only depends on
                        // the callback clearing isBootholdError.
                        autoReset.WaitOne(10000);
                    }
                    catch (Exception e)
                    {
                        Utility.writeLog("[MBIM_QueryCmd] QueryCommand exception " + e.Message);
                        removeList.Add(interfaceID);
                        return -1;
                    }
                    retry--;
                    Thread.Sleep(5000);
                }



                try
                {
                    Utility.writeLog("[MBIM_QueryCmd] prepare to CloseCommandSession");

                    // An exception from the close returns -1 without adding the interface to
                    // removeList, so it stays in the list.
                    mbnDeviceService.CloseCommandSession(out uint reqIdClose);

                    Utility.writeLog("[MBIM_QueryCmd] CloseCommandSession done");

                }
                catch (Exception e)
                {
                    Utility.writeLog("[MBIM_QueryCmd] CloseCommandSession exception " + e.Message);
                    return -1;
                }

                // If the close completion does not arrive within 10 seconds, the close is sent
                // once more. If that second wait also times out, the interface is marked for
                // removal.
                bool gotSignal_waitcloseCommandSession = autoReset.WaitOne(10000);
                if (!gotSignal_waitcloseCommandSession)
                {
                    try
                    {
                        Utility.writeLog("[MBIM_QueryCmd] timeout , retry CloseCommandSession");

                        mbnDeviceService.CloseCommandSession(out uint reqIdClose);

                        Utility.writeLog("[MBIM_QueryCmd] retry CloseCommandSession done");
                    }
                    catch (Exception e)
                    {
                        Utility.writeLog("[MBIM_QueryCmd] retry CloseCommandSession exception " + e.Message);
                        removeList.Add(interfaceID);
                        return -1;
                    }
                    finally
                    {
                        // The finally clause runs this wait after a successful retry, and also on
                        // the exception path before the return -1 takes effect.
                        bool gotSignal_waitcloseCommandSession_2 = autoReset.WaitOne(10000);
                        if (!gotSignal_waitcloseCommandSession_2)
                        {
                            removeList.Add(interfaceID);
                        }
                    }
                }

            }

            // Reached only when every interface went through without an early return; the removals
            // then take effect in the global list.
            if (removeList.Count > 0)
            {
                foreach (string interfaceID in removeList)
                {
                    Global.mbnInterfaceIDList.Remove(interfaceID);
                }
            }
            return 0;
        }

        /// <summary>
        /// Casts the device-services manager to IConnectionPointContainer and looks up the
        /// connection point for the IMbnDeviceServicesEvents interface GUID; init hands the result
        /// to the sink.
        /// </summary>
        private static IConnectionPoint GetMbnDeviceServicesEventsConnectionPoint()
        {
            IConnectionPointContainer connectionPointContainer = m_MbnDeviceServicesManager as IConnectionPointContainer;
            Guid riid = typeof(IMbnDeviceServicesEvents).GUID;
            connectionPointContainer.FindConnectionPoint(ref riid, out IConnectionPoint iConnectionPoint);

            return iConnectionPoint;
        }

        /// <summary>
        /// Completion of OpenCommandSession: a nonzero status only raises isMbimErrorStatus, and
        /// the waiting caller is always released.
        /// </summary>
        private static void ProcessOnOpenCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Utility.writeLog("[ProcessOnOpenCommandSessionComplete] status " + status + " , id " + requestId);

            if (status != 0)
            {
                isMbimErrorStatus = true;
            }

            autoReset.Set();
        }

        /// <summary>
        /// Completion of CloseCommandSession: the status is ignored, and it only releases the
        /// waiting caller.
        /// </summary>
        private static void ProcessOnCloseCommandSessionComplete(IMbnDeviceService mbnDeviceService, int status, uint requestId)
        {
            Utility.writeLog("[ProcessOnCloseCommandSessionComplete] " + requestId);
            autoReset.Set();
        }

        /// <summary>
        /// Completion of QueryCommand. A nonzero status sets the error flags. A zero status decodes
        /// the reply as ASCII up to the first zero byte, splits it into lines, and dispatches on
        /// the echoed command in the first line. Replies to processOemPriReboot requests and to
        /// other requests are parsed separately. Three early returns skip the final Set, so the
        /// waiting caller sees its 10-second wait expire.
        /// </summary>
        private static void ProcessOnQueryCommandComplete(IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId)
        {
            Utility.writeLog("[ProcessOnCloseCommandSessionComplete] status=" + status);
            if (status != 0)
            {
                isMbimErrorStatus = true;
                Utility.writeLog("[ProcessOnQueryCommandComplete] Error status " + status);
                retryMbimCmd = true;
            }
            else
            {
                Utility.writeLog("[ProcessOnQueryCommandComplete] " + requestId);

                // The reply is cut at the first zero byte. Example: bytes 'O','K',0,0 give index 2
                // and the text "OK"; with no zero byte, the whole array is used.
                int index = Array.IndexOf(deviceServiceData, (byte)0);
                index = (index >= 0) ? index : deviceServiceData.Length;
                string str = "";
                try
                {
                    // The cast to byte[] throws if the service hands back another element type;
                    // that path returns without setting the event.
                    str = Encoding.ASCII.GetString((byte[])deviceServiceData, 0, index);
                }
                catch (Exception e)
                {
                    Utility.writeLog("[ProcessOnQueryCommandComplete] : get string exception " + e.Message);
                    return;
                }
                bool isati_model_found = false;
                bool isati_fsn_found = false;

                if (str.Length == 0)
                {
                    Utility.writeLog("[ProcessOnQueryCommandComplete] : get string length 0");
                    return;
                }

                string[] strTab = str.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Only replies whose request ID matches the last ID stored by processOemPriReboot
                // take this branch, so the same command text can be parsed differently depending
                // on who sent it.
                if (reqId_OemPriReboot == requestId)
                {
                    foreach (string line in strTab)
                    {
                        Utility.writeLog("[ProcessOnQueryCommandComplete] : " + line);
                    }

                    if (strTab[0].StartsWith("ati"))
                    {
                        foreach (string line in strTab)
                        {
                            if (line.StartsWith("Revision"))
                            {
                                string[] revision = line.Split(new char[] { ' ' }, StringSplitOptions.None);
                                foreach (string term in revision)
                                {
                                    // A Revision term starting with SWIX12C is split on '_' and
                                    // its second part is checked; for example "SWIX12C_abc" passes
                                    // "abc" to Utility.isOemPriRebootReady. A term with no '_'
                                    // throws on index 1.
                                    if (term.StartsWith("SWIX12C") && Utility.isOemPriRebootReady(term.Split('_')[1]))
                                    {
                                        Utility.writeLog("[ProcessOnQueryCommandComplete] : oemPriRebootReady = true");
                                        oemPriRebootReady = true;
                                    }
                                }
                            }

                            if (line.StartsWith("IMEI"))
                            {
                                // The IMEI is taken as the second space-separated token of the
                                // line; for "IMEI: 123" that is "123".
                                Global.imei = line.Split(new char[] { ' ' }, StringSplitOptions.None)[1];
                            }
                        }
                    }
                    else if (strTab[0].StartsWith("at!getoempriinfo"))
                    {
                        // An empty result line is recorded as 3. Otherwise the number is parsed,
                        // and a non-numeric line throws into the catch, which returns without
                        // setting the event.
                        if (strTab[1].TrimEnd().Length == 0)
                        {
                            Global.getoempriInfoResult = 3;
                        }
                        else
                        {
                            try
                            {
                                Global.getoempriInfoResult = Int32.Parse(strTab[1].TrimEnd());
                            }
                            catch (Exception e)
                            {
                                Utility.writeLog("[ProcessOnQueryCommandComplete] : parse result exception " + e.Message);
                                return;
                            }
                        }
                    }
                    else if (strTab[0].StartsWith("AT!PRIID?"))
                    {

                        // PRIID counts as done when any line mentions Carrier PRI and does not
                        // mention Switching; processOemPriReboot polls on Global.isPriidDone.
                        foreach (string line in strTab)
                        {
                            if (line.Contains("Carrier PRI") && !line.Contains("Switching"))
                            {
                                Global.isPriidDone = true;
                                Utility.writeLog("PRIID Done");
                            }
                        }

                    }
                }
                else
                {
                    // General parsing for replies to MBIM_QueryCmd, which fills module information
                    // in Global and drives the boothold retry.
                    foreach (string line in strTab)
                    {
                        Utility.writeLog("[ProcessOnQueryCommandComplete] : " + line);
                    }
                    if (strTab[0].StartsWith("ati"))
                    {
                        foreach (string line in strTab)
                        {
                            if (line.StartsWith("Model"))
                            {
                                Console.WriteLine("\n\nModule Information");
                                Console.WriteLine(line);
                                // Split() with no arguments splits on whitespace, so "Model: X"
                                // gives "X" as token 1.
                                Global.modelName = line.Split()[1];
                                isati_model_found = true;
                            }
                            else if (line.StartsWith("Revision"))
                            {
                                Console.WriteLine(line);
                                string[] revision = line.Split(new char[] { ' ' }, StringSplitOptions.None);
                                foreach (string term in revision)
                                {
                                    if (term.StartsWith("SWIX12C"))
                                    {
                                        // Keeps the part after the first '_' of the SWIX12C term
                                        // as the version; if several terms match, the last one
                                        // wins.
                                        Global.modelVersion = term.Split('_')[1];
                                    }
                                }
                            }
                            else if (line.StartsWith("FSN"))
                            {
                                Console.WriteLine(line);
                                string[] p = line.Split(new char[] { ' ' }, StringSplitOptions.None);
                                // The serial is the second space-separated token; when it is blank
                                // after trimming, the fixed serial string is added instead, so
                                // each FSN line adds exactly one entry.
                                if (p[1].TrimEnd().Length == 0)
                                {
                                    Global.fastbootSNList.Add("0123456789ABCD");
                                }
                                else
                                {
                                    Global.fastbootSNList.Add(p[1].TrimEnd());
                                }
                                isati_fsn_found = true;
                            }
                        }
                        // A reply with a Model line but no FSN line still adds one entry with the
                        // fixed serial string, keeping one fastboot serial per module that
                        // reported a model.
                        if (isati_model_found && !isati_fsn_found)
                        {
                            Global.fastbootSNList.Add("0123456789ABCD");
                        }
                    }
                    else if (strTab[0].StartsWith("at!getoempriinfo"))
                    {
                        if (strTab[1].TrimEnd().Length == 0)
                        {
                            Global.getoempriInfoResult = 3;
                        }
                        else
                        {
                            // Unlike the reboot branch, TryParse is used here, so a non-numeric
                            // line stores 0 and the event is still set.
                            Int32.TryParse(strTab[1].TrimEnd(), out Global.getoempriInfoResult);
                        }
                    }
                    else if (strTab[0].StartsWith("at!boothold"))
                    {
                        // Only an exact ERROR on the second line requests a retry; any other text,
                        // including blank, clears the flag and ends the retry loop in
                        // MBIM_QueryCmd.
                        if (strTab[1].TrimEnd().Equals("ERROR"))
                        {
                            Utility.writeLog("[ProcessOnQueryCommandComplete] : boothold ERROR , retry");
                            isBootholdError = true;
                        }
                        else
                        {
                            Utility.writeLog("[ProcessOnQueryCommandComplete] : boothold OK");
                            isBootholdError = false;
                        }
                    }
                    else if (strTab[0].StartsWith("at!custom?"))
                    {
                        // Any line mentioning GPIOSARENABLE turns on Global.restore_gpiosar; the
                        // flag is only ever set to true here.
                        foreach (string line in strTab)
                        {
                            if (line.Contains("GPIOSARENABLE"))
                            {
                                Global.restore_gpiosar = true;
                            }
                        }
                        Utility.writeLog("Global.restore_gpiosar = " + Global.restore_gpiosar + "\n");
                    }
                }
            }

            Utility.writeLog("[ProcessOnQueryCommandComplete] autoReset.Set()");
            // Reached on success and on a nonzero status, releasing the request waiting in
            // MBIM_QueryCmd or processOemPriReboot.
            autoReset.Set();
        }

        /// <summary>
        /// For each interface, opens a command session and polls ati until the callback reports the
        /// reboot-ready revision. With Global.isOemDownload set, it polls at!getoempriinfo=1, then
        /// AT!PRIID?, then optionally restores the SAR setting, and sends at!reset. It closes the
        /// session and returns true if at!reset was sent on at least one interface.
        /// </summary>
        public static bool processOemPriReboot()
        {
            bool isReboot = false;
            Utility.writeLog("[processOemPriReboot] MBIM interface count " + m_MbnInterfaceManager.GetInterfaces().Length);

            // Walks all interfaces from the manager, not Global.mbnInterfaceIDList; a failed
            // lookup, open or open timeout moves on to the next interface.
            foreach (IMbnInterface mobileInterface in m_MbnInterfaceManager.GetInterfaces())
            {
                IMbnDeviceService mbnDeviceService = null;
                try
                {
                    mbnDeviceService = m_MbnDeviceServicesManager.GetDeviceServicesContext(mobileInterface.InterfaceID).GetDeviceService("{2D0C12C9-0E6A-495A-915C-8D174FE5D63C}");
                }
                catch (Exception e)
                {
                    Utility.writeLog("[processOemPriReboot] GetDeviceService fail : " + e.Message);
                    continue;
                }

                try
                {
                    // [mbim] 2:openCommandSession
                    mbnDeviceService.OpenCommandSession(out reqId_OemPriReboot);
                    // The out parameter stores the request ID in reqId_OemPriReboot, so the query
                    // callback treats the following replies as part of this sequence.
                    Utility.writeLog("[processOemPriReboot] openCommandSession : " + reqId_OemPriReboot);
                }
                catch (Exception e)
                {
                    Utility.writeLog("[processOemPriReboot] openCommandSession fail : " + e.Message);
                    continue;
                }

                Utility.writeLog("[processOemPriReboot] openCommandSession waitOne: ");
                // This open waits only 10 seconds, compared with ten minutes in MBIM_QueryCmd.
                bool gotSignal = autoReset.WaitOne(10000);
                if (!gotSignal)
                {
                    Utility.writeLog("[processOemPriReboot] openCommandSession timeout");
                    continue;
                }

                // The ati command is built once and reused for every poll in the loop below.
                byte[] buf = new byte[32];
                Array.Clear(buf, 0, 32);
                byte[] returnBuf = Encoding.ASCII.GetBytes("ati");
                Array.Copy(returnBuf, buf, returnBuf.Length);

                int retry = 10;
                bool exception = false;
                // Sends ati up to 10 times, 5 seconds apart, until the callback sets
                // oemPriRebootReady from the Revision line. If the flag is already true, the loop
                // is skipped and gotSignal keeps the result of the open wait.
                while (retry > 0 && !oemPriRebootReady)
                {
                    try
                    {
                        // [mbim] openCommandsession 成功後， ati 得到 oempri=prepare|ready
                        mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                        Utility.writeLog("[processOemPriReboot] QueryCommand , command ati : " + reqId_OemPriReboot);
                    }
                    catch (Exception e)
                    {
                        Utility.writeLog("[processOemPriReboot] QueryCommand exception : " + e.Message);
                        exception = true;
                        break;
                    }

                    gotSignal = autoReset.WaitOne(10000);
                    if (!gotSignal)
                    {
                        Utility.writeLog("[processOemPriReboot] QueryCommand , command ati timeout");
                        exception = true;
                        break;
                    }
                    // 偶有出現ati的response，出現Status不為0的error，接著其它的Command也不會有response，導致 autoReset.WaitOne(10000) timeout
                    if (isMbimErrorStatus)
                    {
                        // Returns immediately from the whole method, skipping the remaining
                        // interfaces and the close of this session.
                        Utility.writeLog("[processOemPriReboot] isMbimErrorStatus == true , return false");
                        return false;
                    }
                    retry--;
                    Thread.Sleep(5000);
                }

                // An exception or reply timeout in the ati loop skips this interface, and its
                // session close. If ati simply never reported ready, gotSignal is true and the
                // code falls through to the close step.
                if (exception || !gotSignal)
                {
                    Utility.writeLog("[processOemPriReboot] exception == true || gotSignal == false");
                    continue;
                }

                //
                // [mbim] : openCommandsession 成功後， ati 得到 oempri=prepare|ready
                //
                if (oemPriRebootReady)
                {
                    if (Global.isOemDownload)
                    {

                        // [mbim] 5: at!getoempriinfo=1
                        retry = 10;
                        // a710 0   not support
                        // a710 2   support
                        // a710 3   ""

                        while (Global.getoempriInfoResult < 2 && retry > 0)
                        {
                            // The counter is decremented and the 10-second sleep happens before
                            // each send, so the loop sends at most 10 times, and it ends early
                            // once the callback stores 2 or 3.
                            retry--;
                            Thread.Sleep(10000);

                            Array.Clear(buf, 0, 32);
                            returnBuf = Encoding.ASCII.GetBytes("at!getoempriinfo=1");
                            Array.Copy(returnBuf, buf, returnBuf.Length);

                            try
                            {
                                // [mbim] 5:at!getoempriinfo=1
                                mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                                Utility.writeLog("[processOemPriReboot] QueryCommand , command at!getoempriinfo=1 : " + reqId_OemPriReboot);
                            }
                            catch (Exception e)
                            {
                                // A failed send resets the result to 0 so the while condition
                                // keeps polling; after the tenth failure the method returns false.
                                Global.getoempriInfoResult = 0;
                                Utility.writeLog("[processOemPriReboot] QueryCommand fail : " + e.Message);
                                if (retry <= 0)
                                {
                                    Utility.writeLog("[processOemPriReboot] QueryCommand fail exception more than 10 times");
                                    return false;
                                }
                                continue;
                            }

                            // A timeout only logs and the loop continues. On a reply, the loop
                            // exits once the counter reaches zero, which the while condition would
                            // also do.
                            gotSignal = autoReset.WaitOne(10000);
                            if (!gotSignal)
                            {
                                Utility.writeLog("[processOemPriReboot] QueryCommand , command at!getoempriinfo timeout");
                            }
                            else
                            {
                                if (retry <= 0)
                                {
                                    Utility.writeLog("[processOemPriReboot] QueryCommand fail more than 10 times");
                                    break;
                                }
                            }
                        }

                        // 此段為確保cust lock 的切換，使用下面的命令確保版本在等待提示的狀態
                        Global.isPriidDone = false;

                        // AT!PRIID? is polled only when getoempriinfo reported 2, and isPriidDone
                        // was cleared just above, so only a reply in this loop can end it early.
                        if (Global.getoempriInfoResult == 2)
                        {
                            retry = 10;

                            // Polls every 10 seconds, up to 10 tries whether replies arrive or
                            // not; a query exception sets getoempriInfoResult to 0.
                            while (!Global.isPriidDone && retry > 0)
                            {
                                retry--;
                                Thread.Sleep(10000);

                                Array.Clear(buf, 0, 32);
                                returnBuf = Encoding.ASCII.GetBytes("AT!PRIID?");
                                Array.Copy(returnBuf, buf, returnBuf.Length);

                                try
                                {
                                    mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                                    Utility.writeLog("[processOemPriReboot] QueryCommand , command AT!PRIID? : " + reqId_OemPriReboot);
                                }
                                catch (Exception e)
                                {
                                    // An exception here also resets the result to 0, which makes
                                    // the later steps that require 2 skip the SAR restore and the
                                    // reset.
                                    Global.getoempriInfoResult = 0;
                                    Utility.writeLog("[processOemPriReboot] QueryCommand fail : " + e.Message);
                                    continue;
                                }

                                gotSignal = autoReset.WaitOne(10000);
                                if (!gotSignal)
                                {
                                    Utility.writeLog("[processOemPriReboot] QueryCommand , command AT!PRIID? timeout");
                                }
                                else
                                {
                                    if (retry <= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        Utility.writeLog("[processOemPriReboot] restore_gpiosar = " + Global.restore_gpiosar);
                        // The SAR restore runs only when the result is 2 and an earlier at!custom?
                        // reply set Global.restore_gpiosar. It first sends AT!ENTERCND and then
                        // the GPIOSARENABLE set, each 5 seconds after the previous step.
                        if ((Global.getoempriInfoResult == 2) && (Global.restore_gpiosar))
                        {

                            // [mbim] AT!ENTERCND="A710"
                            Thread.Sleep(5000);

                            Array.Clear(buf, 0, 32);
                            returnBuf = Encoding.ASCII.GetBytes("AT!ENTERCND=\"A710\"");
                            Array.Copy(returnBuf, buf, returnBuf.Length);

                            try
                            {
                                mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                                Utility.writeLog("[processOemPriReboot] QueryCommand , command AT!ENTERCND=\"A710\" : " + reqId_OemPriReboot);
                            }
                            catch (Exception e)
                            {
                                Utility.writeLog("[processOemPriReboot] QueryCommand fail : " + e.Message);
                                // continue moves to the next interface without running the close
                                // step below.
                                continue;
                            }
                            // The result of this wait is not checked; the sequence goes on to the
                            // next command either way.
                            gotSignal = autoReset.WaitOne(10000);

                            // [mbim] AT!CUSTOM="GPIOSARENABLE",1
                            Thread.Sleep(5000);

                            Array.Clear(buf, 0, 32);
                            returnBuf = Encoding.ASCII.GetBytes("AT!CUSTOM=\"GPIOSARENABLE\",1");
                            Array.Copy(returnBuf, buf, returnBuf.Length);

                            try
                            {
                                mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                                Utility.writeLog("[processOemPriReboot] QueryCommand , command AT!CUSTOM=\"GPIOSARENABLE\",1 : " + reqId_OemPriReboot);
                            }
                            catch (Exception e)
                            {
                                Utility.writeLog("[processOemPriReboot] QueryCommand fail : " + e.Message);
                                continue;
                            }
                            gotSignal = autoReset.WaitOne(10000);

                        }

                        // The reset is sent only when the result is still 2. isReboot is set once
                        // the send succeeds, even if no reply arrives within 10 seconds.
                        if (Global.getoempriInfoResult == 2)
                        {
                            // [mbim] 5.1: All descriptors have been downloaded, reset after download
                            Array.Clear(buf, 0, 32);
                            returnBuf = Encoding.ASCII.GetBytes("at!reset");
                            Array.Copy(returnBuf, buf, returnBuf.Length);

                            try
                            {
                                mbnDeviceService.QueryCommand(7, buf, out reqId_OemPriReboot);
                                Utility.writeLog("[processOemPriReboot] QueryCommand , command at!reset : " + reqId_OemPriReboot);
                            }
                            catch (Exception e)
                            {
                                Utility.writeLog("[processOemPriReboot] QueryCommand fail : " + e.Message);
                                continue;
                            }
                            isReboot = true;

                            gotSignal = autoReset.WaitOne(10000);
                        }
                    }
                    else
                    {
                        Utility.writeLog("[processOemPriReboot] Global.isOemDownload == false");
                    }
                }

                // [mbim] 3:closeCommandSession
                try
                {
                    Utility.writeLog("[processOemPriReboot] before CloseCommandSession");
                    // [mbim] 3:closeCommandSession
                    mbnDeviceService.CloseCommandSession(out reqId_OemPriReboot);
                    Utility.writeLog("[processOemPriReboot] CloseCommandSession : " + reqId_OemPriReboot);
                }
                catch (Exception e)
                {
                    Utility.writeLog("[processOemPriReboot] CloseCommandSession exception " + e.Message);
                }
                // Waits for the close completion, or for the reply to the reset if that arrives
                // first; a timeout is not acted on.
                gotSignal = autoReset.WaitOne(10000);
            }

            Utility.writeLog("[processOemPriReboot] isReboot=" + isReboot);
            // True when at!reset was sent on at least one interface.
            if (isReboot)
            {
                return true;
            }
            return false;
        }
    }
}
