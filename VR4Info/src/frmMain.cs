/*
 * Drives one query session against a control unit through a single shared MUT object, whose
 * status, failure and log events all feed the timestamped log box. Connect copies the combo and
 * radio choices into MUT, connects, sends a fixed series of one-byte requests, and logs each hex
 * reply. Only the SRS unit gets the full parameter and DTC readout, plus an optional
 * clear-and-reread pass. The "Clear DTCs" button is enabled only while SRS is selected.
 */
using CommonRoutines;
using System;
using System.Reflection;
using System.Windows.Forms;
using MUTWrapper;

namespace VR4Info
{
    public partial class frmMain : Form
    {

        /// <summary>
        /// Shared by every handler; its address and interface type are overwritten at the start of
        /// each Connect.
        /// </summary>
        private MUT MUT = new MUT();

        public frmMain()
        {
            InitializeComponent();

            // The handlers read MUT.Status and lastmessage when an event is raised, so those
            // values must already be set at that point.
            this.MUT.OnStatusChanged += this.MUT_ConnectStatusChanged;
            this.MUT.OnConnectionFailed += this.MUT_ConnectionFailed;
            this.MUT.OnAddToLog += this.MUT_OnAddToLog;
        }

        private void MUT_ConnectStatusChanged(object sender, EventArgs e)
        {
            AppendLog(MUT.Status.StepDescription);
        }

        private void MUT_OnAddToLog(object sender, EventArgs e)
        {
            AppendLog(this.MUT.lastmessage);
        }

        private void MUT_ConnectionFailed(object sender, EventArgs e)
        {
            AppendLog(this.MUT.lastmessage);
        }

        private void cmdQuery_Click(object sender, EventArgs e)
        {
            Connect(false);
        }

        // Main connect routine
        private void Connect(bool ClearDTCs)
        {
            AppendLog("Version: " + GetVersion());
            switch (cboAddress.Text)
            {
                case "ECU":
                    this.MUT.ECUAddress = ECUAddress.ECU;
                    AppendLog("ECU Selected");
                    break;
                case "TCU":
                    this.MUT.ECUAddress = ECUAddress.TCU;
                    AppendLog("TCU Selected");
                    break;
                case "SRS":
                    this.MUT.ECUAddress = ECUAddress.SRS;
                    AppendLog("SRS Selected");
                    break;
                case "AYC":
                    this.MUT.ECUAddress = ECUAddress.AYC;
                    AppendLog("AYC Selected");
                    break;
                case "ABS":
                    this.MUT.ECUAddress = ECUAddress.ABS;
                    AppendLog("ABS Selected");
                    break;
                case "TCL":
                    this.MUT.ECUAddress = ECUAddress.TCL;
                    AppendLog("TCL Selected");
                    break;
                // Returns before any connection is opened, so Disconnect is not called on this
                // path.
                default:
                    MessageBox.Show("Control unit not selected!");
                    return;
            }

            if (optFTDI.Checked)
            {
                this.MUT.InterfaceType = InterfaceType.FTDI_MODE;
                AppendLog("FTDI mode...");
            }
            else
            {
                this.MUT.InterfaceType = InterfaceType.J2534;
                AppendLog("J2534 mode...");
            }

            // Connect
            AppendLog("Connecting...");
            // Connected is checked only after this call returns.
            this.MUT.Connect();

            if (MUT.Connected)
            {
                AppendLog("Connected!");
                AppendLog($"Keyword: {this.MUT.ECUID}");
                AppendLog("***SCC***");
                // Every connected unit gets these two requests, logged under the SCC heading,
                // before any unit-specific queries.
                SendByte("FE");
                SendByte("FF");

                // Only SRS has a further readout; other units disconnect right after the two
                // requests above.
                switch (cboAddress.Text)
                {
                    case "SRS":
                        QuerySRS();
                        if (ClearDTCs)
                        {
                            AppendLog("**Clearing DTCs***");
                            SendByte("FC");
                            // Re-querying after FC puts the post-clear state into the log beside
                            // the earlier readout.
                            QuerySRS();
                        }
                        break;
                }
            }
            else
            {
                AppendLog("Failed to connect");
            }

            // Reached on both the connected and the failed path.
            this.MUT.Disconnect();
        }

        private void QuerySRS()
        {
            // some SRS ECUs don't reply correctly to SCC, needs a keepalive first
            AppendLog("***Keepalive***");
            // Sent first so the SRS unit replies correctly to the requests that follow.
            SendByte("FD");

            // Parameters
            AppendLog("***Parameters***");
            AppendLog("--Trouble Period 1");
            SendByte("B0");
            SendByte("B1");

            AppendLog("--Trouble Period 2");
            SendByte("B2");
            SendByte("B3");

            AppendLog("--DTCs Erase Times");
            SendByte("B4");

            // DTC Retrieval
            AppendLog("***DTCs***");
            // Six consecutive requests, A0 to A5, each logged as its own response line.
            SendByte("A0");
            SendByte("A1");
            SendByte("A2");
            SendByte("A3");
            SendByte("A4");
            SendByte("A5");
        }


        private void AppendLog(string text)
        {
            // Rebuilds the whole text on each call, giving lines such as "[14:05:09.123]
            // Connected!".
            this.txtLog.Text += "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "]" + "  " + text + Environment.NewLine;
        }

        private string SendByte(string MUTRequest)
        {
            // Requests are written as two-character hex strings and converted to one byte before
            // sending; the reply byte is converted back to hex for the log.
            byte SendByte = Change.HexToByte(MUTRequest);
            string response = Change.ByteToHex(this.MUT.SendMUTByte(SendByte));
            AppendLog("response: " + response);
            return response;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The designer title holds a "$$" placeholder that is replaced at load time.
            this.Text = this.Text.Replace("$$", GetVersion());
            // Setting this raises SelectedIndexChanged, so the Clear DTCs button starts out in the
            // right state.
            this.cboAddress.SelectedIndex = 0;

        }

        private string GetVersion()
        {
            Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("{0}.{1}", assemblyVersion.Major, assemblyVersion.Minor);
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // The clipboard takes no empty text, so an empty log copies nothing.
            if (txtLog.Text != string.Empty)
            {
                Clipboard.SetText(txtLog.Text);
            }
        }

        private void btnClearDTCs_Click(object sender, EventArgs e)
        {
            // Connect acts on this flag only inside its SRS branch.
            Connect(true);
        }

        private void cboAddress_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Matches Connect, which performs DTC clearing only for SRS.
            if (cboAddress.Text == "SRS")
            {
                btnClearDTCs.Enabled = true;
            }
            else
            {
                btnClearDTCs.Enabled = false;
            }
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            this.txtLog.Clear();
        }
    }
}
