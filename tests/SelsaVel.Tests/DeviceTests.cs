/*
 * Runs clsEMC_Communication and clsSTMProgram against FTD2XX_NET's FTDI class. All FTDI handles
 * share one static chip, so each test starts with PlugInFreshChip. Connect is the shared setup: a
 * fresh chip, then the FT230X EEPROM is programmed, the module is awaited and its controller is
 * checked, with an assert on each step. The tests cover opening the device, the echo of text
 * commands, switching the STM32 between bootloader and program, and a full firmware update that is
 * compared against the flash byte by byte.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;
using Xunit;

namespace SelsaVel.Tests
{
    // One class: the tests share the stand-in's one chip, and xunit runs a class's tests one at a time.
    public class DeviceTests
    {
        static clsEMC_Communication Connect()
        {
            // Resetting the chip clears the EEPROM, pin levels, owner handle and flash left by
            // earlier tests.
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
            // A factory chip with its EEPROM not yet programmed must not pass the controller
            // check.
            Assert.False(new clsEMC_Communication().CheckModControllerConnected());
            Assert.Equal("RENNEREN_001", Connect().SerialNo);
            // The connection holds the chip, so a second handle cannot open it.
            Assert.False(new clsEMC_Communication().ProgramFT230X());
        }

        [Fact]
        public void TextCommandComesBack()
        {
            clsEMC_Communication lEMC = Connect();
            string lAnswer;
            Assert.True(lEMC.SendCommand("ABC", out lAnswer));
            Assert.Equal("ABC", lAnswer);
            // The overload with a timeout keeps the trailing carriage return in its answer.
            Assert.True(lEMC.SendCommand("ABC", out lAnswer, 1000));
            Assert.Equal("ABC\r", lAnswer);
            FTDI.PlugInFreshChip();     // another module in its place: the write fails twice
            Assert.False(lEMC.SendCommand("ABC", out lAnswer));
            lEMC = Connect();
            // The fresh chip has no owner, so the connection's handle is no longer open and the
            // timed send fails too.
            FTDI.PlugInFreshChip();
            Assert.False(lEMC.SendCommand("ABC", out lAnswer, 1000));
        }

        [Fact]
        public void ResetToBootThenToRun()
        {
            clsEMC_Communication lEMC = Connect();
            // CBUS1 pulses the STM32's reset while CBUS0 holds BOOT0 high, so the STM32 starts its
            // bootloader, which answers the 0x7F sync with ACK 0x79.
            lEMC.ResetBoot(0);
            Assert.Equal(0x79, lEMC.SendCommand(new byte[] { 0x7F }, 1, 1)[0]);
            lEMC.ResetRun();
            Assert.True(lEMC.CheckModControllerConnected());
            // The program echoes every byte, so 0x7F comes back unchanged.
            Assert.Equal(0x7F, lEMC.SendCommand(new byte[] { 0x7F }, 1, 1)[0]);
            lEMC.ResetBoot(0);
            lEMC.ResetRunRTS();
            Assert.Equal(0x7F, lEMC.SendCommand(new byte[] { 0x7F }, 1, 1)[0]);
        }

        [Fact]
        public void FirmwareUpdateWritesTheFlash()
        {
            clsEMC_Communication lEMC = Connect();
            clsSTMProgram lSTM = new clsSTMProgram(lEMC);
            byte[] lFile = new byte[1000];
            // i * 7 + 1 wraps modulo 256, so the content is not all 0xFF and a skipped block would
            // show up.
            for (int i = 0; i < lFile.Length; i++) lFile[i] = (byte)(i * 7 + 1);
            string lPath = Path.GetTempFileName();
            File.WriteAllBytes(lPath, lFile);
            long lLength;
            // 1000 bytes give a buffer of 1280 bytes, whose last 280 bytes are 0xFF.
            byte[] lBuffer = frmMain.ReadFirmware(lPath, out lLength);
            File.Delete(lPath);

            ToolStripProgressBar lBar = new ToolStripProgressBar();
            ToolStripStatusLabel lLabel = new ToolStripStatusLabel();
            // The controls put Mono's WindowsFormsSynchronizationContext here, which posts to the
            // thread of the process's first control; with no message loop, report on pool threads.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            lSTM.Program(lBuffer, lLength, lBar, lLabel);
            // Waits up to 300 times 100 ms, which is 30 seconds, for the background update to end.
            for (int i = 0; i < 300 && lSTM.UpdateInAction; i++) Thread.Sleep(100);
            Assert.False(lSTM.UpdateInAction);

            byte[] lFlash = FTDI.ReadFlash();
            byte[] lExpected = new byte[lFlash.Length];
            for (int i = 0; i < lExpected.Length; i++) lExpected[i] = 0xFF;
            // The padding is 0xFF, so the expected flash is the file followed by erased bytes up
            // to the end of the flash.
            lFile.CopyTo(lExpected, 0);
            Assert.Equal(lExpected, lFlash);
            string lAnswer;
            // The echo shows the update ended with the STM32 back in its program.
            Assert.True(lEMC.SendCommand("ABC", out lAnswer));
            Assert.Equal("ABC", lAnswer);
        }
    }
}
