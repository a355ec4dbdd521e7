/*
 * Checks logging, USB selective-suspend handling, the error exits tied to the registry, fastboot
 * and firmware revision, and several Utility helpers. Some tests run the program through Bench;
 * others set static Global fields and call Utility directly. Because those fields are shared, the
 * last test puts fastboot_path back after changing it.
 */
using System.IO;
using priraria;
using Stubs;
using Xunit;

namespace fdtw.Tests
{
    public class UtilityTests
    {
        private readonly Bench bench = new Bench();

        [Fact]
        public void ARunLogsToTheTempFolderAndWithDebugToTheConsole()
        {
            (int code, string output) = bench.Run("-dfb -debug -f pkg.zip");
            string[] logs = Directory.GetFiles(bench.Temp, "fdtw_*.log");
            Assert.Single(logs);
            string log = File.ReadAllText(logs[0]);
            Assert.Contains("[Main] set usb selective suspend registry disable", log);
            Assert.Contains("[Main] set usb selective suspend registry disable", output);
        }

        [Fact]
        public void SelectiveSuspendIsOffDuringTheRunAndRestoredAfter()
        {
            // Both the global and MBIM suspend settings are cleared first, so a restore after the
            // run can be seen.
            Global.mbim_instance_id = Utility.getMbimInstanceID();
            Utility.setUsbSelectiveSuspend(0, 0);
            Assert.Equal(0, Utility.queryUsbSelectiveSuspend());
            Assert.Equal(0, Utility.getMbimSelectiveSuspend());

            File.Copy(Path.Combine(Bench.Stubs, "registry.reg"), bench.Registry, true);
            Modem.Set("revision", "01.04.00.00");
            Assert.Equal(23, bench.Run("-f pkg.zip -a").code);
            Assert.Equal(1, Utility.queryUsbSelectiveSuspend());
            Assert.Equal(1, Utility.getMbimSelectiveSuspend());
        }

        [Fact]
        public void ErrorExitsForRegistryFastbootAndVersion()
        {
            // An empty registry file gives Error 22.
            File.WriteAllText(bench.Registry, "");
            Assert.Contains("Error 22", bench.Run("-f pkg.zip -a").output);

            File.Copy(Path.Combine(Bench.Stubs, "registry.reg"), bench.Registry, true);
            // Passing bench.Folder as the second argument to Run is expected to give Error 17.
            Assert.Contains("Error 17", bench.Run("-f pkg.zip -a", bench.Folder).output);

            Modem.Set("revision", "01.04.00.00");
            (int code, string output) = bench.Run("-f pkg.zip -a");
            Assert.Equal(23, code);
            Assert.Contains("Error 23", output);
        }

        [Fact]
        public void VersionRules()
        {
            Global.modelVersion = "01.05.00.00";
            Assert.Equal(0, Utility.check_ver_edl());
            Global.modelVersion = "01.04.09.00";
            Assert.Equal(1, Utility.check_ver_edl());
            Global.modelVersion = "unknown";
            Assert.Equal(1, Utility.check_ver_edl());
            Assert.True(Utility.isOemPriRebootReady("01.07.00.00"));
            Assert.False(Utility.isOemPriRebootReady("01.06.09.00"));
        }

        [Fact]
        public void FastbootOutputJoinsBothStreamsAndIsEmptyWhenItCannotStart()
        {
            // Running /bin/sh with a -c script gives the test control of both streams and the exit
            // code: text from stderr and stdout both land in output, and exit 3 comes back as
            // exitCode.
            Global.fastboot_path = "/bin/sh";
            fastboot_return result = Utility.callFastboot_virtual_p("-c \"echo progress >&2; echo serial; exit 3\"");
            Assert.Contains("serial", result.output);
            Assert.Contains("progress", result.output);
            Assert.Equal(3, result.exitCode);

            Global.fastboot_path = Path.Combine(bench.Folder, "missing");
            // A program path that does not exist gives an empty output string instead of an
            // exception.
            Assert.Equal("", Utility.callFastboot_virtual_p("devices").output);
            // Puts the shared static path back to ./fastboot.exe before the test ends.
            Global.fastboot_path = "./fastboot.exe";
        }
    }
}
