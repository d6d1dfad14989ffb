/*
 * Declares the contract every camera driver implements and the two enums it uses. The interface's
 * own comments set the order of calls: DeviceExists before anything else, then Initialize, then
 * Start with a PictureBox for preview, then TakePicture, which returns a Bitmap, and finally Stop.
 * Zoom, brightness and contrast are exchanged as UInt16 percentages. GetCapability tells, for each
 * CameraCapabilities value, whether a driver can control that setting.
 */
namespace PICSCapture
{
    using System;
    using System.Collections.Specialized;
    using System.Windows.Forms;
    using System.Drawing;

    //All of our camera classes MUST implement this interface.
    public interface CameraBase
    {
        #region Information Methods
        //Checks and returns the type of the camera.
        CameraType GetCameraType();

        //Method to check if the camera exists. Use this method before using any other methods.
        bool DeviceExists();
        #endregion Information Methods

        #region Camera control methods
        //Initializes the camera
        void Initialize();
        //Starts the camera and shows previewing
        void Start(PictureBox picBox);
        //Takes a picture
        Bitmap TakePicture();
        //Stops the camera and preview
        void Stop();

        #endregion Camera control methods

        #region Camera Settings and Capabilities
        /// <summary>
        /// Flash modes are exchanged as plain strings rather than an enum, so only the implementing
        /// camera defines which names exist.
        /// </summary>
        StringCollection GetFlashOptions();
        string GetCurrentFlashOption();

        //Checks the specified capability
        bool GetCapability(CameraCapabilities camCaps);

        //Sets the flash mode
        void SetFlashOption(string flashOption);

        //Zooms in the camera
        void ZoomIn();

        //Zooms out the camera
        void ZoomOut();

        //Used to set the zoom percentage of the camera.
        void SetZoom(UInt16 zoomPercentage);

        //Gets the current zoom percentage
        UInt16 GetCurrentZoom();

        //Used to set the brightness of the image
        void SetBrightness(UInt16 brightnessPercent);

        //Returns the brightness percentage
        UInt16 GetCurrentBrightness();

        //Used to set the contrast
        void SetContrast(UInt16 contrastPercent);

        //Gets the current contrast
        UInt16 GetCurrentContrast();

        //Shows the properties dialog of the camera, when available. The dialog is Modal.
        void ShowPropertiesDialog();
        #endregion Camera Settings
    }

    //Defines the type of the camera
    public enum CameraType
    {
        /// <summary>
        /// As the first member, Undefined has the value 0, which is also the default of any
        /// CameraType field that was never assigned.
        /// </summary>
        Undefined,  //To be used if an exception occured obtaining the type
        CanonPSRec,  //Canon Powershot cam with recording capabilities
        CanonCD,    //canon Powershot cam with controlled drive.
        DirectShow,  //Device that uses direct show filters to access camera.
        WIA         //Device that uses WIA.
    }

    //Defines the capabilities of any camera.
    public enum CameraCapabilities
    {
        /// <summary>
        /// Undefined has the value 0, which is the default of any unassigned CameraCapabilities
        /// value.
        /// </summary>
        Undefined,  //Use to guage misceallaneous errors. Undefined implies an error.
        Flash,      //whether we can control flash of the camera
        Zoom,       //Wheter we can control zoom
        Brightness, //Whether we can control brightness
        /// <summary>
        /// Members are numbered by their order, so inserting or reordering members changes the
        /// integer any stored value stands for.
        /// </summary>
        Contrast,   //Whether we can control firmware post-processed contrast

    }
}
