/*
 * Stands in for DirectShowLib, the .NET wrapper of Windows' DirectShow, with the types and members
 * that camDirectShow calls. DirectShow and its system device enumerator do not exist on this
 * machine, so DsDevice.GetDevicesOfCat finds no device in any category and the graph, filter and
 * pin types below are never reached. The COM classes (FilterGraph, SmartTee, SampleGrabber,
 * VideoRendererDefault) are empty shells that no DirectShow registers here. DsError turns failing
 * HRESULTs into exceptions as the real library does.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class DsDevice
    {
        public IMoniker Mon;
        public string Name;

        /// <summary>
        /// Lists the devices of a filter category; without DirectShow there are none.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return new DsDevice[0];
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees the format block of a media type and clears it.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mt)
        {
            if (mt.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mt.formatPtr);
            mt.formatPtr = IntPtr.Zero;
        }
    }

    public static class DsFindPin
    {
        /// <summary>
        /// Always returns null whatever filter, category and index it gets, as do ByName and
        /// ByDirection below; DirectShowLib enumerates the filter's pins and returns the one that
        /// matches, giving null only when none does.
        /// </summary>
        public static IPin ByCategory(IBaseFilter filter, Guid category, int index)
        {
            return null;
        }

        public static IPin ByName(IBaseFilter filter, string name)
        {
            return null;
        }

        public static IPin ByDirection(IBaseFilter filter, PinDirection direction, int index)
        {
            return null;
        }
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
    }

    public enum PinDirection
    {
        Input,
        Output
    }

    public enum VideoProcAmpProperty
    {
        Brightness,
        Contrast
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    [Flags]
    public enum VideoControlFlags
    {
        None = 0,
        FlipHorizontal = 0x0001,
        FlipVertical = 0x0002,
        ExternalTriggerEnable = 0x0004,
        Trigger = 0x0008
    }

    [Flags]
    public enum WindowStyle
    {
        ClipSiblings = 0x04000000,
        ClipChildren = 0x02000000,
        Child = 0x40000000
    }

    public enum OABool
    {
        False = 0,
        True = -1
    }

    public enum VfwCompressDialogs
    {
        Config = 0x01
    }

    /// <summary>
    /// Has four of DirectShowLib's fields, so its layout is not the native AM_MEDIA_TYPE; the
    /// library's class also has fixedSizeSamples, temporalCompression, sampleSize, unkPtr and
    /// formatSize, and its FreeAMMediaType also releases unkPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    /// <summary>
    /// BitmapInfoHeader and VideoInfoHeader hold only the fields camDirectShow reads; no format
    /// block is ever filled here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    public struct FilterInfo
    {
        public string achName;
        public IFilterGraph pGraph;
    }

    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    public interface IPin
    {
    }

    public interface IMediaSample
    {
    }

    public interface IBaseFilter
    {
        int QueryFilterInfo(out FilterInfo pInfo);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    public interface IFilterGraph2 : IFilterGraph
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr owner);
        int put_WindowStyle(WindowStyle windowStyle);
        int put_Visible(OABool visible);
        int SetWindowPosition(int left, int top, int width, int height);
    }

    public interface IAMStreamConfig
    {
        int GetFormat(out AMMediaType pmt);
        int SetFormat(AMMediaType pmt);
    }

    public interface IAMVideoControl
    {
        int SetMode(IPin pPin, VideoControlFlags Mode);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }

    public interface IAMVfwCompressDialogs
    {
        int ShowDialog(VfwCompressDialogs iDialog, IntPtr hwnd);
    }

    /// <summary>
    /// A plain class, so casting a new instance to IFilterGraph2 or IMediaControl throws
    /// InvalidCastException, as it does for the three classes below; DirectShowLib's ComImport
    /// classes create COM objects that answer these casts.
    /// </summary>
    public class FilterGraph
    {
    }

    public class SmartTee
    {
    }

    public class SampleGrabber
    {
    }

    public class VideoRendererDefault
    {
    }
}
