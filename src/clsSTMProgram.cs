/*
 * Flashes a firmware image into a CPU reached through clsEMC_Communication, using a byte protocol
 * in which each command byte is followed by its complement and every step expects 0x79 back.
 * Program stores the progress controls and the highest address, then starts a BackgroundWorker
 * with the image. BgW_DoWork runs Prepare for sync and CPU identification, then Erase, then writes
 * 256-byte blocks and finally sends the start command. Status flows back through ReportProgress,
 * with a sentinel user state that sets the bar's maximum. UpdateInAction stays true from Program
 * until the worker completes.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace SelsaVel
{
    class clsSTMProgram
    {
        BackgroundWorker BgW;
        ToolStripStatusLabel txLoc;
        ToolStripProgressBar PBLoc;
        /// <summary>
        /// Highest image offset to write; BgW_DoWork derives the block count from it.
        /// </summary>
        long PMaxAddr;
        long PStartAddr;
        clsEMC_Communication EMC;
        /// <summary>
        /// Callers can poll this to see whether a flash run is active; it is cleared in
        /// BgW_RunWorkerCompleted.
        /// </summary>
        public bool UpdateInAction = false;

        public clsSTMProgram(clsEMC_Communication eEMC) { EMC = eEMC; }

        /// <summary>
        /// Returns at once while the flashing runs on the worker; ProgBuffer must hold 256 bytes
        /// for every block derived from MaxAddr.
        /// </summary>
        public void Program(byte[] ProgBuffer, long MaxAddr,
            ToolStripProgressBar toolStripProgressBar1, ToolStripStatusLabel toolStripStatusLabel1)
        {
            txLoc = toolStripStatusLabel1;
            PBLoc = toolStripProgressBar1;
            PBLoc.Visible = true;
            txLoc.Visible = true;
            UpdateInAction = true;
            PMaxAddr = MaxAddr;
            // A new worker is created on each call, so handlers are never added to an earlier
            // instance.
            BgW = new BackgroundWorker();
            BgW.WorkerReportsProgress = true;
            BgW.WorkerSupportsCancellation = true;
            BgW.DoWork += new DoWorkEventHandler(BgW_DoWork);
            BgW.ProgressChanged += new ProgressChangedEventHandler(BgW_ProgressChanged);
            BgW.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgW_RunWorkerCompleted);
            BgW.RunWorkerAsync(ProgBuffer);
        }
        /// <summary>
        /// Hides the bar and clears the text whatever the outcome; the status label itself stays
        /// visible.
        /// </summary>
        void BgW_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            PBLoc.Visible = false;
            txLoc.Text = "";
            UpdateInAction = false;
        }
        void BgW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // "MAXMAXMAX" is a sentinel whose ProgressPercentage, the block count plus one,
            // becomes the bar's Maximum; any other state is status text with a block index as
            // position.
            if ((string)e.UserState != "MAXMAXMAX")
            {
                PBLoc.Value = e.ProgressPercentage;
                txLoc.Text = (string)e.UserState;
            }
            else PBLoc.Maximum = e.ProgressPercentage;
        }
        void BgW_DoWork(object sender, DoWorkEventArgs e)
        {
            int i, j;
            long bc;
            byte[] buf1 = new byte[270];
            bool error = false;
            byte[] bAnswBuffer = new Byte[512];
            string result;
            try
            {
                BgW.ReportProgress(0, "Connecting ...");
                byte[] ProgBuffer = (byte[])e.Argument;       // Programmteil-Bytes aus File holen
                j = 0;

                // Prepare, erase and block writes happen only for serial numbers with this prefix;
                // other devices go straight to the start command below.
                if (EMC.SerialNo.StartsWith("RENNEREN"))
                {
                    // At the first failing stage the message is shown, the status is cleared, the
                    // CPU returns to run mode and the worker ends without writing.
                    result = Prepare(BgW);
                    if (result != "OK")
                    {
                        MessageBox.Show(result);
                        BgW.ReportProgress(0, "");
                        EMC.ResetRun(); return;
                    }
                    result = Erase(BgW);
                    if (result != "OK")
                    {
                        MessageBox.Show(result);
                        BgW.ReportProgress(0, "");
                        EMC.ResetRun(); return;
                    }

                    BgW.ReportProgress(0, "Programming...");
                    Application.DoEvents();

                    // Worked example: PMaxAddr 1000 gives (1000 + 200) / 256 + 1 = 5 blocks,
                    // covering offsets 0 to 1279, and the progress maximum becomes 6.
                    bc = (PMaxAddr + 200) / 256 + 1;        // Anzahl zu übertragender 256-Byte-Blöcke berechnen   
                    BgW.ReportProgress((int)bc + 1, "MAXMAXMAX");
                    for (i = 0; i < bc; i++)
                    {
                        BgW.ReportProgress(i, "Programming...");

                        // Write command 0x31 with complement 0xCE; the CPU must answer 0x79 before
                        // the address is sent.
                        buf1[0] = 0x31;
                        buf1[1] = (byte)(buf1[0] ^ 0xFF);

                        bAnswBuffer = EMC.SendCommand(buf1, 2, 1, 300);
                        // Any answer other than 0x79 stops the loop at the failing block and marks
                        // the error.
                        if (bAnswBuffer[0] != 0x79) { error = true; break; }

                        // Block i goes to 0x08000000 plus i*256, sent big-endian with an XOR
                        // checksum; e.g. block 1 gives 08 00 01 00 and checksum 09.
                        int FlashAddr = i * 256 + 0x08000000;
                        buf1[0] = (byte)(FlashAddr >> 24);         // upper 8 bits
                        buf1[1] = (byte)(FlashAddr >> 16);
                        buf1[2] = (byte)(FlashAddr >> 8);
                        buf1[3] = (byte)FlashAddr;                // lowest 8 bits
                        buf1[4] = (byte)(buf1[0] ^ buf1[1] ^ buf1[2] ^ buf1[3]);
                        bAnswBuffer = EMC.SendCommand(buf1, 5, 1, 300);
                        if (bAnswBuffer[0] != 0x79) { error = true; break; }

                        // Lead byte 0xFF precedes 256 data bytes taken from offset i*256 of the
                        // image.
                        buf1[0] = 0xFF;
                        for (j = 0; j < 256; j++)
                        {
                            buf1[j + 1] = ProgBuffer[i * 256 + j];
                        }
                        // The checksum is the XOR of the lead byte and all 256 data bytes, which
                        // makes a 258-byte frame.
                        buf1[257] = 0;
                        for (j = 0; j < 257; j++) buf1[257] ^= buf1[j];
                        bAnswBuffer = EMC.SendCommand(buf1, 258, 1, 300);      // Data-Buffer bestehend aus 1 Length und 256 Datenbytes senden
                        if (bAnswBuffer[0] != 0x79) { error = true; break; }

                    }
                }

                if (error)
                {
                    BgW.ReportProgress(0, "Programm Fehler");
                    EMC.ResetRun();
                }

                // Reached on every path that did not return early, including after a write error.
                BgW.ReportProgress(0, "Starte das neue Programm ...");
                Application.DoEvents();

                // GO command 0x21 with complement 0xDE, followed by the start address in the same
                // four-byte-plus-XOR form; for 0x08000000 the checksum is 0x08. Failures here only
                // raise a message box.
                buf1[0] = 0x21;
                buf1[1] = (byte)(buf1[0] ^ 0xFF);
                bAnswBuffer = EMC.SendCommand(buf1, 2, 1, 300);
                if (bAnswBuffer[0] != 0x79) MessageBox.Show("GO Command failed!");

                int addr = 0x08000000;              // the new program starts at the flash base
                buf1[0] = (byte)(addr >> 24);         // upper 8 bits
                buf1[1] = (byte)(addr >> 16);
                buf1[2] = (byte)(addr >> 8);
                buf1[3] = (byte)addr;                 // lowest 8 bits
                buf1[4] = (byte)(buf1[0] ^ buf1[1] ^ buf1[2] ^ buf1[3]);
                bAnswBuffer = EMC.SendCommand(buf1, 5, 1, 300);
                if (bAnswBuffer[0] != 0x79) MessageBox.Show("GO Address Command failed!");

                // Returns the CPU to run mode and keeps the worker alive for 5 s before completion
                // hides the bar.
                EMC.ResetRun();
                Thread.Sleep(5000);
            }

            catch (Exception E)
            {
                // Any exception ends the worker here, and RunWorkerCompleted still resets the UI.
                MessageBox.Show("Error Download: " + E.Message, "Error:", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns "OK" or the message of the first failing step, which the caller shows.
        /// </summary>
        private string Prepare(BackgroundWorker BgW)
        {
            string ret = "OK";
            int i;
            byte[] buf1 = new byte[1];
            byte[] buf2 = new byte[2];
            byte[] bAnswBuffer = new Byte[512];

            try
            {
                BgW.ReportProgress(0, "Connecting...");
                Application.DoEvents();

                i = 0;
                // 127 (0x7F) is sent alone as the sync byte; before each try ResetBoot(0) is
                // called and the CPU is given 500 ms.
                buf1[0] = 127;
                do
                {
                    EMC.ResetBoot(0);    // RSO auf 0 -> Alle Relais ZU!
                    Thread.Sleep(500);

                    // Either 0x79 or 0x1F in the first answer byte ends the retries as a
                    // successful sync.
                    bAnswBuffer = EMC.SendCommand(buf1, 1, 1, 300);
                    // i counts retries: the sixth failed answer ends the loop with i at 6, which is
                    // reported as no sync.
                    if (bAnswBuffer[0] != 0x79 && bAnswBuffer[0] != 0x1F && (i++ < 5)) continue; else break;
                } while (true);
                if (i > 5)
                {
                    EMC.ResetRun();
                    ret = "No synchronization with CPU possible!";
                    return ret;
                }

                BgW.ReportProgress(0, "Identifying CPU...");
                Application.DoEvents();

                // GV command 0x01 with complement 0xFE; its answer is read up to index 4, with
                // 0x79 expected at the first and last positions.
                buf2[0] = 0x01;
                buf2[1] = (byte)(buf2[0] ^ 0xFF);
                bAnswBuffer = EMC.SendCommand(buf2, 2, 5, 300);
                if (bAnswBuffer[0] != 0x79 || bAnswBuffer[4] != 0x79)
                { ret = "Error in GV Command!"; return ret; }

                // Command 0x02 reuses the GV error text; bytes 2 and 3 of its answer are then
                // checked as the CPU ID.
                buf2[0] = 0x02;
                buf2[1] = (byte)(buf2[0] ^ 0xFF);
                bAnswBuffer = EMC.SendCommand(buf2, 2, 5, 300);
                if (bAnswBuffer[0] != 0x79 || bAnswBuffer[4] != 0x79)
                { ret = "Error in GV Command!"; return ret; }

                // Byte 2 must be 0x04 and byte 3 one of 0x10, 0x14 or 0x18, so only IDs 0x0410,
                // 0x0414 and 0x0418 pass.
                if ((bAnswBuffer[2] != 0x04 || bAnswBuffer[3] != 0x10) &&
                    (bAnswBuffer[2] != 0x04 || bAnswBuffer[3] != 0x14) &&
                    (bAnswBuffer[2] != 0x04 || bAnswBuffer[3] != 0x18))
                { ret = "Wrong CPU ID!"; return ret; }

                return ret;

            }
            catch (Exception E) { return "PrepareSTM: " + E.Message; }

        }

        /// <summary>
        /// Two-step erase: command 0x43 with complement 0xBC, then the pair 0xFF 0x00, each needing
        /// 0x79; either failure returns the CPU to run mode.
        /// </summary>
        private string Erase(BackgroundWorker BgW)
        {
            string ret = "OK";
            byte[] buf2 = new byte[4];
            byte[] bAnswBuffer = new Byte[512];

            try
            {
                BgW.ReportProgress(0, "Erasing Flash...");
                Application.DoEvents();
                buf2[0] = 0x43;
                buf2[1] = (byte)(buf2[0] ^ 0xFF);
                bAnswBuffer = EMC.SendCommand(buf2, 2, 1, 300);
                if (bAnswBuffer[0] != 0x79)
                {
                    EMC.ResetRun();
                    ret = "Prepare erase failed!";
                    return ret;
                }

                buf2[0] = 0xFF;
                buf2[1] = 0x00;
                // This step is given 30000 as its timeout, a hundred times the 300 used for every
                // other command.
                bAnswBuffer = EMC.SendCommand(buf2, 2, 1, 30000);
                if (bAnswBuffer[0] != 0x79)
                {
                    EMC.ResetRun();
                    ret = "Erase failed!";
                    return ret;
                }
                return ret;

            }
            catch (Exception E) { return "EraseSTM: " + E.Message; }
        }

    }
}
