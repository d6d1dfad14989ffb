/*
 * Small modal dialog that the wizard's help button opens. The caller sets DriverInfo to the lines
 * describing the detected camera driver and its controls, then shows the dialog with ShowDialog;
 * OK closes it.
 */
using System.Windows.Forms;

namespace PICSCapture
{
    public class HelpDialog : Form
    {
        /// <summary>
        /// Read-only and left out of the tab order, so the text can be read but not changed.
        /// </summary>
        private TextBox txtDriverInfo;
        /// <summary>
        /// Its DialogResult of OK closes the modal dialog without a click handler; as AcceptButton,
        /// Enter presses it too.
        /// </summary>
        private Button btnOK;

        public HelpDialog()
        {
            // Creates the text box, so DriverInfo can only be used after this runs.
            InitializeComponent();
        }

        /// <summary>
        /// Text shown in the dialog's read-only box.
        /// </summary>
        public string DriverInfo
        {
            get { return txtDriverInfo.Text; }
            set { txtDriverInfo.Text = value; }
        }

        private void InitializeComponent()
        {
            this.txtDriverInfo = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtDriverInfo
            // 
            this.txtDriverInfo.Location = new System.Drawing.Point(12, 12);
            this.txtDriverInfo.Multiline = true;
            this.txtDriverInfo.Name = "txtDriverInfo";
            this.txtDriverInfo.ReadOnly = true;
            this.txtDriverInfo.Size = new System.Drawing.Size(260, 100);
            this.txtDriverInfo.TabIndex = 0;
            this.txtDriverInfo.TabStop = false;
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(184, 122);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(88, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            // 
            // HelpDialog
            // 
            this.AcceptButton = this.btnOK;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(284, 157);
            this.Controls.Add(this.txtDriverInfo);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HelpDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Camera Driver";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
