/*
 * Implements the camera operations of the capture application on top of the CDSDK.dll native
 * library. Initialize starts the SDK, opens the first enumerated device, and probes its memory
 * card, remote release support, zoom range, contrast setting and exposure compensation values,
 * then enters release control. Start then streams viewfinder frames through a native callback that
 * is posted onto the PictureBox's thread. The flash, zoom, brightness and contrast setters and
 * TakePicture raise m_disableViewfinder while they issue camera commands, so frames are not
 * painted meanwhile. Stop tears down the viewfinder, release control, source and SDK in that
 * order, and every failure goes through ThrowCameraException, which unlocks and closes the open
 * source before throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace PICSCapture
{
    /// <summary>
    /// All state lives in instance fields shared between the caller's methods and the SDK's
    /// viewfinder and progress callbacks; one instance holds at most one opened source handle.
    /// </summary>
    public class camCanonCD : CameraBase
    {
        #region Variables
        /// <summary>
        /// Native flash mode codes; StringToFlashSetting and FlashOptionToString translate between
        /// these and the display strings below, and cdFLASH_MODE_NA is what an unrecognised display
        /// string becomes.
        /// </summary>
        const UInt16 cdFLASH_MODE_OFF = 0;
        const UInt16 cdFLASH_MODE_AUTO = 1;
        const UInt16 cdFLASH_MODE_ON = 2;
        const UInt16 cdFLASH_MODE_RED_EYE = 3;
        const UInt16 cdFLASH_MODE_SLOW_SYNC = 4;
        const UInt16 cdFLASH_MODE_AUTO_PLUS_RED_EYE = 5;
        const UInt16 cdFLASH_MODE_ON_PLUS_RED_EYE = 6;
        const UInt16 cdFLASH_MODE_NA = 0xff;
        /// <summary>
        /// Bit in the release control capability word; when it is set, TakePicture terminates the
        /// viewfinder before releasing the shutter.
        /// </summary>
        const UInt32 cdRELEASE_CONTROL_CAP_ABORT_VIEWFINDER = 0x00000008;
        const UInt16 cdREL_KIND_PICT_TO_PC = 2;
        const UInt32 cdDEVICE_PROP_RELEASE_CONTROL_CAP = 0x00000008;
        const UInt32 cdDEVICE_PROP_MODEL_NAME = 0x00000002;
        /// <summary>
        /// Bit that Initialize requires in the capability word; without it opening fails.
        /// </summary>
        const UInt32 cdRELEASE_CONTROL_CAP_SUPPORT = 0x40000000;
        const UInt32 cdPROG_REPORT_PERIODICALLY = 3;
        const UInt16 cdCOMP_NA = 0xff;
        const UInt32 cdMEMTYPE_FILE = 0;
        /// <summary>
        /// Display names returned by GetFlashOptions and accepted by SetFlashOption; a switch on
        /// strings compares them exactly, so case and punctuation must match.
        /// </summary>
        const string FLASH_MODE_OFF = "Off";
        const string FLASH_MODE_AUTO = "Auto";
        const string FLASH_MODE_ON = "On";
        const string FLASH_MODE_REDEYE = "Red Eye";
        const string FLASH_MODE_SLOW_SYNC = "Slow Sync.";
        const string FLASH_MODE_AUTO_REDEYE = "Auto (Red Eye)";
        const string FLASH_MODE_ON_REDEYE = "On (Red Eye)";
        const UInt32 cdATTRIB_READ = 0x00000001;
        const UInt32 cdATTRIB_WRITE = 0x00000002;
        const UInt32 cdATTRIB_READ_WRITE = 0x00000003;
        const UInt32 cdATTRIB_HIDDEN = 0x00000010;
        const UInt32 cdATTRIB_ARCHIVE = 0x00000020;
        const UInt32 cdATTRIB_SYSTEM = 0x00000040;
        const UInt16 cdSHOOTING_MODE_AUTO = 0;
        const UInt32 cdREL_SET_AF_MODE = 0x00000007;
        /// <summary>
        /// Release camera setting ID for contrast; IsContrastSupported looks for it with write
        /// access, and SetContrast writes one of the three byte values below to it.
        /// </summary>
        const UInt32 cdREL_SET_CONTRAST = 0x08000008;
        const byte cdREL_VAL_CONTRAST_LOW = 255;
        const byte cdREL_VAL_CONTRAST_NORMAL = 0;
        const byte cdREL_VAL_CONTRAST_HIGH = 1;
        const byte cdREL_VAL_CONTRAST_INVALID = 127;
        /// <summary>
        /// Filled by CDEnumDeviceNext in Initialize and passed back by reference to CDOpenSource.
        /// </summary>
        cdSourceInfo m_sourceInfo;
        Progress m_progressDlg = null;
        /// <summary>
        /// Native source handle; zero means no source has been opened, which ThrowCameraException
        /// and Stop check before calling the close functions.
        /// </summary>
        UInt32 m_sourceHandle = 0;
        bool m_hasMemoryCard;
        string m_currentFlashSetting = "";
        bool m_cameraTypeEOS = false;
        /// <summary>
        /// Capability bits read once in Initialize and consulted again in TakePicture.
        /// </summary>
        UInt32 m_releaseControlCaps = 0;
        /// <summary>
        /// Set by Start; the viewfinder callback posts frames only while this is non-null, and
        /// UpdateUI draws into it.
        /// </summary>
        System.Windows.Forms.PictureBox m_picture = null;
        delegate uint ViewFinderCallbackDelegate(IntPtr buffer, UInt32 size, UInt32 format, UInt32 context);
        /// <summary>
        /// Held in a field so the delegate stays reachable while native code keeps its function
        /// pointer; if the garbage collector reclaimed it, the SDK would call into freed memory.
        /// </summary>
        ViewFinderCallbackDelegate m_viewfinderCallback = null;
        delegate uint
            cdProgressCallbackFunction(
            UInt32 ProgressPercent,
            UInt32 Status,
            UInt32 Context);

        /// <summary>
        /// Kept in a field for the same reason as m_viewfinderCallback, since CDRelease and
        /// CDGetReleasedData call back through it during a capture.
        /// </summary>
        cdProgressCallbackFunction m_progressCallback = null;
        /// <summary>
        /// Set true only at the end of a successful Initialize; most public operations check it
        /// first.
        /// </summary>
        bool m_isOpened = false;
        delegate void UpdateUIHandler(byte[] frame, UInt32 size);
        /// <summary>
        /// Zoom position range reported by the SDK; zero means zoom is unavailable, which
        /// GetCapability and GetCurrentZoom both rely on.
        /// </summary>
        UInt32 m_maxZoomValue = 0;
        /// <summary>
        /// Position change applied by ZoomIn and ZoomOut, computed in Initialize as roughly a fifth
        /// of the range.
        /// </summary>
        UInt16 m_zoomStepSize = 0;
        UInt16 m_currentZoomValue = 0;
        /// <summary>
        /// Exposure compensation codes, in the order the SDK enumerated them; SetBrightness picks
        /// from it by reversed index.
        /// </summary>
        System.Collections.Generic.List<UInt16> m_brightness;
        UInt16 m_currentBrightness = 0;
        bool m_contrastSupported = false;
        UInt16 m_currentContrast = 0;
        /// <summary>
        /// Raised while a method is issuing camera commands; UpdateUI drops any viewfinder frame
        /// that arrives while it is set, and each setter lowers it again before returning normally.
        /// </summary>
        private bool m_disableViewfinder = false;

        /// <summary>
        /// Version block passed to CDStartSDK; chVersion is an inline fixed buffer of 32
        /// characters, marshalled as ANSI, which is the default structure character set.
        /// </summary>
        struct
            cdVersionInfo
        {
            public UInt16 Size;
            public UInt16 MajorVersion;
            public UInt16 MinorVersion;
            public UInt16 ReleaseVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string chVersion;
        }
     
   public struct
            cdVolumeInfo
        {
            public UInt16 HWtype;
            public UInt16 isRemoveable;
            public UInt64 TotalSpace;
            public UInt64 FreeSpace;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Name;
        }

	public struct
            cdPortDescripUnion
        {
            public UInt32 ModelID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szLaunchedDeviceName;
        }

	/// <summary>
	/// FileName has no MarshalAs, so it is marshalled as a pointer to an ANSI string rather than as
	/// an inline buffer; TakePicture sets it to the destination file path.
	/// </summary>
	public struct
        cdStgMedium
        {
            public UInt32 Type;
            public string FileName;
        }

	/// <summary>
	/// Filled by CDEnumDeviceNext; Initialize rejects the device when SourceType is zero. The two
	/// name fields are inline 64-character buffers.
	/// </summary>
	public struct
        cdSourceInfo
        {
            public UInt32 SourceType;
            public UInt32 rsrvd;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string NameInOS;
            public UInt32 PortType;
            public cdPortDescripUnion u;
        }

	/// <summary>
	/// One entry of the release camera setting enumeration; IsContrastSupported reads SettingID and
	/// the Access bit mask.
	/// </summary>
	private struct cdRelCamSettingStruct
        {
            public UInt32 SettingID;
            public UInt32 Access;
            public UInt32 rsrvd;
        }

	public struct
           cdReleaseImageInfo
        {
            public UInt32 SequenceID;
            public UInt32 DataType;
            public byte Format;
            public UInt32 DataSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string FileName;
        }
        #endregion
               #region External Declarations
        #region SDK Declarations
        /// <summary>
        /// Every SDK entry point returns a status word; the code treats zero as success and any
        /// other value as failure.
        /// </summary>
        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDStartSDK(
            ref cdVersionInfo version,
            UInt32 option);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumDeviceReset(
            UInt32 kind,
            ref UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetDeviceCount(
            UInt32 hEnum,
            ref UInt32 count);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumDeviceNext(
            UInt32 hEnum,
            ref cdSourceInfo sourceInfo);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumDeviceRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDOpenSource(
            ref cdSourceInfo sourceInfo,
            ref UInt32 hSource);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDLockUI(
            UInt32 hSource);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumVolumeReset(
            UInt32 hSource,
            ref UInt32 phEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumVolumeNext(
            UInt32 hEnum,
            ref UInt32 hVolume);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetVolumeCount(
            UInt32 hEnum,
            ref UInt32 Count);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumVolumeRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetVolumeInfo(
            UInt32 hVolume,
            ref cdVolumeInfo VolInfo);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumDevicePropertyReset(
            UInt32 hSource,
            UInt32 Option,
            ref UInt32 phEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumDevicePropertyRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetDevicePropertyData(
            UInt32 hSource,
            UInt32 DevPropID,
            ref UInt32 pBufSize,
            IntPtr pBuf,
            UInt32 Option);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnterReleaseControl(
            UInt32 hSource,
            IntPtr pFunc,
            UInt32 Context);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDExitReleaseControl(
            UInt32 hSource);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSelectReleaseDataKind(
            UInt32 hSource,
            UInt16 Kind);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetMaximumZoomPos(
            UInt32 hSource,
            ref UInt32 pMaxZoomPos,
            ref UInt32 pMaxOpticalZoomPos);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSetZoomPos(
            UInt32 hSource,
            UInt32 ZoomPos);

        /// <summary>
        /// The callback is passed as a delegate, so the marshaller hands the SDK a function pointer
        /// that is valid only while the delegate object is alive.
        /// </summary>
        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDStartViewfinder(
            UInt32 hSource,
            UInt32 Format,
            ViewFinderCallbackDelegate pFunc,
            UInt32 Context);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDTermViewfinder(
            UInt32 hSource);

        /// <summary>
        /// NumData receives the image count that TakePicture's download loop runs over.
        /// </summary>
        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDRelease(
            UInt32 hSource,
            bool bSync,
            cdProgressCallbackFunction pCallbackFunc,
            UInt32 Context,
            UInt32 ProgressOption,
            ref UInt32 NumData);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetReleasedData(
            UInt32 hSource,
            cdProgressCallbackFunction pCallbackFunc,
            UInt32 Context,
            UInt32 ProgressOption,
            ref cdReleaseImageInfo Info,
            ref cdStgMedium StgMedium);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDUnlockUI(
            UInt32 hSource);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDCloseSource(
            UInt32 hSource);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetFlashSetting(
            UInt32 hSource,
            ref UInt16 Mode,
            ref UInt16 Compensation);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumFlashSettingReset(
            UInt32 hSource,
            ref UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSetFlashSetting(
            UInt32 hSource,
            UInt16 Mode,
            UInt16 Compensation);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumFlashSettingNext(
            UInt32 hEnum,
            ref UInt16 FlashMode);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumFlashSettingRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDActViewfinderAutoFunctions(
            UInt32 hSource,
            UInt32 ActivateFlag);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSetShootingMode(
            UInt32 hSource,
            UInt16 ShootingMode);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumExposureCompReset(
            UInt32 hSource,
            ref UInt32 phEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumExposureCompRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumExposureCompNext(
            UInt32 hEnum,
            ref UInt16 pComp);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSetExposureComp(
            UInt32 hSource,
            UInt16 ExpoComp);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumRelCamSettingReset(
            UInt32 hSource,
            ref UInt32 phEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumRelCamSettingNext(
            UInt32 hEnum,
            ref cdRelCamSettingStruct relCamSettingStruct);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetRelCamSettingCount(
            UInt32 hEnum,
            ref UInt32 pCount);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDEnumRelCamSettingRelease(
            UInt32 hEnum);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDGetRelCamSettingData(
            UInt32 hSource,
            UInt32 settingID,
            ref UInt32 bufSize,
            IntPtr pBuf);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDSetRelCamSettingData(
            UInt32 hSource,
            UInt32 settingID,
            UInt32 bufSize,
            IntPtr pBuf);

        [DllImport("CDSDK.dll", CharSet = CharSet.Ansi)]
        static extern UInt32 CDFinishSDK();
        #endregion

        #region DLL_Helper
        /// <summary>
        /// Set by Initialize from the volume scan.
        /// </summary>
        public bool HasMemoryCard 
        {
            get { return m_hasMemoryCard; } 
            set { m_hasMemoryCard = value; }
        }
        #endregion
        
        #endregion

        #region Constructor
        /// <summary>
        /// Creates the two callback delegates once, so the same instances are passed to every
        /// native call and live as long as this object.
        /// </summary>
        public camCanonCD()
        {
            m_viewfinderCallback = new ViewFinderCallbackDelegate(viewFinderCallback);
            m_progressCallback = new cdProgressCallbackFunction(progressCallback);
        }
        #endregion

        #region Interface Members
        public CameraType GetCameraType()
        {
            return CameraType.CanonCD;
        }
        /// <summary>
        /// Runs the whole open sequence, and any failure throws through ThrowCameraException, so
        /// m_isOpened becomes true only when every step succeeded. Only the first enumerated device
        /// is opened, even when several are connected.
        /// </summary>
        public void Initialize()
        {
            UInt32 enumeratorhandle = 0;
            UInt32 cameracount = 0;
            cdVersionInfo sdkversion = new cdVersionInfo();
            sdkversion.Size = 40;
            sdkversion.MajorVersion = 7;
            sdkversion.MinorVersion = 3;

            if (CDStartSDK(ref sdkversion, 0) != 0)
            {
                ThrowCameraException("Unable to start CDSDK.");
            }

            if (CDEnumDeviceReset(1, ref enumeratorhandle) != 0)
            {
                ThrowCameraException("Unable to get camera enumerator.");
            }

            if (CDGetDeviceCount(enumeratorhandle, ref cameracount) != 0)
            {
                ThrowCameraException("Unable to get camera count.");
            }

            if (cameracount > 0)
            {
                if (CDEnumDeviceNext(enumeratorhandle, ref m_sourceInfo) != 0)
                {
                    ThrowCameraException("Unable to get camera information.");
                }

                // The enumerator is released right after the first device is read, before that
                // device is opened.
                if (CDEnumDeviceRelease(enumeratorhandle) != 0)
                {
                    ThrowCameraException("Error releasing device enumerator.");
                }

                if (m_sourceInfo.SourceType == 0)
                {
                    ThrowCameraException("Invalid camera type.");
                }

                if (CDOpenSource(ref m_sourceInfo, ref m_sourceHandle) != 0)
                {
                    ThrowCameraException("Unable to open camera.");
                }

                // The camera UI stays locked for the probing below and is unlocked again at the
                // end of this method.
                if (CDLockUI(m_sourceHandle) != 0)
                {
                    ThrowCameraException("Couldn't lock camera UI.");
                }

                UInt32 Volume = 0;
                UInt32 Enumerator = 0;
                HasMemoryCard = false;

                cdVolumeInfo cdVolInfo = new cdVolumeInfo();

                if (CDEnumVolumeReset(m_sourceHandle, ref Enumerator) != 0)
                {
                    ThrowCameraException("Can't query camera memory.");
                }
                // Scans volumes until the first one that reports nonzero total space; a failing
                // CDGetVolumeInfo just moves on to the next volume.
                while (CDEnumVolumeNext(Enumerator, ref Volume) == 0)
                {
                    if (CDGetVolumeInfo(Volume, ref cdVolInfo) == 0 && cdVolInfo.TotalSpace > 0)
                    {
                        HasMemoryCard = true;
                        break;
                    }
                }
                if (CDEnumVolumeRelease(Enumerator) != 0)
                {
                    ThrowCameraException("Unable to query card memory.");
                }

                UInt32 bufsize = 0;
                UInt32 hEnum = 0;
                // One 64-byte unmanaged buffer serves both property reads below, and it is freed
                // on every exit path from this block, including before each throw.
                IntPtr pBuf = Marshal.AllocHGlobal(64);
                if (CDEnumDevicePropertyReset(m_sourceHandle, 0, ref hEnum) != 0)
                {
                    Marshal.FreeHGlobal(pBuf);
                    ThrowCameraException("Unable to get camera properties.");
                }

                // The release control capability is a four-byte word, read back with
                // ConvertToUInt32.
                bufsize = 4;
                if (CDGetDevicePropertyData(
                        m_sourceHandle,
                        cdDEVICE_PROP_RELEASE_CONTROL_CAP,
                        ref bufsize,
                        pBuf,
                        0) != 0) 
                {
                    Marshal.FreeHGlobal(pBuf);
                    ThrowCameraException("Unable to get camera release capabilities.");
                }
                
                // Little-endian bytes 00 00 00 40 give 0x40000000, so the support bit passes the
                // test below.
                m_releaseControlCaps = ConvertToUInt32(pBuf);
	            if ((m_releaseControlCaps & cdRELEASE_CONTROL_CAP_SUPPORT) == 0)
	            {
                    Marshal.FreeHGlobal(pBuf);
                    ThrowCameraException("Camera does not support remote release.");
                }

                // The size passed is 32, which fits inside the 64-byte buffer; the name is then
                // read as a null-terminated ANSI string.
                bufsize = 32;
                if (CDGetDevicePropertyData(
                        m_sourceHandle,
                        cdDEVICE_PROP_MODEL_NAME,
                        ref bufsize,
                        pBuf,
                        0) != 0)
                {
                    Marshal.FreeHGlobal(pBuf);
                    ThrowCameraException("Unable to determine camera type.");
                }
                String cameraName = Marshal.PtrToStringAnsi(pBuf);
                m_cameraTypeEOS = cameraName.Contains(@"EOS");

                Marshal.FreeHGlobal(pBuf);
                CDEnumDevicePropertyRelease(hEnum);

                // Release control is entered once here, and it is left again by Stop, by a failed
                // Start and by the failure just below.
                if (CDEnterReleaseControl(
                        m_sourceHandle,
                        IntPtr.Zero,
                        0) != 0)
                {
                    ThrowCameraException("Unable to enter remote release mode.");
                }

                // Selects the release data kind that TakePicture later downloads with
                // CDGetReleasedData.
                if (CDSelectReleaseDataKind(
                        m_sourceHandle,
                        cdREL_KIND_PICT_TO_PC) != 0)
                {
                    CDExitReleaseControl(m_sourceHandle);
                    ThrowCameraException("Can't set the release mode type.");
                }

                uint maxZoomPos = 0;
                // The first out value is discarded; m_maxZoomValue receives the value in the
                // pMaxOpticalZoomPos slot of the declaration. On failure the zero maximum marks
                // zoom as unsupported.
                if (CDGetMaximumZoomPos(m_sourceHandle, ref maxZoomPos, ref m_maxZoomValue) != 0)
                {
                    m_maxZoomValue = 0;
                }
                else 
                {
                    // The step is one for small ranges and otherwise a fifth of the maximum,
                    // truncated: a maximum of 40 gives a step of 8, so five ZoomIn calls reach it,
                    // while a maximum of 3 gives a step of 1.
                    m_zoomStepSize = 1;
                    if (m_maxZoomValue > 5)
                    {
                        m_zoomStepSize = (UInt16)(m_maxZoomValue / 5);
                    }
                    m_currentZoomValue = 0;
                }
                // Both probes need the opened source, and they run while the UI is still locked.
                m_contrastSupported = IsContrastSupported();
                m_brightness = GetBrightnessSettings();
                CDUnlockUI(m_sourceHandle);
                m_isOpened = true;
            }
            else
            {
                ThrowCameraException("No camera was found.");
                m_isOpened = false;
            }
        }
        /// <summary>
        /// Requires a successful Initialize. The picture box is stored before the viewfinder starts
        /// because the callback reads m_picture as soon as frames arrive.
        /// </summary>
        public void Start(System.Windows.Forms.PictureBox pictBox)
        {
            if (!m_isOpened)
            {
                ThrowCameraException("Camera is not opened.");
            }
            m_picture = pictBox;

            if (CDStartViewfinder(
                    m_sourceHandle,
                    1,
                    m_viewfinderCallback,
                    0) != 0)
            {
                // A failed start leaves release control before ThrowCameraException closes the
                // source.
                CDExitReleaseControl(m_sourceHandle);
                ThrowCameraException("Can't start view finder.");
            }
        }
        /// <summary>
        /// Translates the display string and sends it to the camera; m_currentFlashSetting is
        /// updated only after the camera accepted the change, and an unrecognised string is sent as
        /// cdFLASH_MODE_NA.
        /// </summary>
        public void SetFlashOption(string flashOption)
        {
            UInt16 flashMode = cdCOMP_NA; //leave compensation a.k.a brightness alone
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                flashMode = StringToFlashSetting(flashOption);
                if (CDSetFlashSetting(
                        m_sourceHandle,
                        flashMode,
                        cdCOMP_NA) != 0) // will set flash and current compensation setting
                {
                    ThrowCameraException("Unable to change flash setting.");
                }
                m_currentFlashSetting = flashOption;
                m_disableViewfinder = false;
            }
            else
            {
                // Not-opened errors are thrown directly, since there is no opened source to close.
                throw new Exception("The camera interface is not started.");
            }
            
        }
        /// <summary>
        /// Shuts down in reverse order of Initialize and Start: viewfinder, release control,
        /// source, then the SDK itself. It does nothing when the camera was never opened.
        /// </summary>
        public void Stop()
        {
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                if (m_sourceHandle != 0)
                {
                    CDTermViewfinder(m_sourceHandle);
                    CDExitReleaseControl(m_sourceHandle);
                    CDCloseSource(m_sourceHandle);
                }
                CDFinishSDK();
                m_sourceHandle = 0;
                m_isOpened = false;
                m_disableViewfinder = false;
            }
        }
        /// <summary>
        /// Maps a percentage onto the zoom range with truncating integer arithmetic: 50 percent of
        /// a maximum of 40 gives position 20, and 33 percent of 40 gives 13.
        /// </summary>
        public void SetZoom(UInt16 zoomPercent)
        {
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                UInt16 previousZoomValue = m_currentZoomValue;
                m_currentZoomValue = (UInt16)(zoomPercent * (UInt16)m_maxZoomValue / 100);
                if (CDSetZoomPos(
                        m_sourceHandle,
                        m_currentZoomValue) != 0)
                {
                    m_currentZoomValue = previousZoomValue;
                }
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("The camera interface is not started.");
            }
        }
        public void ZoomIn()
        {
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                UInt16 previousZoomValue = m_currentZoomValue;
                // The sum is compared in long arithmetic. With a maximum of 40, a step of 8 and a
                // current position of 36, the sum 44 is not below 40, so the position clamps to
                // 40.
                if (((long)m_currentZoomValue + m_zoomStepSize) < m_maxZoomValue)
                {
                    m_currentZoomValue += m_zoomStepSize;
                }
                else
                {
                    m_currentZoomValue = (UInt16)m_maxZoomValue;
                }
                if (CDSetZoomPos(
                        m_sourceHandle,
                        m_currentZoomValue) != 0)
                {
                    m_currentZoomValue = previousZoomValue;
                }
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("The camera interface is not started.");
            }
        }
        public void ZoomOut()
        {
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                UInt16 previousZoomValue = m_currentZoomValue;
                // Clamps at zero because the position is unsigned: a current position of 8 with a
                // step of 8 fails the strict test and becomes 0, the same result subtraction would
                // give.
                if (m_currentZoomValue > m_zoomStepSize)
                {
                    m_currentZoomValue -= m_zoomStepSize;
                }
	            else
	            {
                    m_currentZoomValue = 0;
	            }
                if (CDSetZoomPos(
                        m_sourceHandle,
                        m_currentZoomValue) != 0)
                {
                    m_currentZoomValue = previousZoomValue;
                }
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("The camera interface is not started.");
            }
        }
        /// <summary>
        /// Higher percentages pick earlier entries of m_brightness. With seven entries, 0 percent
        /// gives index 6, 50 gives 7 - 3 - 1 = 3, and 100 gives -1, clamped to 0; percentages above
        /// 100 also clamp to 0. The raw percentage is what GetCurrentBrightness later returns.
        /// </summary>
        public void SetBrightness(UInt16 brightnessPercent)
        {
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                m_currentBrightness = brightnessPercent;
                int item = m_brightness.Count - brightnessPercent * m_brightness.Count / 100 - 1;
                if (item < 0)
                {
                    item = 0;
                }
                if (CDSetExposureComp(
                        m_sourceHandle,
                        m_brightness[item]) != 0)
                {

                }
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("The camera interface is not started.");
            }
        }
        /// <summary>
        /// Returns the last string accepted by SetFlashOption; it starts empty and is not read back
        /// from the camera.
        /// </summary>
        public string GetCurrentFlashOption()
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");

            return m_currentFlashSetting;
        }
        /// <summary>
        /// Reports the flash modes the camera enumerates, in enumeration order; codes without a
        /// display name are skipped because FlashOptionToString returns an empty string for them.
        /// </summary>
        public StringCollection GetFlashOptions()
        {
            StringCollection retval = new StringCollection();
            UInt32 enumHandle = 0;
            UInt16 flashMode = 0;
            string fmString = "";

            if (m_isOpened)
            {
                m_disableViewfinder = true;
                if (CDEnumFlashSettingReset(m_sourceHandle, ref enumHandle) != 0)
                {
                    throw new Exception("Unable to get flash options.");
                }
                while (CDEnumFlashSettingNext(enumHandle, ref flashMode) == 0)
                {
                    fmString = FlashOptionToString(flashMode);
                    if (fmString.Length > 0)
                    {
                        retval.Add(fmString);
                    }
                }
                CDEnumFlashSettingRelease(enumHandle);
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("The camera interface is not started.");
            }
            return retval;
        }
        /// <summary>
        /// Starts and finishes the SDK on its own, so it can be called before Initialize, and it
        /// opens nothing. It returns true only when the count query succeeds and finds at least one
        /// device.
        /// </summary>
        public bool DeviceExists()
        {
            bool retval = false;
            UInt32 enumeratorhandle = 0;
            UInt32 cameracount = 0;
            cdVersionInfo sdkversion = new cdVersionInfo();
            sdkversion.Size = 40;
            sdkversion.MajorVersion = 7;
            sdkversion.MinorVersion = 3;

            if (CDStartSDK(ref sdkversion, 0) == 0)
            {
                if (CDEnumDeviceReset(1, ref enumeratorhandle) == 0)
                {
                    UInt32 result = CDGetDeviceCount(enumeratorhandle, ref cameracount);
                    if (result == 0 && cameracount > 0)
                    {
                        retval = true;
                    }
                    CDEnumDeviceRelease(enumeratorhandle);
                }
                CDFinishSDK();
            }
            return retval;
        }
        /// <summary>
        /// Locks the UI, stops the viewfinder when the capability bit asks for it, releases the
        /// shutter with progress shown in a dialog, downloads each resulting image to temp{i}.jpg,
        /// unlocks, and returns the first image resized.
        /// </summary>
        public Bitmap TakePicture()
        {
            if (!m_isOpened)
                throw new Exception("The camera interface is not started.");

            m_disableViewfinder = true;
            if (CDLockUI(m_sourceHandle) != 0)
            {
                m_disableViewfinder = false;
                ThrowCameraException("Error locking user interface.");
            }
            // stop liveview when before taking picture
            if ((m_releaseControlCaps & cdRELEASE_CONTROL_CAP_ABORT_VIEWFINDER) != 0)
            {
                if (CDTermViewfinder(m_sourceHandle) != 0)
                {
                    CDUnlockUI(m_sourceHandle);
                    m_disableViewfinder = false;
                    ThrowCameraException("Unable to terminate view finder.");
                }
            }

            // The dialog is a field so that progressCallback, which the SDK calls during CDRelease
            // and each CDGetReleasedData, can update it; it is set back to null afterwards, so
            // later callbacks ignore it.
            m_progressDlg = new Progress("Taking picture...");
            m_progressDlg.ProgressBarCtrl.Maximum = 100;
            m_progressDlg.ProgressBarCtrl.Minimum = 0;
            m_progressDlg.ProgressBarCtrl.Value = 0;
            m_progressDlg.Show();
            m_progressDlg.Refresh();
            UInt32 numberOfImages = 0;
            // Passing true requests a synchronous release; numberOfImages receives how many images
            // the loop below downloads.
            if (CDRelease(
                    m_sourceHandle,
                    true,
                    m_progressCallback,
                    0,
                    cdPROG_REPORT_PERIODICALLY,
                    ref numberOfImages) != 0)
            {
                CDUnlockUI(m_sourceHandle);
                m_disableViewfinder = false;
                ThrowCameraException("Shutter release failed.");
            }

            int i;
            if (numberOfImages > 0)
            {
                for (i = 0; i < numberOfImages; i++)
                {
                    cdReleaseImageInfo image = new cdReleaseImageInfo();
                    cdStgMedium medium = new cdStgMedium();
                    medium.Type = cdMEMTYPE_FILE;
                    // Each image gets its own file name, relative to the current working
                    // directory: image 0 goes to temp0.jpg and image 1 to temp1.jpg.
                    medium.FileName = string.Format(@"temp{0}.jpg", i);
                    m_progressDlg.LabelText = string.Format("Loading image {0}...", i+1);
                    // The bar is reset for every image because the same callback reports progress
                    // for each download.
                    m_progressDlg.ProgressBarCtrl.Value = 0;
                    m_progressDlg.Refresh();
                    
                    uint result =
                    CDGetReleasedData(
                            m_sourceHandle,
                            m_progressCallback,
                            0,
                            cdPROG_REPORT_PERIODICALLY,
                            ref image,
                            ref medium);
                    if (result != 0)
                    {
                        CDUnlockUI(m_sourceHandle);
                        m_disableViewfinder = false;
                        ThrowCameraException(String.Format("Unable to load image {0}.",i+1));
                    }
                }
            }
            else
            {
                CDUnlockUI(m_sourceHandle);
                ThrowCameraException("No picture was acquired.");
            }
            m_progressDlg.Hide();
            m_progressDlg.Dispose();
            m_progressDlg = null;

            CDUnlockUI(m_sourceHandle);
            // load image in canvas
            Bitmap FilledBitmap = new Bitmap(@"temp0.jpg");
            // scale it to 640 x 480
            Bitmap ScaledBitmap = Helper.Methods.ResizeBitmap(FilledBitmap, 640, 480);
            // The file-backed bitmap is disposed before the delete below because GDI+ keeps the
            // source file locked while such a Bitmap is alive; the caller owns the returned
            // ScaledBitmap and disposes it.
            FilledBitmap.Dispose();
            FilledBitmap = null;

            // delete file
            System.IO.File.Delete(@"temp0.jpg");
            m_disableViewfinder = false;
            return ScaledBitmap;
        }
        public void ShowPropertiesDialog()
        {
            throw new Exception("Not implemented.");
        }
		/// <summary>
		/// Answers from state gathered in Initialize, except Flash, which re-enumerates the flash
		/// modes from the camera on every call; any other capability returns false.
		/// </summary>
		public bool GetCapability(CameraCapabilities camCaps)
		{
			bool result = false;
			if (m_isOpened)
			{
				m_disableViewfinder = true;
				switch (camCaps)
			    {
					case CameraCapabilities.Flash:
						result = (GetFlashOptions().Count > 0);
						break;
					case CameraCapabilities.Zoom:
						result = (m_maxZoomValue != 0);
						break;
					case CameraCapabilities.Brightness:
						result = (m_brightness.Count > 0);
						break;
					case CameraCapabilities.Contrast:
						result = (m_contrastSupported);
						break;
					default:
						break;
			    }
				m_disableViewfinder = false;
			}
			else
			{
				throw new Exception("The camera interface is not started.");
			}
			return result;
		}
        /// <summary>
        /// Buckets the percentage into three camera values: 0 to 33 is low, 34 to 66 normal, and 67
        /// and up high, so 50 selects normal and 80 selects high. The stored percentage is capped
        /// at 100, but the camera value is chosen from the uncapped input.
        /// </summary>
        public void SetContrast(UInt16 contrastPercent)
        {
            byte position = 0;
            if (m_isOpened)
            {
                m_disableViewfinder = true;
                if ((contrastPercent >= 0) && (contrastPercent <= 33))
                {
                    position = cdREL_VAL_CONTRAST_LOW;
                }
                else if ((contrastPercent > 33) && (contrastPercent <= 66))
                {
                    position = cdREL_VAL_CONTRAST_NORMAL;
                }
                else if (contrastPercent > 66)
                {
                    position = cdREL_VAL_CONTRAST_HIGH;
                }
                UInt16 previousContrast = m_currentContrast;
                m_currentContrast = contrastPercent;
                if (m_currentContrast > 100)
                    m_currentContrast = 100;
                
            
                // The setting is passed in a one-byte unmanaged buffer that is freed right after
                // the call.
                IntPtr buffer = Marshal.AllocHGlobal(1);
                Marshal.WriteByte(buffer, position);
                if (CDSetRelCamSettingData(
                    m_sourceHandle,
                    cdREL_SET_CONTRAST,
                    1,
                    buffer) != 0)
                    m_currentContrast = previousContrast;
                Marshal.FreeHGlobal(buffer);
                m_disableViewfinder = false;
            }
            else
            {
                throw new Exception("Camera not started.");
            }
        }
        /// <summary>
        /// Inverse of SetZoom's mapping, in long arithmetic: position 20 of 40 reports 50 percent.
        /// Truncation on both sides means that SetZoom(33) followed by this call gives 32 for a
        /// maximum of 40 (13 * 100 / 40).
        /// </summary>
        public UInt16 GetCurrentZoom()
        {
            if (m_maxZoomValue == 0)
                return 0;
            return (UInt16)((long)m_currentZoomValue * 100 / m_maxZoomValue);
        }
        /// <summary>
        /// Returns the percentage last passed to SetBrightness, not a value read from the camera;
        /// it is 0 until the first call.
        /// </summary>
        public UInt16 GetCurrentBrightness()
        {
            return m_currentBrightness;
        }
        public UInt16 GetCurrentContrast()
        {
            return m_currentContrast;
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Walks the release camera settings until it finds the contrast entry, which counts as
        /// supported only if its Access mask has the write bit. A missing entry or a failed
        /// enumeration gives false.
        /// </summary>
        private bool IsContrastSupported()
        {
            bool result = false;
            UInt32 enumHandle = 0;
            cdRelCamSettingStruct setting = new cdRelCamSettingStruct();
            if (CDEnumRelCamSettingReset(m_sourceHandle, ref enumHandle) == 0)
            {
                while (CDEnumRelCamSettingNext(enumHandle, ref setting) == 0)
                {
                    if (setting.SettingID == cdREL_SET_CONTRAST)
                    {
                        if ((setting.Access & cdATTRIB_WRITE) == 0)
                        {
                            break;
                        }
                        result = true;
                        break;
                    }
                }
                CDEnumRelCamSettingRelease(enumHandle);
            }
            return result;
        }
        /// <summary>
        /// Runs on the picture box's thread through BeginInvoke. It reads the bitmap headers at the
        /// start of the frame copy and builds a 24-bit image from the pixel data at bfOffBits,
        /// with a stride of width times bit count over 8, so a 320-pixel, 24-bit frame uses 960
        /// bytes per row.
        /// </summary>
        private void UpdateUI(byte[] frame, UInt32 size)
        {
            if (!m_disableViewfinder)
            {
                Helper.BITMAPFILEHEADER bfh = new PICSCapture.Helper.BITMAPFILEHEADER();
                Helper.BITMAPINFOHEADER bih = new PICSCapture.Helper.BITMAPINFOHEADER();
                GCHandle pinned = GCHandle.Alloc(frame, GCHandleType.Pinned);
                IntPtr buffer = pinned.AddrOfPinnedObject();
                try
                {

                    PICSCapture.Helper.Methods.GetBitmapHeaders(buffer, ref bfh, ref bih);
                    // The using block captures the previous Image before it is replaced, so the
                    // old frame is disposed once the new one is assigned.
                    using (m_picture.Image)
                    {
                        // new Bitmap(Image) copies the pixels, so the frame copy is unpinned after.
                        using (Bitmap view = new Bitmap(bih.biWidth, bih.biHeight, bih.biWidth * bih.biBitCount / 8, PixelFormat.Format24bppRgb, Helper.Methods.GetBitmapData(buffer, bfh.bfOffBits)))
                            m_picture.Image = new Bitmap(view);
                        // Rotate180FlipX is equivalent to a vertical flip, so the rows of the
                        // frame are displayed in reverse order.
                        m_picture.Image.RotateFlip(RotateFlipType.Rotate180FlipX);
                    }
                    m_picture.Refresh();
                }
                catch (Exception)
                {
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
        
        /// <summary>
        /// Matches the display strings exactly and case-sensitively; anything else, including null,
        /// maps to cdFLASH_MODE_NA.
        /// </summary>
        private UInt16 StringToFlashSetting(string flashOption)
        {
            UInt16 fmVal = cdFLASH_MODE_NA;
            switch (flashOption)
            {
                case FLASH_MODE_OFF:
                    fmVal = cdFLASH_MODE_OFF;
                    break;
                case FLASH_MODE_ON:
                    fmVal = cdFLASH_MODE_ON;
                    break;
                case FLASH_MODE_AUTO:
                    fmVal = cdFLASH_MODE_AUTO;
                    break;
                case FLASH_MODE_REDEYE:
                    fmVal = cdFLASH_MODE_RED_EYE;
                    break;
                case FLASH_MODE_SLOW_SYNC:
                    fmVal = cdFLASH_MODE_SLOW_SYNC;
                    break;
                case FLASH_MODE_ON_REDEYE:
                    fmVal = cdFLASH_MODE_ON_PLUS_RED_EYE;
                    break;
                case FLASH_MODE_AUTO_REDEYE:
                    fmVal = cdFLASH_MODE_AUTO_PLUS_RED_EYE;
                    break;
                default:
                    fmVal = cdFLASH_MODE_NA;
                    break;
            }
            return fmVal;
        }
        /// <summary>
        /// Collects every exposure compensation code the camera enumerates; if the enumeration
        /// cannot start, the list is empty, which GetCapability reports as no brightness support.
        /// </summary>
        private System.Collections.Generic.List<UInt16> GetBrightnessSettings()
        {
            System.Collections.Generic.List<UInt16> retval = new System.Collections.Generic.List<UInt16>();

            UInt32 enumHandle = 0;
            UInt16 compValue = 0;

            if (CDEnumExposureCompReset(m_sourceHandle, ref enumHandle) == 0)
            {
                while (CDEnumExposureCompNext(enumHandle, ref compValue) == 0)
                {
                    retval.Add(compValue);
                }
                CDEnumExposureCompRelease(enumHandle);
            }

            return retval;
        }
        /// <summary>
        /// Called by the SDK during CDRelease and CDGetReleasedData. It moves the bar only for
        /// values strictly between 0 and 100, ignores calls when no dialog is showing, and always
        /// returns 0.
        /// </summary>
        private uint progressCallback(UInt32 ProgressPercent, UInt32 Status, UInt32 Context)
        {
            if (ProgressPercent > 0 && ProgressPercent < 100 &&
                m_isOpened && m_progressDlg != null)
            {
                m_progressDlg.ProgressBarCtrl.Value = (int)ProgressPercent;
                m_progressDlg.Refresh();
            }
            return 0;
        }
        /// <summary>
        /// Assembles four bytes in little-endian order, weighting byte i by 256 to the power i, so
        /// bytes 08 00 00 40 give 0x40000008. The buffer must hold at least four bytes, and the
        /// project must allow unsafe code.
        /// </summary>
        private uint ConvertToUInt32(IntPtr buf)
        {
            uint ret = 0;
            unsafe
            {
                byte* bytes = (byte*)buf.ToPointer();
                for (int i = 3; i > -1; i--)
                {
                    ret += (uint)(Math.Pow(256, i) * bytes[i]);
                }
            }
            return ret;
        }
        /// <summary>
        /// Inverse of StringToFlashSetting; codes without a display name, including
        /// cdFLASH_MODE_NA, map to an empty string.
        /// </summary>
        private string FlashOptionToString(UInt16 flashOption)
        {
            string retVal = "";
            switch (flashOption)
            {
                case cdFLASH_MODE_OFF:
                    retVal = FLASH_MODE_OFF;
                    break;
                case cdFLASH_MODE_AUTO:
                    retVal = FLASH_MODE_AUTO;
                    break;
                case cdFLASH_MODE_ON:
                    retVal = FLASH_MODE_ON ;
                    break;
                case cdFLASH_MODE_RED_EYE:
                    retVal = FLASH_MODE_REDEYE;
                    break;
                case cdFLASH_MODE_SLOW_SYNC:
                    retVal = FLASH_MODE_SLOW_SYNC;
                    break;
                case cdFLASH_MODE_AUTO_PLUS_RED_EYE:
                    retVal = FLASH_MODE_AUTO_REDEYE;
                    break;
                case cdFLASH_MODE_ON_PLUS_RED_EYE:
                    retVal = FLASH_MODE_ON_REDEYE;
                    break;
                default:
                    retVal = "";
                    break;
            }
            return retVal;
        }
        /// <summary>
        /// Called by the SDK for each viewfinder frame. BeginInvoke queues UpdateUI on the thread
        /// that owns the picture box and returns without waiting, and frames that arrive before
        /// Start has set m_picture are dropped.
        /// </summary>
        private uint viewFinderCallback(IntPtr pictureData, UInt32 size, UInt32 format, UInt32 context)
        {
                UpdateUIHandler updateUI = new UpdateUIHandler(UpdateUI);
                object[] args;
                // The SDK's frame buffer is valid only during this call, so UpdateUI gets a copy.
                byte[] frame = new byte[size];
                Marshal.Copy(pictureData, frame, 0, (int)size);
                args = new object[2] { frame, size };
                if (m_picture != null)
                {
                    m_picture.BeginInvoke(updateUI, args);
                }
            
            return 0;
        }
        /// <summary>
        /// Common failure exit: when a source handle exists, it unlocks the UI and closes the
        /// source before throwing, so callers need no cleanup of their own on these paths.
        /// </summary>
        private void ThrowCameraException(string errorMessage)
        {
            if (m_progressDlg != null)
            {
                m_progressDlg.Dispose();
                m_progressDlg = null;
            }
            if (m_sourceHandle != 0)
            {
                CDUnlockUI(m_sourceHandle);
                CDCloseSource(m_sourceHandle);
                m_sourceHandle = 0;
            }
            throw new Exception(errorMessage);
        }
        #endregion
    }
}
