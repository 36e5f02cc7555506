using FTD2XX_NET;
using Xunit;

namespace SelsaVel.Tests
{
    // One class: the tests share the stand-in's one chip, and xunit runs a class's tests one at a time.
    public class DeviceTests
    {
        static clsEMC_Communication Connect()
        {
            FTDI.PlugInFreshChip();
            clsEMC_Communication lEMC = new clsEMC_Communication();
            Assert.True(lEMC.ProgramFT230X());
            Assert.Equal(1, lEMC.WaitForConnection());
            Assert.True(lEMC.CheckModControllerConnected());
            return lEMC;
        }

        [Fact]
        public void ProgramFT230XThenConnect()
        {
            FTDI.PlugInFreshChip();
            Assert.False(new clsEMC_Communication().CheckModControllerConnected());
            Assert.Equal("RENNEREN_001", Connect().SerialNo);
        }

        [Fact]
        public void TextCommandComesBack()
        {
            clsEMC_Communication lEMC = Connect();
            string lAnswer;
            Assert.True(lEMC.SendCommand("ABC", out lAnswer));
            Assert.Equal("ABC", lAnswer);
            Assert.True(lEMC.SendCommand("ABC", out lAnswer, 1000));
            Assert.Equal("ABC\r", lAnswer);
        }

        [Fact]
        public void ResetToBootThenToRun()
        {
            clsEMC_Communication lEMC = Connect();
            lEMC.ResetBoot(0);
            Assert.Equal(0x79, lEMC.SendCommand(new byte[] { 0x7F }, 1, 1)[0]);
            lEMC.ResetRunRTS();
            Assert.Equal(0x7F, lEMC.SendCommand(new byte[] { 0x7F }, 1, 1)[0]);
        }
    }
}
