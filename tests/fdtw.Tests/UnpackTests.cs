/*
 * Exercises the package unpacking and flashing path from start to finish. Most tests build zip
 * packages through a shared Bench and run the program with command-line switches. They then check
 * its exit code, its console text, the values read back through Modem, and the log or files left
 * in the bench's temp folder. The last two tests call Module_Unpack.runModuleUnpackTask directly,
 * so they first set Global.userTempFolder and Global.fastboot_path themselves.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using priraria;
using Stubs;
using Xunit;

namespace fdtw.Tests
{
    public class UnpackTests
    {
        /// <summary>
        /// xUnit creates one class instance per test method, so each fact gets a fresh Bench.
        /// </summary>
        private readonly Bench bench = new Bench();

        [Fact]
        public void AnUpdateOverMbimFlashesEveryImageAndBringsTheModuleBack()
        {
            string a = bench.Package("a.zip", "modem.mbn", "readme.txt");
            string b = bench.Package("b.zip", "boot.img", "tz.bin");
            // This file is not made by the run, so it must survive the cleanup; every other file
            // except .log files is expected to be gone.
            string other = Path.Combine(bench.Temp, "other.img");
            File.WriteAllText(other, "another program's file");
            (int code, string output) = bench.Run("-f " + a + " " + b + " -a");
            Assert.Equal(0, code);
            Assert.Contains("Upgrade Successful", output);
            // readme.txt is absent from the flashed list, and the images appear in package order,
            // a.zip before b.zip.
            Assert.Equal("modem boot tz", Modem.Get("flashed"));
            // Mode reading mbim again shows the module was returned after flashing.
            Assert.Equal("mbim", Modem.Get("mode"));
            Assert.True(File.Exists(other));
            Assert.DoesNotContain(Directory.GetFiles(bench.Temp, "*", SearchOption.AllDirectories), file => file != other && !file.EndsWith(".log"));
        }

        [Fact]
        public void DownloadToAModuleAlreadyInFastbootMode()
        {
            string a = bench.Package("a.zip", "modem.mbn");
            // With -dfb and the module not in fastboot mode the run gives Error 11; the same
            // command succeeds once mode is set to fastboot.
            Assert.Contains("Error 11", bench.Run("-dfb -f " + a + " -a").output);

            Modem.Set("mode", "fastboot");
            (int code, string output) = bench.Run("-dfb -f " + a + " -a");
            Assert.Equal(0, code);
            Assert.Contains("Upgrade Successful", output);
            Assert.Equal("modem", Modem.Get("flashed"));
        }

        [Fact]
        public void OemPriFinishRestoresGpioSar()
        {
            // gpiosar starts at 1 so the test can check that it still reads 1 after the OEM PRI
            // finish.
            Modem.Set("gpiosar", "1");
            string a = bench.Package("a.zip", "oempri.mbn", "modem.mbn");
            Assert.Equal(0, bench.Run("-gpiosar -f " + a + " -a").code);
            string log = File.ReadAllText(Directory.GetFiles(bench.Temp, "fdtw_*.log").Single());
            // Log lines are matched verbatim, including the mixed case of the AT commands.
            Assert.Contains("command at!getoempriinfo=1", log);
            Assert.Contains("command AT!PRIID?", log);
            Assert.Contains("command AT!CUSTOM=\"GPIOSARENABLE\",1", log);
            Assert.Contains("command at!reset", log);
            Assert.Equal("1", Modem.Get("gpiosar"));
        }

        [Fact]
        public void ImagePreferenceReachesTheModule()
        {
            string a = bench.Package("a.zip", "modem.mbn");
            Assert.Equal(0, bench.Run("-impref GENERIC -f " + a + " -a").code);
            Assert.Equal("GENERIC", Modem.Get("impref"));
        }

        [Fact]
        public void AMissingPackageOrAnUnacceptedModelEndsTheRun()
        {
            (int code, string output) = bench.Run("-f " + Path.Combine(bench.Folder, "missing.zip") + " -a");
            // A missing package file gives exit code 26 and Error 9.
            Assert.Equal(26, code);
            Assert.Contains("Error 9", output);

            // Resets bench.Modem from the Bench.Stubs copy so only the model differs; EM7591 is
            // expected to be refused with Error 8.
            File.Copy(Path.Combine(Bench.Stubs, "modem.txt"), bench.Modem, true);
            Modem.Set("model", "EM7591");
            Assert.Contains("Error 8", bench.Run("-f " + bench.Package("a.zip", "modem.mbn") + " -a").output);
        }

        [Fact]
        public void ADeviceThatNeverShowsGives18AndLeavesTheList()
        {
            // The direct call skips argument handling, so the globals it depends on are set here.
            Global.userTempFolder = bench.Temp;
            Global.fastboot_path = Path.Combine(Bench.Stubs, "fastboot.exe");
            Global.fastbootSNList.Clear();
            // The serial is put on the list so the test can see that the failed wait removes it.
            Global.fastbootSNList.Add("NOSUCHSN");
            Assert.Equal(18, Module_Unpack.runModuleUnpackTask(new List<string> { bench.Package("a.zip", "modem.mbn") }, "NOSUCHSN"));
            Assert.Empty(Global.fastbootSNList);
        }

        [Fact]
        public void AFailedFlashGives25()
        {
            string fastboot = Path.Combine(bench.Folder, "fastboot");
            // This shell script answers 'devices' with SN1 in fastboot mode, so the device is
            // found; every other command prints FAILED to stderr and exits 1.
            File.WriteAllText(fastboot, "#!/bin/sh\n[ \"$1\" = devices ] && echo SN1 fastboot && exit 0\necho FAILED >&2\nexit 1\n");
            // The script needs the execute bit, and File.SetUnixFileMode is not supported on
            // Windows, so this test runs only on Unix-like systems.
            File.SetUnixFileMode(fastboot, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Global.userTempFolder = bench.Temp;
            Global.fastboot_path = fastboot;
            Assert.Equal(25, Module_Unpack.runModuleUnpackTask(new List<string> { bench.Package("a.zip", "modem.mbn") }, "SN1"));
        }
    }
}
