namespace VR4Info
{
    partial class frmMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmdQuery = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.cboAddress = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.optOpenport = new System.Windows.Forms.RadioButton();
            this.optFTDI = new System.Windows.Forms.RadioButton();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnClearDTCs = new System.Windows.Forms.Button();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cmdQuery
            // 
            this.cmdQuery.Location = new System.Drawing.Point(276, 14);
            this.cmdQuery.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cmdQuery.Name = "cmdQuery";
            this.cmdQuery.Size = new System.Drawing.Size(115, 25);
            this.cmdQuery.TabIndex = 3;
            this.cmdQuery.Text = "Query";
            this.cmdQuery.UseVisualStyleBackColor = true;
            this.cmdQuery.Click += new System.EventHandler(this.cmdQuery_Click);
            // 
            // cboAddress
            // 
            this.cboAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAddress.FormattingEnabled = true;
            this.cboAddress.Items.AddRange(new object[] {"ECU",
            "TCU",
            "SRS",
            "AYC",
            "ABS",
            "TCL"});
            this.cboAddress.Location = new System.Drawing.Point(112, 14);
            this.cboAddress.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.cboAddress.Name = "cboAddress";
            this.cboAddress.Size = new System.Drawing.Size(134, 23);
            this.cboAddress.TabIndex = 0;
            this.cboAddress.SelectedIndexChanged += new System.EventHandler(this.cboAddress_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 17);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 15);
            this.label1.TabIndex = 2;
            this.label1.Text = "Interface with:";
            // 
            // txtLog
            // 
            this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLog.Location = new System.Drawing.Point(14, 91);
            this.txtLog.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(377, 468);
            this.txtLog.TabIndex = 9;
            // 
            // optOpenport
            // 
            this.optOpenport.AutoSize = true;
            this.optOpenport.Location = new System.Drawing.Point(14, 48);
            this.optOpenport.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.optOpenport.Name = "optOpenport";
            this.optOpenport.Size = new System.Drawing.Size(109, 19);
            this.optOpenport.TabIndex = 5;
            this.optOpenport.Text = "J2534/Openport";
            this.optOpenport.UseVisualStyleBackColor = true;
            // 
            // optFTDI
            // 
            this.optFTDI.AutoSize = true;
            this.optFTDI.Checked = true;
            this.optFTDI.Location = new System.Drawing.Point(152, 48);
            this.optFTDI.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.optFTDI.Name = "optFTDI";
            this.optFTDI.Size = new System.Drawing.Size(48, 19);
            this.optFTDI.TabIndex = 6;
            this.optFTDI.TabStop = true;
            this.optFTDI.Text = "FTDI";
            this.optFTDI.UseVisualStyleBackColor = true;
            // 
            // btnCopy
            // 
            this.btnCopy.Location = new System.Drawing.Point(276, 565);
            this.btnCopy.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(115, 25);
            this.btnCopy.TabIndex = 10;
            this.btnCopy.Text = "Copy to Clipboard";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnClearDTCs
            // 
            this.btnClearDTCs.Enabled = false;
            this.btnClearDTCs.Location = new System.Drawing.Point(277, 45);
            this.btnClearDTCs.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnClearDTCs.Name = "btnClearDTCs";
            this.btnClearDTCs.Size = new System.Drawing.Size(115, 25);
            this.btnClearDTCs.TabIndex = 11;
            this.btnClearDTCs.Text = "Clear DTCs";
            this.btnClearDTCs.UseVisualStyleBackColor = true;
            this.btnClearDTCs.Click += new System.EventHandler(this.btnClearDTCs_Click);
            // 
            // btnClearLog
            // 
            this.btnClearLog.Location = new System.Drawing.Point(15, 565);
            this.btnClearLog.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new System.Drawing.Size(115, 25);
            this.btnClearLog.TabIndex = 12;
            this.btnClearLog.Text = "Clear Log";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(405, 594);
            this.Controls.Add(this.btnClearLog);
            this.Controls.Add(this.btnClearDTCs);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.optFTDI);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.optOpenport);
            this.Controls.Add(this.cboAddress);
            this.Controls.Add(this.cmdQuery);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.Text = "VR4Info v$$ by ALRIRIO - www.nortevan.com";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button cmdQuery;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ComboBox cboAddress;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton optOpenport;
        private System.Windows.Forms.RadioButton optFTDI;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Button btnCopy;
        private System.Windows.Forms.Button btnClearDTCs;
        private System.Windows.Forms.Button btnClearLog;
    }
}
