/*
 * Implements the camera operations on top of the Windows Image Acquisition automation library.
 * Initialize connects to the first camera or video device that WIA lists and looks among its
 * properties for the flash mode, digital zoom, exposure compensation and contrast settings; a
 * setting counts only when it is writable and offers a range or a list of values. TakePicture
 * runs the device's take-picture command and transfers the new item as a JPEG. WIA's automation
 * layer has no live preview, so Start shows nothing. Percentages are mapped onto a setting's range
 * or list, and the last percentage set is what the getters return.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PICSCapture.Helper;
using WIA;

namespace PICSCapture
{
    public class camWIA : CameraBase
    {
        #region Variables
        /// <summary>
        /// WIA property IDs of the camera settings this driver controls.
        /// </summary>
        const int WIA_DPC_EXPOSURE_COMP = 2053;
        const int WIA_DPC_FLASH_MODE = 2056;
        const int WIA_DPC_DIGITAL_ZOOM = 2078;
        const int WIA_DPC_CONTRAST = 2080;
        /// <summary>
        /// Flash mode values of WIA_DPC_FLASH_MODE; a value without a display name is not offered.
        /// </summary>
        const int FLASHMODE_AUTO = 1;
        const int FLASHMODE_OFF = 2;
        const int FLASHMODE_FILL = 3;
        const int FLASHMODE_REDEYE_AUTO = 4;
        const int FLASHMODE_REDEYE_FILL = 5;
        const int FLASHMODE_EXTERNALSYNC = 6;
        /// <summary>
        /// Percentage change applied by ZoomIn and ZoomOut.
        /// </summary>
        const UInt16 ZOOM_STEP = 20;

        Device m_device = null;
        Property m_flashProperty = null;
        Property m_zoomProperty = null;
        Property m_brightnessProperty = null;
        Property m_contrastProperty = null;
        string m_currentFlashSetting = "";
        UInt16 m_currentZoom = 0;
        UInt16 m_currentBrightness = 0;
        UInt16 m_currentContrast = 0;
        #endregion

        #region Interface Members
        public CameraType GetCameraType()
        {
            return CameraType.WIA;
        }

        public bool DeviceExists()
        {
            return FindDevice() != null;
        }

        /// <summary>
        /// Connects to the first camera or video device and finds its controllable settings.
        /// </summary>
        public void Initialize()
        {
            DeviceInfo info = FindDevice();
            if (info == null)
            {
                throw new Exception("No camera was found.");
            }
            m_device = info.Connect();
            m_flashProperty = FindSetting(WIA_DPC_FLASH_MODE);
            m_zoomProperty = FindSetting(WIA_DPC_DIGITAL_ZOOM);
            m_brightnessProperty = FindSetting(WIA_DPC_EXPOSURE_COMP);
            m_contrastProperty = FindSetting(WIA_DPC_CONTRAST);
        }

        /// <summary>
        /// WIA's automation layer offers no live video, so the picture box is left as it is; this
        /// also holds when no device was opened.
        /// </summary>
        public void Start(PictureBox picBox)
        {
        }

        /// <summary>
        /// Takes a picture with the device's own command, transfers the new item as a JPEG and
        /// returns it scaled to 640 x 480.
        /// </summary>
        public Bitmap TakePicture()
        {
            CheckOpened();
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                Item item = m_device.ExecuteCommand(CommandID.wiaCommandTakePicture);
                if (item == null)
                {
                    throw new Exception("No picture was acquired.");
                }
                ImageFile image = (ImageFile)item.Transfer(FormatID.wiaFormatJPEG);
                byte[] data = (byte[])image.FileData.get_BinaryData();
                using (MemoryStream stream = new MemoryStream(data))
                using (Bitmap taken = new Bitmap(stream))
                {
                    return Methods.ResizeBitmap(taken, 640, 480);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Drops the connection; it does nothing when the device was never opened.
        /// </summary>
        public void Stop()
        {
            m_device = null;
            m_flashProperty = m_zoomProperty = m_brightnessProperty = m_contrastProperty = null;
        }

        /// <summary>
        /// Lists the display names of the flash modes the device offers, in the device's order.
        /// </summary>
        public StringCollection GetFlashOptions()
        {
            CheckOpened();
            StringCollection retval = new StringCollection();
            if (m_flashProperty != null)
            {
                foreach (int mode in SettingValues(m_flashProperty))
                {
                    string name = FlashOptionToString(mode);
                    if (name.Length > 0)
                    {
                        retval.Add(name);
                    }
                }
            }
            return retval;
        }

        public string GetCurrentFlashOption()
        {
            CheckOpened();
            return m_currentFlashSetting;
        }

        public bool GetCapability(CameraCapabilities camCaps)
        {
            CheckOpened();
            switch (camCaps)
            {
                case CameraCapabilities.Flash:
                    return GetFlashOptions().Count > 0;
                case CameraCapabilities.Zoom:
                    return m_zoomProperty != null;
                case CameraCapabilities.Brightness:
                    return m_brightnessProperty != null;
                case CameraCapabilities.Contrast:
                    return m_contrastProperty != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends the flash mode whose display name matches exactly; other names are refused.
        /// </summary>
        public void SetFlashOption(string flashOption)
        {
            CheckOpened();
            foreach (int mode in SettingValues(RequireSetting(m_flashProperty, "flash")))
            {
                if (FlashOptionToString(mode) == flashOption)
                {
                    object value = mode;
                    m_flashProperty.set_Value(ref value);
                    m_currentFlashSetting = flashOption;
                    return;
                }
            }
            throw new Exception("Unable to change flash setting.");
        }

        public void ZoomIn()
        {
            SetZoom((UInt16)Math.Min(100, m_currentZoom + ZOOM_STEP));
        }

        public void ZoomOut()
        {
            SetZoom((UInt16)Math.Max(0, m_currentZoom - ZOOM_STEP));
        }

        public void SetZoom(UInt16 zoomPercentage)
        {
            CheckOpened();
            SetPercentage(RequireSetting(m_zoomProperty, "zoom"), zoomPercentage);
            m_currentZoom = zoomPercentage;
        }

        public UInt16 GetCurrentZoom()
        {
            return m_currentZoom;
        }

        public void SetBrightness(UInt16 brightnessPercent)
        {
            CheckOpened();
            SetPercentage(RequireSetting(m_brightnessProperty, "brightness"), brightnessPercent);
            m_currentBrightness = brightnessPercent;
        }

        public UInt16 GetCurrentBrightness()
        {
            return m_currentBrightness;
        }

        public void SetContrast(UInt16 contrastPercent)
        {
            CheckOpened();
            SetPercentage(RequireSetting(m_contrastProperty, "contrast"), contrastPercent);
            m_currentContrast = contrastPercent;
        }

        public UInt16 GetCurrentContrast()
        {
            return m_currentContrast;
        }

        public void ShowPropertiesDialog()
        {
            throw new Exception("Not implemented.");
        }
        #endregion

        #region Private Members
        /// <summary>
        /// The first device WIA lists as a camera or a video device, or null.
        /// </summary>
        private static DeviceInfo FindDevice()
        {
            foreach (DeviceInfo info in new DeviceManager().DeviceInfos)
            {
                if (info.Type == WiaDeviceType.CameraDeviceType || info.Type == WiaDeviceType.VideoDeviceType)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// The device property with the given ID when it can be written and offers a range or a
        /// list of values; otherwise null, meaning the setting cannot be controlled.
        /// </summary>
        private Property FindSetting(int propertyID)
        {
            foreach (Property p in m_device.Properties)
            {
                if (p.PropertyID == propertyID && !p.IsReadOnly &&
                    (p.SubType == WiaSubType.RangeSubType || p.SubType == WiaSubType.ListSubType))
                {
                    return p;
                }
            }
            return null;
        }

        private static List<int> SettingValues(Property p)
        {
            List<int> values = new List<int>();
            if (p.SubType == WiaSubType.ListSubType)
            {
                foreach (object v in p.SubTypeValues)
                {
                    values.Add(Convert.ToInt32(v));
                }
            }
            return values;
        }

        /// <summary>
        /// Maps 0 to 100 percent onto the setting: over a range from its minimum to its maximum,
        /// rounded down to a whole step, and over a list from its first value to its last.
        /// Example: a range of -2000 to 2000 in steps of 500 at 60 percent gives 0.
        /// </summary>
        private static void SetPercentage(Property p, UInt16 percent)
        {
            if (percent > 100)
            {
                throw new Exception("Invalid percentage.");
            }
            int value;
            if (p.SubType == WiaSubType.RangeSubType)
            {
                int step = Math.Max(1, p.SubTypeStep);
                value = p.SubTypeMin + (p.SubTypeMax - p.SubTypeMin) * percent / 100 / step * step;
            }
            else
            {
                List<int> values = SettingValues(p);
                value = values[(values.Count - 1) * percent / 100];
            }
            object v = value;
            p.set_Value(ref v);
        }

        private static Property RequireSetting(Property p, string name)
        {
            if (p == null)
            {
                throw new Exception("The camera has no " + name + " control.");
            }
            return p;
        }

        private void CheckOpened()
        {
            if (m_device == null)
            {
                throw new Exception("The camera interface is not started.");
            }
        }

        /// <summary>
        /// Display names shared with the Canon drivers, so a saved flash setting carries over.
        /// </summary>
        private static string FlashOptionToString(int mode)
        {
            switch (mode)
            {
                case FLASHMODE_AUTO:
                    return "Auto";
                case FLASHMODE_OFF:
                    return "Off";
                case FLASHMODE_FILL:
                    return "On";
                case FLASHMODE_REDEYE_AUTO:
                    return "Auto (Red Eye)";
                case FLASHMODE_REDEYE_FILL:
                    return "On (Red Eye)";
                case FLASHMODE_EXTERNALSYNC:
                    return "External Sync";
                default:
                    return "";
            }
        }
        #endregion
    }
}
