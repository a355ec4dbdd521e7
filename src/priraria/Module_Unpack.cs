using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace priraria
{
    /// <summary>
    /// A firmware package is a zip archive whose .mbn, .img and .bin entries are images, each
    /// flashed with fastboot to the partition its file name gives.
    /// </summary>
    public static class Module_Unpack
    {
        /// <summary>
        /// Logs, prints and records the error, sets confirmToExit, and returns error_id so that
        /// callers can write return fail(...).
        /// </summary>
        private static int fail(int error_id, string message)
        {
            string result = "Error " + error_id + " : " + message;
            Utility.writeLog("[Module_Unpack] " + result);
            Console.WriteLine(result);
            Global.flashResultList.Add(result);
            Global.confirmToExit = true;
            return error_id;
        }

        private static List<string> fastbootDevices()
        {
            List<string> devices = new List<string>();
            // A device line of "fastboot devices" reads "serial<tab>fastboot". Blank lines and
            // lines with any other second term are dropped.
            foreach (string line in Utility.callFastboot_virtual_p("devices").output.Split('\n'))
            {
                string[] terms = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (terms.Length > 1 && terms[1] == "fastboot")
                {
                    devices.Add(terms[0]);
                }
            }
            return devices;
        }

        /// <summary>
        /// Unpacks the images of every package into the temp folder and flashes them. 0 on success;
        /// 9 a package missing or unreadable, 18 the device never showed, 25 a fastboot command
        /// failed.
        /// </summary>
        public static int runModuleUnpackTask(List<string> files, string fbSN)
        {
            Utility.writeLog("[runModuleUnpackTask] " + fbSN + " packages " + files.Count);
            if (files.Count == 0)
            {
                return fail(9, "No firmware package given");
            }
            List<string> images = new List<string>();
            foreach (string file in files)
            {
                try
                {
                    using (ZipArchive package = ZipFile.OpenRead(file))
                    {
                        foreach (ZipArchiveEntry entry in package.Entries)
                        {
                            string extension = Path.GetExtension(entry.Name).ToLowerInvariant();
                            if (extension != ".mbn" && extension != ".img" && extension != ".bin")
                            {
                                continue;
                            }
                            // Entries are flattened to their file name in the temp folder,
                            // whatever directory they sit under in the archive.
                            string image = Path.Combine(Global.userTempFolder, entry.Name);
                            entry.ExtractToFile(image, true);
                            images.Add(image);
                            // Case-sensitive. Any image whose name starts with oempri marks the
                            // run as an OEM download, and this method never clears the flag.
                            if (entry.Name.StartsWith("oempri"))
                            {
                                Global.isOemDownload = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Utility.writeLog("[runModuleUnpackTask] " + file + " : " + e.Message);
                    // One unreadable package aborts the task before anything is flashed, though
                    // images from earlier packages stay extracted.
                    return fail(9, "Cannot read firmware package " + file);
                }
            }

            return flash(images, fbSN);
        }

        /// <summary>
        /// Waits up to 60 s for the device in fastboot, flashes each image, hands on -impref and
        /// reboots.
        /// </summary>
        private static int flash(List<string> images, string fbSN)
        {
            bool found = false;
            // Polls once a second, at most 60 times, so the wait is about 60 s plus the time each
            // fastboot call takes.
            for (int wait = 60; wait > 0 && !found; wait--)
            {
                found = fastbootDevices().Contains(fbSN);
                if (!found)
                {
                    Thread.Sleep(1000);
                }
            }
            if (!found)
            {
                Global.fastbootSNList.Remove(fbSN);
                return fail(18, fbSN + " not found in fastboot mode");
            }

            List<string> commands = new List<string>();
            foreach (string image in images)
            {
                // The partition is the file name without extension: boot.img flashes partition
                // boot. The quotes keep a path with spaces as one argument.
                commands.Add("-s " + fbSN + " flash " + Path.GetFileNameWithoutExtension(image) + " \"" + image + "\"");
            }
            // The order is: every image, then impref only when one was given, and reboot always
            // last.
            if (Global.impref_string.Length != 0)
            {
                commands.Add("-s " + fbSN + " oem impref " + Global.impref_string);
            }
            commands.Add("-s " + fbSN + " reboot");
            foreach (string command in commands)
            {
                Console.Write(".");
                // Stops at the first failing command. Images already flashed stay flashed, and the
                // device is not rebooted.
                if (Utility.callFastboot_virtual_p(command).exitCode != 0)
                {
                    return fail(25, fbSN + " fastboot " + command + " failed");
                }
            }
            Global.flashResultList.Add("Error 0 : " + fbSN + " Download Complete");
            return 0;
        }

        /// <summary>
        /// -dfb: downloads to every device already in fastboot mode; the first failure is returned.
        /// </summary>
        public static int runModuleUnpack(List<string> files)
        {
            Global.fastbootSNList.AddRange(fastbootDevices());
            // Iterates a copy because flash removes a serial that never shows from
            // Global.fastbootSNList.
            foreach (string fbSN in new List<string>(Global.fastbootSNList))
            {
                int result = runModuleUnpackTask(files, fbSN);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }
    }
}
