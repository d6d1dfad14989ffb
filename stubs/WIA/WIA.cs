/*
 * Stands in for Interop.WIA, the interop assembly of the Windows Image Acquisition automation
 * library, with the types and members camWIA calls. The WIA service does not exist on this
 * machine, so a DeviceManager lists no devices and the device, item, image and property
 * interfaces below are never handed out. The constants are WIA's own.
 */
using System.Collections;
using System.Collections.Generic;

namespace WIA
{
    public enum WiaDeviceType
    {
        UnspecifiedDeviceType = 0,
        ScannerDeviceType = 1,
        CameraDeviceType = 2,
        VideoDeviceType = 3
    }

    public enum WiaSubType
    {
        UnspecifiedSubType = 0,
        RangeSubType = 1,
        ListSubType = 2,
        FlagSubType = 3
    }

    public static class CommandID
    {
        public const string wiaCommandTakePicture = "{AF933CAC-ACAD-11D2-A093-00C04F72DC3C}";
    }

    public static class FormatID
    {
        public const string wiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    }

    public class DeviceManager
    {
        /// <summary>
        /// The devices the WIA service knows; without the service there are none.
        /// </summary>
        public DeviceInfos DeviceInfos
        {
            get { return new DeviceInfos(new List<DeviceInfo>()); }
        }
    }

    public class DeviceInfos : IEnumerable
    {
        private readonly List<DeviceInfo> infos;

        internal DeviceInfos(List<DeviceInfo> infos)
        {
            this.infos = infos;
        }

        public int Count
        {
            get { return infos.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return infos.GetEnumerator();
        }
    }

    public interface DeviceInfo
    {
        WiaDeviceType Type { get; }
        Device Connect();
    }

    public interface Device
    {
        Properties Properties { get; }
        Item ExecuteCommand(string CommandID);
    }

    public interface Item
    {
        object Transfer(string FormatID);
    }

    public interface ImageFile
    {
        Vector FileData { get; }
    }

    public interface Vector : IEnumerable
    {
        object get_BinaryData();
    }

    public interface Properties : IEnumerable
    {
    }

    public interface Property
    {
        int PropertyID { get; }
        bool IsReadOnly { get; }
        WiaSubType SubType { get; }
        int SubTypeMin { get; }
        int SubTypeMax { get; }
        int SubTypeStep { get; }
        Vector SubTypeValues { get; }
        object get_Value();
        void set_Value(ref object Value);
    }
}
