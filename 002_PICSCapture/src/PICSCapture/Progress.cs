/*
 * Small modeless window that camCanonCD shows while the camera releases the shutter and its
 * images are downloaded. It is built with the text of its label; the caller moves the bar through
 * ProgressBarCtrl and changes the label through LabelText, calling Refresh after each change
 * because no message loop runs while the camera works.
 */
using System.Windows.Forms;

namespace PICSCapture
{
    public class Progress : Form
    {
        private Label lblText;
        private ProgressBar progressBar;

        public Progress(string text)
        {
            InitializeComponent();
            lblText.Text = text;
        }

        public ProgressBar ProgressBarCtrl
        {
            get { return progressBar; }
        }

        public string LabelText
        {
            get { return lblText.Text; }
            set { lblText.Text = value; }
        }

        private void InitializeComponent()
        {
            this.lblText = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.Location = new System.Drawing.Point(12, 9);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(260, 20);
            this.lblText.TabIndex = 0;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 32);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(260, 23);
            this.progressBar.TabIndex = 1;
            // 
            // Progress
            // 
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(284, 67);
            this.ControlBox = false;
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Progress";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Camera";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
