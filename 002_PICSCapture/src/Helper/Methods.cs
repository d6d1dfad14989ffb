/*
 * Parses the two headers at the start of an in-memory bitmap, finds and copies its pixel bytes,
 * and scales pictures. GetBitmapHeaders fills both structs from raw bytes, and its bfOffBits can
 * be passed to GetBitmapData to get the pixel address. Copy then moves a given number of bytes
 * into a managed array. None of the raw readers checks bounds, so every pointer must address
 * enough readable bytes.
 */
using System;
using System.Drawing;

namespace PICSCapture.Helper
{
    //The following structures are customized to natively handle the
    //DIB format. HDIBs will be used for grabbing, managing memory and
    //saving pictures.
    public struct BITMAPFILEHEADER
    {
        public UInt16 bfType;
        public UInt32 bfSize;
        public UInt16 bfReserved1;
        public UInt16 bfReserved2;
        public UInt32 bfOffBits;
    }

    /// <summary>
    /// GetBitmapHeaders fills these fields only up to biSizeImage, so the resolution and
    /// colour-count fields keep whatever values the caller's struct already held.
    /// </summary>
    public struct BITMAPINFOHEADER
    {
        public UInt32 biSize;
        public Int32 biWidth;
        public Int32 biHeight;
        public UInt16 biPlanes;
        public UInt16 biBitCount;
        public UInt32 biCompression;
        public UInt32 biSizeImage;
        public Int32 biXPelsPerMeter;
        public Int32 biYPelsPerMeter;
        public UInt32 biClrUsed;
        public UInt32 biClrImportant;
    }

    class Methods
    {
        /// <summary>
        /// Copies raw bitmap data into a fileHeader and infoHeader structure representing a DIB bitmap.
        /// </summary>
        public static unsafe void GetBitmapHeaders(IntPtr data, ref BITMAPFILEHEADER fileHeader, ref BITMAPINFOHEADER infoHeader)
        {
            byte* pData = (byte*)data.ToPointer();

            // Unlike every other field, bfType takes its first byte as the high byte, so bytes
            // 0x12 0x34 give 0x1234, while a low-byte-first field would read them as 0x3412.
            fileHeader.bfType = (UInt16)(*(pData) * 256 + *(pData + 1));
            // The four bytes are combined low byte first, so bytes 0x36 0x10 0x00 0x00 give 0x36 +
            // 0x10 * 256 = 4150.
            fileHeader.bfSize = (UInt32)(*(pData + 2) + 256 * (*(pData + 3)) + 65536 * (*(pData + 4)) + 16777216 * (*(pData + 5)));
            fileHeader.bfReserved1 = (UInt16)(*(pData + 6) + *(pData + 7) * 256);
            fileHeader.bfReserved2 = (UInt16)(*(pData + 8) + *(pData + 9) * 256);
            fileHeader.bfOffBits = (UInt32)(*(pData + 10) + *(pData + 11) * 256 + *(pData + 12) * 65536 + *(pData + 13) * 16777216);

            // The info header starts at offset 14, right after the fourteen bytes of the file
            // header.
            infoHeader.biSize = (UInt32)(*(pData + 14) + *(pData + 15) * 256 + *(pData + 16) * 65536 + *(pData + 17) * 16777216);
            infoHeader.biWidth = (Int32)(*(pData + 18) + *(pData + 19) * 256 + *(pData + 20) * 65536 + *(pData + 21) * 16777216);
            infoHeader.biHeight = (Int32)(*(pData + 22) + *(pData + 23) * 256 + *(pData + 24) * 65536 + *(pData + 25) * 16777216);
            infoHeader.biPlanes = (UInt16)(*(pData + 26) + *(pData + 27) * 256);
            infoHeader.biBitCount = (UInt16)(*(pData + 28) + *(pData + 29) * 256);
            infoHeader.biCompression = (UInt32)(*(pData + 30) + *(pData + 31) * 256 + *(pData + 32) * 65536 + *(pData + 33) * 16777216);
            infoHeader.biSizeImage = (UInt32)(*(pData + 34) + *(pData + 35) * 256 + *(pData + 36) * 65536 + *(pData + 37) * 16777216);
        }

        /// <summary>
        /// Returns the address at which the picture data begins.
        /// </summary>
        public static unsafe IntPtr GetBitmapData(IntPtr pictureData, UInt32 offset)
        {
            // The offset counts bytes and is cast to int, so base address A with offset 54 gives A
            // + 54.
            return new IntPtr((byte*)pictureData.ToPointer() + (int)offset);
        }

        /// <summary>
        /// Resizes the specified bitmap into a new Bitmap with specified width and height.
        /// </summary>
        public static Bitmap ResizeBitmap(System.Drawing.Bitmap b, int nWidth, int nHeight)
        {
            // The source is stretched to exactly nWidth by nHeight without keeping its aspect
            // ratio, and the caller owns the returned Bitmap.
            Bitmap result = new Bitmap(nWidth, nHeight);
            using (Graphics g = Graphics.FromImage(result))
                g.DrawImage(b, 0, 0, nWidth, nHeight);
            return result;
        }

        /// <summary>
        /// Converts raw bytes in memory to a UInt32 type.
        /// </summary>
        public static unsafe UInt32 PtrToUInt32(byte* ptr)
        {
            // The bytes are read low byte first, so 0x28 0x00 0x00 0x00 gives 40.
            return (UInt32)(*ptr + *(ptr + 1) * 256 + *(ptr + 2) * 65536 + *(ptr + 3) * 16777216);
        }

        /// <summary>
        /// Converts raw bytes in memory to a UInt16 type.
        /// </summary>
        public static unsafe UInt16 PtrToUInt16(byte* ptr)
        {
            return (UInt16)(*ptr + *(ptr + 1) * 256);
        }

        /// <summary>
        /// Assigns raw bytes in memory to a byte array. Size is limited to the bitmapsize of the image.
        /// </summary>
        public unsafe static void Copy(IntPtr src, byte[] dest, UInt32 size)
        {
            byte* pbSrc = (byte*)src.ToPointer();
            // The copy runs one byte at a time; dest must hold at least size elements, or the
            // indexer throws IndexOutOfRangeException.
            for (int i = 0; i < size; ++i)
                dest[i] = pbSrc[i];
        }
    }
}
