/*
 * Runs a three-step photo wizard: capture, then crop, then preview and finish. Initialize must be
 * called before the form is shown. It picks a camera by trying candidate types in order, applies
 * saved flash, zoom, brightness and contrast settings, and records whether a device exists.
 * btnNext_Click drives the steps through currentPanel, and SetWizard redraws the buttons and the
 * visible panel for each step. The cropped image is saved as a 300 dpi JPEG to PicturePath. On
 * close, the camera's current settings are written back under the same config keys that Initialize
 * reads.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using DirectShowLib;
using ImageTools;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Drawing.Imaging;
using PICSCapture.Helper;
using PICSWorkstation;


namespace PICSCapture
{
    public partial class PictureWizard : Form
    {
        
        /// <summary>
        /// Starts true and is cleared only when Initialize finishes with a real device; while true,
        /// the capture step opens an image file instead of the camera.
        /// </summary>
        bool m_noCameraAttached = true;
        string MyPicturePath = "temp.jpg"; 
        /// <summary>
        /// Destination of the saved JPEG; the caller sets it before the crop step, since
        /// GetCroppedImage writes straight to this path.
        /// </summary>
        string picturePath = "";
        /// <summary>
        /// Resolution stamped on both camera captures and the saved file.
        /// </summary>
        float XDpi = 300, YDpi = 300;
        private Pen croppingRectPen;
        /// <summary>
        /// Slot 0 is overwritten in TryAllCameras with the type named in the "CameraType" setting,
        /// so a previously used specific camera is tried before the fixed order of the other types.
        /// </summary>
        Type[] arrCameraTypes = new Type[] { typeof(int), typeof(camCanonPSRec), typeof(camCanonCD), typeof(camDirectShow), typeof(camWIA) };
        /// <summary>
        /// Types that SetCameraSetting never saves by name, so they are always found through the
        /// normal search order.
        /// </summary>
        Type[] arrGenericCamTypes = new Type[] { typeof(camDirectShow), typeof(camWIA) };
        public PictureWizard()
        {
            InitializeComponent();
            pbCroppedImage.Image = null;

            // Alpha 75 makes the 3-pixel selection outline a translucent purple over the photo.
            SolidBrush selectionBrush = new SolidBrush(Color.FromArgb(75, 192, 0, 192));
            Pen p = new Pen(selectionBrush);
            p.Width = 3;
            this.pbCapturedImage.SelectionPen = p;
        }

        

        public string PicturePath
        {
            get { return this.picturePath; }
            set { this.picturePath = value; }
        }

        private CameraBase m_camera;
        int currentPanel;

        bool m_brightnessSupported;
        bool m_contrastSupported;
        bool m_flashSupported;
        bool m_zoomSupported;

        bool m_formInitialized = false;

        /// <summary>
        /// Returns true both when a camera is ready and when none is found; in the second case
        /// m_noCameraAttached stays true and the wizard falls back to loading a file. Any
        /// exception, such as an unparsable saved value or a saved value above a track bar's
        /// maximum of 100, stops the camera, shows the message and returns false.
        /// </summary>
        public bool Initialize()
        {
            m_formInitialized = false;

            try {
                m_camera = null;

                // Try all camera types and if one exists, use it.
                TryAllCameras();

                // TryAllCameras can leave the last constructed camera in place even when it
                // reports no device, so the device check is repeated here.
                if ((m_camera == null) || (!m_camera.DeviceExists()))
                {
                    m_formInitialized = true;
                    m_noCameraAttached = true;
                    return m_formInitialized;
                }

                // Save the last used camera to the config file.
                SetCameraSetting();

                // Get the cam's settings
                m_camera.Initialize();

                // Flash Option
                if (m_camera.GetCapability(CameraCapabilities.Flash) == true)
                {
                    StringCollection options = m_camera.GetFlashOptions();

                    if (options.Count > 0)
                    {
                        m_flashSupported = true;
                        // Binding the list lets the combo box's selection handler push the chosen
                        // option to the camera.
                        cmbFlashOptions.DataSource = options;
                        
                        // Initialize the combo box with the last saved setting.
                        string lastSetting = ConfigSettings.ReadSetting("LastFlashSetting");
                        if (lastSetting != "")
                        {
                            // FindString returns -1 when the saved text is not in the list, which
                            // clears the selection; the selection handler ignores -1.
                            cmbFlashOptions.SelectedIndex = cmbFlashOptions.FindString(lastSetting);
                        }
                    }
                    else
                    {
                        m_flashSupported = false;
                    }
                }
                else
                {
                    m_flashSupported = false;
                }

                // Zoom
                m_zoomSupported = m_camera.GetCapability(CameraCapabilities.Zoom);
                if (m_zoomSupported == true)
                {
                    // Set it to the last saved setting.
                    ushort lastSetting;
                    string strLastSetting = ConfigSettings.ReadSetting("LastZoomSetting");

                    // An empty setting means nothing was saved yet, so 0 is used. The brightness
                    // and contrast blocks below follow the same rule.
                    if (strLastSetting == "")
                    {
                        lastSetting = 0;
                    }
                    else
                    {
                        lastSetting = System.Convert.ToUInt16(strLastSetting);
                    }
                    m_camera.SetZoom(lastSetting);
                }


                // Brightness
                m_brightnessSupported = m_camera.GetCapability(CameraCapabilities.Brightness);
                if (m_brightnessSupported == true)
                {
                    // Set it to the last saved setting.
                    ushort lastSetting;
                    string strLastSetting = ConfigSettings.ReadSetting("LastBrightnessSetting");

                    if (strLastSetting == "")
                    {
                        lastSetting = 0;
                    }
                    else
                    {
                        lastSetting = System.Convert.ToUInt16(strLastSetting);
                    }
                    // The track bar is set first so the slider matches what the camera receives.
                    trkBrightness.Value = lastSetting;
                    m_camera.SetBrightness(lastSetting);
                }

                // Contrast
                m_contrastSupported = m_camera.GetCapability(CameraCapabilities.Contrast);
                if (m_contrastSupported == true)
                {
                    // Set it to the last saved setting.
                    ushort lastSetting;
                    string strLastSetting = ConfigSettings.ReadSetting("LastContrastSetting");

                    if (strLastSetting == "")
                    {
                        lastSetting = 0;
                    }
                    else
                    {
                        lastSetting = System.Convert.ToUInt16(strLastSetting);
                    }
                    trkContrast.Value = lastSetting;
                    m_camera.SetContrast(lastSetting);
                }

                m_noCameraAttached = false;
                // At this point we've successfully initialized everything we want.
                m_formInitialized = true;
                
            }
            catch (Exception ex)
            {
                if (m_camera != null)
                    m_camera.Stop();
                m_formInitialized = false;
                MessageBox.Show(ex.Message);
            }
            return m_formInitialized;
        }

        /// <summary>
        /// Walks arrCameraTypes in order and builds each type through its parameterless constructor
        /// only while no camera has been found or the current one reports no device. Example: with
        /// no saved type, slot 0 is null and skipped; if camCanonPSRec reports no device,
        /// camCanonCD is built next, and so on. Once a camera reports a device, the remaining types
        /// are never constructed. Types that are not CameraBase are ignored.
        /// </summary>
        private void TryAllCameras()
        {
            string lastCamSetting = ConfigSettings.ReadSetting("CameraType");
            Type lastCamType = Type.GetType(lastCamSetting);
            arrCameraTypes[0] = lastCamType;

            foreach (Type cameraType in arrCameraTypes)
            {
                if (cameraType != null)
                {
                    if ((m_camera == null) || (!m_camera.DeviceExists()))
                    {
                        ConstructorInfo ci = cameraType.GetConstructor(Type.EmptyTypes);
                        CameraBase cb = ci.Invoke(null) as CameraBase;
                        if (cb != null)
                        {
                            m_camera = cb;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refuses to open unless Initialize succeeded. It shows only the controls the camera
        /// supports, starts live video into pbVideoImage and opens the first step.
        /// </summary>
        private void PictureWizard_Load(object sender, EventArgs e)
        {
            if (m_formInitialized == false)
            {
                MessageBox.Show("Must initialize before opening dialog.");
                Close();
                return;
            }

            gbZoom.Visible       = m_zoomSupported;
            gbBrightness.Visible = m_brightnessSupported;
            gbContrast.Visible   = m_contrastSupported;
            gbFlash.Visible      = m_flashSupported;

            m_camera.Start(this.pbVideoImage);
            SetWizard(0);
        }

        // Change the wizard panels.
        private void SetWizard(int panel)
        {
            // The three panels sit side by side in the designer layout; the form is narrowed to
            // one panel's width and the others are moved onto panel1's position. Example: Width
            // 335 and Left 12 give 335 + 24 + 5 = 364 pixels.
            this.Width = panel1.Width + 2 * panel1.Left + 5;
            this.CenterToScreen();

            panel2.Left = panel1.Left;
            panel3.Left = panel1.Left;
            
            
            switch (panel)
            {
                case 0:
                    btnNext.Text = "Take Picture";
                    
                    btnNext.Enabled = true;
                    btnPrevious.Enabled = false;
                    btnPrevious.Visible = false;
                    btnClose.Enabled = true;
                    btnClose.Visible = true;
                    break;
                case 1:
                    // Entering the crop step discards any earlier crop so the preview cannot show
                    // a stale result.
                    pbCroppedImage.Image = null;
                    if (croppingRectPen != null)
                        croppingRectPen.Dispose();
                    croppingRectPen = new Pen(Color.Black, 3);
                    croppingRectPen.DashStyle = DashStyle.Dash;

                    pbCapturedImage.SizeMode = PictureBoxSizeMode.Zoom;
                    pbCapturedImage.Refresh();
                    btnNext.Text = "Crop";
                    
                    btnNext.Enabled = true;
                    btnPrevious.Enabled = true;
                    btnPrevious.Visible = true;
                    btnClose.Enabled = true;
                    btnClose.Visible = true;
                    // Restores the last chosen preview mode; rbCard is checked by default in the
                    // designer.
                    if (ConfigSettings.ReadSetting("View") == "Full")
                    {
                        rbFull.Checked = true;
                        rbCard.Checked = false;
                    }
                    ShowImagePreview();
                    break;
                case 2:
                    // Lets Enter press Finish on the last step.
                    this.AcceptButton = this.btnNext;
                    btnNext.Text = "Finish";

                    btnNext.Enabled = true;
                    btnPrevious.Enabled = true;
                    btnPrevious.Visible = true;
                    btnClose.Enabled = false;
                    btnClose.Visible = false;
                    break;
                default:
                    break;
            }

            panel1.Visible = (panel == 0);
            panel2.Visible = (panel == 1);
            panel3.Visible = (panel == 2);
            currentPanel = panel;
        }

        /// <summary>
        /// Linear search of the installed GDI+ encoders by MIME type; returns null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// JPEG quality on the 0 to 100 scale used by the Quality encoder parameter.
        /// </summary>
        const long scaledQuality = 50L;
        /// <summary>
        /// Returns false without saving when there is no non-empty selection, which keeps the
        /// wizard on the crop step and puts the whole image in the preview. The selection is held
        /// to a 1:1 ratio by the designer settings, so a crop is square. Errors while saving are
        /// shown in a message box and return false.
        /// </summary>
        private bool GetCroppedImage()
        {
            try
            {
                if (pbCapturedImage.HasSelection && (pbCapturedImage.Selection.Height > 0) && (pbCapturedImage.Selection.Width > 0))
                {
                    pbCroppedImage.Image = pbCapturedImage.CropImage(pbCapturedImage.Selection);
                }
                else
                {
                    pbCroppedImage.Image = pbCapturedImage.Image;
                    return false;
                }

                //save cropped image
                pbCroppedImage.Image = PictureEditBox.ResizeImage(pbCroppedImage.Image, new SizeF(pbCroppedImage.Image.HorizontalResolution, pbCroppedImage.Image.VerticalResolution));
                ImageCodecInfo myImageCodecInfo;

                myImageCodecInfo = GetEncoderInfo("image/jpeg"); //encoder
                System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                EncoderParameters myEncoderParameters = new EncoderParameters(1);

                EncoderParameter myScaledEncoderParameter = new EncoderParameter(myEncoder, scaledQuality);
                myEncoderParameters.Param[0] = myScaledEncoderParameter;

                // Copying into a new Bitmap gives an image whose resolution can be set to 300 dpi
                // before saving.
                Bitmap scaledBitmap = new Bitmap(pbCroppedImage.Image);
                scaledBitmap.SetResolution(XDpi, YDpi);

                scaledBitmap.Save(PicturePath, myImageCodecInfo, myEncoderParameters);
                scaledBitmap.Dispose();
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }


            return true;
        }


        /// <summary>
        /// Acts on the current step. Step 0 captures, step 1 crops and saves, step 2 stops the
        /// camera and closes with OK. Afterwards it either advances one step or, on failure or at
        /// the last step, saves the view mode and camera type, and then redraws whatever step is
        /// current.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            bool success = true;
            // Buttons are disabled while a capture or save runs and re-enabled afterwards;
            // SetWizard then applies the per-step enabled states.
            this.EnableButtons(false);
            switch (currentPanel)
            {
                case 0:
                    try {
                        if (m_noCameraAttached)
                        {
                            // Ask user for file location and open it.
                            if (this.GetImageFromFile() == DialogResult.OK)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            Bitmap image = m_camera.TakePicture();
                            // Camera images get the same 300 dpi as the saved file.
                            image.SetResolution(XDpi, YDpi);
                            pbCapturedImage.Image = image;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        success = false;
                    }
                    break;
                case 1:
                    success = GetCroppedImage();
                    if (!success)
                    {
                        MessageBox.Show("You must crop the picture before proceeding.", "Uncropped Image",
                            MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    break;
                case 2:
                    this.EnableButtons(false);
                    // stop camera
                    m_camera.Stop();
                    this.DialogResult = DialogResult.OK;
                    Close();
                    break;
            }
            this.EnableButtons(true);
            // The else branch runs both when a step failed and when Finish was pressed, so the
            // preferences are written in either case.
            if (currentPanel < (2) && success != false)
            {
                currentPanel++;                
            }
            else
            {
                if (rbCard.Checked)
                    ConfigSettings.WriteSetting("View", "Card");
                else
                    ConfigSettings.WriteSetting("View", "Full");
                SetCameraSetting();
            }
            SetWizard(currentPanel);
        }

        private void EnableButtons(bool state)
        {
            btnClose.Enabled = state;
            btnNext.Enabled = state;
            btnPrevious.Enabled = state;
        }

        private void btnPrevious_Click(object sender, EventArgs e)
        {
            if (currentPanel > 0)
            {
                currentPanel--;
                SetWizard(currentPanel);
            }
        }

        /// <summary>
        /// Writes each supported setting as a string that Initialize parses on the next run. Errors
        /// are ignored so that the finally block always stops the camera.
        /// </summary>
        private void PictureWizard_FormClosed(object sender, FormClosedEventArgs e)
        {
            try {
                if (m_camera != null)
                {
                    if (m_flashSupported)
                    {
                        ConfigSettings.WriteSetting("LastFlashSetting", m_camera.GetCurrentFlashOption());
                    }
                    if (m_zoomSupported)
                    {
                        ConfigSettings.WriteSetting("LastZoomSetting", m_camera.GetCurrentZoom().ToString());
                    }
                    if (m_brightnessSupported)
                    {
                        ConfigSettings.WriteSetting("LastBrightnessSetting", m_camera.GetCurrentBrightness().ToString());
                    }
                    if (m_contrastSupported)
                    {
                        ConfigSettings.WriteSetting("LastContrastSetting", m_camera.GetCurrentContrast().ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (m_camera != null)
                    m_camera.Stop();
            }
            
        }

        /// <summary>
        /// Guards against -1, which occurs when the list is cleared or a saved option is not found.
        /// </summary>
        private void cmbFlashOptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbFlashOptions.SelectedIndex > -1)
            {
                string flashOption = cmbFlashOptions.Items[cmbFlashOptions.SelectedIndex].ToString();
                m_camera.SetFlashOption(flashOption);
            }          
        }

        /// <summary>
        /// The value is sent on release rather than on every change, so a drag sends one update.
        /// The designer range of 0 to 100 fits a ushort.
        /// </summary>
        private void trkBrightness_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                m_camera.SetBrightness((ushort)trkBrightness.Value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void trkBrightness_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                m_camera.SetBrightness((ushort)trkBrightness.Value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnZoomOut_Click(object sender, EventArgs e)
        {
            try
            {
                m_camera.ZoomOut();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnZoomIn_Click(object sender, EventArgs e)
        {
            try
            {
                m_camera.ZoomIn();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Frees the cropped preview before cancelling.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (pbCroppedImage.Image != null)
            {
                pbCroppedImage.Image.Dispose();
                pbCroppedImage.Image = null;
            }
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        private void trkContrast_MouseUp(object sender, MouseEventArgs e)
        {
            m_camera.SetContrast((ushort)trkContrast.Value);
        }

        private void trkContrast_KeyUp(object sender, KeyEventArgs e)
        {
            m_camera.SetContrast((ushort)trkContrast.Value);
        }

        /// <summary>
        /// Skips the capture step and goes straight to cropping, even when a camera is attached.
        /// </summary>
        private void btnLoadFromFile_Click(object sender, EventArgs e)
        {
            if (this.GetImageFromFile() == DialogResult.OK)
            {
                SetWizard(1);
            }
        }

        /// <summary>
        /// Loads the file and scales it to fit 640 wide (landscape) or 480 tall (portrait or
        /// square), keeping the aspect ratio with integer division. Example: 1600x1200 becomes 640
        /// x 1200*640/1600 = 640x480; 1200x1600 becomes 1200*480/1600 = 360 x 480; 1000x1000
        /// becomes 480x480. Like camera images, the result gets the 300 dpi of the saved file.
        /// </summary>
        private DialogResult GetImageFromFile()
        {
            DialogResult result = ofdOpenImageFile.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                Bitmap loaded = new Bitmap(ofdOpenImageFile.FileName);
                pbCapturedImage.Image = loaded;
                if (pbCapturedImage.Image.Width > pbCapturedImage.Image.Height)
                {
                    pbCapturedImage.Image = Methods.ResizeBitmap(
                        (Bitmap)pbCapturedImage.Image, 
                        640,
                        pbCapturedImage.Image.Height * 640 / pbCapturedImage.Image.Width);
                }
                else
                {
                    pbCapturedImage.Image = Methods.ResizeBitmap(
                        (Bitmap)pbCapturedImage.Image,
                        pbCapturedImage.Image.Width * 480 / pbCapturedImage.Image.Height,
                        480);
                }
                // The resized copy is independent of the file, so the file is released.
                loaded.Dispose();
                ((Bitmap)pbCapturedImage.Image).SetResolution(XDpi, YDpi);
            }

            return result;
        }

        private void pictureBox2_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Shows the detected camera type and which controls it supports. Setting Cancel stops the
        /// form from entering its built-in help mode.
        /// </summary>
        private void PictureWizard_HelpButtonClicked(object sender, CancelEventArgs e)
        {
            StringBuilder cap = new StringBuilder();

            if (m_noCameraAttached)
            {
                cap.AppendLine("No Camera Detected.");
            }
            else
            {
                string format = "{0}: {1}";
                cap.AppendLine(string.Format(format, "Camera Type", m_camera.GetCameraType()));
                cap.AppendLine(string.Format(format, "Brightness Control", m_brightnessSupported));
                cap.AppendLine(string.Format(format, "Contrast Control", m_contrastSupported));
                cap.AppendLine(string.Format(format, "Flash Control", m_flashSupported));
                cap.AppendLine(string.Format(format, "Zoom Control", m_zoomSupported));
            }

            HelpDialog help = new HelpDialog();
            help.DriverInfo = cap.ToString();
            help.ShowDialog();

            e.Cancel = true;
        }

        private void rbCard_CheckedChanged(object sender, EventArgs e)
        {
            ShowImagePreview();
        }

        private void rbFull_CheckedChanged(object sender, EventArgs e)
        {
            ShowImagePreview();
        }

        /// <summary>
        /// Card view shows the card image from the executable's folder and places the photo at
        /// 100x100 on top of it; the order of the BringToFront calls decides which one is drawn
        /// above the other. Full view stretches the photo over the panel's 333x283 preview area and
        /// hides the card.
        /// </summary>
        private void ShowImagePreview()
        {
            if (rbCard.Checked)
            {
                pbCroppedImage.SizeMode = PictureBoxSizeMode.StretchImage;
                pbCroppedImage.Location = new Point(173, 100);
                pbCroppedImage.Size = new Size(100, 100);
                string folderPath = Path.GetDirectoryName(Application.ExecutablePath);
                pbCard.Visible = true;
                pbCard.BringToFront();
                pbCard.SizeMode = PictureBoxSizeMode.StretchImage;
                pbCard.ImageLocation = folderPath + "\\VA_VIC_CardFace.jpg";
                pbCroppedImage.BringToFront();
            }
            else
            {
                pbCroppedImage.SizeMode = PictureBoxSizeMode.StretchImage;
                pbCroppedImage.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top);
                pbCroppedImage.Location = new Point(0, 0);
                pbCroppedImage.Size = new Size(333, 283);
                pbCroppedImage.BringToFront();
                if (pbCard.Visible)
                {
                    pbCard.Visible = false;
                    pbCard.SendToBack();
                }
            }
        }

        /// <summary>
        /// Saves a specific camera's full type name so TryAllCameras tries it first next time; for
        /// generic DirectShow or WIA cameras it saves an empty value. Types are compared by
        /// FullName.
        /// </summary>
        private void SetCameraSetting()
        {
            string fullName = m_camera.GetType().FullName;
            bool isGenericCam = false;
            foreach (Type t in arrGenericCamTypes)
            {
                if (fullName.Equals(t.FullName))
                {
                    isGenericCam = true;
                }
            }
            if (isGenericCam == false)
            {
                ConfigSettings.WriteSetting("CameraType", fullName);
            }
            else
            {
                ConfigSettings.WriteSetting("CameraType", "");
            }
        }

        
    }
}
