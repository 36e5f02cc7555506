/*
 * Sends text commands over one serial port and waits for the answers, with all state held in
 * static fields that every instance shares. SetSerialPort configures and opens the port and
 * attaches the static receive handler. SendCommandInt clears the shared answer, writes the command
 * and then spins until the handler sets DataAvailable or about 2.5 seconds pass. The handler runs
 * on a thread that SerialPort supplies. It appends incoming text to Answer in string mode, or
 * copies raw bytes into BytesAnswer in byte mode. Because the state is shared, calls must not
 * overlap.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;

namespace SelsaVel
{
    class clsModemRS232
    {
        private static SerialPort serialPort1 = new SerialPort();
        /// <summary>
        /// Set by the receive handler and polled by SendCommandInt; it is reset before each write
        /// so that an earlier completion is not taken for the new answer.
        /// </summary>
        private static bool DataAvailable = false;
        private static bool StringMode = true;
        private static string Answer;
        private static string SubAnswer;
        private static string AktPort = "COM1";
        /// <summary>
        /// In byte mode AnswLen is the expected byte count and AnsSubLen the number copied so far
        /// into BytesAnswer; completion is flagged once AnsSubLen reaches AnswLen.
        /// </summary>
        private static int AnswLen;
        private static int AnsSubLen;
        private static byte[] BytesAnswer;
        /// <summary>
        /// Kept as one delegate instance so SetSerialPort can detach and reattach the same handler.
        /// </summary>
        private static SerialDataReceivedEventHandler SEvHdl = new SerialDataReceivedEventHandler(serialPort1_DataReceived);
        public delegate void DataReceivedHandler(string answer);

        /// <summary>
        /// Opens COM1 through SetSerialPort, then pulses DTR high, low and high with 100 ms pauses,
        /// so construction blocks for about 200 ms.
        /// </summary>
        public clsModemRS232()
        {
            SetSerialPort(AktPort);
            ToggleDTR();
        }

        public string SendCommandInt(string bef)      // without further line termination chars
        {
            try
            {
                long Lticki; bool error = false;

                Answer = "";
                SubAnswer = "";
                // The caller passes the bare command; CR LF is appended here.
                bef += "\r\n";
                StringMode = true;
                DataAvailable = false;
                if (!serialPort1.IsOpen) serialPort1.Open();
                serialPort1.Write(bef);
                Lticki = DateTime.Now.Ticks;
                error = false;
                do
                {
                    // Ticks are 100 ns units, so 25,000,000 ticks is 2.5 s; on timeout the loop
                    // ends and whatever partial text Answer holds is returned.
                    if ((DateTime.Now.Ticks - Lticki) > 25000000) error = true;
                } while (!DataAvailable && !error);
                Debug.WriteLine("RS232 Answer: " + Answer);
                return Answer;
            }
            catch (Exception E) { Debug.WriteLine("RS232: " + E.Message); Answer = ""; return Answer; }
        }

        private static void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // In text mode the answer may arrive in several events and counts as complete only
            // when it ends with a NUL, which is stripped; e.g. chunks "OK" and "\r\n\0" give
            // Answer "OK\r\n".
            if (StringMode)
            {
                SubAnswer = serialPort1.ReadExisting();
                Answer += SubAnswer;
                if (Answer.EndsWith("\0"))
                {
                    Answer = Answer.Substring(0, Answer.Length - 1);
                    DataAvailable = true;
                }
            }
            else
            {
                int i;
                // Byte mode copies exactly the bytes available at this moment to offset AnsSubLen,
                // so BytesAnswer must already be sized for AnswLen bytes.
                int BytesAvail = serialPort1.BytesToRead;
                for (i = 0; i < BytesAvail; i++)
                {
                    BytesAnswer[AnsSubLen + i] = (byte)serialPort1.ReadByte();
                }
                AnsSubLen += BytesAvail;
                if (AnsSubLen >= AnswLen)
                    DataAvailable = true;
            }
        }

        /// <summary>
        /// Probes each reported port by opening and closing it; ports that throw on Open are
        /// skipped silently.
        /// </summary>
        private void ScanPorts(List<string> AvailComs)      // not in use
        {
            SerialPort ComTest = new SerialPort();
            string[] ports = SerialPort.GetPortNames();
            try
            {
                AvailComs.Clear();
                foreach (string com in ports)
                {
                    try
                    {
                        ComTest.PortName = com;
                        ComTest.Open();
                        AvailComs.Add(com);
                        ComTest.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception E) { Debug.WriteLine(E.Message); }
            AvailComs.AddRange(ports);
        }

        private void ToggleDTR()
        {
            serialPort1.DtrEnable = true;
            System.Threading.Thread.Sleep(100);
            serialPort1.DtrEnable = false;
            System.Threading.Thread.Sleep(100);
            serialPort1.DtrEnable = true;
        }

        /// <summary>
        /// Returns false if any setting or Open throws, e.g. for an unknown or busy port name.
        /// </summary>
        public bool SetSerialPort(string PortName)
        {
            try
            {
                // Closing first allows the name and settings to change on a port that is already
                // open.
                if (serialPort1.IsOpen) serialPort1.Close();
                serialPort1.PortName = PortName;
                serialPort1.BaudRate = 115200;
                serialPort1.Parity = Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.Two;
                // Removing before adding keeps a single subscription when this method runs more
                // than once.
                serialPort1.DataReceived -= SEvHdl;
                serialPort1.DataReceived += SEvHdl;
                serialPort1.Open();
            }
            catch { return false; }
            return true;
        }


    }
}
