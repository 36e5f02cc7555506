/*
 * Drives one FTDI X-series USB serial chip through the FTD2XX_NET wrapper: finding it, programming
 * its EEPROM, opening and configuring the port, exchanging text or byte commands, and pulsing two
 * CBUS pins to reset the attached controller. CheckModControllerConnected opens the matching
 * device and is the only method that sets ControllerOK to true; every SendCommand overload and
 * SetC0C1 call it first whenever that flag is false, and SetToGPIO and SetToDrive_0 call it after
 * each port reset. The reset methods switch the pins to GPIO through an EEPROM write, drive a pin
 * pattern, switch the pins back, and only then apply boot or normal line settings. Those settings
 * set the BootMode flag, which later reopenings read.
 */
using System;

using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;
using FTD2XX_NET;

namespace SelsaVel
{
    class clsEMC_Communication
    {
        public delegate void DataReceivedHandler(string answer);

        public event DataReceivedHandler DataReceived;
        /// <summary>
        /// One wrapper handle shared by all methods; it is opened by CheckModControllerConnected or
        /// ProgramFT230X and closed by Dispose.
        /// </summary>
        FTDI ModController;
        string mvVersion = "";

        /// <summary>
        /// True only after CheckModControllerConnected has finished every configuration step; the
        /// byte SendCommand overloads clear it when a write fails or throws, so the next call
        /// reconnects.
        /// </summary>
        bool ControllerOK = false;
        
        byte[] SerAnsbyte = new byte[512];
        /// <summary>
        /// Serial number of the matched device, or empty when none matched; IntID and SerialNo both
        /// return it.
        /// </summary>
        string mvSerialNumber = "";
        public string SerAnswer ="";
        string[] Answers = new string[20];
        /// <summary>
        /// Set by SetToBootParams and cleared by the SetToNormParams methods; when
        /// CheckModControllerConnected reopens the port it uses this flag to choose the data
        /// characteristics, so a port reset during boot mode keeps the boot setting.
        /// </summary>
        bool BootMode = false;
        public clsEMC_Communication()

        {
            ModController = new FTDI();
        }

        /// <summary>
        /// Rewrites the EEPROM of a single attached chip: exactly one device must be counted and
        /// its ID must equal the expected value, otherwise a message is shown and false returned.
        /// The CBUS values written here are the same ones SetToDrive_0 restores after a GPIO phase.
        /// </summary>
        public bool ProgramFT230X()
        {
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            uint lCount = 0;
            FTDI.FT_XSERIES_EEPROM_STRUCTURE eex = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            try
            {

                lRes = ModController.GetNumberOfDevices(ref lCount);
                // A failed count call counts as no chip found.
                if (lRes != FTDI.FT_STATUS.FT_OK || lCount == 0)
                {
                    System.Windows.Forms.MessageBox.Show("No FTDI Chip found");
                    return false;
                }

                if (lCount > 1)
                {
                    System.Windows.Forms.MessageBox.Show("More than 1 FTDI chip found");
                    return false;
                }

                FTDI.FT_DEVICE_INFO_NODE[] DeviceList = new FTDI.FT_DEVICE_INFO_NODE[lCount];
                lRes = ModController.GetDeviceList(DeviceList);
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    // Only the first entry is checked; with exactly one device counted it is the
                    // only one.
                    if (DeviceList[0].ID == 0x04036015)
                    {
                        // A handle left open from earlier use is closed first, so the open by
                        // serial number starts from a closed state.
                        if (ModController.IsOpen) ModController.Close();
                        if (!ModController.IsOpen)
                        {
                            lRes = ModController.OpenBySerialNumber(DeviceList[0].SerialNumber);
                            if (lRes == FTDI.FT_STATUS.FT_OK)
                            {
                                lRes = ModController.ReadXSeriesEEPROM(eex);
                                if (lRes == FTDI.FT_STATUS.FT_OK)
                                {
                                    eex.Cbus0 = 6;
                                    eex.Cbus1 = 6;
                                    eex.Cbus3 = 17;
                                    eex.Manufacturer = "RENNEREN Laser";
                                    eex.ProductID = 0x6015;
                                    eex.IsVCP = 1;
                                    eex.SelfPowered = true;
                                    eex.Description = "RENNEREN Lasercontrol";
                                    // CheckModControllerConnected only accepts devices whose
                                    // serial number starts with "RENNEREN", so this value must keep
                                    // that prefix.
                                    eex.SerialNumber = "RENNEREN_001";
                                    
                                    // Once the EEPROM read has succeeded the method returns true;
                                    // the status of this write and of the reset, cycle, rescan and
                                    // close calls is stored but not checked.
                                    lRes = ModController.WriteXSeriesEEPROM(eex);

                                    lRes = ModController.ResetDevice();
                                    lRes = ModController.CyclePort();
                                    lRes = ModController.Rescan();
                                    lRes = ModController.Close();
                                    return true;
                                }

                            }
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Wrong FTDI Chip found! (" + DeviceList[0].ID + ")");
                        return false;
                    }
                }
                // Reached without a message when the device list, the open or the EEPROM read does
                // not return FT_OK.
                return false;
            }
            catch (ManagementException e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Wait up to 60Sec for a RENNEREN Module
        /// Return  0 = Timeout
        ///         1 = RENNEREN OK
        /// </summary>
        public int WaitForConnection()
        {
            uint lCount = 0;
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
 
            // The post-increment test runs the body for intl from 0 through 60, so there are up to
            // 61 polls one second apart before 0 is returned. Only the first listed device is
            // examined, and only its ID is compared, not its serial number.
            int intl = 0;
            do
            {
                lRes = ModController.GetNumberOfDevices(ref lCount);
                Debug.WriteLine("DeviceCount: " + lCount.ToString());
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    if (lCount != 0)
                    {
                        FTDI.FT_DEVICE_INFO_NODE[] DeviceList = new FTDI.FT_DEVICE_INFO_NODE[lCount];
                        lRes = ModController.GetDeviceList(DeviceList);
                        if (lRes == FTDI.FT_STATUS.FT_OK)
                        {
                            if (DeviceList != null)
                            {
                                if (DeviceList.Length > 0)
                                {
                                    if (DeviceList[0] != null)
                                    {
                                        if (DeviceList[0].ID == 0x04036015)
                                        {
                                            Debug.WriteLine("return 0x04036015");
                                            return 1;
                                        }
                                    }
                                    else Debug.WriteLine("Devicelist[0] null");
                                }
                            }
                        }
                    }
                }
                // The pause follows every unsuccessful poll, including one where the count call
                // itself failed.
                Thread.Sleep(1000);
            } while (intl++ < 60);
            return 0;
        }

        public bool CheckModControllerConnected()
        {
            // ControllerOK and the serial number are cleared first, so any failing path leaves
            // both reset. The first device whose ID matches and whose serial number starts with
            // "RENNEREN" is chosen; any later ones are ignored.
            int lcount = 1;
            uint numDevices = 0;
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            try
            {
                ControllerOK = false;
                mvSerialNumber = "";

                lRes = ModController.GetNumberOfDevices(ref numDevices);
                if (lRes == FTDI.FT_STATUS.FT_OK && numDevices != 0)
                {
                    FTDI.FT_DEVICE_INFO_NODE[] DeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
                    lRes = ModController.GetDeviceList(DeviceList);
                    if (lRes == FTDI.FT_STATUS.FT_OK)
                    {
                        for (lcount = 0; lcount < numDevices; lcount++)
                        {
                            if (DeviceList[lcount].ID == 0x04036015 && DeviceList[lcount].SerialNumber.StartsWith("RENNEREN"))
                            {
                                mvSerialNumber = DeviceList[lcount].SerialNumber;
                                break;
                            }
                        }
                    }

                    if (mvSerialNumber.StartsWith("RENNEREN"))
                    {
                        ModController.SetBitMode(0x31, 0x20);	// Set CBUS bit bang mode - 1 impacts I/O
                        if (ModController.IsOpen) ModController.Close();
                        if (!ModController.IsOpen)
                        {
                            // Opening by the matched serial number means that, with several chips
                            // attached, only that one is used.
                            lRes = ModController.OpenBySerialNumber(mvSerialNumber);
                            if (lRes == FTDI.FT_STATUS.FT_OK)
                            {
                                // The open port is configured step by step; the first step whose
                                // status is not FT_OK ends the chain, and the method then returns
                                // ControllerOK, which is still false.
                                if (BootMode) lRes = ModController.SetBaudRate(115200);
                                else lRes = ModController.SetBaudRate(115200);

                                if (lRes == FTDI.FT_STATUS.FT_OK)
                                {
                                    // BootMode selects the third argument: 2 in boot mode, 0
                                    // otherwise, matching SetToBootParams(0) and SetToNormParams.
                                    if (BootMode) lRes = ModController.SetDataCharacteristics(8, 0, 2);
                                    else lRes = ModController.SetDataCharacteristics(8, 0, 0);

                                    if (lRes == FTDI.FT_STATUS.FT_OK)
                                    {
                                        lRes = ModController.SetFlowControl(0, 0, 0);
                                        if (lRes == FTDI.FT_STATUS.FT_OK)
                                        {
                                            lRes = ModController.SetTimeouts(0, 0);
                                            if (lRes == FTDI.FT_STATUS.FT_OK)
                                            {
                                                lRes = ModController.SetLatency(16);
                                                if (lRes == FTDI.FT_STATUS.FT_OK)
                                                {
                                                    ControllerOK = true;
                                                    return true;

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else ControllerOK = false;
                    }
                }
                // Reached when no device matched or a configuration step failed; ControllerOK is
                // false here.
                return ControllerOK;
            }
            catch (ManagementException e)
            {
                Debug.WriteLine(e.Message);
                ControllerOK = false;
                return false;
            }
        }

        public string IntID
        {
            get { return mvSerialNumber; }
        }

        public string SerialNo
        {
            get
            {
                return this.mvSerialNumber;
            }
        }

        public string Version
        {
            get
            {
                return this.mvVersion;
            }
        }

        /// <summary>
        /// Applies boot line settings to the open handle: Contr 0 passes (8, 0, 2) to
        /// SetDataCharacteristics and any other value passes (8, 2, 0). BootMode becomes true only
        /// if baud rate, data characteristics and latency all succeed; a failed baud call leaves no
        /// message, while a failed data-characteristics call shows one.
        /// </summary>
        public void SetToBootParams(int Contr)
        {
            FTDI.FT_STATUS lRes;
            if (Contr == 0)
            {
                lRes = ModController.SetBaudRate(115200);
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    lRes = ModController.SetDataCharacteristics(8, 0, 2);
                    if (lRes == FTDI.FT_STATUS.FT_OK)
                    {
                        lRes = ModController.SetLatency(16);
                        if (lRes == FTDI.FT_STATUS.FT_OK)
                        {
                            BootMode = true;
                        }
                    }
                    else System.Windows.Forms.MessageBox.Show("Error Setting Bootmode!");
                }
            }
            else
            {
                lRes = ModController.SetBaudRate(115200);
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    lRes = ModController.SetDataCharacteristics(8, 2, 0);
                    if (lRes == FTDI.FT_STATUS.FT_OK)
                    {
                        lRes = ModController.SetLatency(16);
                        if (lRes == FTDI.FT_STATUS.FT_OK)
                        {
                            BootMode = true;
                        }
                    }
                    else System.Windows.Forms.MessageBox.Show("Error Setting Bootmode!");
                }
            }
        }

        /// <summary>
        /// Normal mode uses latency 1 instead of the 16 used in boot mode, and drops RTS. BootMode
        /// is cleared once the latency call succeeds; the SetRTS result is not checked.
        /// </summary>
        public void SetToNormParams()
        {
            FTDI.FT_STATUS lRes = ModController.SetBaudRate(115200);
            if (lRes == FTDI.FT_STATUS.FT_OK)
            {
                lRes = ModController.SetDataCharacteristics(8, 0, 0);
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    lRes = ModController.SetLatency(1);
                    ModController.SetRTS(false);
                    if (lRes == FTDI.FT_STATUS.FT_OK)
                    {
                        BootMode = false;
                    }
                }
                else System.Windows.Forms.MessageBox.Show("Error Setting Normalmode!");
            }
        }
        
        /// <summary>
        /// Same as SetToNormParams, except that RTS is raised instead of dropped.
        /// </summary>
        public void SetToNormParamsRTS()
        {
            FTDI.FT_STATUS lRes = ModController.SetBaudRate(115200);
            if (lRes == FTDI.FT_STATUS.FT_OK)
            {
                lRes = ModController.SetDataCharacteristics(8, 0, 0);
                if (lRes == FTDI.FT_STATUS.FT_OK)
                {
                    lRes = ModController.SetLatency(1);
                    ModController.SetRTS(true);
                    if (lRes == FTDI.FT_STATUS.FT_OK)
                    {
                        BootMode = false;
                    }
                }
                else System.Windows.Forms.MessageBox.Show("Error Setting Normalmode!");
            }
        }

        /// <summary>
        /// Order matters: SetToGPIO must run first so that SetC0C1 drives the pins as GPIO. The
        /// pattern 3, 1, 0 is held for 200 ms per step, then SetToDrive_0 restores the pin
        /// functions and reconnects, and only then are the boot settings applied to the reopened
        /// handle. Contr is passed on to SetToBootParams.
        /// </summary>
        public void ResetBoot(int Contr)
        {
            SetToGPIO();

            // SetC0C1 turns 3, 1 and 0 into the bit-mode values 0x33, 0x31 and 0x30.
            SetC0C1(3);
            Thread.Sleep(200);
            SetC0C1(1);
            Thread.Sleep(200);
            SetC0C1(0);

            SetToDrive_0();

            SetToBootParams(Contr);
        }

        /// <summary>
        /// Drives pattern 2 for 200 ms, then 0, restores the pins and applies normal settings; the
        /// method returns only after a further 500 ms.
        /// </summary>
        public void ResetRun()
        {
            SetToGPIO();

            SetC0C1(2);
            Thread.Sleep(200);
            SetC0C1(0);

            SetToDrive_0();

            SetToNormParams();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Unlike ResetRun, pattern 2 is not followed by 0 before the pins are restored, and RTS
        /// ends up raised through SetToNormParamsRTS.
        /// </summary>
        public void ResetRunRTS()
        {
            SetToGPIO();

            SetC0C1(2);
            Thread.Sleep(200);
            SetToDrive_0();

            SetToNormParamsRTS();
            Thread.Sleep(500);
        }
       
        /// <summary>
        /// Closes the handle, then calls StopInTask on the wrapper; ControllerOK is left unchanged.
        /// </summary>
        public void Dispose()
        {
            ModController.Close();
            ModController.StopInTask();
        }

        /// <summary>
        /// Sends bef with a carriage return appended and collects the reply until it ends with a
        /// carriage return or 5000 ms pass; the carriage returns are then removed. Returns true
        /// only for a complete reply; on timeout it returns false, but answer keeps any partial
        /// text.
        /// </summary>
        public bool SendCommand(string bef, out string answer)
        {
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            try
            {
                UInt32 BytesWritten = 0;
                UInt32 BytesReceived = 0;
                long timo;
                bool TOut = false;
                string instr = "";
                answer = "";

                // The written length, and so the BytesWritten check below, includes this
                // terminator.
                bef += "\r";
                SerAnswer = "";

                if (!ControllerOK)
                {
                    CheckModControllerConnected();
                    Debug.WriteLine("New Controllertest!");
                }
                if (ControllerOK)
                {
                    // Receive and transmit buffers are purged before the write, so only bytes
                    // arriving after this command are collected.
                    lRes = ModController.Purge(3);

                    lRes = ModController.Write(bef, bef.Length, ref BytesWritten);
                    Debug.WriteLine("Command: " + bef + " " + BytesWritten.ToString() + " " + lRes.ToString());
                    if (lRes != FTDI.FT_STATUS.FT_OK)
                    {
                        Debug.WriteLine("New Write!");
                        // On a failed write, the port is reconfigured once and the write retried
                        // once. A second failure returns false.
                        CheckModControllerConnected();
                        lRes = ModController.Write(bef, bef.Length, ref BytesWritten);
                        Debug.WriteLine("Command2: " + bef + " " + BytesWritten.ToString());
                    }
                    timo = Environment.TickCount;
                    TOut = false;

                    if (lRes == FTDI.FT_STATUS.FT_OK &&  BytesWritten == bef.Length)
                    {
                        do
                        {
                            BytesReceived = 0;
                            lRes = ModController.GetRxBytesAvailable(ref BytesReceived);
                            Debug.WriteLine("Wait: " + BytesReceived.ToString());
                            if (lRes == FTDI.FT_STATUS.FT_OK && BytesReceived != 0)
                            {
                                
                                // BytesWritten is reused as the count actually read; a chunk is
                                // appended only when that count equals the bytes reported as
                                // available, otherwise it is dropped and polling continues.
                                lRes = ModController.Read(out instr, BytesReceived, ref BytesWritten);
                                if (lRes == FTDI.FT_STATUS.FT_OK && BytesReceived == BytesWritten)
                                {
                                    answer += instr;
                                    instr = "";
                                }
                            }
                            // Environment.TickCount is in milliseconds, so 5000 means five
                            // seconds, counted from just after the write.
                            if ((Environment.TickCount - timo) > 5000)
                                TOut = true;
                        } while (!answer.EndsWith("\r") && !TOut);
                        Debug.WriteLine("Answer: " + answer);
                        // Stripping happens only after the loop, because the loop stops on the
                        // trailing carriage return.
                        answer = answer.Replace("\r", "");

                    }
                    else return false;
                }
                else
                {
                    Debug.WriteLine("Controller Error");
                    return false;
                }
                if (TOut)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                answer = "";
                return false;
            }
            
        }
        
        /// <summary>
        /// Same as the overload above, but the wait limit is timout milliseconds, and this overload
        /// leaves the trailing carriage return in answer.
        /// </summary>
        public bool SendCommand(string bef, out string answer, int timout)
        {
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            try
            {
                UInt32 BytesWritten = 0;
                UInt32 BytesReceived = 0;
                long timo;
                bool TOut = false;
                string instr = "";
                answer = "";

                bef += "\r";
                SerAnswer = "";

                if (!ControllerOK)
                {
                    CheckModControllerConnected();
                    Debug.WriteLine("New Controllertest!");
                }
                if (ControllerOK)
                {
                    lRes = ModController.Purge(3);

                    lRes = ModController.Write(bef, bef.Length, ref BytesWritten);
                    Debug.WriteLine("Command: " + bef + " " + BytesWritten.ToString() + " " + lRes.ToString());
                    if (lRes != FTDI.FT_STATUS.FT_OK)
                    {
                        Debug.WriteLine("New Write!");
                        CheckModControllerConnected();
                        lRes = ModController.Write(bef, bef.Length, ref BytesWritten);
                        Debug.WriteLine("Command2: " + bef + " " + BytesWritten.ToString());
                    }
                    timo = Environment.TickCount;
                    TOut = false;

                    if (lRes == FTDI.FT_STATUS.FT_OK && BytesWritten == bef.Length)
                    {
                        do
                        {
                            BytesReceived = 0;
                            lRes = ModController.GetRxBytesAvailable(ref BytesReceived);
                            Debug.WriteLine("Wait: " + BytesReceived.ToString());
                            if (lRes == FTDI.FT_STATUS.FT_OK && BytesReceived != 0)
                            {

                                lRes = ModController.Read(out instr, BytesReceived, ref BytesWritten);
                                if (lRes == FTDI.FT_STATUS.FT_OK && BytesReceived == BytesWritten)
                                {
                                    answer += instr;
                                    instr = "";
                                }
                            }
                            if ((Environment.TickCount - timo) > timout)
                                TOut = true;
                        } while (!answer.EndsWith("\r") && !TOut);
                        Debug.WriteLine("Answer: " + answer);
                    }
                    else return false;
                }
                else
                {
                    Debug.WriteLine("Controller Error");
                    return false;
                }
                if (TOut)
                    return false;
                return true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                answer = "";
                return false;
            }

        }

        /// <summary>
        /// SendCommand
        /// </summary>
        public byte[] SendCommand(byte[] bef, int beflen, UInt32 anslen)
        {
            // Writes beflen bytes of bef and waits for at least anslen bytes, which are read into
            // a fresh 512-byte buffer that is always returned. If the write fails, the wait times
            // out or a status is not FT_OK, the buffer comes back all zeros; a failed write or an
            // exception also clears ControllerOK.
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            byte[] answer = new byte[512];
            try
            {
                long timek;
                UInt32 sWritten = 0;
                UInt32 rWritten = 0;

                if (!ControllerOK)
                    CheckModControllerConnected();
                if (ControllerOK)
                {
                    // Ticks are 100 ns units, so the limit of 30,000,000 below is three seconds,
                    // counted from before the purges and the write.
                    timek = DateTime.Now.Ticks;
                    ModController.Purge(2);
                    ModController.Purge(1);
                    lRes = ModController.Write(bef, beflen, ref sWritten);
                    if (lRes == FTDI.FT_STATUS.FT_OK && sWritten == beflen)
                    {
                        rWritten = 0;
                        do
                        {
                            // Polls without a pause until enough bytes are available, a status is
                            // not FT_OK, or the deadline passes.
                            lRes = ModController.GetRxBytesAvailable(ref rWritten);
                        }while(rWritten<anslen && lRes == FTDI.FT_STATUS.FT_OK && ((DateTime.Now.Ticks - timek) < 30000000));
                        if (lRes == FTDI.FT_STATUS.FT_OK && rWritten>=anslen)
                        {
                            lRes = ModController.Read(answer, anslen,ref rWritten);
                        }
                    }
                    else
                        ControllerOK = false;
                }
                return answer;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                ControllerOK = false;
                return answer;
            }
        }

        public byte[] SendCommand(byte[] bef, int beflen, UInt32 anslen, int timout)
        {
            FTDI.FT_STATUS lRes = FTDI.FT_STATUS.FT_OK;
            // Same as the overload above, except that the deadline is timout milliseconds instead
            // of three seconds.
            byte[] answer = new byte[512];
            try
            {
                long timek;
                UInt32 sWritten = 0;
                UInt32 rWritten = 0;

                if (!ControllerOK)
                    CheckModControllerConnected();
                if (ControllerOK)
                {
                    // timout*10000 converts milliseconds to 100 ns ticks, e.g. 2000 ms gives
                    // 20,000,000 ticks; the product is an int, so values above 214,748 ms overflow
                    // it.
                    timek = DateTime.Now.Ticks;
                    ModController.Purge(2);
                    ModController.Purge(1);
                    lRes = ModController.Write(bef, beflen, ref sWritten);
                    if (lRes == FTDI.FT_STATUS.FT_OK && sWritten == beflen)
                    {
                        rWritten = 0;
                        do
                        {
                            lRes = ModController.GetRxBytesAvailable(ref rWritten);
                        } while (rWritten < anslen && lRes == FTDI.FT_STATUS.FT_OK && ((DateTime.Now.Ticks - timek) < (timout*10000)));
                        if (lRes == FTDI.FT_STATUS.FT_OK && rWritten >= anslen)
                        {
                            lRes = ModController.Read(answer, anslen, ref rWritten);
                        }
                    }
                    else
                        ControllerOK = false;
                }
                return answer;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                ControllerOK = false;
                return answer;
            }
        }

        //--- GPIO-Commands

        public void SetToGPIO()
        {
            // Rewrites the EEPROM so CBUS0 and CBUS1 hold the value 8, resets the port and
            // reconnects through CheckModControllerConnected; the EEPROM is written on every call
            // and no status is checked.
            FTDI.FT_XSERIES_EEPROM_STRUCTURE eex = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            FTDI.FT_STATUS lRes = ModController.ReadXSeriesEEPROM(eex);
            eex.Cbus0 = 8;
            eex.Cbus1 = 8;
            lRes = ModController.WriteXSeriesEEPROM(eex);
            lRes = ModController.ResetPort();
            CheckModControllerConnected();
        }

        public void SetToDrive_0()
        {
            // Restores CBUS0 and CBUS1 to 6, the values ProgramFT230X writes, then resets and
            // reconnects in the same way as SetToGPIO.
            FTDI.FT_XSERIES_EEPROM_STRUCTURE eex = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();
            FTDI.FT_STATUS lRes = ModController.ReadXSeriesEEPROM(eex);
            eex.Cbus0 = 6;
            eex.Cbus1 = 6;
            lRes = ModController.WriteXSeriesEEPROM(eex);
            ModController.ResetPort();
            CheckModControllerConnected();
        }

        public void SetC0C1(byte val)
        {
            // Connects on demand as SendCommand does; exceptions are shown in a message box
            // instead of being passed on.
            try
            {
                if (!ControllerOK)
                    CheckModControllerConnected();
                if (ControllerOK)
                {
                    // Only the low four bits of val are kept, and 0x30 is ORed in: 3 gives 0x33, 2
                    // gives 0x32, and 0x15 gives 0x35.
                    val &= 0x0f;
                    val |= 0x30;
                    // Uses the same mode 0x20 as CheckModControllerConnected, so only the value
                    // argument changes from one call to the next.
                    ModController.SetBitMode(val, 0x20);
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }

    }
}
