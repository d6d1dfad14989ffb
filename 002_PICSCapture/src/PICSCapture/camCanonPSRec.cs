/*
 * Implements the camera operations on top of Canon's PowerShot Remote Capture SDK (PRSDK.dll).
 * Initialize starts the SDK, makes a camera object for the first listed camera, registers the
 * event callback, connects, enters release control with full images sent to the PC, and reads
 * the descriptions of the flash, zoom, exposure compensation and contrast properties; a property
 * counts as controllable only when the camera describes it as settable. Start streams the JPEG
 * viewfinder frames, posted onto the PictureBox's thread. TakePicture releases the shutter, takes
 * the object handle from the full-view-released event that the SDK raises during the release, and
 * downloads that image into memory while a Progress dialog shows how far it got. Stop, and every
 * failure through ThrowCameraException, leaves release control, disconnects and finishes the SDK.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PICSCapture
{
    public class camCanonPSRec : CameraBase
    {
        #region Variables
        /// <summary>
        /// Device property codes, event code and transfer mode bit of the PS-ReC SDK.
        /// </summary>
        const UInt16 prPTP_DEV_PROP_STROBE_SETTING = 0xD00A;
        const UInt16 prPTP_DEV_PROP_CONTRAST = 0xD017;
        const UInt16 prPTP_DEV_PROP_EXPOSURE_COMP = 0xD01F;
        const UInt16 prPTP_DEV_PROP_CAPTURE_TRANSFER_MODE = 0xD029;
        const UInt16 prPTP_DEV_PROP_ZOOM_POS = 0xD02A;
        const UInt16 prPTP_FULL_VIEW_RELEASED = 0xC008;
        const UInt16 prPTP_FULL_IMAGE_TO_PC = 0x0002;
        const Int32 prMSG_DATA = 0x0002;
        /// <summary>
        /// Form flags of a device property description: a range (minimum, maximum, step) or an
        /// enumeration (count, values).
        /// </summary>
        const byte FORM_RANGE = 0x01;
        const byte FORM_ENUM = 0x02;
        /// <summary>
        /// Size of one packed prDeviceInfoTable; the device list is its 32-bit count followed by
        /// the tables, and room is made for ten cameras.
        /// </summary>
        const int DEVICE_INFO_SIZE = 1106;
        const int MAX_DEVICES = 10;
        const int PROP_DESC_SIZE = 1024;
        const UInt32 TRANSFER_SIZE = 0x10000;
        /// <summary>
        /// Strobe setting values; the display strings are the ones camCanonCD uses, so a saved
        /// flash setting carries over between the two Canon drivers.
        /// </summary>
        const UInt32 prFLASH_OFF = 0;
        const UInt32 prFLASH_AUTO = 1;
        const UInt32 prFLASH_ON = 2;
        const UInt32 prFLASH_RED_EYE = 3;
        const UInt32 prFLASH_SLOW_SYNC = 4;
        const UInt32 prFLASH_AUTO_RED_EYE = 5;
        const UInt32 prFLASH_ON_RED_EYE = 6;

        /// <summary>
        /// One parsed device property description; Values holds an enumeration's values in the
        /// camera's order, and Min, Max and Step a range.
        /// </summary>
        class PropDesc
        {
            public int Size;
            public byte Form;
            public List<UInt32> Values = new List<UInt32>();
            public UInt32 Min;
            public UInt32 Max;
            public UInt32 Step;
        }

        UInt32 m_cameraHandle = 0;
        bool m_sdkStarted = false;
        bool m_connected = false;
        bool m_releaseControl = false;
        bool m_viewfinderOn = false;
        bool m_isOpened = false;
        private bool m_disableViewfinder = false;
        PictureBox m_picture = null;
        Progress m_progressDlg = null;
        /// <summary>
        /// Set by the event callback when the camera reports the released image during
        /// PR_RC_Release; zero means no image.
        /// </summary>
        UInt32 m_releasedObject = 0;
        MemoryStream m_releasedData = null;
        PropDesc m_flash = null;
        PropDesc m_zoom = null;
        PropDesc m_brightness = null;
        PropDesc m_contrast = null;
        string m_currentFlashSetting = "";
        UInt16 m_currentZoom = 0;
        UInt16 m_currentBrightness = 0;
        UInt16 m_currentContrast = 0;

        delegate UInt32 prSetEventCB(UInt32 CameraHandle, UInt32 Context, IntPtr pEventData);
        delegate UInt32 prGetFileDataCB(UInt32 CameraHandle, UInt32 ObjectHandle, UInt32 Context, IntPtr pProgress);
        delegate UInt32 prViewFinderCB(UInt32 CameraHandle, UInt32 Context, UInt32 Size, IntPtr pVFData);
        delegate void UpdateUIHandler(byte[] frame);
        /// <summary>
        /// Kept in fields so the delegates stay reachable while the SDK holds their function
        /// pointers.
        /// </summary>
        prSetEventCB m_eventCallback = null;
        prGetFileDataCB m_fileDataCallback = null;
        prViewFinderCB m_viewfinderCallback = null;
        #endregion

        #region External Declarations
        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_StartSDK();

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_FinishSDK();

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_GetDeviceList(ref UInt32 pBufferSize, IntPtr pDeviceList);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_CreateCameraObject(IntPtr pDeviceInfo, ref UInt32 pCameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_DestroyCameraObject(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_ConnectCamera(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_DisconnectCamera(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_SetEventCallBack(UInt32 CameraHandle, UInt32 Context, prSetEventCB pSetEventCB);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_ClearEventCallBack(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_InitiateReleaseControl(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_TerminateReleaseControl(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_RC_Release(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_RC_GetReleasedData(UInt32 CameraHandle, UInt32 ObjectHandle, UInt16 EventCode,
            UInt32 TransSize, UInt32 Context, prGetFileDataCB pGetFileDataCB);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_RC_StartViewFinder(UInt32 CameraHandle, UInt32 Context, prViewFinderCB pViewFinderCB);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_RC_TermViewFinder(UInt32 CameraHandle);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_GetDevicePropDesc(UInt32 CameraHandle, UInt16 DevicePropCode, ref UInt32 pBufferSize, IntPtr pDevicePropDesc);

        [DllImport("PRSDK.dll")]
        static extern UInt32 PR_SetDevicePropValue(UInt32 CameraHandle, UInt16 DevicePropCode, UInt32 DataSize, IntPtr pDeviceProperty);
        #endregion

        #region Constructor
        public camCanonPSRec()
        {
            m_eventCallback = new prSetEventCB(eventCallback);
            m_fileDataCallback = new prGetFileDataCB(fileDataCallback);
            m_viewfinderCallback = new prViewFinderCB(viewFinderCallback);
        }
        #endregion

        #region Interface Members
        public CameraType GetCameraType()
        {
            return CameraType.CanonPSRec;
        }

        /// <summary>
        /// Starts and finishes the SDK on its own and opens nothing; true when the device list
        /// names at least one camera.
        /// </summary>
        public bool DeviceExists()
        {
            bool retval = false;
            if (PR_StartSDK() == 0)
            {
                IntPtr list = GetDeviceList();
                if (list != IntPtr.Zero)
                {
                    retval = Marshal.ReadInt32(list) > 0;
                    Marshal.FreeHGlobal(list);
                }
                PR_FinishSDK();
            }
            return retval;
        }

        public void Initialize()
        {
            if (PR_StartSDK() != 0)
            {
                throw new Exception("Unable to start PS-ReC SDK.");
            }
            m_sdkStarted = true;

            IntPtr list = GetDeviceList();
            if (list == IntPtr.Zero)
            {
                ThrowCameraException("Unable to get camera list.");
            }
            if (Marshal.ReadInt32(list) == 0)
            {
                Marshal.FreeHGlobal(list);
                ThrowCameraException("No camera was found.");
            }
            // The first camera's table follows the 32-bit count.
            UInt32 result = PR_CreateCameraObject(new IntPtr(list.ToInt64() + 4), ref m_cameraHandle);
            Marshal.FreeHGlobal(list);
            if (result != 0)
            {
                ThrowCameraException("Unable to open camera.");
            }
            if (PR_SetEventCallBack(m_cameraHandle, 0, m_eventCallback) != 0)
            {
                ThrowCameraException("Unable to register camera events.");
            }
            if (PR_ConnectCamera(m_cameraHandle) != 0)
            {
                ThrowCameraException("Unable to connect camera.");
            }
            m_connected = true;
            if (PR_InitiateReleaseControl(m_cameraHandle) != 0)
            {
                ThrowCameraException("Unable to enter remote release mode.");
            }
            m_releaseControl = true;
            if (!WritePropValue(prPTP_DEV_PROP_CAPTURE_TRANSFER_MODE, 2, prPTP_FULL_IMAGE_TO_PC))
            {
                ThrowCameraException("Can't set the release mode type.");
            }

            m_flash = ReadPropDesc(prPTP_DEV_PROP_STROBE_SETTING, FORM_ENUM);
            m_zoom = ReadPropDesc(prPTP_DEV_PROP_ZOOM_POS, FORM_RANGE);
            m_brightness = ReadPropDesc(prPTP_DEV_PROP_EXPOSURE_COMP, FORM_ENUM);
            m_contrast = ReadPropDesc(prPTP_DEV_PROP_CONTRAST, FORM_ENUM);
            if (m_contrast != null)
            {
                // The values are signed, so sorting them as such puts low contrast first.
                m_contrast.Values.Sort((a, b) => SignExtend(a, m_contrast.Size).CompareTo(SignExtend(b, m_contrast.Size)));
            }
            m_isOpened = true;
        }

        public void Start(PictureBox pictBox)
        {
            if (!m_isOpened)
            {
                throw new Exception("Camera is not opened.");
            }
            m_picture = pictBox;
            if (PR_RC_StartViewFinder(m_cameraHandle, 0, m_viewfinderCallback) != 0)
            {
                ThrowCameraException("Can't start view finder.");
            }
            m_viewfinderOn = true;
        }

        /// <summary>
        /// Releases the shutter and downloads the released image into memory, showing progress;
        /// returns it scaled to 640 x 480.
        /// </summary>
        public Bitmap TakePicture()
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");

            m_disableViewfinder = true;
            m_progressDlg = new Progress("Taking picture...");
            m_progressDlg.ProgressBarCtrl.Minimum = 0;
            m_progressDlg.ProgressBarCtrl.Maximum = 100;
            m_progressDlg.Show();
            m_progressDlg.Refresh();
            try
            {
                m_releasedObject = 0;
                if (PR_RC_Release(m_cameraHandle) != 0)
                {
                    ThrowCameraException("Shutter release failed.");
                }
                if (m_releasedObject == 0)
                {
                    ThrowCameraException("No picture was acquired.");
                }
                m_progressDlg.LabelText = "Loading image 1...";
                m_progressDlg.Refresh();
                m_releasedData = new MemoryStream();
                if (PR_RC_GetReleasedData(m_cameraHandle, m_releasedObject, prPTP_FULL_VIEW_RELEASED,
                        TRANSFER_SIZE, 0, m_fileDataCallback) != 0)
                {
                    ThrowCameraException("Unable to load image 1.");
                }
                using (Bitmap released = new Bitmap(m_releasedData))
                {
                    return Helper.Methods.ResizeBitmap(released, 640, 480);
                }
            }
            finally
            {
                m_progressDlg.Hide();
                m_progressDlg.Dispose();
                m_progressDlg = null;
                if (m_releasedData != null)
                {
                    m_releasedData.Dispose();
                    m_releasedData = null;
                }
                m_disableViewfinder = false;
            }
        }

        /// <summary>
        /// Does nothing when the camera was never opened.
        /// </summary>
        public void Stop()
        {
            if (m_isOpened)
            {
                CloseCamera();
            }
        }

        public StringCollection GetFlashOptions()
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            StringCollection retval = new StringCollection();
            if (m_flash != null)
            {
                foreach (UInt32 mode in m_flash.Values)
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
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            return m_currentFlashSetting;
        }

        public bool GetCapability(CameraCapabilities camCaps)
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            switch (camCaps)
            {
                case CameraCapabilities.Flash:
                    return GetFlashOptions().Count > 0;
                case CameraCapabilities.Zoom:
                    return m_zoom != null && m_zoom.Max > m_zoom.Min;
                case CameraCapabilities.Brightness:
                    return m_brightness != null && m_brightness.Values.Count > 0;
                case CameraCapabilities.Contrast:
                    return m_contrast != null && m_contrast.Values.Count > 0;
                default:
                    return false;
            }
        }

        public void SetFlashOption(string flashOption)
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            if (m_flash != null)
            {
                foreach (UInt32 mode in m_flash.Values)
                {
                    if (FlashOptionToString(mode) == flashOption)
                    {
                        SetProperty(prPTP_DEV_PROP_STROBE_SETTING, m_flash, mode, "Unable to change flash setting.");
                        m_currentFlashSetting = flashOption;
                        return;
                    }
                }
            }
            throw new Exception("Unable to change flash setting.");
        }

        /// <summary>
        /// Maps the percentage onto the zoom range, rounded down to a whole step.
        /// </summary>
        public void SetZoom(UInt16 zoomPercentage)
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            if (m_zoom == null)
                throw new Exception("The camera has no zoom control.");
            if (zoomPercentage > 100)
                zoomPercentage = 100;
            UInt32 step = Math.Max(1u, m_zoom.Step);
            UInt32 position = m_zoom.Min + (m_zoom.Max - m_zoom.Min) * zoomPercentage / 100 / step * step;
            SetProperty(prPTP_DEV_PROP_ZOOM_POS, m_zoom, position, "Unable to change zoom.");
            m_currentZoom = zoomPercentage;
        }

        /// <summary>
        /// ZoomIn and ZoomOut move a fifth of the range, as camCanonCD does.
        /// </summary>
        public void ZoomIn()
        {
            SetZoom((UInt16)Math.Min(100, m_currentZoom + 20));
        }

        public void ZoomOut()
        {
            SetZoom((UInt16)Math.Max(0, m_currentZoom - 20));
        }

        public UInt16 GetCurrentZoom()
        {
            return m_currentZoom;
        }

        /// <summary>
        /// The camera lists exposure compensation from the brightest value down, so higher
        /// percentages pick earlier entries, as in camCanonCD: with seven entries 0 percent gives
        /// index 6 and 100 gives index 0.
        /// </summary>
        public void SetBrightness(UInt16 brightnessPercent)
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            if (m_brightness == null || m_brightness.Values.Count == 0)
                throw new Exception("The camera has no brightness control.");
            int item = m_brightness.Values.Count - brightnessPercent * m_brightness.Values.Count / 100 - 1;
            if (item < 0)
            {
                item = 0;
            }
            SetProperty(prPTP_DEV_PROP_EXPOSURE_COMP, m_brightness, m_brightness.Values[item], "Unable to change brightness.");
            m_currentBrightness = brightnessPercent;
        }

        public UInt16 GetCurrentBrightness()
        {
            return m_currentBrightness;
        }

        /// <summary>
        /// Picks from the contrast values sorted from low to high: 0 percent is the lowest and 100
        /// the highest.
        /// </summary>
        public void SetContrast(UInt16 contrastPercent)
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");
            if (m_contrast == null || m_contrast.Values.Count == 0)
                throw new Exception("The camera has no contrast control.");
            if (contrastPercent > 100)
                contrastPercent = 100;
            UInt32 value = m_contrast.Values[(m_contrast.Values.Count - 1) * contrastPercent / 100];
            SetProperty(prPTP_DEV_PROP_CONTRAST, m_contrast, value, "Unable to change contrast.");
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
        /// Returns an unmanaged copy of the device list, which the caller frees, or IntPtr.Zero
        /// when the SDK refuses.
        /// </summary>
        private static IntPtr GetDeviceList()
        {
            UInt32 size = (UInt32)(4 + DEVICE_INFO_SIZE * MAX_DEVICES);
            IntPtr list = Marshal.AllocHGlobal((int)size);
            if (PR_GetDeviceList(ref size, list) != 0)
            {
                Marshal.FreeHGlobal(list);
                return IntPtr.Zero;
            }
            return list;
        }

        /// <summary>
        /// Reads a property description laid out as code, data type, get/set flag, factory default,
        /// current value, form flag and form. Returns null when the camera does not describe the
        /// property, cannot set it, or describes it in another form than expected.
        /// </summary>
        private PropDesc ReadPropDesc(UInt16 code, byte form)
        {
            UInt32 size = PROP_DESC_SIZE;
            IntPtr buf = Marshal.AllocHGlobal(PROP_DESC_SIZE);
            try
            {
                if (PR_GetDevicePropDesc(m_cameraHandle, code, ref size, buf) != 0 ||
                    (UInt16)Marshal.ReadInt16(buf, 0) != code || Marshal.ReadByte(buf, 4) != 1)
                {
                    return null;
                }
                // Data types 1 and 2 are 8-bit, 3 and 4 16-bit, 5 and 6 32-bit; others are not
                // used for these settings.
                UInt16 dataType = (UInt16)Marshal.ReadInt16(buf, 2);
                if (dataType < 1 || dataType > 6)
                {
                    return null;
                }
                PropDesc desc = new PropDesc();
                desc.Size = 1 << ((dataType - 1) / 2);
                int offset = 5 + 2 * desc.Size;
                desc.Form = Marshal.ReadByte(buf, offset++);
                if (desc.Form != form)
                {
                    return null;
                }
                if (form == FORM_RANGE)
                {
                    desc.Min = ReadValue(buf, offset, desc.Size);
                    desc.Max = ReadValue(buf, offset + desc.Size, desc.Size);
                    desc.Step = ReadValue(buf, offset + 2 * desc.Size, desc.Size);
                }
                else
                {
                    int count = (UInt16)Marshal.ReadInt16(buf, offset);
                    for (int i = 0; i < count; i++)
                    {
                        desc.Values.Add(ReadValue(buf, offset + 2 + i * desc.Size, desc.Size));
                    }
                }
                return desc;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        private static UInt32 ReadValue(IntPtr buf, int offset, int size)
        {
            UInt32 value = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                value = value * 256 + Marshal.ReadByte(buf, offset + i);
            }
            return value;
        }

        private static Int32 SignExtend(UInt32 value, int size)
        {
            int shift = 32 - 8 * size;
            return ((Int32)(value << shift)) >> shift;
        }

        private bool WritePropValue(UInt16 code, int size, UInt32 value)
        {
            IntPtr buf = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(buf, i, (byte)(value >> (8 * i)));
            }
            bool ok = PR_SetDevicePropValue(m_cameraHandle, code, (UInt32)size, buf) == 0;
            Marshal.FreeHGlobal(buf);
            return ok;
        }

        /// <summary>
        /// Writes a property while the viewfinder is held back; a refusal throws without closing
        /// the camera.
        /// </summary>
        private void SetProperty(UInt16 code, PropDesc desc, UInt32 value, string errorMessage)
        {
            m_disableViewfinder = true;
            bool ok = WritePropValue(code, desc.Size, value);
            m_disableViewfinder = false;
            if (!ok)
            {
                throw new Exception(errorMessage);
            }
        }

        private static string FlashOptionToString(UInt32 flashOption)
        {
            switch (flashOption)
            {
                case prFLASH_OFF:
                    return "Off";
                case prFLASH_AUTO:
                    return "Auto";
                case prFLASH_ON:
                    return "On";
                case prFLASH_RED_EYE:
                    return "Red Eye";
                case prFLASH_SLOW_SYNC:
                    return "Slow Sync.";
                case prFLASH_AUTO_RED_EYE:
                    return "Auto (Red Eye)";
                case prFLASH_ON_RED_EYE:
                    return "On (Red Eye)";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Called by the SDK with each camera event; the event container holds its code at offset
        /// 6 and its first parameter, the object handle, at offset 12.
        /// </summary>
        private UInt32 eventCallback(UInt32 cameraHandle, UInt32 context, IntPtr eventData)
        {
            if ((UInt16)Marshal.ReadInt16(eventData, 6) == prPTP_FULL_VIEW_RELEASED)
            {
                m_releasedObject = (UInt32)Marshal.ReadInt32(eventData, 12);
            }
            return 0;
        }

        /// <summary>
        /// Called by the SDK for each piece of the released image. The packed prProgress holds
        /// the message at offset 0, the percentage at 8, the data's offset at 12, its length at
        /// 16 and the data pointer at 28.
        /// </summary>
        private UInt32 fileDataCallback(UInt32 cameraHandle, UInt32 objectHandle, UInt32 context, IntPtr progress)
        {
            if (Marshal.ReadInt32(progress, 0) == prMSG_DATA && m_releasedData != null)
            {
                int length = Marshal.ReadInt32(progress, 16);
                byte[] data = new byte[length];
                Marshal.Copy(Marshal.ReadIntPtr(progress, 28), data, 0, length);
                m_releasedData.Position = (UInt32)Marshal.ReadInt32(progress, 12);
                m_releasedData.Write(data, 0, length);
                int percent = Marshal.ReadInt32(progress, 8);
                if (m_progressDlg != null && percent >= 0 && percent <= 100)
                {
                    m_progressDlg.ProgressBarCtrl.Value = percent;
                    m_progressDlg.Refresh();
                }
            }
            return 0;
        }

        /// <summary>
        /// Called by the SDK for each viewfinder frame, a JPEG image. The data is copied at once,
        /// because the SDK's buffer is only valid during the call, and drawn on the picture box's
        /// thread.
        /// </summary>
        private UInt32 viewFinderCallback(UInt32 cameraHandle, UInt32 context, UInt32 size, IntPtr data)
        {
            if (m_picture != null && !m_disableViewfinder && size > 0)
            {
                byte[] frame = new byte[size];
                Marshal.Copy(data, frame, 0, (int)size);
                m_picture.BeginInvoke(new UpdateUIHandler(UpdateUI), new object[] { frame });
            }
            return 0;
        }

        private void UpdateUI(byte[] frame)
        {
            if (!m_disableViewfinder)
            {
                try
                {
                    using (m_picture.Image)
                    {
                        using (MemoryStream stream = new MemoryStream(frame))
                        using (Bitmap decoded = new Bitmap(stream))
                        {
                            m_picture.Image = new Bitmap(decoded);
                        }
                    }
                    m_picture.Refresh();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Undoes whatever Initialize and Start reached, in reverse order.
        /// </summary>
        private void CloseCamera()
        {
            m_disableViewfinder = true;
            if (m_viewfinderOn)
                PR_RC_TermViewFinder(m_cameraHandle);
            if (m_releaseControl)
                PR_TerminateReleaseControl(m_cameraHandle);
            if (m_cameraHandle != 0)
                PR_ClearEventCallBack(m_cameraHandle);
            if (m_connected)
                PR_DisconnectCamera(m_cameraHandle);
            if (m_cameraHandle != 0)
                PR_DestroyCameraObject(m_cameraHandle);
            if (m_sdkStarted)
                PR_FinishSDK();
            m_viewfinderOn = m_releaseControl = m_connected = m_sdkStarted = m_isOpened = false;
            m_cameraHandle = 0;
            m_picture = null;
            m_disableViewfinder = false;
        }

        /// <summary>
        /// Common failure exit: closes the camera before throwing, so callers need no cleanup.
        /// </summary>
        private void ThrowCameraException(string errorMessage)
        {
            CloseCamera();
            throw new Exception(errorMessage);
        }
        #endregion
    }
}
