/*
 * Builds a DirectShow filter graph around the first video input device and routes the device's
 * frames two ways: one stream goes to a video renderer that is parented to a Windows Forms
 * control, and the other goes through a sample grabber that can copy single RGB24 frames.
 * Initialize must run before Start, TakePicture and the brightness and contrast setters, because
 * it builds the graph and records the camera's format and adjustment ranges in m_cameraInfo.
 * TakePicture calls Click, which allocates an unmanaged buffer, raises m_WantOne and blocks on
 * m_PictureReady. BufferCB runs on a DirectShow streaming thread, copies one frame into that
 * buffer and signals the event. Stop and Dispose stop the graph and release the COM objects and
 * the buffer.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

using System.Windows.Forms;

using DirectShowLib;


namespace PICSCapture
{
    /// <summary>
    /// Camera implementation based on DirectShow.
    /// </summary>
    public class camDirectShow 
        : CameraBase, ISampleGrabberCB, IDisposable
    {
        // Ptr to the buffer we will create for 
        // the frame

        private IntPtr m_ipBuffer=IntPtr.Zero;

        #region API
        /// <summary>
        /// Binds to RtlMoveMemory, which copies exactly Length bytes; BufferCB relies on the
        /// destination buffer already holding that many bytes.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
            private static extern void CopyMemory(IntPtr Destination, 
            IntPtr Source,
            [MarshalAs(UnmanagedType.U4)] int Length);

        #endregion
        #region Member Vars
        /// <summary>
        /// Owns every filter added in SetupGraph; CloseInterfaces stops and releases it.
        /// </summary>
        private IFilterGraph2 m_FilterGraph = null;
        /// <summary>
        /// Set only when the device filter itself supplied the preview pin; Click uses it to
        /// trigger a still, and on the Smart Tee path it stays null.
        /// </summary>
        private IAMVideoControl m_VidControl = null;
        /// <summary>
        /// Pin that feeds the sample grabber: either the device's preview pin or the Smart Tee's
        /// "Preview" pin.
        /// </summary>
        private IPin m_pinStill = null;
        /// <summary>
        /// Device filter viewed as IAMVideoProcAmp, set as a side effect of GetCameraInfo and used
        /// by SetBrightness and SetContrast.
        /// </summary>
        private IAMVideoProcAmp m_vidProcAmp = null;                
        /// <summary>
        /// Reset by Click and set by BufferCB; it is created in Initialize only after SetupGraph
        /// succeeds.
        /// </summary>
        private ManualResetEvent m_PictureReady;
        /// <summary>
        /// One-shot flag shared between the thread calling Click and the streaming thread running
        /// BufferCB, so that only the next delivered frame is copied.
        /// </summary>
        private bool m_WantOne = false;
        /// <summary>
        /// Kept from SetupGraph so DisplayPropertyPage can query the device filter for its dialogs.
        /// </summary>
        private IBaseFilter m_deviceFilter;
        private CameraInfo m_cameraInfo;
        /// <summary>
        /// Becomes true only when Initialize finishes; GetCapability, SetBrightness and SetContrast
        /// refuse to run while it is false.
        /// </summary>
        bool m_isOpened = false;

        /// <summary>
        /// Format of the device's capture pin plus the brightness and contrast ranges; each Min and
        /// Max pair is filled only when its Supports flag is true.
        /// </summary>
        struct CameraInfo {
            public Guid SubType;
            public int VideoWidth;
            public int VideoHeight;
            public short BitsPerPixel;
            /// <summary>
            /// Bytes per row of the grabber's RGB24 frames, width times three padded to four bytes;
            /// for example, 640 × 3 = 1920.
            /// </summary>
            public int Stride;

            public bool SupportsBrightness;
            public int MinBrightness;
            public int MaxBrightness;
            public bool SupportsContrast;
            public int MinContrast;
            public int MaxContrast;
        };

        /// <summary>
        /// Last percentage passed to the setters, 0 until one is called; these values are never
        /// read back from the device.
        /// </summary>
        ushort m_currentBrightness;
        ushort m_currentContrast;

        #endregion
        /// <summary>
        /// Used by DisplayPropertyPage to show the combined property pages of the device filter in
        /// one modal frame.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int OleCreatePropertyFrame(IntPtr hwndOwner,
            int x, int y,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszCaption,
            int cObjects,
            [MarshalAs(UnmanagedType.Interface)] ref object ppUnk,
            int cPages, IntPtr lpPageClsID, int lcid,
            int dwReserved, IntPtr lpvReserved);

        /// <summary>
        /// Passing IntPtr.Zero leaves the property frame without an owner window.
        /// </summary>
        public void ShowPropertiesDialog()
        {
            DisplayPropertyPage(IntPtr.Zero);
        }      

        /// <summary>
        /// Answers from the flags cached in m_cameraInfo at Initialize rather than asking the
        /// device again; any capability other than brightness and contrast reports false.
        /// </summary>
        public bool GetCapability(CameraCapabilities camCaps)
        {
            bool retval=false;
            
            if(m_isOpened==false)
            {
                throw new System.Exception("Camera must be opened to get capabilities.");
            }
                
            switch(camCaps)
            {
                case CameraCapabilities.Brightness:
                {
                    retval=m_cameraInfo.SupportsBrightness;    
                    break;
                }
                case CameraCapabilities.Contrast:   
                {
                    retval=m_cameraInfo.SupportsContrast;
                    break;
                }
                default:
                    retval=false;
                    break;
            }
            return retval;
        }


        /// <summary>
        /// Only enumerates the video input category without opening anything, so it can be called
        /// before Initialize; a null or empty result gives false.
        /// </summary>
        public bool DeviceExists()
        {
            DsDevice[] devs;
            devs = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            return devs != null && devs.Length > 0;
        }

        public CameraType GetCameraType()
        {
            return CameraType.DirectShow;
        }

        /// <summary>
        /// Always opens the first enumerated device; if SetupGraph throws, Dispose releases the
        /// partly built graph and the original exception is rethrown.
        /// </summary>
        public void Initialize()
        {
            m_isOpened = false;
            DsDevice[] devs;

            // Get the collection of video devices                
            devs = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            if (devs.Length == 0)
            {
                throw new System.Exception("No suitable capture device was found.");                
            }
            
            // Set up the graph
            try {
                SetupGraph(devs[0]);
                // Created after SetupGraph so that a failed setup leaves the event null, which
                // Dispose skips.
                m_PictureReady = new ManualResetEvent(false);
                m_isOpened = true;
            } catch {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Requires a successful Initialize, since it runs the graph built there and shows the
        /// video inside picBox.
        /// </summary>
        public void Start(System.Windows.Forms.PictureBox picBox)
        {
            // Start previewing video data
            StartCapture(picBox);
        }

        /// <summary>
        /// Tears down the whole graph, so capturing again needs a fresh Initialize.
        /// </summary>
        public void Stop()
        {            
            Dispose();
        }


        /// <summary>
        /// Always empty, because this camera exposes no flash modes.
        /// </summary>
        public StringCollection GetFlashOptions()
        {
            StringCollection retStr=new StringCollection();

            return retStr;
        }

        public void SetFlashOption(string flashOption)
        {
            throw new System.Exception("No flash options available.");
        }

        public void SetZoom(ushort zoomPercentage)
        {
        }

        public void ZoomIn()
        {
            throw new Exception("Not implemented");
        }

        public void ZoomOut()
        {
            throw new Exception("Not implemented");
        }


        /// <summary>
        /// Maps a 0–100 percentage linearly onto the device range [MinBrightness, MaxBrightness]
        /// using integer division.
        /// </summary>
        public void SetBrightness(ushort brightnessPercent)
        {
            if(m_isOpened==false)
            {
                throw new Exception("Camera is not opened.");
            }
            if(brightnessPercent<0 || brightnessPercent>100)
            {
                throw new Exception("Invalid brightness value.");
            }

            // Stored before the device call, so GetCurrentBrightness returns this value even if
            // the Set below throws.
            m_currentBrightness=brightnessPercent;

            int min;
            int max;

            min=m_cameraInfo.MinBrightness;
            max=m_cameraInfo.MaxBrightness;

            // For example, with min −64 and max 64, 50% gives (50 × 128) / 100 + (−64) = 0; if
            // brightness is unsupported, min and max are both 0 and the result is 0.
            int brightness = ((m_currentBrightness*(max-min))/100)+min;

            if(this.m_vidProcAmp == null)
            {
                throw new Exception("Unable to set brightness.");
            }
            
            int hr= this.m_vidProcAmp.Set(VideoProcAmpProperty.Brightness, brightness, 
                VideoProcAmpFlags.Manual);
            
            // Turns a failing HRESULT from the device into an exception.
            DsError.ThrowExceptionForHR( hr );                            
        }

        /// <summary>
        /// Same linear mapping as SetBrightness, but onto [MinContrast, MaxContrast]; for example,
        /// min 0 and max 255 at 30% gives 7650 / 100 = 76.
        /// </summary>
        public void SetContrast(ushort contrastPercent)
        {
            if(m_isOpened==false)
            {
                throw new Exception("Camera is not opened.");
            }
            if(contrastPercent<0 || contrastPercent>100)
            {
                throw new Exception("Invalid brightness value.");
            }

            this.m_currentContrast=contrastPercent;

            int min;
            int max;

            min=m_cameraInfo.MinContrast;
            max=m_cameraInfo.MaxContrast;

            int contrast = ((m_currentContrast*(max-min))/100)+min;

            if(this.m_vidProcAmp == null)
            {
                throw new Exception("Unable to set brightness.");
            }
            
            int hr= this.m_vidProcAmp.Set(VideoProcAmpProperty.Contrast, contrast, 
                VideoProcAmpFlags.Manual);
            
            DsError.ThrowExceptionForHR( hr );             
        }

        #region "Implementation"
        // Click the preview button.  
        // Called from the picture button event handler
        // so that we don't hang up the gui thread
        public Bitmap TakePicture()
        {
            // Click can block the calling thread for up to 9 seconds, so a wait cursor is shown
            // for the duration.
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

            Click();
            
            // GDI+ wraps m_ipBuffer without copying it, so this Bitmap is only usable until the
            // next Click or Dispose frees that buffer; its size and row stride are those of the
            // RGB24 frames, for example 640x480 with a stride of 1920.
            Bitmap bmp = new Bitmap(m_cameraInfo.VideoWidth, m_cameraInfo.VideoHeight, m_cameraInfo.Stride,System.Drawing.Imaging.PixelFormat.Format24bppRgb, m_ipBuffer);
            // The grabber delivers rows bottom-up, and a 180° rotation followed by a horizontal
            // flip amounts to a vertical flip that puts the image upright.
            bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
       
            System.Windows.Forms.Cursor.Current = Cursors.Default;
            return bmp;
        }

        public string GetCurrentFlashOption()
        {
            return "NONE";
        }

        public ushort GetCurrentZoom()
        {
            return 0;
        }

        /// <summary>
        /// Returns the cached percentage, not a value read from the device.
        /// </summary>
        public ushort GetCurrentBrightness()
        {
            return m_currentBrightness;
        }

        public ushort GetCurrentContrast()
        {
            return m_currentContrast;
        }

        // Start showing the video in the given control
        private void StartCapture(Control hControl)
        {
            StartViewfinder(hControl);
        }

        /// <summary>
        /// Captures one frame into a freshly allocated m_ipBuffer and returns the buffer; callers
        /// such as TakePicture read m_ipBuffer directly.
        /// </summary>
        private IntPtr Click()
        {
            
            // Resetting before raising m_WantOne ensures that a signal left over from an earlier
            // capture cannot end the wait early.
            m_PictureReady.Reset();

            // Free the old one, if any
            if (m_ipBuffer != IntPtr.Zero)
            {
                // Freeing the previous buffer invalidates any Bitmap returned by an earlier
                // TakePicture.
                Marshal.FreeCoTaskMem(m_ipBuffer); 
            }


            // Set up a place to put the image

            m_ipBuffer = Marshal.AllocCoTaskMem(Math.Abs(m_cameraInfo.Stride) * m_cameraInfo.VideoHeight);                     
            
            try
            {
                // Set the flag so we know what to do
                m_WantOne = true;

                // If we are using a still pin, ask for a picture
                if (m_VidControl != null)
                {
                    // On the device's own preview-pin path the still is triggered explicitly; on
                    // the Smart Tee path frames flow continuously and m_WantOne alone picks the
                    // next one.
                    int hr = m_VidControl.SetMode(m_pinStill, VideoControlFlags.Trigger);
                    DsError.ThrowExceptionForHR(hr);
                }

                // Wait up to 9 seconds for the picture to be delivered
                if (!m_PictureReady.WaitOne(9000, false))
                {
                    throw new Exception("Timeout waiting to get picture");
                }
            }
            catch
            {
                // On failure no frame is wanted any more, and the buffer is freed and zeroed so
                // that a later Dispose does not free it a second time.
                m_WantOne = false;
                Marshal.FreeCoTaskMem(m_ipBuffer);
                m_ipBuffer = IntPtr.Zero;
                throw;
            }

            return m_ipBuffer;

        }


        // Set the video size and bits per pixel
        private void SetConfigParms(IPin pStill, int iWidth, int iHeight, short iBPP)
        {
            // Reads the pin's current format, overrides only the width, height and bit depth
            // arguments that are positive, and writes the result back; zero keeps the device's
            // value.
            int hr;
            AMMediaType media;

            // Get the IAMStreamConfig
            IAMStreamConfig videoStreamConfig = pStill as IAMStreamConfig;

            // Get the existing format block
            hr = videoStreamConfig.GetFormat(out media);
            DsError.ThrowExceptionForHR(hr);

            try
            {
                // copy out the videoinfoheader
                VideoInfoHeader v = new VideoInfoHeader();
                // VideoInfoHeader is a class, so this overload fills the existing object in place.
                Marshal.PtrToStructure(media.formatPtr, v);

                // if overriding the width, set the width
                if (iWidth > 0)
                {
                    v.BmiHeader.Width = iWidth;
                }

                // if overriding the Height, set the Height
                if (iHeight > 0)
                {
                    v.BmiHeader.Height = iHeight;
                }

                // if overriding the bits per pixel
                if (iBPP > 0)
                {
                    v.BmiHeader.BitCount = iBPP;
                }

                // Copy the media structure back
                Marshal.StructureToPtr(v, media.formatPtr, false);

                // Set the new format
                hr = videoStreamConfig.SetFormat(media);
                DsError.ThrowExceptionForHR(hr);

            }
            finally
            {
                // Runs even when SetFormat throws, so the format block is always freed.
                DsUtils.FreeAMMediaType(media);
                media = null;
            }

        }

        // Release everything
        public void Dispose()
        {            
            // Destroy the graph
            CloseInterfaces();
            // Free the bitmap stuff

            if (m_PictureReady != null)
                m_PictureReady.Close();

            // Zeroing after the free makes repeated Dispose calls, such as Stop followed by the
            // finalizer, skip the buffer.
            if (m_ipBuffer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(m_ipBuffer);
                m_ipBuffer = IntPtr.Zero;
            }
        }



        /// <summary>
        /// The finalizer releases the same resources as Dispose if the object was never disposed.
        /// </summary>
        ~camDirectShow()
        {
            Dispose();
        }

        /// <summary>
        /// Adds the device filter, picks a pin to feed the grabber, asks for 640×480 at 24 bits,
        /// reads back the camera info, then adds the grabber and renderer and connects them. The
        /// pins local to this method are released in the finally block, while the member fields
        /// stay alive until CloseInterfaces.
        /// </summary>
        private void SetupGraph(DsDevice dev)
        {
            int hr;

            IBaseFilter capFilter = null;
            ISampleGrabber sampGrabber = null;
            IPin pStill = null;
            IPin pGrabIn = null;
            IPin pRendIn = null;

            // Make a new filter graph
            m_FilterGraph = (IFilterGraph2) new FilterGraph();

            try
            {
                // Get the Device filter, and add it
                hr = m_FilterGraph.AddSourceFilterForMoniker( dev.Mon, null, 
                    dev.Name, out capFilter );
                DsError.ThrowExceptionForHR( hr ); 

                // Kept for DisplayPropertyPage after this method's local references are released.
                m_deviceFilter = capFilter;
                
                IPin pRaw = null;
                IPin pSmart = null;

                // Get the Still frame pin (may be null)

                m_pinStill = null;

                // m_pinStill was just cleared, so the search for a preview pin always runs.
                if (m_pinStill == null)
                {
                    // No still pin?  OK, look for a video preview pin instead
                    m_pinStill = DsFindPin.ByCategory(capFilter, PinCategory.Preview, 0);
                }

                // If there is neither a still pin or a video preview pin,
                // Mr. Smart Tee is our last hope.
                if (m_pinStill == null) 
                {
                     // Without a video control, Click never triggers a still and relies only on
                     // the continuous preview stream.
                     m_VidControl = null;

                    // Use the smart tee filter to get a preview pin
                    IBaseFilter tee = (IBaseFilter) new SmartTee();
                    try
                    {
                        // The Smart Tee splits the device's single capture stream: its input takes
                        // the device capture pin, its "Preview" output goes to the grabber and its
                        // "Capture" output goes to the renderer.
                        hr=m_FilterGraph.AddFilter(tee, "SmartTee");
                        DsError.ThrowExceptionForHR(hr);

                        pRaw = DsFindPin.ByCategory(capFilter, PinCategory.Capture, 0);
                        pSmart = DsFindPin.ByDirection(tee, PinDirection.Input, 0);

                        hr = m_FilterGraph.Connect(pRaw, pSmart);
                        DsError.ThrowExceptionForHR( hr ); 

                        // Get a preview pin
                        m_pinStill = DsFindPin.ByName(tee, "Preview");

                        // get a Capture pin
                        pStill = DsFindPin.ByName(tee, "Capture");

                        // Set the video size and bit depth
                        SetConfigParms(pRaw,640,480, 24 );
                    }
                    finally
                    {
                        // An extra Release() is necessary here
                        if (pRaw != null) 
                            Marshal.ReleaseComObject(pRaw); 

                        if (pRaw != pSmart)
                            Marshal.ReleaseComObject(pSmart);

                        if (pRaw != tee) 
                            Marshal.ReleaseComObject(tee);

                        // pStill is released below
                    }
                }
                else
                {
                    // Get a pointer to an IAMVideoControl
                    this.m_VidControl = capFilter as IAMVideoControl;

                    // Get a capture pin
                    pStill = DsFindPin.ByCategory(capFilter, PinCategory.Capture, 0);

                    // Set the video size and bit depth
                    SetConfigParms(m_pinStill, 640,480, 24 );
                }

                // Neither the device nor a Smart Tee produced a usable pin, so the graph cannot
                // deliver frames.
                if (m_pinStill == null)
                {
                    throw new Exception("Unable to find a valid video stream.");
                }

                // Runs after SetConfigParms, so it records whatever format the device accepted,
                // for example 640×480 at 24 bits.
                m_cameraInfo=GetCameraInfo(capFilter);

                // Create the sample grabber
                sampGrabber = new SampleGrabber() as ISampleGrabber;
                IBaseFilter baseGrabFlt = sampGrabber as IBaseFilter;

                // The grabber is configured before it is connected, so its RGB24 media type
                // constrains the connection below.
                ConfigureSampleGrabber(sampGrabber);

                pGrabIn = DsFindPin.ByDirection(baseGrabFlt, PinDirection.Input, 0);

                // Get the default video renderer
                IBaseFilter sampRenderer = new VideoRendererDefault() as IBaseFilter;

                hr = m_FilterGraph.AddFilter(sampRenderer, "Renderer");
                DsError.ThrowExceptionForHR( hr );

                // Get a pin on the default video renderer
                pRendIn = DsFindPin.ByDirection(sampRenderer, PinDirection.Input, 0);

                hr = m_FilterGraph.AddFilter( baseGrabFlt, "Ds.NET Grabber" );
                DsError.ThrowExceptionForHR( hr ); 

                // If we do not have a video control (5fps), we don't want
                // the grabber inbetween the still pin and the capture pin.
                if (m_VidControl == null )
                {
                    // In both branches the grabber receives m_pinStill and the renderer receives
                    // pStill; the two branches differ only in which connection is made first.
                    hr = m_FilterGraph.Connect(m_pinStill, pGrabIn);
                    DsError.ThrowExceptionForHR( hr ); 

                    hr = m_FilterGraph.Connect(pStill, pRendIn);
                    DsError.ThrowExceptionForHR( hr ); 
                }
                else
                {
                    hr = m_FilterGraph.Connect(pStill, pRendIn);
                    DsError.ThrowExceptionForHR( hr ); 

                    hr = m_FilterGraph.Connect(m_pinStill, pGrabIn);
                    DsError.ThrowExceptionForHR( hr ); 
                }
            }
            finally
            {
                // An extra Release() is necessary here
                if (sampGrabber != null)
                {
                    // Only local references are released here; m_pinStill, m_VidControl and
                    // m_deviceFilter remain in use.
                    Marshal.ReleaseComObject(sampGrabber); 
                    sampGrabber = null;
                }

                if (pStill != null) 
                {
                    Marshal.ReleaseComObject(pStill); 
                    pStill = null;
                }

                if (pRendIn != null) 
                {
                    Marshal.ReleaseComObject(pRendIn); 
                    pRendIn = null;
                }

                if (pGrabIn != null)
                {
                    Marshal.ReleaseComObject(pGrabIn); 
                    pGrabIn = null;
                }
            }
        }

        // Show the video in the control and run the graph
        private void StartViewfinder(Control hControl)
        {
            // The video window is parented and sized before Run, so the renderer draws inside the
            // control from the first frame.
            ConfigVideoWindow(hControl);

            IMediaControl mediaCtrl = m_FilterGraph as IMediaControl;
            int hr = mediaCtrl.Run();
            DsError.ThrowExceptionForHR( hr );
        }

        // Read and store the properties
        private CameraInfo GetCameraInfo(IBaseFilter capFilter)
        {
            // Reads the capture pin's current format and the device's brightness and contrast
            // ranges; only the VideoInfo format type is accepted.
            int hr;
            CameraInfo camInfo =new CameraInfo();

            AMMediaType media = new AMMediaType();

            // Get the output pin from the capture filter so we can query the media type
            IPin capturePin = DsFindPin.ByCategory(capFilter, PinCategory.Capture, 0);

            // Get the video properties from the pin.
            IAMStreamConfig videoStreamConfig =capturePin as IAMStreamConfig;

            hr = videoStreamConfig.GetFormat(out media);

            // Released here, no longer needed
            Marshal.ReleaseComObject(videoStreamConfig);
            videoStreamConfig = null;

            // The HRESULT is checked only after the stream config reference has been released, so
            // an error does not skip that release.
            DsError.ThrowExceptionForHR( hr );

            // Formats other than VideoInfo, or a missing format block, are rejected with
            // NotSupportedException.
            if ((media.formatType != FormatType.VideoInfo) ||
                (media.formatPtr == IntPtr.Zero) )
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }
            
            // Grab the size info
            camInfo.SubType=media.subType;         

            VideoInfoHeader v;  
            try
            {
                v = (VideoInfoHeader) Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            }
            finally
            {
                DsUtils.FreeAMMediaType(media);
                media = null;
            }

            camInfo.VideoWidth = v.BmiHeader.Width;
            camInfo.VideoHeight = v.BmiHeader.Height;
            camInfo.BitsPerPixel = v.BmiHeader.BitCount;
            // Click allocates Math.Abs(Stride) × VideoHeight bytes from this value. The grabber
            // delivers RGB24 whatever the pin's depth, in rows padded to four bytes; for 640×480
            // that is 1920 × 480 = 921600.
            camInfo.Stride = (camInfo.VideoWidth * 3 + 3) & ~3;
            
            camInfo.SupportsBrightness=false;
            camInfo.SupportsContrast=false;

            try
            {
                // Also stores the device's IAMVideoProcAmp in a member for later use by
                // SetBrightness and SetContrast.
                this.m_vidProcAmp=capFilter as IAMVideoProcAmp;
                if(m_vidProcAmp !=null)
                {
                    int min,max;
                    int step,defaultValue;
                    VideoProcAmpFlags flags;

                    hr=m_vidProcAmp.GetRange( VideoProcAmpProperty.Brightness, out min, out max, 
                        out step, out defaultValue, out flags);
                    DsError.ThrowExceptionForHR( hr );
                    // Support is recorded only when the returned flags equal Manual exactly; any
                    // other flag value leaves the property marked unsupported.
                    if(flags==VideoProcAmpFlags.Manual)
                    {
                        camInfo.SupportsBrightness=true;
                        camInfo.MinBrightness=min;
                        camInfo.MaxBrightness=max;
                    }

                    hr=m_vidProcAmp.GetRange( VideoProcAmpProperty.Contrast, out min, out max, 
                        out step, out defaultValue, out flags);
                    DsError.ThrowExceptionForHR( hr );
                    if(flags==VideoProcAmpFlags.Manual)
                    {
                        camInfo.SupportsContrast=true;
                        camInfo.MinContrast=min;
                        camInfo.MaxContrast=max;
                    }
                }
            }
            catch 
            {
                // Any failure while querying the ranges marks both brightness and contrast as
                // unsupported instead of failing Initialize.
                camInfo.SupportsBrightness=false;
                camInfo.SupportsContrast=false;
            }

            return camInfo;
        }


        // Set the location and size of the video window
        private void ConfigVideoWindow(Control hControl)
        {
            int hr;
            IVideoWindow videoWindow = m_FilterGraph as IVideoWindow;
            
            // Makes the renderer's window a child of the control so the video appears inside it.
            hr = videoWindow.put_Owner( hControl.Handle );            
            DsError.ThrowExceptionForHR( hr );

            hr = videoWindow.put_WindowStyle( WindowStyle.Child | WindowStyle.ClipChildren | WindowStyle.ClipSiblings );
            DsError.ThrowExceptionForHR( hr );

            hr = videoWindow.put_Visible( OABool.True );
            DsError.ThrowExceptionForHR( hr );        

            Rectangle rc = hControl.ClientRectangle;
            // Fills the control's client area; for example, a 320×240 control gives a window at
            // 0,0 with size 320×240.
            hr = videoWindow.SetWindowPosition( 0,0, rc.Right, rc.Bottom);
            DsError.ThrowExceptionForHR( hr );
        }

        // Set up the sample grabber
        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber)
        {
            int hr;
            AMMediaType media;

            // Set the media type to Video/RGB24
            media = new AMMediaType();
            // Only RGB24 video is accepted, which matches the Format24bppRgb Bitmap built in
            // TakePicture.
            media.majorType = MediaType.Video;
            media.subType = MediaSubType.RGB24;
            media.formatType = FormatType.VideoInfo;
            hr = sampGrabber.SetMediaType( media );
            DsError.ThrowExceptionForHR( hr );
            
            DsUtils.FreeAMMediaType(media);
            media = null;

            // Configure the samplegrabber
            hr = sampGrabber.SetCallback( this, 1 );

            // Callback mode 1 selects BufferCB, which receives a pointer to the frame bytes; mode
            // 0 would call SampleCB instead.
            DsError.ThrowExceptionForHR( hr );
        }

        // Shut down capture
        private void CloseInterfaces()
        {
            // Trap any errors to avoid causing an exception trying to exit a half started program
            try
            {
                // Errors from Stop are swallowed so that the releases below still run during a
                // partial shutdown.
                if( this.m_FilterGraph != null )
                {
                    IMediaControl mediaCtrl = this.m_FilterGraph as IMediaControl;

                    // Stop the graph
                    mediaCtrl.Stop( );
                }
            }
            catch( Exception )
            {
            }
            // don't release the VideoWindow as it wasn't created by quartz as a COM object.

            if( this.m_FilterGraph != null )
            {
                // Each member is nulled after release, so calling this again does nothing.
                Marshal.ReleaseComObject( this.m_FilterGraph ); 
                this.m_FilterGraph = null; 
            }

            if (m_VidControl != null)
            {
                Marshal.ReleaseComObject( this.m_VidControl ); 
                m_VidControl = null; 
            }

            if( this.m_pinStill != null )
            { 
                Marshal.ReleaseComObject( this.m_pinStill ); 
                this.m_pinStill = null; 
            }
            if( this.m_vidProcAmp != null )
            {
                Marshal.ReleaseComObject( this.m_vidProcAmp ); 
                this.m_vidProcAmp = null; 

            }
        }

        // Show the device property page, or the VFW dialog
        public void DisplayPropertyPage( IntPtr parentHandle)
        {
            // Prefers the filter's ISpecifyPropertyPages, merged with its first output pin's
            // pages; if the filter lacks that interface, it falls back to the VFW config dialog,
            // and otherwise does nothing.
            int hr = 0;

            // Does the device filter support the ISpecifyPropertyPages interface?
            ISpecifyPropertyPages propPages = m_deviceFilter as ISpecifyPropertyPages;

            // If not, show the VFW dialog if there is one
            if (propPages == null)
            {
                IAMVfwCompressDialogs vfwDialog = m_deviceFilter as IAMVfwCompressDialogs;
                if (vfwDialog != null)
                {
                    hr = vfwDialog.ShowDialog(VfwCompressDialogs.Config, IntPtr.Zero);
                    DsError.ThrowExceptionForHR(hr);
                }
                return;
            }

            // Get the filter's name, this is likely to be the name of the USB
            // device attached to the computer (exception made for devices on the motherboard
            FilterInfo filterInfo;
            // The filter name becomes the frame caption; the graph reference that QueryFilterInfo
            // returns is released at the end.
            hr = m_deviceFilter.QueryFilterInfo(out filterInfo);
            DsError.ThrowExceptionForHR(hr);

            // Get the property pages from the property bag
            DsCAUUID caGUID;
            hr = propPages.GetPages(out caGUID);
            DsError.ThrowExceptionForHR(hr);

            //Get supported propety pages of the output pin
            DsCAUUID pinGUIDs;
            IPin thePin = DsFindPin.ByDirection(m_deviceFilter, PinDirection.Output, 0);
            ISpecifyPropertyPages iSpec = thePin as ISpecifyPropertyPages;
            if (iSpec != null)
            {
                hr = iSpec.GetPages(out pinGUIDs);
                DsError.ThrowExceptionForHR(hr);

                //Add the result to the return of the other
                if (pinGUIDs.cElems > 0)
                {
                    int size = Marshal.SizeOf(typeof(Guid));
                    // Allocates room for both GUID lists and copies the filter's pages first, then
                    // the pin's; for example, 3 filter pages and 2 pin pages need 5 × 16 = 80
                    // bytes, with the pin GUIDs starting at byte 48.
                    IntPtr mergedPages = Marshal.AllocCoTaskMem((caGUID.cElems + pinGUIDs.cElems) * size);
                    for (int countData = 0; countData < (caGUID.cElems) * size; countData++)
                        Marshal.WriteByte(mergedPages, countData, Marshal.ReadByte(caGUID.pElems, countData));
                    for (int countData = 0; countData < pinGUIDs.cElems * size; countData++)
                        Marshal.WriteByte(mergedPages, countData + (caGUID.cElems * size), Marshal.ReadByte(pinGUIDs.pElems, countData));
                    
                    // Both original arrays are freed, so from here caGUID describes only the
                    // merged block.
                    Marshal.FreeCoTaskMem(caGUID.pElems);
                    Marshal.FreeCoTaskMem(pinGUIDs.pElems);

                    caGUID.pElems = mergedPages;
                    caGUID.cElems = caGUID.cElems + pinGUIDs.cElems;
                }
            }

            //Get the IUnknown references
            Object filterUnk = m_deviceFilter;

            // Create and display the property frame (OleCreatePropertyFrame)
            hr = OleCreatePropertyFrame(parentHandle, 0, 0, filterInfo.achName, 1, ref filterUnk,
                caGUID.cElems, caGUID.pElems, 0, 0, IntPtr.Zero);
            // OleCreatePropertyFrame is modal, so this point is reached only after the user closes
            // the dialog.
            DsError.ThrowExceptionForHR(hr);

            // Free the page list; propPages is m_deviceFilter itself, which stays in use
            Marshal.FreeCoTaskMem(caGUID.pElems);

            // Free the graph object
            if (filterInfo.pGraph != null)
                Marshal.ReleaseComObject(filterInfo.pGraph);
        }

        #region "Sample Callback Methods"

        // Callback defintion for using ISampleGrabber's SampleCB (callback method)
        int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
        {    
            // Not used, because SetCallback chose BufferCB; the sample is released and 0 is
            // returned.
            Marshal.ReleaseComObject(pSample);
            return 0;
        }

        // The bits of the sample callback routine that interests us
        int ISampleGrabberCB.BufferCB(double dblSampleTime, IntPtr pBuffer, int lBufferSize)
        {
            // Runs on the streaming thread for every frame; clearing the flag before copying means
            // only one frame is copied per Click.
            if (m_WantOne)
            {
                m_WantOne = false;
                // Copies lBufferSize bytes, for example 921600 for 640×480 RGB24, which is the
                // size Click allocates.
                CopyMemory(m_ipBuffer, pBuffer, lBufferSize);
                m_PictureReady.Set();
            }
            return 0;
        }
        #endregion
    }
        #endregion
}
