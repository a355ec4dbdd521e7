using priraria;
using Stubs;
using Xunit;

namespace fdtw.Tests
{
    public class MbimTests
    {
        private readonly Bench bench = new Bench();

        public MbimTests()
        {
            Global.mbnInterfaceIDList.Clear();
            Global.fastbootSNList.Clear();
            Global.modelName = "";
            Global.modelVersion = "";
            Mbn_Interface.init();
        }

        [Fact]
        public void AnAttachedModuleIsCountedAndAnswersAti()
        {
            Assert.Equal(1, Mbn_Interface.getMbimDeviceCount(true));
            Assert.Single(Global.mbnInterfaceIDList);
            Assert.Equal(0, Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.ATI));
            Assert.Equal("EM7590", Global.modelName);
            Assert.Equal("01.07.02.00", Global.modelVersion);
            Assert.Equal(new[] { Modem.Get("fsn") }, Global.fastbootSNList);

            System.IO.File.Delete(bench.Modem);
            Assert.Equal(0, Mbn_Interface.getMbimDeviceCount(false));
        }

        [Fact]
        public void ABlankSerialNumberRecordsThePlaceholder()
        {
            // An empty FSN in the ATI reply still yields one entry: the fixed placeholder, not an
            // empty string.
            Modem.Set("fsn", "");
            Mbn_Interface.getMbimDeviceCount(true);
            Mbn_Interface.MBIM_QueryCmd(Mbn_CmdID.ATI);
            Assert.Equal(new[] { "0123456789ABCD" }, Global.fastbootSNList);
        }
    }
}
