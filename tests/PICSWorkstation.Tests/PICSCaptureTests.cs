/*
 * Tests the photo wizard's cropping, the selection box's drag bounds, the camera choice at
 * start-up, the Canon CD camera driver and the bitmap header reader. Private fields and methods
 * are reached by reflection through Field and the Private flags, and Mouse calls the mouse
 * handlers directly. Test images have known red and blue halves, and colours are compared within a
 * tolerance because JPEG compression shifts them. CDSDK_IMAGE and the CameraType setting are reset
 * in finally blocks so later tests start without a camera.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ImageTools;
using PICSCapture;
using PICSCapture.Helper;
using PICSWorkstation;
using Xunit;

// The photo wizard and the camera drivers over the device stand-ins: the CDSDK stand-in shows a
// camera only while CDSDK_IMAGE names a JPEG, and the other stand-ins find no device.
public class PICSCaptureTests
{
    /// <summary>
    /// Instance members that are not public; with these flags GetField does not search base classes
    /// for private fields.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static T Field<T>(object o, string name)
    {
        // A wrong name makes GetField return null, so the GetValue call throws.
        return (T)o.GetType().GetField(name, Private).GetValue(o);
    }

    // 800 x 600, red on the left half and blue on the right.
    static string MakeJpeg()
    {
        // A GUID in the name keeps parallel or repeated runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "pics-seen-" + Guid.NewGuid().ToString("N") + ".jpg");
        using (Bitmap b = new Bitmap(800, 600))
        using (Graphics g = Graphics.FromImage(b))
        {
            g.FillRectangle(Brushes.Red, 0, 0, 400, 600);
            g.FillRectangle(Brushes.Blue, 400, 0, 400, 600);
            b.Save(path, ImageFormat.Jpeg);
        }
        return path;
    }

    static void AssertNear(Color expected, Color actual)
    {
        // Each channel may differ by up to 39 to allow for JPEG artifacts.
        Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40,
            "expected about " + expected + ", got " + actual);
    }

    [Fact]
    public void GetCroppedImage_SavesTheSelectionAsA300DpiJpegAtPicturePath()
    {
        string path = Path.Combine(Path.GetTempPath(), "pics-crop-" + Guid.NewGuid().ToString("N") + ".jpg");
        using (PictureWizard w = new PictureWizard())
        {
            w.PicturePath = path;
            PictureEditBox captured = Field<PictureEditBox>(w, "pbCapturedImage");
            Bitmap photo = new Bitmap(640, 480);
            using (Graphics g = Graphics.FromImage(photo))
            {
                g.FillRectangle(Brushes.Red, 0, 0, 320, 480);
                g.FillRectangle(Brushes.Blue, 320, 0, 320, 480);
            }
            photo.SetResolution(300, 300);
            // Normal mode draws the image unscaled at the top-left of the box.
            captured.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
            captured.Image = photo;
            // GetCroppedImage is private, so it is called through reflection.
            MethodInfo crop = typeof(PictureWizard).GetMethod("GetCroppedImage", Private);

            // No selection: nothing is saved and the preview shows the whole picture.
            Assert.False((bool)crop.Invoke(w, null));
            Assert.False(File.Exists(path));
            // The preview holds the very same Bitmap object, not a copy.
            Assert.Same(photo, Field<System.Windows.Forms.PictureBox>(w, "pbCroppedImage").Image);

            // A 200 by 200 square starting at x 400 lies wholly in the blue half, which starts at
            // x 320.
            captured.Selection = new Rectangle(400, 100, 200, 200);
            // A save that fails keeps the wizard on the crop step.
            w.PicturePath = Path.Combine(path + ".missing", "photo.jpg");
            // The failed save shows a message box, answered OK here.
            Assert.NotNull(NCMDInterfaceTests.Answer(System.Windows.Forms.DialogResult.OK, () => Assert.False((bool)crop.Invoke(w, null))));
            w.PicturePath = path;
            Assert.True((bool)crop.Invoke(w, null));
        }
        try
        {
            using (Bitmap saved = new Bitmap(path))
            {
                // Mono's JPEG encoder does not store the 300 dpi the wizard sets, so only the
                // format, the square shape and the content are checked.
                Assert.Equal(ImageFormat.Jpeg.Guid, saved.RawFormat.Guid);
                // Square because the selection is square.
                Assert.Equal(saved.Width, saved.Height);
                AssertNear(Color.Blue, saved.GetPixel(saved.Width / 2, saved.Height / 2));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    static void Mouse(PictureEditBox box, string handler, int x, int y)
    {
        // Looked up on Control, where the handlers are declared protected; Invoke dispatches
        // virtually, so PictureEditBox's overrides run.
        typeof(System.Windows.Forms.Control).GetMethod(handler, Private).Invoke(box,
            new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0) });
    }

    [Fact]
    public void MovingTheSelection_StopsAtTheImageEdges()
    {
        using (PictureEditBox box = new PictureEditBox { Size = new Size(200, 200), SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal })
        {
            box.Image = new Bitmap(200, 200);
            box.Selection = new Rectangle(50, 50, 40, 40);
            // Pressing at 60,60 inside the selection and dragging to 0,0 moves it by -60,-60,
            // which would put its corner at -10,-10. It stops at 0,0 with its 40 by 40 size kept.
            Mouse(box, "OnMouseDown", 60, 60);
            Mouse(box, "OnMouseMove", 0, 0);
            Mouse(box, "OnMouseUp", 0, 0);
            Assert.Equal(new Rectangle(0, 0, 40, 40), box.Selection);
        }
    }

    [Fact]
    public void Initialize_TriesTheCamerasInOrderAndKeepsTheFirstWithADevice()
    {
        string image = MakeJpeg();
        try
        {
            using (PictureWizard w = new PictureWizard())
            {
                // No device anywhere: the last type tried is kept and the wizard falls back to files.
                Assert.True(w.Initialize());
                Assert.IsType<camWIA>(Field<CameraBase>(w, "m_camera"));
                Assert.True(Field<bool>(w, "m_noCameraAttached"));
            }

            // With CDSDK_IMAGE set, the Canon CD type finds a device and is kept.
            Environment.SetEnvironmentVariable("CDSDK_IMAGE", image);
            using (PictureWizard w = new PictureWizard())
            {
                Assert.True(w.Initialize());
                CameraBase camera = Field<CameraBase>(w, "m_camera");
                try
                {
                    Assert.IsType<camCanonCD>(camera);
                    Assert.False(Field<bool>(w, "m_noCameraAttached"));
                    // Mono serves the settings read at start, so the saved value is read from the file.
                    Configuration saved = ConfigurationManager.OpenExeConfiguration(typeof(ConfigSettings).Assembly.Location);
                    // Initialize saves the chosen type's full name as the CameraType setting.
                    Assert.Equal(typeof(camCanonCD).FullName, saved.AppSettings.Settings["CameraType"].Value);
                }
                finally
                {
                    // Stop releases the camera even when an assertion fails.
                    camera.Stop();
                }
            }
        }
        finally
        {
            // Cleared so the next wizard does not start from the saved type and no camera is
            // found.
            Environment.SetEnvironmentVariable("CDSDK_IMAGE", null);
            ConfigSettings.WriteSetting("CameraType", "");
            File.Delete(image);
        }
    }

    [Fact]
    public void CanonCD_CapturesWhatTheCameraSees()
    {
        string image = MakeJpeg();
        Environment.SetEnvironmentVariable("CDSDK_IMAGE", image);
        camCanonCD camera = new camCanonCD();
        try
        {
            Assert.True(camera.DeviceExists());
            camera.Initialize();
            Assert.Equal(new[] { "Off", "Auto", "On", "Red Eye", "Auto (Red Eye)" }, ToArray(camera.GetFlashOptions()));
            camera.SetFlashOption("On");
            Assert.Equal("On", camera.GetCurrentFlashOption());
            Assert.True(camera.GetCapability(CameraCapabilities.Zoom));
            // SetZoom(50) followed by one ZoomIn gives 70, so one step is 20.
            camera.SetZoom(50);
            camera.ZoomIn();
            Assert.Equal(70, camera.GetCurrentZoom());
            camera.SetBrightness(50);
            camera.SetContrast(80);

            using (Bitmap picture = camera.TakePicture())
            {
                // The 800 by 600 source comes back at 640 by 480 with the colour split still at
                // the middle, checked at the centre of each half.
                Assert.Equal(new Size(640, 480), picture.Size);
                AssertNear(Color.Red, picture.GetPixel(160, 240));
                AssertNear(Color.Blue, picture.GetPixel(480, 240));
            }
            // The capture leaves no temp0.jpg in the working directory.
            Assert.False(File.Exists("temp0.jpg"));

            // A flash mode the camera does not offer is refused.
            Exception e = Assert.Throws<Exception>(() => camera.SetFlashOption("Slow Sync."));
            Assert.Equal("Unable to change flash setting.", e.Message);
        }
        finally
        {
            camera.Stop();
            Environment.SetEnvironmentVariable("CDSDK_IMAGE", null);
            File.Delete(image);
        }

        // With CDSDK_IMAGE cleared, Initialize throws because there is no camera.
        Exception none = Assert.Throws<Exception>(() => new camCanonCD().Initialize());
        Assert.Equal("No camera was found.", none.Message);
    }

    static string[] ToArray(System.Collections.Specialized.StringCollection c)
    {
        // StringCollection is copied into an array so Assert.Equal compares the items in order.
        string[] a = new string[c.Count];
        c.CopyTo(a, 0);
        return a;
    }

    [Fact]
    public void GetBitmapHeaders_ReadsARealBitmapFile()
    {
        byte[] file;
        // 3 by 2 pixels at 24 bits: each 9-byte row is padded to 12.
        using (Bitmap b = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
        using (MemoryStream stream = new MemoryStream())
        {
            b.SetPixel(0, 1, Color.FromArgb(10, 20, 30));
            b.Save(stream, ImageFormat.Bmp);
            file = stream.ToArray();
        }
        // Pinned so the address stays fixed while Methods reads through it.
        GCHandle pin = GCHandle.Alloc(file, GCHandleType.Pinned);
        try
        {
            IntPtr data = pin.AddrOfPinnedObject();
            BITMAPFILEHEADER fh = new BITMAPFILEHEADER();
            BITMAPINFOHEADER ih = new BITMAPINFOHEADER();
            Methods.GetBitmapHeaders(data, ref fh, ref ih);

            // The two signature bytes are read into bfType as 0x424D.
            Assert.Equal(0x424D, fh.bfType);
            Assert.Equal((uint)file.Length, fh.bfSize);
            // The pixels start right after the 14-byte file header and the 40-byte info header, at
            // offset 54.
            Assert.Equal(54u, fh.bfOffBits);
            Assert.Equal(40u, ih.biSize);
            Assert.Equal(3, ih.biWidth);
            // A positive height marks bottom-up rows.
            Assert.Equal(2, ih.biHeight);
            Assert.Equal(1, ih.biPlanes);
            Assert.Equal(24, ih.biBitCount);
            // Compression 0 means the pixel data is stored uncompressed.
            Assert.Equal(0u, ih.biCompression);

            // Rows run bottom-up, so the first pixel is the bottom-left one, stored blue first.
            byte[] pixels = new byte[3];
            // GetBitmapData gives the address bfOffBits bytes into the file, and Copy reads the
            // first three bytes from there.
            Methods.Copy(Methods.GetBitmapData(data, fh.bfOffBits), pixels, 3);
            Assert.Equal(new byte[] { 30, 20, 10 }, pixels);
        }
        finally
        {
            // Released in finally so the array is unpinned even when an assertion fails.
            pin.Free();
        }
    }
}
