using System;
using System.Diagnostics;
using System.IO;
using priraria;
using Stubs;
using Xunit;

namespace fdtw.Tests
{
    public class SerialTests : IDisposable
    {
        private readonly Bench bench = new Bench();
        private Process modem;

        public SerialTests()
        {
            Modem.Set("mode", "serial");
            Modem.Set("home", "serial");
            Global.fastbootSNList.Clear();
            Global.modelName = "";
            Global.modelVersion = "";
        }

        /// <summary>
        /// Starts the module's serial face; it prints the port's name once the port is listed.
        /// </summary>
        private void Attach()
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bench.Stubs, "modem", "bin", "Debug", "net10.0", "modem"), "serial");
            info.RedirectStandardOutput = true;
            modem = Process.Start(info);
            // This line is printed only after the port is written to the registry, so reading it
            // blocks until the program can find the port.
            modem.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            modem?.Kill();
            modem?.WaitForExit();
        }

        [Fact]
        public void SwitchToDownloadModeAndBack()
        {
            Attach();
            Assert.Equal(0, Utility.switch_EDL_by_ATCmd(true));
            Assert.Equal(new[] { Modem.Get("fsn") }, Global.fastbootSNList);
            Assert.Equal("EM7590", Global.modelName);
            Assert.Equal("01.07.02.00", Global.modelVersion);
            Assert.Equal("fastboot", Modem.Get("mode"));
            // The module is now in fastboot mode and the serial face stays silent, so ATI over the
            // port fails.
            Assert.NotEqual(0, Utility.serial_ati());

            Global.fastboot_path = Path.Combine(Bench.Stubs, "fastboot.exe");
            // fastboot.exe runs the modem program's fastboot face. Its reboot sets the mode back
            // to home, which is serial, so ATI answers again.
            Utility.callFastboot_virtual_p("-s " + Modem.Get("fsn") + " reboot");
            Assert.Equal(0, Utility.serial_ati());
        }

        [Fact]
        public void OemPriFinishOverTheSerialPort()
        {
            // With oempri at 1, AT!GETOEMPRIINFO=1 answers 2. With restore_gpiosar set, the test
            // expects GPIOSARENABLE to be written back to 1. The Global flags are static, so they
            // are cleared after the check.
            Modem.Set("oempri", "1");
            Attach();
            Global.isOemDownload = true;
            Global.restore_gpiosar = true;
            Global.getoempriInfoResult = 0;
            Assert.True(Utility.processOemPriReboot());
            Assert.Equal("1", Modem.Get("gpiosar"));
            Global.isOemDownload = false;
            Global.restore_gpiosar = false;
        }

        [Fact]
        public void NoPortAnUnacceptedModelOrAnOldVersion()
        {
            // Attach has not run, so no port is listed yet.
            Assert.Equal(3, Utility.switch_EDL_by_ATCmd(true));
            Attach();
            Modem.Set("model", "EM7411");
            Assert.Equal(5, Utility.switch_EDL_by_ATCmd(true));
            Modem.Set("model", "EM7590");
            Modem.Set("revision", "01.04.00.00");
            Assert.Equal(7, Utility.switch_EDL_by_ATCmd(true));
        }
    }
}
