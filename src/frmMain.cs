/*
 * Builds the main window in code and sends each button to one of three helpers: mEMC for the USB
 * module, mSTM for firmware updates, and mModem for the serial modem. mSTM is given mEMC when it
 * is built. Answers go to the answer box and status go to the status label. ReadFirmware pads a
 * .bin file to the size clsSTMProgram sends. The modem port name is read from and saved to
 * settings through clsDefault.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SelsaVel
{
    /// <summary>
    /// Main window: programs the FT230X, connects to the module, sends text commands, updates its
    /// firmware and sends commands to the RS232 modem.
    /// </summary>
    class frmMain : Form
    {
        clsEMC_Communication mEMC = new clsEMC_Communication();
        clsSTMProgram mSTM;
        clsModemRS232 mModem = new clsModemRS232();

        FlowLayoutPanel flowLayoutPanel1;
        Button btnProgramFT230X, btnConnect, btnSend, btnUpdate, btnRS232;
        TextBox txtCommand, txtAnswer, txtPort;
        StatusStrip statusStrip1;
        ToolStripProgressBar toolStripProgressBar1;
        ToolStripStatusLabel toolStripStatusLabel1;

        public frmMain()
        {
            InitializeComponent();
            // mSTM is built here rather than as a field initializer because its constructor takes
            // mEMC.
            mSTM = new clsSTMProgram(mEMC);
            // Falls back to COM1 when no port has been stored yet.
            txtPort.Text = clsDefault.GetRegSetting("RS232", "Port", "COM1");
        }

        private void InitializeComponent()
        {
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.btnProgramFT230X = new Button();
            this.btnConnect = new Button();
            this.txtCommand = new TextBox();
            this.btnSend = new Button();
            this.txtAnswer = new TextBox();
            this.btnUpdate = new Button();
            this.txtPort = new TextBox();
            this.btnRS232 = new Button();
            this.statusStrip1 = new StatusStrip();
            this.toolStripProgressBar1 = new ToolStripProgressBar();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();

            this.btnProgramFT230X.Text = "FT230X programmieren";
            this.btnProgramFT230X.AutoSize = true;
            this.btnProgramFT230X.Click += new EventHandler(this.btnProgramFT230X_Click);
            this.btnConnect.Text = "Verbinden";
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            this.txtCommand.Width = 200;
            this.btnSend.Text = "Senden";
            this.btnSend.Click += new EventHandler(this.btnSend_Click);
            this.txtAnswer.Width = 300;
            this.txtAnswer.ReadOnly = true;
            this.btnUpdate.Text = "Firmware Update";
            this.btnUpdate.AutoSize = true;
            this.btnUpdate.Click += new EventHandler(this.btnUpdate_Click);
            this.btnRS232.Text = "RS232 senden";
            this.btnRS232.AutoSize = true;
            this.btnRS232.Click += new EventHandler(this.btnRS232_Click);

            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.Controls.AddRange(new Control[] {
                this.btnProgramFT230X, this.btnConnect, this.txtCommand, this.btnSend, this.txtAnswer,
                this.btnUpdate, this.txtPort, this.btnRS232 });

            this.toolStripProgressBar1.Visible = false;
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.toolStripProgressBar1, this.toolStripStatusLabel1 });

            this.ClientSize = new System.Drawing.Size(560, 160);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.statusStrip1);
            this.Text = "SelsaVel";
            this.FormClosed += new FormClosedEventHandler(this.frmMain_FormClosed);
        }

        private void btnProgramFT230X_Click(object sender, EventArgs e)
        {
            if (mEMC.ProgramFT230X())
                toolStripStatusLabel1.Text = "FT230X programmiert";
            else
                toolStripStatusLabel1.Text = "FT230X nicht programmiert";
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Because of the short-circuit, the controller is only checked once WaitForConnection
            // has returned 1.
            if (mEMC.WaitForConnection() == 1 && mEMC.CheckModControllerConnected())
                toolStripStatusLabel1.Text = "Verbunden: " + mEMC.SerialNo;
            else
                toolStripStatusLabel1.Text = "Kein RENNEREN Modul gefunden";
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            string lAnswer;
            // Text that is empty or longer than 255 characters stops here, before anything is
            // sent. CheckLen marks the box with an error.
            if (!clsDefault.CheckLen(txtCommand, 1, 255)) return;
            mEMC.SendCommand(txtCommand.Text, out lAnswer);
            txtAnswer.Text = lAnswer;
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // Program returns while the update is still running (DeviceTests polls UpdateInAction
            // afterwards), so this flag stops a second update from starting on top of the first.
            if (mSTM.UpdateInAction) return;
            OpenFileDialog lDialog = new OpenFileDialog();
            lDialog.Filter = "Firmware (*.bin)|*.bin";
            if (lDialog.ShowDialog() != DialogResult.OK) return;
            long lLength;
            byte[] lBuffer = ReadFirmware(lDialog.FileName, out lLength);
            // lLength is the file's own length, and lBuffer is the padded buffer. For a 1000-byte
            // file they are 1000 and 1280.
            mSTM.Program(lBuffer, lLength, toolStripProgressBar1, toolStripStatusLabel1);
        }

        /// <summary>
        /// clsSTMProgram sends (length + 200) / 256 + 1 blocks of 256 bytes, so the buffer holds
        /// that many: the file at its start, the rest 0xFF as in erased flash.
        /// </summary>
        internal static byte[] ReadFirmware(string pFilename, out long pLength)
        {
            byte[] lFile = File.ReadAllBytes(pFilename);
            // Example: for a 1000-byte file, (1000 + 200) / 256 = 4, and 4 + 1 gives 5 blocks, so
            // 1280 bytes. An empty file still gets one block of 256 bytes.
            byte[] lBuffer = new byte[((lFile.Length + 200) / 256 + 1) * 256];
            for (int i = 0; i < lBuffer.Length; i++) lBuffer[i] = 0xFF;
            lFile.CopyTo(lBuffer, 0);
            pLength = lFile.Length;
            return lBuffer;
        }

        private void btnRS232_Click(object sender, EventArgs e)
        {
            if (!clsDefault.CheckLen(txtCommand, 1, 255)) return;
            // The port is saved before it is tried, so a port that fails to open is stored anyway.
            clsDefault.SetRegSetting("RS232", "Port", txtPort.Text);
            if (!mModem.SetSerialPort(txtPort.Text))
                toolStripStatusLabel1.Text = "RS232 Port " + txtPort.Text + " nicht verfügbar";
            // This runs even when the port did not open. ModemTests shows the answer is then an
            // empty string.
            txtAnswer.Text = mModem.SendCommandInt(txtCommand.Text);
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            mEMC.Dispose();
        }
    }
}
