/*
 * Holds an image as two raw byte buffers plus its size: a foreground with three bytes per pixel
 * and a mask with one byte per pixel. It can be built from a single 32-bit ARGB PNG, from separate
 * foreground and mask bitmaps, or from ready buffers, and ImageUtil does all the pixel reading.
 */
using _IXDEZA.ImageUtils;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace _IXDEZA
{
    public class BitmapBytesCache
    {
        public byte[] Foreground { get; private set; }
        public byte[] Mask { get; private set; }


        public int Width { get; private set; }
        public int Height { get; private set; }

        public BitmapBytesCache(Bitmap bitmap)
        {
            if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
                throw new ArgumentException("必须是像素格式为Format32bppArgb的png", "bitmap");

            Width = bitmap.Width;
            Height = bitmap.Height;

            Foreground = ImageUtil.GetBGR24Buffer(bitmap);
            Mask = ImageUtil.GetMaskBufferFromPng(bitmap);
        }

        /// <summary>
        /// Only the sizes of the two bitmaps are compared here, so a mask with a different size
        /// throws before any pixels are read.
        /// </summary>
        public BitmapBytesCache(Bitmap foreground, Bitmap mask)
        {
            Width = foreground.Width;
            Height = foreground.Height;

            if (mask.Width != Width || mask.Height != Height)
                throw new ArgumentException("遮罩尺寸必须和前景一致", "mask");

            Foreground = ImageUtil.GetBGR24Buffer(foreground);
            Mask = ImageUtil.GetMaskBuffer(mask);
        }

        public BitmapBytesCache(byte[] foreground, byte[] mask, int width, int height)
        {
            // For a 2×2 image the foreground must be 12 bytes and the mask 4 bytes. The arrays are
            // stored as passed, so later changes by the caller show through.
            if (foreground.Length != width * height * 3)
                throw new ArgumentException("前景长度不符合长宽", "foreground");

            if (mask.Length != width * height)
                throw new ArgumentException("遮罩长度不符合长宽", "mask");

            Foreground = foreground;
            Mask = mask;
            Width = width;
            Height = height;
        }
    }
}
