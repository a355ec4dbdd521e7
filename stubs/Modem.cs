// Stand-in for the cellular module itself: one simulated module whose state is a key=value file
// named by the environment variable FDTW_MODEM (no file: no module attached). Keys: mode and home
// (mbim, serial or fastboot), model, revision, fsn, imei, gpiosar, oempri, impref, flashed.
// At() is its AT command face (used over MBIM and the serial port), Fastboot() its download face.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    public static class Modem
    {
        public const string Maker = "Sierra Wireless";

        private static readonly object fileLock = new object();

        /// <summary>
        /// The module's state, or null when no module is attached.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            string file = Environment.GetEnvironmentVariable("FDTW_MODEM");
            lock (fileLock)
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    return null;
                }
                Dictionary<string, string> state = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        state[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
                return state;
            }
        }

        public static string Get(string key)
        {
            Dictionary<string, string> state = Load();
            return state != null && state.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>
        /// Sets one key; the file is replaced whole so that the other processes never read half of it.
        /// </summary>
        public static void Set(string key, string value)
        {
            string file = Environment.GetEnvironmentVariable("FDTW_MODEM");
            lock (fileLock)
            {
                Dictionary<string, string> state = Load();
                if (state == null)
                {
                    return;
                }
                state[key] = value;
                string temp = file + "." + Environment.ProcessId + ".tmp";
                File.WriteAllLines(temp, state.Select(pair => pair.Key + "=" + pair.Value));
                File.Move(temp, file, true);
            }
        }

        /// <summary>
        /// Answers one AT command: the command echoed, the reply lines, then OK or ERROR, all with
        /// CRLF. Null when no module is attached.
        /// </summary>
        public static string At(string command)
        {
            Dictionary<string, string> state = Load();
            if (state == null)
            {
                return null;
            }
            string body = "";
            switch (command.Trim().ToUpperInvariant())
            {
                case "ATE":
                case "AT!ENTERCND=\"A710\"":
                    break;
                case "ATI":
                    body = "Manufacturer: " + Maker + ", Incorporated\r\nModel: " + state["model"] + "\r\nRevision: SWIX12C_" + state["revision"] + " r0000 CARMD-EV-FRMWR1 2020/01/01 00:00:00\r\nIMEI: " + state["imei"] + "\r\nFSN: " + state["fsn"] + "\r\n";
                    break;
                case "AT!BOOTHOLD":
                    Set("mode", "fastboot");
                    break;
                case "AT!RESET":
                    Set("mode", state["home"]);
                    break;
                case "AT!GETOEMPRIINFO=1":
                    body = (state["oempri"] == "1" ? "2" : "0") + "\r\n";
                    break;
                case "AT!CUSTOM?":
                    body = state["gpiosar"] == "1" ? "!CUSTOM:\r\n GPIOSARENABLE 0x01\r\n" : "!CUSTOM:\r\n";
                    break;
                case "AT!CUSTOM=\"GPIOSARENABLE\",1":
                    Set("gpiosar", "1");
                    break;
                case "AT!PRIID?":
                    body = "Carrier PRI: " + state["revision"] + "_" + (state["impref"].Length == 0 ? "GENERIC" : state["impref"]) + "\r\n";
                    break;
                default:
                    return command + "\r\nERROR\r\n";
            }
            return command + "\r\n" + body + "OK\r\n";
        }

        /// <summary>
        /// The fastboot face: devices, and -s SN flash PART FILE, oem impref VALUE or reboot.
        /// Progress goes to stderr as fastboot writes it; the result is the exit code.
        /// </summary>
        public static int Fastboot(string[] args, TextWriter output, TextWriter error)
        {
            Dictionary<string, string> state = Load();
            bool inFastboot = state != null && state["mode"] == "fastboot";
            if (args.Length == 1 && args[0] == "devices")
            {
                if (inFastboot)
                {
                    output.WriteLine(state["fsn"] + "\tfastboot");
                }
                return 0;
            }
            if (args.Length < 3 || args[0] != "-s" || !inFastboot || args[1] != state["fsn"])
            {
                error.WriteLine("FAILED (no device " + (args.Length > 1 ? args[1] : "") + ")");
                return 1;
            }
            string[] command = args.Skip(2).ToArray();
            if (command.Length == 3 && command[0] == "flash" && File.Exists(command[2]))
            {
                Set("flashed", (state["flashed"] + " " + command[1]).Trim());
                Set("gpiosar", "0");
                if (command[1].StartsWith("oempri"))
                {
                    Set("oempri", "1");
                }
                error.WriteLine("Sending '" + command[1] + "' OKAY\nWriting '" + command[1] + "' OKAY\nFinished.");
                return 0;
            }
            if (command.Length == 3 && command[0] == "oem" && command[1] == "impref")
            {
                Set("impref", command[2]);
                error.WriteLine("OKAY\nFinished.");
                return 0;
            }
            if (command.Length == 1 && command[0] == "reboot")
            {
                Set("mode", state["home"]);
                error.WriteLine("Rebooting OKAY\nFinished.");
                return 0;
            }
            error.WriteLine("FAILED (" + string.Join(" ", command) + ")");
            return 1;
        }
    }
}
