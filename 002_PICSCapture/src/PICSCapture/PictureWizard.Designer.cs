namespace PICSCapture
{
    partial class PictureWizard
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pbVideoImage = new System.Windows.Forms.PictureBox();
            this.btnClose = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnLoadFromFile = new System.Windows.Forms.Button();
            this.gbFlash = new System.Windows.Forms.GroupBox();
            this.cmbFlashOptions = new System.Windows.Forms.ComboBox();
            this.gbBrightness = new System.Windows.Forms.GroupBox();
            this.trkBrightness = new System.Windows.Forms.TrackBar();
            this.gbContrast = new System.Windows.Forms.GroupBox();
            this.trkContrast = new System.Windows.Forms.TrackBar();
            this.gbZoom = new System.Windows.Forms.GroupBox();
            this.btnZoomOut = new System.Windows.Forms.Button();
            this.btnZoomIn = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel5 = new System.Windows.Forms.Panel();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel6 = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.rbCard = new System.Windows.Forms.RadioButton();
            this.rbFull = new System.Windows.Forms.RadioButton();
            this.label6 = new System.Windows.Forms.Label();
            this.pbCard = new System.Windows.Forms.PictureBox();
            this.pbCroppedImage = new System.Windows.Forms.PictureBox();
            this.ofdOpenImageFile = new System.Windows.Forms.OpenFileDialog();
            this.pbCapturedImage = new ImageTools.PictureEditBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbVideoImage)).BeginInit();
            this.panel1.SuspendLayout();
            this.gbFlash.SuspendLayout();
            this.gbBrightness.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trkBrightness)).BeginInit();
            this.gbContrast.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trkContrast)).BeginInit();
            this.gbZoom.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel5.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel6.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbCard)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCroppedImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCapturedImage)).BeginInit();
            this.SuspendLayout();
            // 
            // pbVideoImage
            // 
            this.pbVideoImage.Cursor = System.Windows.Forms.Cursors.Default;
            this.pbVideoImage.Location = new System.Drawing.Point(0, 0);
            this.pbVideoImage.Name = "pbVideoImage";
            this.pbVideoImage.Size = new System.Drawing.Size(320, 240);
            this.pbVideoImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbVideoImage.TabIndex = 0;
            this.pbVideoImage.TabStop = false;
            // 
            // btnClose
            // 
            this.btnClose.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnClose.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.btnClose.Location = new System.Drawing.Point(244, 398);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(88, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Cancel";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnLoadFromFile);
            this.panel1.Controls.Add(this.gbFlash);
            this.panel1.Controls.Add(this.gbBrightness);
            this.panel1.Controls.Add(this.gbContrast);
            this.panel1.Controls.Add(this.pbVideoImage);
            this.panel1.Controls.Add(this.gbZoom);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(335, 380);
            this.panel1.TabIndex = 2;
            // 
            // btnLoadFromFile
            // 
            this.btnLoadFromFile.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnLoadFromFile.Location = new System.Drawing.Point(232, 333);
            this.btnLoadFromFile.Name = "btnLoadFromFile";
            this.btnLoadFromFile.Size = new System.Drawing.Size(88, 23);
            this.btnLoadFromFile.TabIndex = 21;
            this.btnLoadFromFile.Text = "From File...";
            this.btnLoadFromFile.UseVisualStyleBackColor = false;
            this.btnLoadFromFile.Click += new System.EventHandler(this.btnLoadFromFile_Click);
            // 
            // gbFlash
            // 
            this.gbFlash.Controls.Add(this.cmbFlashOptions);
            this.gbFlash.ForeColor = System.Drawing.Color.Black;
            this.gbFlash.Location = new System.Drawing.Point(4, 316);
            this.gbFlash.Name = "gbFlash";
            this.gbFlash.Size = new System.Drawing.Size(108, 54);
            this.gbFlash.TabIndex = 12;
            this.gbFlash.TabStop = false;
            this.gbFlash.Text = "Flash Option";
            // 
            // cmbFlashOptions
            // 
            this.cmbFlashOptions.BackColor = System.Drawing.SystemColors.Window;
            this.cmbFlashOptions.ForeColor = System.Drawing.Color.Black;
            this.cmbFlashOptions.FormattingEnabled = true;
            this.cmbFlashOptions.Location = new System.Drawing.Point(9, 19);
            this.cmbFlashOptions.Name = "cmbFlashOptions";
            this.cmbFlashOptions.Size = new System.Drawing.Size(86, 21);
            this.cmbFlashOptions.TabIndex = 2;
            this.cmbFlashOptions.SelectedIndexChanged += new System.EventHandler(this.cmbFlashOptions_SelectedIndexChanged);
            // 
            // gbBrightness
            // 
            this.gbBrightness.Controls.Add(this.trkBrightness);
            this.gbBrightness.ForeColor = System.Drawing.Color.Black;
            this.gbBrightness.Location = new System.Drawing.Point(118, 246);
            this.gbBrightness.Name = "gbBrightness";
            this.gbBrightness.Size = new System.Drawing.Size(108, 64);
            this.gbBrightness.TabIndex = 11;
            this.gbBrightness.TabStop = false;
            this.gbBrightness.Text = "Brightness";
            // 
            // trkBrightness
            // 
            this.trkBrightness.Location = new System.Drawing.Point(9, 19);
            this.trkBrightness.Maximum = 100;
            this.trkBrightness.Name = "trkBrightness";
            this.trkBrightness.Size = new System.Drawing.Size(93, 45);
            this.trkBrightness.SmallChange = 5;
            this.trkBrightness.TabIndex = 11;
            this.trkBrightness.TickFrequency = 10;
            this.trkBrightness.TickStyle = System.Windows.Forms.TickStyle.Both;
            this.trkBrightness.KeyUp += new System.Windows.Forms.KeyEventHandler(this.trkBrightness_KeyUp);
            this.trkBrightness.MouseUp += new System.Windows.Forms.MouseEventHandler(this.trkBrightness_MouseUp);
            // 
            // gbContrast
            // 
            this.gbContrast.Controls.Add(this.trkContrast);
            this.gbContrast.ForeColor = System.Drawing.Color.Black;
            this.gbContrast.Location = new System.Drawing.Point(4, 246);
            this.gbContrast.Name = "gbContrast";
            this.gbContrast.Size = new System.Drawing.Size(108, 64);
            this.gbContrast.TabIndex = 10;
            this.gbContrast.TabStop = false;
            this.gbContrast.Text = "Contrast";
            // 
            // trkContrast
            // 
            this.trkContrast.Location = new System.Drawing.Point(6, 19);
            this.trkContrast.Margin = new System.Windows.Forms.Padding(0);
            this.trkContrast.Maximum = 100;
            this.trkContrast.Name = "trkContrast";
            this.trkContrast.Size = new System.Drawing.Size(93, 45);
            this.trkContrast.SmallChange = 35;
            this.trkContrast.TabIndex = 11;
            this.trkContrast.TickFrequency = 35;
            this.trkContrast.TickStyle = System.Windows.Forms.TickStyle.Both;
            this.trkContrast.KeyUp += new System.Windows.Forms.KeyEventHandler(this.trkContrast_KeyUp);
            this.trkContrast.MouseUp += new System.Windows.Forms.MouseEventHandler(this.trkContrast_MouseUp);
            // 
            // gbZoom
            // 
            this.gbZoom.Controls.Add(this.btnZoomOut);
            this.gbZoom.Controls.Add(this.btnZoomIn);
            this.gbZoom.ForeColor = System.Drawing.Color.Black;
            this.gbZoom.Location = new System.Drawing.Point(232, 246);
            this.gbZoom.Name = "gbZoom";
            this.gbZoom.Size = new System.Drawing.Size(88, 64);
            this.gbZoom.TabIndex = 9;
            this.gbZoom.TabStop = false;
            this.gbZoom.Text = "Zoom";
            // 
            // btnZoomOut
            // 
            this.btnZoomOut.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnZoomOut.Location = new System.Drawing.Point(49, 26);
            this.btnZoomOut.Name = "btnZoomOut";
            this.btnZoomOut.Size = new System.Drawing.Size(20, 22);
            this.btnZoomOut.TabIndex = 4;
            this.btnZoomOut.Text = "+";
            this.btnZoomOut.UseVisualStyleBackColor = false;
            this.btnZoomOut.Click += new System.EventHandler(this.btnZoomOut_Click);
            // 
            // btnZoomIn
            // 
            this.btnZoomIn.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnZoomIn.ForeColor = System.Drawing.Color.Black;
            this.btnZoomIn.Location = new System.Drawing.Point(14, 26);
            this.btnZoomIn.Name = "btnZoomIn";
            this.btnZoomIn.Size = new System.Drawing.Size(20, 22);
            this.btnZoomIn.TabIndex = 5;
            this.btnZoomIn.Text = "-";
            this.btnZoomIn.UseVisualStyleBackColor = false;
            this.btnZoomIn.Click += new System.EventHandler(this.btnZoomIn_Click);
            // 
            // btnNext
            // 
            this.btnNext.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnNext.Location = new System.Drawing.Point(130, 398);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(88, 23);
            this.btnNext.TabIndex = 3;
            this.btnNext.Text = "Next >";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnPrevious
            // 
            this.btnPrevious.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnPrevious.Location = new System.Drawing.Point(36, 398);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Size = new System.Drawing.Size(88, 23);
            this.btnPrevious.TabIndex = 4;
            this.btnPrevious.Text = "< Previous ";
            this.btnPrevious.UseVisualStyleBackColor = false;
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.panel5);
            this.panel2.Controls.Add(this.pbCapturedImage);
            this.panel2.Location = new System.Drawing.Point(353, 12);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(335, 380);
            this.panel2.TabIndex = 5;
            // 
            // panel5
            // 
            this.panel5.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel5.Controls.Add(this.textBox1);
            this.panel5.Location = new System.Drawing.Point(0, 293);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(335, 87);
            this.panel5.TabIndex = 9;
            // 
            // textBox1
            // 
            this.textBox1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(3, 4);
            this.textBox1.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(314, 48);
            this.textBox1.TabIndex = 1;
            this.textBox1.TabStop = false;
            this.textBox1.Text = "Place the cropping rectangle around the desired picture and press 'Crop'";
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.panel6);
            this.panel3.Controls.Add(this.pbCard);
            this.panel3.Controls.Add(this.pbCroppedImage);
            this.panel3.Location = new System.Drawing.Point(694, 12);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(335, 380);
            this.panel3.TabIndex = 6;
            // 
            // panel6
            // 
            this.panel6.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel6.Controls.Add(this.groupBox1);
            this.panel6.Controls.Add(this.label6);
            this.panel6.Location = new System.Drawing.Point(0, 293);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(335, 87);
            this.panel6.TabIndex = 10;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rbCard);
            this.groupBox1.Controls.Add(this.rbFull);
            this.groupBox1.ForeColor = System.Drawing.Color.Black;
            this.groupBox1.Location = new System.Drawing.Point(7, 30);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(252, 46);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Image View";
            // 
            // rbCard
            // 
            this.rbCard.AutoSize = true;
            this.rbCard.Checked = true;
            this.rbCard.Location = new System.Drawing.Point(35, 20);
            this.rbCard.Name = "rbCard";
            this.rbCard.Size = new System.Drawing.Size(73, 17);
            this.rbCard.TabIndex = 9;
            this.rbCard.TabStop = true;
            this.rbCard.Text = "Card View";
            this.rbCard.UseVisualStyleBackColor = true;
            this.rbCard.CheckedChanged += new System.EventHandler(this.rbCard_CheckedChanged);
            // 
            // rbFull
            // 
            this.rbFull.AutoSize = true;
            this.rbFull.Location = new System.Drawing.Point(151, 20);
            this.rbFull.Name = "rbFull";
            this.rbFull.Size = new System.Drawing.Size(67, 17);
            this.rbFull.TabIndex = 8;
            this.rbFull.Text = "Full View";
            this.rbFull.UseVisualStyleBackColor = true;
            this.rbFull.CheckedChanged += new System.EventHandler(this.rbFull_CheckedChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(3, 4);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(256, 20);
            this.label6.TabIndex = 0;
            this.label6.Text = "Press 'Finish' to accept this picture.";
            // 
            // pbCard
            // 
            this.pbCard.Location = new System.Drawing.Point(21, 48);
            this.pbCard.Name = "pbCard";
            this.pbCard.Size = new System.Drawing.Size(293, 197);
            this.pbCard.TabIndex = 11;
            this.pbCard.TabStop = false;
            // 
            // pbCroppedImage
            // 
            this.pbCroppedImage.Cursor = System.Windows.Forms.Cursors.Default;
            this.pbCroppedImage.Location = new System.Drawing.Point(731, 12);
            this.pbCroppedImage.Name = "pbCroppedImage";
            this.pbCroppedImage.Size = new System.Drawing.Size(333, 283);
            this.pbCroppedImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbCroppedImage.TabIndex = 0;
            this.pbCroppedImage.TabStop = false;
            // 
            // ofdOpenImageFile
            // 
            this.ofdOpenImageFile.AddExtension = false;
            this.ofdOpenImageFile.DefaultExt = "jpg";
            this.ofdOpenImageFile.Filter = "JPEG Files|*.jpg|BMP Files| *.bmp|All files|*.*";
            this.ofdOpenImageFile.ShowReadOnly = true;
            // 
            // pbCapturedImage
            // 
            this.pbCapturedImage.AllowSelection = true;
            this.pbCapturedImage.Cursor = System.Windows.Forms.Cursors.Default;
            this.pbCapturedImage.Image = null;
            this.pbCapturedImage.IsSelectionConstrained = true;
            this.pbCapturedImage.Location = new System.Drawing.Point(0, 0);
            this.pbCapturedImage.Name = "pbCapturedImage";
            this.pbCapturedImage.Selection = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.pbCapturedImage.SelectionColor = System.Drawing.Color.FromArgb(50, 192, 0, 192);
            this.pbCapturedImage.SelectionConstraintRatio = 1D;
            this.pbCapturedImage.Size = new System.Drawing.Size(333, 283);
            this.pbCapturedImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbCapturedImage.TabIndex = 0;
            this.pbCapturedImage.TabStop = false;
            // 
            // PictureWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(1037, 431);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.btnPrevious);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnClose);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PictureWizard";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Picture Wizard";
            this.Load += new System.EventHandler(this.PictureWizard_Load);
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.PictureWizard_HelpButtonClicked);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PictureWizard_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.pbVideoImage)).EndInit();
            this.panel1.ResumeLayout(false);
            this.gbFlash.ResumeLayout(false);
            this.gbBrightness.ResumeLayout(false);
            this.gbBrightness.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trkBrightness)).EndInit();
            this.gbContrast.ResumeLayout(false);
            this.gbContrast.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trkContrast)).EndInit();
            this.gbZoom.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.panel6.ResumeLayout(false);
            this.panel6.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbCard)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCroppedImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCapturedImage)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.PictureBox pbVideoImage;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnPrevious;
        private System.Windows.Forms.Panel panel2;
        private ImageTools.PictureEditBox pbCapturedImage;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.PictureBox pbCroppedImage;
        private System.Windows.Forms.ComboBox cmbFlashOptions;
        private System.Windows.Forms.Button btnZoomIn;
        private System.Windows.Forms.Button btnZoomOut;
        private System.Windows.Forms.TrackBar trkContrast;
        private System.Windows.Forms.TrackBar trkBrightness;
        private System.Windows.Forms.Button btnLoadFromFile;
        private System.Windows.Forms.OpenFileDialog ofdOpenImageFile;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.Panel panel6;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RadioButton rbCard;
        private System.Windows.Forms.RadioButton rbFull;
        private System.Windows.Forms.PictureBox pbCard;
        private System.Windows.Forms.GroupBox gbContrast;
        private System.Windows.Forms.GroupBox gbZoom;
        private System.Windows.Forms.GroupBox gbBrightness;
        private System.Windows.Forms.GroupBox gbFlash;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.GroupBox groupBox1;
    }
}
