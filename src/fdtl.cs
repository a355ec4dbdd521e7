/*
 * Runs a command-line firmware download for a module. It parses options, prepares a temp folder
 * and turns USB selective suspend off. It then finds the device over MBIM or, failing that, a
 * serial AT port, hands the image files to Module_Unpack, waits for the module to return, reboots
 * it and reports the result. Main drives the whole sequence in order, while showElapsedTime,
 * removeAllTempFile and exit_process are helpers it calls on the way out. The static stopwatch and
 * the Global fields are the shared state: Main saves the original suspend settings in Global
 * before changing them, and each later return hands them back to Utility.setUsbSelectiveSuspend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Win32;
using priraria;

public class fdtl
{
    /// <summary>
    /// Started in Main right after the version line and read by showElapsedTime from both Main and
    /// exit_process, so the reported time covers the rest of the run, including every sleep and
    /// retry wait.
    /// </summary>
    static Stopwatch stopWatch = new Stopwatch();

    /// <summary>
    /// Prints usage text only; Main also accepts -h, -impref, -debug and -gpiosar, which are not
    /// listed here.
    /// </summary>
    private static void showHelp()
    {
        Console.WriteLine("Usage:\nfdtw.exe -f [image file] -a");
        Console.WriteLine("-a : Automated mode - not prompt for user to press Enter when finished.");
        Console.WriteLine("-dfb: Download image while device stay in fastboot mode");
    }

    /// <summary>
    /// Deletes the auth key file and leftover download artifacts in the tool's own temp folder. A
    /// file that cannot be deleted is skipped, so a failure does not stop the cleanup.
    /// </summary>
    private static void removeAllTempFile()
    {
        try
        {
            // File.Delete does not throw when the file is absent, so the try only matters for
            // other failures such as a locked file or a missing folder.
            File.Delete(Global.tempAUTH_KEY_Name);
        }
        catch (Exception) { }
        DirectoryInfo di = new DirectoryInfo(Global.userTempFolder);
        // Only files directly in the folder are checked and subfolders are left alone. Unlike the
        // deletes, the listing is not guarded, so it relies on Main having created the folder
        // before the first call.
        foreach (FileInfo file in di.GetFiles())
        {
            try
            {
                // The string comparisons are case-sensitive, so a file ending in .MBN or named
                // Firehose.log stays; every other name and extension is kept as well.
                if (file.Extension == ".mbn")
                    file.Delete();
                else if (file.Name == "firehose.log")
                    file.Delete();
                else if (file.Extension == ".bin")
                    file.Delete();
                else if (file.Extension == ".img")
                    file.Delete();
            }
            catch (Exception) { }
        }

    }

    /// <summary>
    /// Returns the process exit code: 0 on success, on -h, on an unknown option or on -impref
    /// without a value; 1 for a missing or non-option first argument or a repeated -f; 27 for
    /// several serial numbers; 26 when no download port is found; the nonzero result of
    /// Module_Unpack.runModuleUnpack in fastboot mode; otherwise the error_id passed to
    /// exit_process.
    /// </summary>
    public static int Main(string[] args)
    {
        Assembly assem = Assembly.GetExecutingAssembly();
        // Counts running processes whose name matches this assembly's file name. The current
        // process is one of them, so more than one means a second copy. The duplicate waits for a
        // key and then kills itself instead of returning, so it ends before touching the registry,
        // the temp folder or the device.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(assem.Location)).Length > 1)
        {
            Console.WriteLine("Another instance of this application is already running. Exit FW update");
            Console.WriteLine("Press any key to continue ...");
            Console.ReadKey();
            Process.GetCurrentProcess().Kill();
        }

        Version ver = assem.GetName().Version;

        // Set only on the single-serial-number path below; every other path leaves it 0.
        int ret = 0;
        List<string> firmware_file_List = new List<string>();
        // Set by -a, and cleared again later when several result lines are printed.
        bool isAutoMode = false;

        Console.WriteLine("FDTW Version: {0}", ver.ToString());
        stopWatch.Start();
        // is any arguments found
        if (args.Length == 0 || args[0].StartsWith("-") == false)
        {
            // Reached when there are no arguments or the first one is not an option, such as a
            // bare file name. This path waits for a key even if -a appears later, since nothing
            // has been parsed yet.
            showHelp();
            stopWatch.Stop();
            showElapsedTime(stopWatch.ElapsedMilliseconds);
            Console.ReadKey();
            return 1;
        }
        for (int index = 0; index < args.Length; index++)
        {
            if (args[index] == "-f")
            {
                // A second -f after files were already collected is rejected; this return skips
                // the key prompt that the other help paths use.
                if (firmware_file_List.Count != 0)
                {
                    Console.WriteLine("Invalid argument");
                    showHelp();
                    stopWatch.Stop();
                    return 1;
                }

                // Collects each following argument up to the next one starting with '-'. For "-f
                // a.bin b.bin -a" the list becomes a.bin, b.bin and the inner loop stops at -a.
                // The outer index is not moved past the collected names, so the outer loop visits
                // a.bin and b.bin again; they match no branch and are passed over. An -f at the
                // very end leaves the list empty without an error.
                for (int indexF = 1; index + indexF < args.Length; indexF++)
                {
                    if (args[index + indexF].StartsWith('-'))
                    {
                        // An option straight after -f means no file was given, which is an error;
                        // an option later in the list just ends it.
                        if (indexF == 1)
                        {
                            Console.WriteLine("Invalid argument");
                            showHelp();
                            stopWatch.Stop();
                            return 1;
                        }
                        break;
                    }

                    firmware_file_List.Add(args[index + indexF]);
                }
            }
            else if (args[index] == "-h")
            {
                showHelp();
                stopWatch.Stop();
                Console.WriteLine("Press any key to continue ...");
                Console.ReadKey();
                return 0;

            }
            else if (args[index] == "-impref")
            {
                // -impref needs a following value that is not an option. Without one the help is
                // shown and the run ends with 0 rather than an error code. The value stays in args
                // and, like file names, matches no branch on the next pass.
                if (index + 1 >= args.Length || args[index + 1].StartsWith('-'))
                {
                    showHelp();
                    stopWatch.Stop();
                    Console.WriteLine("Press any key to continue ...");
                    Console.ReadKey();
                    return 0;
                }
                else
                {
                    Global.impref_string = args[index + 1];
                }
            }
            else if (args[index] == "-dfb")
            {
                Global.fastbootDownload = true;
            }
            else if (args[index] == "-a")
            {
                isAutoMode = true;
            }
            else if (args[index] == "-debug")
            {
                Global.showDebug_Msg = true;
            }
            else if (args[index] == "-gpiosar")
            {
                Global.backup_gpiosar = true;
            }
            // unknown params
            else if (args[index].StartsWith('-'))
            {
                // Any other dash argument ends the run with code 0 after showing help; arguments
                // without a dash that were not collected after -f are ignored.
                showHelp();
                stopWatch.Stop();
                Console.WriteLine("Press any key to continue ...");
                Console.ReadKey();
                return 0;
            }
        }

        // Directory.CreateDirectory does nothing if the folder already exists. The log name
        // carries year, month, day, hour and minute, so two runs started in the same minute write
        // to the same log file.
        Global.userTempFolder = Path.Combine(Path.GetTempPath(), "fdtw");
        Directory.CreateDirectory(Global.userTempFolder);
        Global.userTempLog = Path.Combine(Path.GetTempPath(), "fdtw_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".log");
        // Runs after the tool's temp folder is made, because removeAllTempFile lists that folder.
        // It clears leftover .mbn, .bin and .img files and firehose.log from earlier runs.
        removeAllTempFile();

        // don't use usb waiting time perform mbn action
        Global.usbSelectSuspend = Utility.queryUsbSelectiveSuspend();
        // The values read here are the originals: the global selective-suspend setting, the MBIM
        // device's instance id and its own setting. Each return from this point on passes
        // usbSelectSuspend and mbim_selective_suspend back to Utility.setUsbSelectiveSuspend,
        // either directly or through exit_process.
        Global.mbim_instance_id = Utility.getMbimInstanceID();
        Global.mbim_selective_suspend = Utility.getMbimSelectiveSuspend();
        Utility.writeLog("[Main] backup usb selective suspend registry " + Global.usbSelectSuspend);
        // Both values are set to 0 for the rest of the run; the log lines that follow record the
        // saved value and the value read back afterwards.
        Utility.setUsbSelectiveSuspend(0, 0);
        Utility.writeLog("[Main] set usb selective suspend registry disable");
        Utility.writeLog("[Main] query usb selective suspend registry : " + Utility.queryUsbSelectiveSuspend());

        int control_result_id = 0;

        // Initialised before both the normal path and the fastboot-mode path, since both later
        // poll getMbimDeviceCount.
        Mbn_Interface.init();
        // Without -dfb the device is looked for first over MBIM and then over a serial AT port;
        // with -dfb both searches are skipped and the else branch far below is taken.
        if (Global.fastbootDownload == false)
        {
            int mbim_count = 0;

            // Up to five counts, with 3 seconds after each zero result including the last, so an
            // absent device costs about 15 seconds before the serial search begins.
            for (int find_mbim_round = 5; find_mbim_round > 0; find_mbim_round--)
            {
                mbim_count = Mbn_Interface.getMbimDeviceCount(true);
                if (mbim_count != 0)
                {
                    break;
                }
                Thread.Sleep(3000);
            }
            if (mbim_count != 0)
            {
                // Sends ATE until the query returns 0, at most seven times with 10 seconds after
                // each failure; after seven failures the run goes on to the ATI query anyway.
                for (int resend_ate1_round = 7; resend_ate1_round > 0; )
                {
                    if (Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.ATE) == 0)
                    {
                        break;
                    }
                    resend_ate1_round--;
                    Utility.writeLog("[MBIM_QueryCmd] retry MBIM_QueryCmd " + resend_ate1_round);
                    Thread.Sleep(10000);
                }

                Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.ATI);
                // If the ATI reply left modelName empty, one more query is made after 5 seconds. A
                // name that is still empty exits with 20, so the loop body runs at most once.
                while (Global.modelName.Length == 0)
                {
                    Thread.Sleep(5000);
                    Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.ATI);
                    if (Global.modelName.Length == 0)
                    {
                        return exit_process(20);
                    }
                }

                Utility.writeLog("Main : backup_gpiosar = " + Global.backup_gpiosar);
                // Sent only when -gpiosar was given; its result is not checked.
                if (Global.backup_gpiosar == true)
                    Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.AT_CUSTOM);

                // currently support em7590 and em7595 mbn diag download
                Utility.writeLog("[Main] check model name");
                // Only the two model names in this test are accepted; any other, including the
                // same name in different case, exits with 8.
                if (Global.modelName != "EM7590" && Global.modelName != "EM7595")
                {
                    return exit_process(8);
                }

                Utility.writeLog("[Main] before check_ver_edl");
                // A result of 1 exits with 23, whose message points the user to a different tool
                // version; any other value continues.
                if (Utility.check_ver_edl() == 1)
                {
                    return exit_process(23);
                }

                // search fastboot.exe from driver or in the current directory
                try
                {
                    Utility.writeLog("[Main] before RegistryKey");
                    // The 64- or 32-bit registry view is chosen by OS bitness, and the subkey path
                    // itself already contains WOW6432Node. A missing key exits with 22 before
                    // fastboot.exe is searched for at all.
                    RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\JalleTro Inc");
                    if (reg == null)
                    {
                        return (exit_process(22));
                    }
                    string ff_fullpath = "";
                    Utility.writeLog("[Main] before InstallString");
                    // Without an InstallString value, the only candidate is fastboot.exe in the
                    // current working directory, not the program folder; if that is absent the
                    // exit code is 17.
                    if (reg.GetValue("InstallString") == null)
                    {
                        if (File.Exists("./fastboot.exe") == false)
                        {
                            return (exit_process(17));
                        }
                        ff_fullpath = "./fastboot.exe";
                    }
                    else
                    {
                        // Quotes around the stored folder are stripped before the relative path is
                        // appended, so a quoted folder value "D" yields D\driver\adb\fastboot.exe.
                        ff_fullpath = ((string)reg.GetValue("InstallString")).Trim('\"') + @"\driver\adb\fastboot.exe";
                    }
                    Global.fastboot_path = ff_fullpath;
                    Utility.writeLog("[Main] before fastboot_path");
                    // When the stored install folder does not hold fastboot.exe, the
                    // working-directory copy is used instead, and Global.fastboot_path is
                    // overwritten to match.
                    if (File.Exists(ff_fullpath) == false)
                    {
                        if (File.Exists("./fastboot.exe") == false)
                        {
                            return (exit_process(17));
                        }
                        ff_fullpath = "./fastboot.exe";
                        Global.fastboot_path = ff_fullpath;
                    }
                }
                catch (Exception err)
                {
                    // Any exception in the lookup, for example a value that is not a string, is
                    // printed and ends the run with 22.
                    Console.WriteLine("{0}", err.Message);
                    Utility.writeLog("[Main] exception={0}" + err.Message);
                    return (exit_process(22));
                }
                Utility.writeLog("[Main] before flashDeviceCount");
                // Recorded so that the final wait after the reboot can compare how many MBIM
                // devices reappear against how many were listed here.
                Global.flashDeviceCount = Global.mbnInterfaceIDList.Count;
                Utility.writeLog("[Main] before MBIM_QueryCmd(Mbn_CmdID.AT_BOOTHOLD)");
                // The last step of the MBIM path; its result is not checked.
                Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.AT_BOOTHOLD);
            }
            else
            {
                // no MBIM device found, then looking for COM port through AT command
                Utility.writeLog("[Main] Search by at command through Serial port");
                // Retries only while the result is 3 or 4, up to ten calls with 10 seconds after
                // each; any other result stops the loop at once. For example, ten results of 3
                // take about 100 seconds and then exit with 11.
                for (int atRetryCount = 10; atRetryCount > 0; )
                {
                    control_result_id = Utility.switch_EDL_by_ATCmd(true);
                    Utility.writeLog("[Main] switch_EDL_by_ATCmd=" + control_result_id);
                    if (control_result_id != 3 && control_result_id != 4)
                        break;

                    atRetryCount--;
                    Utility.writeLog("[MBIM_QueryCmd] retry MBIM_QueryCmd " + atRetryCount);
                    Thread.Sleep(10000);
                }
                // Results 5, 4, 3 and 7 map to exit codes 8, 10, 11 and 23; any other result, such
                // as 0, falls through and the run continues.
                if (control_result_id == 5)
                {
                    return exit_process(8);
                }
                else if (control_result_id == 4)
                {
                    return exit_process(10);
                }
                else if (control_result_id == 3)
                {
                    return exit_process(11);
                }
                else if (control_result_id == 7)
                {
                    return exit_process(23);
                }
                // Taken from the same list as in the MBIM path, so the final device-count wait
                // works the same whichever search found the device.
                Global.flashDeviceCount = Global.mbnInterfaceIDList.Count;
            }
            Console.WriteLine("");

            Utility.writeLog("[Main] Global.fastbootSNList.Count={0}" + Global.fastbootSNList.Count);
            // With exactly one serial number, the unpack runs on this thread and its return value
            // is kept in ret, which decides the exit code below; the loop stops early if the call
            // emptied fastbootSNList.
            if (Global.fastbootSNList.Count == 1)
            {
                foreach (String fbSN in Global.fastbootSNList)
                {
                    ret = Module_Unpack.runModuleUnpackTask(firmware_file_List, fbSN);
                    if (Global.fastbootSNList.Count == 0)
                    {
                        Utility.writeLog("[Main] Global.fastbootSNList.Count == 0");
                        break;
                    }
                }
            }
            else
            {
                // Reached with zero or several serial numbers. With several, the first pass prints
                // an error and returns 27 before any task starts. With zero, the array is empty,
                // Task.WaitAll returns at once, and the empty list leads to exit code 26 below.
                Task[] taskArray = new Task[Global.fastbootSNList.Count];
                int taskIndex = 0;

                foreach (String fbSN in Global.fastbootSNList)
                {
                    if (Global.fastbootSNList.Count == 1)
                    {
                        taskArray[taskIndex] = new Task(() =>
                        {
                            Module_Unpack.runModuleUnpackTask(firmware_file_List, fbSN);
                        });
                        Utility.writeLog("[Main] Global.fastbootSNList.Count == 1");
                    }
                    else
                    {
                        Utility.writeLog("[Main] Not support multi devices download. count devices found. " + Global.fastbootSNList.Count);
                        Console.WriteLine("Not support multi-device download from serial port");
                        Console.WriteLine("Press Enter to continue ...");
                        Console.ReadKey();
                        // Restored directly because this return does not go through exit_process,
                        // and it leaves the temp files in place.
                        Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);
                        return 27;
                    }
                    taskArray[taskIndex].Start();
                    taskIndex++;
                    Thread.Sleep(3000);
                }
                Utility.writeLog("[Main] before Task.WaitAll");
                Task.WaitAll(taskArray);
            }
        }
        else
        {
            // Fastboot-mode path chosen by -dfb. An empty reply to the fastboot devices call ends
            // the run with 11.
            Utility.writeLog("[Main] wrong side");
            int control_result = 0;

            if (Utility.callFastboot_virtual_p("devices").output.Length == 0)
            {
                Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);
                Utility.writeLog("[Main] set usb selective suspend registry disable");
                Utility.writeLog("[Main] query usb selective suspend registry : " + Utility.queryUsbSelectiveSuspend());
                return exit_process(11);
            }
            Console.WriteLine("");

            // A nonzero result becomes the exit code after cleanup; the key prompt appears only
            // when Global.confirmToExit is set.
            control_result = Module_Unpack.runModuleUnpack(firmware_file_List);
            if (control_result != 0)
            {
                stopWatch.Stop();
                showElapsedTime(stopWatch.ElapsedMilliseconds);
                removeAllTempFile();
                if (Global.confirmToExit)
                {
                    Console.WriteLine("Press Enter to continue ...");
                    Console.ReadKey();
                }
                Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);
                return control_result;
            }

        }
        // Applies to both paths. An empty serial-number list or a nonzero single-device result
        // returns 26, with the same cleanup and optional prompt as above but no error message.
        if (Global.fastbootSNList.Count == 0 || ret != 0)
        {
            stopWatch.Stop();
            showElapsedTime(stopWatch.ElapsedMilliseconds);
            removeAllTempFile();
            if (Global.confirmToExit)
            {
                Console.WriteLine("Press Enter to continue ...");
                Console.ReadKey();
            }
            Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);
            return 26;
        }

        Console.Write("finish. \nUpdating the firmware... \n");
        Console.WriteLine("The update process takes up to 3 minutes, please wait.");
        Global.modelVersion = "";
        // Each wait loop counts down once per second and prints a dot when the counter is a
        // multiple of five, so the first dot appears at once and then one every 5 seconds.
        int loopCount = 300;

        // Only with -dfb: waits up to 300 seconds for an MBIM device counted with true; running
        // out ends this wait without an error.
        if (Global.fastbootDownload)
        {
            while (Mbn_Interface.getMbimDeviceCount(true) == 0)
            {
                if (loopCount % 5 == 0)
                {
                    Console.Write(".");
                }
                Thread.Sleep(1000);
                loopCount--;
                if (loopCount == 0)
                {
                    break;
                }
            }
        }

        loopCount = 400;
        // Waits up to 400 seconds for an MBIM device counted with false. On timeout, a serial ATI
        // result of 0 still lets the run go on without MBIM; otherwise confirmToExit is set and
        // the run exits with 19.
        while (Mbn_Interface.getMbimDeviceCount(false) == 0)
        {
            if (loopCount % 5 == 0)
            {
                Console.Write(".");
            }
            Thread.Sleep(1000);
            loopCount--;
            if (loopCount == 0)
            {
                if (Utility.serial_ati() == 0)
                    break;
                Global.confirmToExit = true;
                return exit_process(19);
            }
        }

        Utility.writeLog("[doOemPriReboot] Start");
        bool isReboot_mbn = false;
        bool isReboot_serial = false;
        // The reboot goes over serial when no MBIM device is present. Over MBIM it is retried up
        // to ten times, 10 seconds apart, but only while it fails with isMbimErrorStatus set. A
        // failure without that flag ends the retries at once and does not switch to serial.
        if (Mbn_Interface.getMbimDeviceCount(false) == 0)
        {
            isReboot_serial = Utility.processOemPriReboot();
        }
        else
        {
            int at_retry = 10;
            do
            {
                isReboot_mbn = Mbn_Interface.processOemPriReboot();

                Utility.writeLog("doOemPriReboot_mbn " + isReboot_mbn + ", isMbimErrorStatus " + Mbn_Interface.isMbimErrorStatus);
                Thread.Sleep(10000);
                at_retry--;
            } while ((at_retry > 0) && (isReboot_mbn == false && Mbn_Interface.isMbimErrorStatus == true));
            // Only a failure still flagged as an MBIM error after the retries switches to the
            // serial reboot.
            if (isReboot_mbn == false && Mbn_Interface.isMbimErrorStatus)
            {
                Utility.writeLog("fail to use MBIM after retry. Use doOemPriReboot_serial instead");
                isReboot_serial = Utility.processOemPriReboot();
            }
        }
        // The reboot wait gets 400 seconds of its own, since the wait above may have used up its
        // whole budget.
        loopCount = 400;
        // After a 10-second pause, polls once a second until an MBIM device is counted again; 400
        // seconds without one exits with 19. If neither reboot call returned true, both waits are
        // skipped and the run goes straight to reporting.
        if (isReboot_mbn == true)
        {
            Utility.writeLog("[doOemPriReboot_mbn] Rebooting ...");
            Console.WriteLine("\n\nWaiting for module initalization");
            Console.Write("Module Rebooting......................");
            Thread.Sleep(10000);
            while (Mbn_Interface.getMbimDeviceCount(false) == 0)
            {
                if (loopCount % 5 == 0)
                {
                    Console.Write(".");
                    Utility.writeLog("[doOemPriReboot_mbn] Rebooting dot");
                }
                Thread.Sleep(1000);
                loopCount--;
                if (loopCount == 0)
                {
                    Global.confirmToExit = true;
                    return exit_process(19);
                }
            }
        }
        else if (isReboot_serial == true)
        {
            Utility.writeLog("[doOemPriReboot_serial] Rebooting ...");
            Console.WriteLine("\n\nWaiting for module initalization");
            Console.Write("Module Rebooting......................");
            Thread.Sleep(10000);
            // Same wait, except the module counts as back when serial_ati returns 0.
            while (Utility.serial_ati() != 0)
            {
                if (loopCount % 5 == 0)
                {
                    Console.Write(".");
                    Utility.writeLog("[doOemPriReboot_mbn] Rebooting dot");
                }
                Thread.Sleep(1000);
                loopCount--;
                if (loopCount == 0)
                {
                    Global.confirmToExit = true;
                    return exit_process(19);
                }
            }
        }
        Console.Write("\n");

        // Restored on the normal path before reporting, so the early return in automated mode
        // below already has the original settings back.
        Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);

        // With more than one serial number, every result line is printed and automated mode is
        // turned off, so the user is prompted before the window closes.
        if (Global.fastbootSNList.Count > 1 && Global.flashResultList.Count > 0)
        {
            foreach (String item in Global.flashResultList)
            {
                Console.WriteLine(item);
            }
            isAutoMode = false;
        }
        else if (Global.flashResultList.Count > 0)
        {
            // A single result counts as success when its first entry contains "Error 0 :". In
            // automated mode that returns 0 at once, skipping the elapsed time and the
            // device-count wait. Any other text is printed as it is.
            if (Global.flashResultList[0].Contains("Error 0 :"))
            {
                Utility.writeLog("Upgrade Successful");
                Console.WriteLine("Upgrade Successful");
                if (isAutoMode)
                {
                    removeAllTempFile();
                    return 0;
                }
            }
            else
                Console.WriteLine(Global.flashResultList[0]);
        }
        else
        {
            // An empty result list is also reported as success.
            Utility.writeLog("Upgrade Successful");
            Console.WriteLine("Upgrade Successful");
        }

        showElapsedTime(stopWatch.ElapsedMilliseconds);
        int mbn_device_count = Mbn_Interface.getMbimDeviceCount(false);
        Utility.writeLog("[main] getMbimDeviceCount " + mbn_device_count + " , flashDeviceCount " + Global.flashDeviceCount);
        // When MBIM devices are present after a non-fastboot run and their count differs from
        // flashDeviceCount, waits up to ten checks 10 seconds apart for it to match; a mismatch
        // after that is not reported.
        if (mbn_device_count != 0)
        {
            if (Global.fastbootDownload == false && Global.flashDeviceCount > 0)
            {
                int allDone_retry = 10;
                if (mbn_device_count != Global.flashDeviceCount)
                {
                    Utility.writeLog("[main] mbim count " + mbn_device_count + " , flashDeviceCount " + Global.flashDeviceCount);
                    Utility.writeLog("wait for all device done");
                    while (Mbn_Interface.getMbimDeviceCount(false) != Global.flashDeviceCount)
                    {
                        Thread.Sleep(10000);
                        allDone_retry--;
                        if (allDone_retry <= 0) break;
                    }
                }
            }
        }
        else
        {
            // With no MBIM device, the AT switch is called with false and its result is ignored.
            Utility.switch_EDL_by_ATCmd(false);
        }

        removeAllTempFile();
        Console.WriteLine("");
        // Automated mode skips the prompt only on this successful path; exit_process always waits
        // for a key.
        if (isAutoMode == false)
        {
            Console.WriteLine("Press Enter to continue ...");
            Console.ReadKey();
        }

        return 0;
    }

    /// <summary>
    /// Uses only the Hours component of the TimeSpan, so whole days are dropped. For 3,723,456 ms
    /// it prints 01h:02m:03s:456ms.
    /// </summary>
    private static void showElapsedTime(long ms)
    {
        TimeSpan ts = TimeSpan.FromMilliseconds(ms);
        string elapsedTime = String.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
        Console.WriteLine("\nElapsed Time: " + elapsedTime);
    }

    /// <summary>
    /// Shared error exit. It stops the stopwatch and prints the elapsed time, restores the saved
    /// selective-suspend settings and prints the message for error_id. It then removes temp files,
    /// waits for a key and returns error_id for Main to use as the exit code. Codes 9, 18, 25 and
    /// any unlisted code print an empty message after the code, as in "Error 25 : ".
    /// </summary>
    private static int exit_process(int error_id)
    {
        string error_msg = "";

        stopWatch.Stop();
        showElapsedTime(stopWatch.ElapsedMilliseconds);

        Utility.setUsbSelectiveSuspend(Global.usbSelectSuspend, Global.mbim_selective_suspend);

        switch (error_id)
        {
            case 8:
                error_msg = "Unsupported device model";
                break;
            case 9:
                break;
            case 10:
                error_msg = "The downlaod process cannot access the COM port because the port is currently being utilized by another process.";
                break;
            case 11:
                error_msg = "No CyreNia available !";
                break;
            case 17:
                error_msg = "Fastboot not installed\n";
                error_msg += "Please confirm if the EM759x driver is installed or reinstall the latest version of the EM759x driver.";
                break;
            case 18:
                break;
            case 19:
                error_msg = "Module firmware version check fail";
                break;
            case 20:
                error_msg = "Module removed";
                break;
            case 22:
                error_msg = "Get device REG PROPERTY fail";
                break;
            case 23:
                error_msg = "Unsupported module software version. " + "Please try FDTW v2.0.1.2";
                break;
            case 25:
                break;
            case 26:
                error_msg = "No download port available";
                break;
        }

        Console.WriteLine("Error {0} : {1}", error_id, error_msg);
        removeAllTempFile();

        Console.WriteLine("Press any key to continue ...");
        Console.ReadKey();

        return error_id;
    }
}
