using System.Collections.Generic;
using System.IO;

namespace priraria
{
    /// <summary>
    /// Run state shared by Main, the MBIM callbacks, the serial path and the download tasks.
    /// </summary>
    public static class Global
    {
        public static List<string> mbnInterfaceIDList = new List<string>();
        public static List<string> fastbootSNList = new List<string>();
        /// <summary>
        /// Each entry reads "Error n : message", with n = 0 for a device that finished downloading.
        /// </summary>
        public static List<string> flashResultList = new List<string>();

        public static string modelName = "";
        public static string modelVersion = "";
        public static string impref_string = "";
        public static string imei = "";
        public static string mbim_instance_id = "";
        /// <summary>
        /// Relative, so it resolves against the current working directory, not the executable's
        /// folder.
        /// </summary>
        public static string fastboot_path = "./fastboot.exe";
        /// <summary>
        /// Package images are extracted here, each under its bare entry name.
        /// </summary>
        public static string userTempFolder = Path.GetTempPath();
        public static string userTempLog = Path.Combine(Path.GetTempPath(), "fdtw.log");
        public static string tempAUTH_KEY_Name = Path.Combine(Path.GetTempPath(), "fdtw_auth.key");

        public static int usbSelectSuspend = 0;
        public static int mbim_selective_suspend = 0;
        public static int flashDeviceCount = 0;
        public static int getoempriInfoResult = 0;

        public static bool fastbootDownload = false;
        public static bool showDebug_Msg = false;
        public static bool backup_gpiosar = false;
        public static bool restore_gpiosar = false;
        public static bool confirmToExit = false;
        public static bool isOemDownload = false;
        public static bool isPriidDone = false;
    }
}
