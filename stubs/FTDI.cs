// Stand-in for FTDI's D2XX managed driver (FTD2XX_NET.dll) and for the device behind it: the module's
// FT230X USB chip, with the module's STM32 on its UART and on its CBUS0 (BOOT0) / CBUS1 (reset) pins.
// Written from the callers in src/ alone, with only what they use. On Windows FTDI's own
// FTD2XX_NET.dll takes this file's place.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3 }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        public class FT_XSERIES_EEPROM_STRUCTURE
        {
            public byte Cbus0, Cbus1, Cbus3, IsVCP;
            public ushort ProductID;
            public bool SelfPowered;
            public string Manufacturer, Description, SerialNumber;
        }

        const uint mDeviceID = 0x04036015;          // vendor 0x0403, product 0x6015: FT230X
        const int mFlashBase = 0x08000000;
        const byte ACK = 0x79, NACK = 0x1F;
        enum Stm { Reset, Bootloader, Program }

        // The one chip on the bus, shared by every FTDI object of the process.
        static FT_XSERIES_EEPROM_STRUCTURE mEeprom;
        static byte mLatch;                          // pin levels of the last SetBitMode: bit 0 CBUS0, bit 1 CBUS1
        static bool mCbus1;                          // level on the reset pin
        static Stm mStm;
        static Queue<byte> mRx = new Queue<byte>();  // the STM32's replies, waiting for Read
        static byte[] mFlash = new byte[128 * 1024];
        static bool mSynced;                         // bootloader: 0x7F seen
        static int mPhase;                           // bootloader: 0 = command, else the command whose data follow
        static int mAddress;
        static List<byte> mIn = new List<byte>();
        static byte mParity;                         // framing set by SetDataCharacteristics: 0 none, 2 even
        static FTDI mOwner;                          // the one handle that has the chip open

        bool mOpen { get { return mOwner == this; } }

        static FTDI() { PlugInFreshChip(); }

        /// <summary>
        /// Test hook: replaces the chip by one as it comes from the factory, its STM32 running its program.
        /// </summary>
        public static void PlugInFreshChip()
        {
            mEeprom = new FT_XSERIES_EEPROM_STRUCTURE();
            mEeprom.Manufacturer = "FTDI";
            mEeprom.Description = "FT230X Basic UART";
            mEeprom.SerialNumber = "DK0Q7M3A";
            mEeprom.ProductID = 0x6015;
            mLatch = 0;
            mCbus1 = false;
            mStm = Stm.Program;
            mRx.Clear();
            mParity = 0;
            mOwner = null;
            for (int i = 0; i < mFlash.Length; i++) mFlash[i] = 0xFF;
        }

        /// <summary>
        /// Test hook: a copy of the STM32's flash, which starts at 0x08000000.
        /// </summary>
        public static byte[] ReadFlash() { return (byte[])mFlash.Clone(); }

        FT_STATUS Status() { return mOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED; }

        public bool IsOpen { get { return mOpen; } }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            devicelist[0] = new FT_DEVICE_INFO_NODE();
            devicelist[0].ID = mDeviceID;
            devicelist[0].SerialNumber = mEeprom.SerialNumber;
            devicelist[0].Description = mEeprom.Description;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (serialnumber != mEeprom.SerialNumber) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (mOwner != null && mOwner != this) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            mOwner = this;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (mOpen) mOwner = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE ee)
        {
            if (mOpen) CopyEeprom(mEeprom, ee);
            return Status();
        }

        public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE ee)
        {
            if (!mOpen) return Status();
            CopyEeprom(ee, mEeprom);
            SetPins();
            return FT_STATUS.FT_OK;
        }

        static void CopyEeprom(FT_XSERIES_EEPROM_STRUCTURE from, FT_XSERIES_EEPROM_STRUCTURE to)
        {
            to.Cbus0 = from.Cbus0;
            to.Cbus1 = from.Cbus1;
            to.Cbus3 = from.Cbus3;
            to.IsVCP = from.IsVCP;
            to.ProductID = from.ProductID;
            to.SelfPowered = from.SelfPowered;
            to.Manufacturer = from.Manufacturer;
            to.Description = from.Description;
            to.SerialNumber = from.SerialNumber;
        }

        public FT_STATUS ResetDevice() { return Status(); }
        public FT_STATUS CyclePort() { return Status(); }
        public FT_STATUS Rescan() { return FT_STATUS.FT_OK; }
        public FT_STATUS ResetPort() { return Status(); }
        public FT_STATUS SetBaudRate(uint baudrate) { return Status(); }
        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            if (mOpen) mParity = parity;
            return Status();
        }
        public FT_STATUS SetFlowControl(ushort flowcontrol, byte xon, byte xoff) { return Status(); }
        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout) { return Status(); }
        public FT_STATUS SetLatency(byte latency) { return Status(); }
        public FT_STATUS SetRTS(bool enable) { return Status(); }
        public FT_STATUS StopInTask() { return Status(); }

        /// <summary>
        /// Mode 0x20 is CBUS bit-bang: the mask's low bits are the levels of CBUS0 and CBUS1.
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte bitmode)
        {
            if (!mOpen) return Status();
            if (bitmode == 0x20) mLatch = (byte)(mask & 0x03);
            SetPins();
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// A pin follows the latch only while the EEPROM makes it GPIO (8), else it is held low.
        /// CBUS1 high holds the STM32 in reset; when it falls, the STM32 starts in its bootloader
        /// if CBUS0 (BOOT0) is high, else in its program.
        /// </summary>
        static void SetPins()
        {
            bool c0 = mEeprom.Cbus0 == 8 && (mLatch & 1) != 0;
            bool c1 = mEeprom.Cbus1 == 8 && (mLatch & 2) != 0;
            if (c1) mStm = Stm.Reset;
            else if (mCbus1)
            {
                mStm = c0 ? Stm.Bootloader : Stm.Program;
                mSynced = false;
                mPhase = 0;
                mIn.Clear();
            }
            mCbus1 = c1;
        }

        /// <summary>
        /// Bit 1 drops what waits to be read; what is written is taken at once, so nothing waits to be sent.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if (mOpen && (purgemask & 1) != 0) mRx.Clear();
            return Status();
        }

        public FT_STATUS Write(string databuffer, int numbytestowrite, ref uint numbyteswritten)
        {
            return Write(Encoding.ASCII.GetBytes(databuffer), numbytestowrite, ref numbyteswritten);
        }

        public FT_STATUS Write(byte[] databuffer, int numbytestowrite, ref uint numbyteswritten)
        {
            if (!mOpen) return Status();
            for (int i = 0; i < numbytestowrite; i++)
            {
                // The bootloader takes even parity, the program none; a byte in other framing is lost.
                if (mParity != (mStm == Stm.Bootloader ? 2 : 0)) continue;
                if (mStm == Stm.Program) mRx.Enqueue(databuffer[i]);    // its program echoes
                else if (mStm == Stm.Bootloader) Bootloader(databuffer[i]);
            }
            numbyteswritten = (uint)numbytestowrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxqueue)
        {
            rxqueue = (uint)mRx.Count;
            return Status();
        }

        public FT_STATUS Read(byte[] databuffer, uint numbytestoread, ref uint numbytesread)
        {
            if (!mOpen) return Status();
            numbytesread = 0;
            while (numbytesread < numbytestoread && numbytesread < databuffer.Length && mRx.Count > 0)
                databuffer[numbytesread++] = mRx.Dequeue();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(out string databuffer, uint numbytestoread, ref uint numbytesread)
        {
            byte[] lBuffer = new byte[numbytestoread];
            FT_STATUS lRes = Read(lBuffer, numbytestoread, ref numbytesread);
            databuffer = Encoding.ASCII.GetString(lBuffer, 0, (int)numbytesread);
            return lRes;
        }

        /// <summary>
        /// The STM32's USART bootloader, one received byte at a time: sync 0x7F, then commands as a
        /// byte and its complement; Get Version, Get ID, global Erase, Write Memory and Go.
        /// </summary>
        static void Bootloader(byte b)
        {
            if (!mSynced)
            {
                if (b == 0x7F) { mSynced = true; mRx.Enqueue(ACK); }
                return;
            }
            if (mPhase == 0 && mIn.Count == 0 && b == 0x7F) { mRx.Enqueue(NACK); return; }
            mIn.Add(b);
            if (mPhase == 0)
            {
                if (mIn.Count < 2) return;
                byte lCmd = mIn[0];
                bool lOk = mIn[1] == (byte)~lCmd;
                mIn.Clear();
                if (!lOk) mRx.Enqueue(NACK);
                else if (lCmd == 0x01) Answer(ACK, 0x31, 0x00, 0x00, ACK);
                else if (lCmd == 0x02) Answer(ACK, 0x01, 0x04, 0x10, ACK);
                else if (lCmd == 0x43 || lCmd == 0x31 || lCmd == 0x21) { mPhase = lCmd; mRx.Enqueue(ACK); }
                else mRx.Enqueue(NACK);
            }
            else if (mPhase == 0x43)
            {
                if (mIn.Count < 2) return;
                bool lOk = mIn[0] == 0xFF && mIn[1] == 0x00;
                if (lOk) for (int i = 0; i < mFlash.Length; i++) mFlash[i] = 0xFF;
                EndPhase(0, lOk);
            }
            else if (mPhase == 0x21 || mPhase == 0x31)  // Go or Write Memory: an address in the flash
            {
                if (mIn.Count < 5) return;
                mAddress = (mIn[0] << 24 | mIn[1] << 16 | mIn[2] << 8 | mIn[3]) - mFlashBase;
                bool lOk = Xor(5) == 0 && mAddress >= 0 && mAddress < mFlash.Length;
                if (lOk && mPhase == 0x21) mStm = Stm.Program;  // Go: the program starts there
                EndPhase(mPhase == 0x31 ? 0x131 : 0, lOk);
            }
            else    // 0x131: N-1, N data bytes, XOR of all
            {
                int lCount = mIn[0] + 1;
                if (mIn.Count < lCount + 2) return;
                bool lOk = Xor(lCount + 2) == 0 && mAddress + lCount <= mFlash.Length;
                if (lOk) mIn.CopyTo(1, mFlash, mAddress, lCount);
                EndPhase(0, lOk);
            }
        }

        static void EndPhase(int next, bool ok)
        {
            mIn.Clear();
            mPhase = ok ? next : 0;
            mRx.Enqueue(ok ? ACK : NACK);
        }

        static byte Xor(int count)
        {
            byte x = 0;
            for (int i = 0; i < count; i++) x ^= mIn[i];
            return x;
        }

        static void Answer(params byte[] bytes)
        {
            foreach (byte b in bytes) mRx.Enqueue(b);
        }
    }
}
