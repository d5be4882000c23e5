/*
 * Converts images between GDI+ bitmaps, WPF bitmap sources and flat byte buffers, and also
 * resizes, crops, composites and saves them. The byte buffers are tightly packed rows: three bytes
 * per pixel for colour and one byte per pixel for a mask. GetBGR24Buffer and the GetMaskBuffer
 * methods build them from locked bitmap memory by removing row padding. MergeFGAndMask and
 * ComposeBackground combine them, and the BytesToBitmap methods add the padding back and wrap the
 * result in a Bitmap. WPF brushes are turned into GDI+ brushes before any drawing. Many methods
 * take a dispose flag that disposes their input bitmap after use.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace _IXDEZA.ImageUtils
{
    public static class ImageUtil
    {
        /// <summary>
        /// Compared against a source bitmap's PixelFormat in ConvertPixelFormat. A bitmap with this
        /// format is redrawn through Graphics instead of being converted with Clone.
        /// </summary>
        private const int PixelFormat32bppCMYK = 8207;

        /// <summary>
        /// 根据一个rgb缓冲和mask缓冲数组，构造一个32bppArgb的缓冲，其中argb中的rgb来自rgb
        /// 而argb中的a来自mask
        /// rgb缓冲和mask缓冲的尺寸都要等于像素尺寸，rgb要求按顺序是r,g和b
        /// </summary>
        /// <param name="rgbForeground"></param>
        /// <param name="mask"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static byte[] MergeFGAndMask(byte[] rgbForeground, byte[] mask, int width, int height)
        {
            // Both inputs must be packed with no row padding. For a 3×2 image, rgbForeground must
            // be 18 bytes and mask must be 6. A wrong length throws before the output is
            // allocated.
            if (rgbForeground.Length != width*height*3)
                throw new ArgumentException("rgbForeground长度必须为像素数量*3", "rgbForeground");
            if (mask.Length != width*height)
                throw new ArgumentException("mask长度必须为像素数量", "mask");

            var argb = new byte[width*height*4];
            for (var i = 0; i < height; i++)
            {
                var offPixel = width*i;
                for (var j = 0; j < width; j++)
                {
                    // A pixel at row i, column j has linear index width*i+j. With width 4, row 1,
                    // column 2, that index is 6, so the colour bytes start at offset 18, the
                    // output group starts at 24, and the mask byte is mask[6].
                    var curRgbOffset = (offPixel + j)*3;
                    var curArgbOffset = (offPixel + j)*4;
                    // The three input bytes go to positions 0–2 of the output group in the same
                    // order they arrive.
                    argb[curArgbOffset] = rgbForeground[curRgbOffset];
                    argb[curArgbOffset + 1] = rgbForeground[curRgbOffset + 1];
                    argb[curArgbOffset + 2] = rgbForeground[curRgbOffset + 2];
                    // The mask byte fills position 3 of each four-byte group, which is the slot
                    // both callers here read as alpha. A mask of 0 makes the pixel fully
                    // transparent and 255 makes it fully opaque.
                    argb[curArgbOffset + 3] = mask[offPixel + j];
                }
            }
            return argb;
        }

        /// <summary>
        /// 对MergeFGAndMask的封装，返回WriteableBitmap
        /// </summary>
        /// <param name="rgbForeground"></param>
        /// <param name="mask"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static BitmapSource MergeFGAndMaskToBS(byte[] rgbForeground, byte[] mask, int width, int height)
        {
            var argb = MergeFGAndMask(rgbForeground, mask, width, height);
            // The merged buffer is written in one call with stride width*4. That stride matches
            // the packed layout from MergeFGAndMask, so rows line up with no padding.
            var bs = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            bs.WritePixels(new Int32Rect(0, 0, width, height), argb.ToArray(), width*4, 0);
            return bs;
        }

        /// <summary>
        /// 对MergeFGAndMask的封装，返回Bitmap
        /// </summary>
        /// <param name="cache"></param>
        /// <returns></returns>
        public static Bitmap MergeFGAndMaskToPng(BitmapBytesCache cache)
        {
            // Forwards the cache's foreground, mask and dimensions unchanged.
            return MergeFGAndMaskToPng(cache.Foreground, cache.Mask, cache.Width, cache.Height);
        }

        /// <summary>
        /// 对MergeFGAndMask的封装，返回Bitmap
        /// </summary>
        /// <param name="rgbForeground"></param>
        /// <param name="mask"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap MergeFGAndMaskToPng(byte[] rgbForeground, byte[] mask, int width, int height)
        {
            var argb = MergeFGAndMask(rgbForeground, mask, width, height);
            // The merged pixels are copied into unmanaged memory. The Bitmap built on the next
            // line reads its pixels from that block, so the block must stay allocated for as long
            // as the bitmap is used.
            var argbPtr = Marshal.AllocHGlobal(argb.Length);
            Marshal.Copy(argb, 0, argbPtr, argb.Length);
            return new Bitmap(width, height, width*4, PixelFormat.Format32bppArgb, argbPtr);
        }

        /// <summary>
        /// Rebuilds bit as a 32bpp ARGB bitmap. It draws bit onto a fresh canvas, splits that
        /// canvas into foreground and mask bytes through BitmapBytesCache, and merges them back
        /// with MergeFGAndMaskToPng. The input bitmap is not disposed; the caller keeps ownership.
        /// </summary>
        public static Bitmap bitmaptobitmapcache(Bitmap bit)
        {
            byte[] bt;
            using (MemoryStream mstream = new MemoryStream())
            {
                bit.Save(mstream, ImageFormat.Png);
                bt = new byte[mstream.Length];
                // Save leaves the stream position at the end, so it must be rewound before Read,
                // or nothing would be copied into bt.
                mstream.Seek(0, SeekOrigin.Begin);
                mstream.Read(bt, 0, Convert.ToInt32(mstream.Length));
            }
            System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(bt));
            // Redrawing onto a fresh Format32bppArgb canvas gives BitmapBytesCache the same pixel
            // layout whatever the source format. The PNG round trip supplies only the size, and
            // the source is drawn at that size, one to one, whatever its resolution.
            var nbit = new System.Drawing.Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            var graphic = Graphics.FromImage(nbit);
            graphic.DrawImage(bit, 0, 0, img.Width, img.Height);
            graphic.Dispose();
            img.Dispose();
            // From here on, only the cache's Foreground, Mask, Width and Height are used, so nbit
            // is disposed right after the cache is built.
            var cache = new BitmapBytesCache(nbit);
            nbit.Dispose();
            return MergeFGAndMaskToPng(cache.Foreground, cache.Mask, cache.Width, cache.Height);
        }

        /// <summary>
        /// 把刷子转换为像素数组
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="width">输出的rgba宽度</param>
        /// <param name="height">输出的rgba高度</param>
        /// <returns></returns>
        public static byte[] BrushToBytes(System.Windows.Media.Brush brush, int width, int height)
        {
            // The WPF brush is converted at the output size, so a gradient spans exactly the
            // width×height area that is filled.
            return BrushToBytes(MediaBrushToBrush(brush, width, height), width, height);
        }

        /// <summary>
        /// 把刷子转换为像素数组
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="width">输出的rgba宽度</param>
        /// <param name="height">输出的rgba高度</param>
        /// <returns></returns>
        public static byte[] BrushToBytes(System.Drawing.Brush brush, int width, int height)
        {
            // A 24bpp canvas makes GetBGR24Buffer return three bytes per pixel. Passing true there
            // disposes this temporary bitmap once it has been read.
            var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = GetHQGraphicsFromImage(bmp))
                g.FillRectangle(brush, 0, 0, width, height);
            return GetBGR24Buffer(bmp, true);
        }

        /// <summary>
        /// 把24bpp或者32bpp的Bitmap转换为rgb数组
        /// </summary>
        /// <param name="bitmap">要求具有Format24bppRgb 或 Format32bppArgb格式</param>
        /// <returns></returns>
        /// <exception cref="PixelFormartNotSupportException"></exception>
        public static byte[] GetBGR24Buffer(Bitmap bitmap, bool disposeSrcBmp = false)
        {
            // Only these three formats have a branch in the BitmapData overload. Any other format
            // throws here, and the exception carries the format.
            if (bitmap.PixelFormat != PixelFormat.Format24bppRgb &&
                bitmap.PixelFormat != PixelFormat.Format32bppArgb &&
                bitmap.PixelFormat != PixelFormat.Format32bppRgb)
            {
                throw new PixelFormartNotSupportException("不支持的像素格式:" + bitmap.PixelFormat, bitmap.PixelFormat);
            }
            // Locking in the bitmap's own format avoids any conversion. Unlocking happens before
            // the optional dispose, because a locked bitmap must be unlocked on a live object.
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            var buf = GetBGR24Buffer(bitmapData);
            bitmap.UnlockBits(bitmapData);
            if (disposeSrcBmp)
                bitmap.Dispose();
            return buf;
        }

        /// <summary>
        /// 把24bpp或者32bpp的Bitmap转换为rgb数组
        /// </summary>
        /// <param name="bitmap">要求具有Format24bppRgb 或 Format32bppArgb格式</param>
        /// <returns></returns>
        /// <exception cref="PixelFormartNotSupportException"></exception>
        public static byte[] GetBGR24Buffer(BitmapData bitmapData)
        {
            byte[] buf = null;
            var src = bitmapData.Scan0;
            // The whole locked area is copied, including any per-row padding; each format branch
            // then decides which bytes to keep.
            var srcBuf = new byte[bitmapData.Stride*bitmapData.Height];
            Marshal.Copy(src, srcBuf, 0, srcBuf.Length);

            switch (bitmapData.PixelFormat)
            {
                case PixelFormat.Format24bppRgb:
                    // Padding is stripped only when Stride is wider than the pixel data. With
                    // width 5, each row holds 15 data bytes; a 16-byte stride leaves 1 padding
                    // byte per row, which is skipped. With width 4, 12 equals the stride, so the
                    // copied buffer is returned as is.
                    if (bitmapData.Width*3 != bitmapData.Stride)
                    {
                        var desBuf = new byte[bitmapData.Width*bitmapData.Height*3];
                        for (var i = 0; i < bitmapData.Height; i++)
                        {
                            var desOff = i*bitmapData.Width*3;
                            var srcOff = i*bitmapData.Stride;
                            for (var j = 0; j < bitmapData.Width*3; j++)
                            {
                                desBuf[desOff + j] = srcBuf[srcOff + j];
                            }
                        }
                        buf = desBuf;
                    }
                    else
                    {
                        buf = srcBuf;
                    }
                    break;
                case PixelFormat.Format32bppArgb:
                    var desArgbBuf = new byte[bitmapData.Width*bitmapData.Height*3];
                    var index = 0;
                    for (var i = 0; i < bitmapData.Height; i++)
                    {
                        for (var j = 0; j < bitmapData.Width*4; j++)
                        {
                            // (j+1)%4 is 0 at j = 3, 7, 11 and so on, which drops the fourth byte
                            // of each pixel and keeps the first three in memory order. For width
                            // 2, j runs from 0 to 7 and bytes 0, 1, 2, 4, 5, 6 are kept, giving 6
                            // bytes. Each row starts at i*Stride.
                            if ((j + 1)%4 != 0)
                            {
                                desArgbBuf[index] = srcBuf[i*bitmapData.Stride + j];
                                index++;
                            }
                        }
                    }
                    buf = desArgbBuf;
                    break;
                case PixelFormat.Format32bppRgb:
                    // Handled the same way as 32bppArgb: the fourth byte of each pixel is dropped
                    // and the other three are kept in memory order.
                    var desArgbBuf1 = new byte[bitmapData.Width*bitmapData.Height*3];
                    var index1 = 0;
                    for (var i = 0; i < bitmapData.Height; i++)
                    {
                        for (var j = 0; j < bitmapData.Width*4; j++)
                        {
                            if ((j + 1)%4 != 0)
                            {
                                desArgbBuf1[index1] = srcBuf[i*bitmapData.Stride + j];
                                index1++;
                            }
                        }
                    }
                    buf = desArgbBuf1;
                    break;
                default:
                    throw new PixelFormartNotSupportException("不支持的像素格式:" + bitmapData.PixelFormat, bitmapData.PixelFormat);
            }
            // In every branch that returns, the buffer holds three bytes per pixel; only the 24bpp
            // branch with no padding returns it at Stride*Height.
            return buf;
        }

        /// <summary>
        /// 把Format32bppArgb格式的Mask从A通道转换成一维数组
        /// </summary>
        /// <param name="bitmap">要求具有Format32bppArgb格式</param>
        /// <param name="maskHeight"></param>
        /// <returns></returns>
        /// <exception cref="PixelFormartNotSupportException"></exception>
        public static byte[] GetMaskBufferFromPng(Bitmap bitmap, bool disposeSrcBmp = false)
        {
            // Only 32bppArgb is accepted, because the mask is taken from the fourth byte of each
            // pixel.
            if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
                throw new PixelFormartNotSupportException("不支持的像素格式" + bitmap.PixelFormat, bitmap.PixelFormat);

            // Same lock, read, unlock, then optional dispose order as GetBGR24Buffer.
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            var buf = GetMaskBufferFromPng(bitmapData);
            bitmap.UnlockBits(bitmapData);
            if (disposeSrcBmp)
                bitmap.Dispose();
            return buf;
        }

        /// <summary>
        /// 把Format32bppArgb格式的Mask从A通道转换成一维数组，跳过了bitmapData.Stride与宽度不等的空白部分
        /// </summary>
        /// <param name="bitmap">要求具有Format32bppArgb格式</param>
        /// <param name="maskHeight"></param>
        public static byte[] GetMaskBufferFromPng(BitmapData bitmapData)
        {
            byte[] buf = null;
            var src = bitmapData.Scan0;
            switch (bitmapData.PixelFormat)
            {
                case PixelFormat.Format32bppArgb:
                    var srcbuf = new byte[bitmapData.Stride*bitmapData.Height];
                    Marshal.Copy(src, srcbuf, 0, srcbuf.Length);
                    buf = new byte[bitmapData.Width*bitmapData.Height];
                    var j = 0;
                    // Scans the whole copied buffer and keeps each byte whose index%4 is 3, in
                    // order. For a 2×1 image, indices 3 and 7 become the two mask bytes.
                    for (var i = 0; i < srcbuf.Length; i++)
                    {
                        if (i%4 == 3)
                            buf[j++] = srcbuf[i];
                    }
                    break;
                default:
                    throw new PixelFormartNotSupportException("不支持的像素格式:" + bitmapData.PixelFormat, bitmapData.PixelFormat);
            }
            return buf;
        }

        /// <summary>
        /// 把Format8bppIndexed格式的Mask转换成一维数组
        /// </summary>
        /// <param name="bitmap">要求具有Format8bppIndexed格式</param>
        /// <returns></returns>
        public static byte[] GetMaskBuffer(Bitmap mask, bool disposeSrcBmp = false)
        {
            // Only 8bpp indexed masks are accepted. The raw palette indices are returned as mask
            // values; the palette itself is never read.
            if (mask.PixelFormat != PixelFormat.Format8bppIndexed)
                throw new PixelFormartNotSupportException("不支持的像素格式" + mask.PixelFormat, mask.PixelFormat);

            var bitmapData = mask.LockBits(new Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.ReadOnly, mask.PixelFormat);
            var src = bitmapData.Scan0;
            var srcBuf = new byte[bitmapData.Stride*bitmapData.Height];
            Marshal.Copy(src, srcBuf, 0, srcBuf.Length);
            var width = bitmapData.Width;
            var height = bitmapData.Height;
            byte[] desBuf;
            // Rounds width up to a multiple of 4 and uses the result as the source row length,
            // instead of reading bitmapData.Stride. For width 10, that is 10 − 2 + 4 = 12; width
            // 12 stays 12.
            var adjustedWidth = width%4 == 0 ? width : width - width%4 + 4;
            if (width != adjustedWidth)
            {
                desBuf = new byte[width*height];
                for (var i = 0; i < height; i++)
                {
                    var desOff = i*width;
                    var srcOff = i*adjustedWidth;
                    for (var j = 0; j < width; j++)
                    {
                        desBuf[desOff + j] = srcBuf[srcOff + j];
                    }
                }
            }
            else
            {
                // When width is already a multiple of 4, the copied Stride*Height buffer is
                // returned without repacking.
                desBuf = srcBuf;
            }
            // Unlocked only after the pixels have been copied into the managed array.
            mask.UnlockBits(bitmapData);
            if (disposeSrcBmp)
                mask.Dispose();
            return desBuf;
        }

        /// <summary>
        /// 除Bitmap为WPF的Imaging.CreateBitmapSourceFromBitmap实现，不会随着GC释放Bitmap导致图片无法显示
        /// 
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        //http://stackoverflow.com/questions/26306690/making-a-deep-copy-createbitmapsourcefromhbitmap-data-persists-after-original-hb
        [DllImport("Gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// GetHbitmap creates a GDI bitmap handle. The finally block releases that handle with
        /// DeleteObject, whether or not CreateBitmapSourceFromHBitmap throws. Freeze makes the
        /// returned source read-only, so it can be used from other threads.
        /// </summary>
        public static BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap bmp)
        {
            var ptr = bmp.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(ptr);
            }
        }

        public static BitmapSource BitmapToTransformedBS(Bitmap bitmap)
        {
            var tmp = BitmapToBitmapSource(bitmap);
            // Looks for property 274 and reads the first byte of its value as an orientation code.
            // Codes 2 to 8 each wrap the source in a TransformedBitmap with a flip, a rotation or
            // both. A missing property, or any other code, returns the untransformed source.
            if (bitmap.PropertyIdList.Contains(274))
            {
                var orientation = (int)bitmap.GetPropertyItem(274).Value[0];
                switch (orientation)
                {
                    case 2:
                        return new TransformedBitmap(tmp, new ScaleTransform(-1, 1));
                    case 3:
                        return new TransformedBitmap(tmp, new RotateTransform(180));
                    case 4:
                        return new TransformedBitmap(tmp, new ScaleTransform(1, -1));
                    case 5:
                        return new TransformedBitmap(tmp, new TransformGroup
                        {
                            Children = new TransformCollection
                            {
                                new RotateTransform(90),
                                new ScaleTransform(-1, 1)
                            }
                        });
                    case 6:
                        // A 90° rotation swaps the output dimensions, so a 400×300 source becomes
                        // a 300×400 result.
                        return new TransformedBitmap(tmp, new RotateTransform(90));
                    case 7:
                        return new TransformedBitmap(tmp, new TransformGroup
                        {
                            Children = new TransformCollection
                            {
                                new RotateTransform(90),
                                new ScaleTransform(1, -1)
                            }
                        });
                    case 8:
                        return new TransformedBitmap(tmp, new RotateTransform(-90));
                }
            }
            return tmp;
        }

        /// <summary>
        /// 把WPF的刷子转换为GDI+的刷子，只支持SolidColorBrush和LinearGradientBrush
        /// </summary>
        /// <param name="brush"></param>
        /// <param name="width">渐变区域的宽度</param>
        /// <param name="height">渐变区域的高度</param>
        /// <returns></returns>
        public static System.Drawing.Brush MediaBrushToBrush(System.Windows.Media.Brush brush, int width, int height)
        {
            // The solid colour is copied channel by channel, alpha included.
            if (brush is SolidColorBrush)
            {
                var color = ((SolidColorBrush) brush).Color;
                return new SolidBrush(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
            }
            if (brush is LinearGradientBrush)
            {
                // Only the colours of the first two gradient stops are used; the brush's stop
                // offsets, start and end points, and any further stops have no effect. The result
                // is always a vertical gradient over a width×height rectangle at the origin. The
                // brush needs at least two stops for stops[1] to exist.
                var stops = ((LinearGradientBrush) brush).GradientStops;
                var startColor = System.Drawing.Color.FromArgb(stops[0].Color.A, stops[0].Color.R, stops[0].Color.G, stops[0].Color.B);
                var endColor = System.Drawing.Color.FromArgb(stops[1].Color.A, stops[1].Color.R, stops[1].Color.G, stops[1].Color.B);
                return new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, width, height), startColor, endColor,
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            }
            // Any other brush type, including null, reaches this throw.
            throw new InvalidOperationException("不支持除SolidColorBrush和LinearGradientBrush之外的笔刷");
        }

        /// <summary>
        /// The caller owns the returned Graphics and must dispose it. Bicubic interpolation is used
        /// for scaling, while smoothing and pixel offset are left off.
        /// </summary>
        public static System.Drawing.Graphics GetHQGraphicsFromImage(Bitmap bitmap)
        {
            var g = Graphics.FromImage(bitmap);

            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            return g;
        }

        /// <summary>
        /// 把1字节表示的一个像素点的一维数组转换为位图
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap BytesToBitmapIndex8(byte[] buf, int width, int height)
        {
            byte[] desbuf;
            // Rows of an 8bpp bitmap are padded to a multiple of 4 bytes. For width 6, each row
            // becomes 6 − 2 + 4 = 8 bytes: 6 are copied and 2 stay zero. That padded width is
            // passed as the stride.
            var adjustedWidth = width%4 == 0 ? width : width - width%4 + 4;
            if (width != adjustedWidth)
            {
                desbuf = new byte[adjustedWidth*height];
                for (var i = 0; i < height; i++)
                {
                    var desOff = i*adjustedWidth;
                    var srcOff = i*width;
                    for (var j = 0; j < width; j++)
                    {
                        desbuf[desOff + j] = buf[srcOff + j];
                    }
                }
            }
            else
            {
                desbuf = buf;
            }
            // The padded buffer is copied into unmanaged memory, and the new Bitmap reads its
            // pixels from that block.
            var ptr = Marshal.AllocHGlobal(desbuf.Length);
            Marshal.Copy(desbuf, 0, ptr, desbuf.Length);
            return new Bitmap(width, height, adjustedWidth, PixelFormat.Format8bppIndexed, ptr);
        }

        /// <summary>
        /// 把3字节表示的一个像素点的一维数组转换为位图
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap BytesToBitmapRgb24(byte[] buf, int width, int height)
        {
            byte[] desbuf;
            // This value is the padded row length in bytes, not in pixels. For width 5 it is (5 −
            // 1 + 4)*3 = 24, against 15 data bytes; for width 4 it equals width*3 = 12, so no
            // repacking is done.
            var adjustedWidth = width%4 == 0 ? width*3 : (width - width%4 + 4)*3;
            if (width*3 != adjustedWidth)
            {
                desbuf = new byte[adjustedWidth*height];
                for (var i = 0; i < height; i++)
                {
                    var desOff = i*adjustedWidth;
                    var srcOff = i*width*3;
                    for (var j = 0; j < width*3; j++)
                    {
                        desbuf[desOff + j] = buf[srcOff + j];
                    }
                }
            }
            else
            {
                desbuf = buf;
            }
            var ptr = Marshal.AllocHGlobal(desbuf.Length);
            Marshal.Copy(desbuf, 0, ptr, desbuf.Length);
            return new Bitmap(width, height, adjustedWidth, PixelFormat.Format24bppRgb, ptr);
        }

        /// <summary>
        /// 把4字节表示的一个像素点的一维数组转换为位图
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap BytesToBitmapArgb32(byte[] buf, int width, int height)
        {
            // No padding is added here; the stride is width*4, so buf must hold exactly
            // width*height*4 bytes in the layout the bitmap reads.
            var ptr = Marshal.AllocHGlobal(buf.Length);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            return new Bitmap(width, height, width*4, PixelFormat.Format32bppArgb, ptr);
        }

        /// <summary>
        /// 将带有透明通道的前景色图片带入指定背景色的画布中
        /// </summary>
        /// <param name="foreground">前景色图片会覆盖整个背景空间</param>
        /// <param name="backgroundBrush"></param>
        /// <returns></returns>
        public static Bitmap ComposeBackground(Bitmap foreground, System.Drawing.Brush backgroundBrush)
        {
            var width = foreground.Width;
            var height = foreground.Height;
            // A Bitmap created from a width and height alone is 32bpp ARGB. The background fills
            // every pixel first, then the foreground is drawn over it, so its transparent areas
            // show the brush.
            var bitmap = new Bitmap(width, height);
            using (var g = GetHQGraphicsFromImage(bitmap))
            {
                g.FillRectangle(backgroundBrush, 0, 0, width, height);
                g.DrawImage(foreground, 0, 0);
            }
            return bitmap;
        }

        public static Bitmap ComposeBackground(Bitmap foreground, System.Windows.Media.Brush backgroundBrush)
        {
            // The GDI+ brush is built at the foreground's size, so a gradient spans the whole
            // image.
            return ComposeBackground(foreground, MediaBrushToBrush(backgroundBrush, foreground.Width, foreground.Height));
        }

        public static byte[] ComposeBackground(byte[] foreground, System.Windows.Media.Brush bgBrush, byte[] mask, int width, int height)
        {
            // The background buffer comes from a 24bpp bitmap, three bytes per pixel in that
            // bitmap's memory order.
            return ComposeBackground(foreground, BrushToBytes(bgBrush, width, height), mask, width, height);
        }

        public static byte[] ComposeBackground(byte[] foreground, System.Drawing.Brush bgBrush, byte[] mask, int width, int height)
        {
            return ComposeBackground(foreground, BrushToBytes(bgBrush, width, height), mask, width, height);
        }

        /// <summary>
        /// Blends per channel as fg*m + bg*(1−m), where m = mask/255. With a mask of 128, a
        /// foreground of 200 and a background of 0, m is about 0.502 and the result is 100.39,
        /// which the cast truncates to 100. Bytes are blended index by index, so both colour
        /// buffers must share the same channel order and be width*height*3 long.
        /// </summary>
        public static byte[] ComposeBackground(byte[] foreground, byte[] background, byte[] mask, int width, int height)
        {
            var result = new byte[width*height*3];
            for (var i = 0; i < height; i++)
            {
                var offPixel = width*i;
                for (var j = 0; j < width; j++)
                {
                    var curRgbOffset = (offPixel + j)*3;
                    var curMask = mask[offPixel + j]/(float) 255;
                    result[curRgbOffset] = (byte) (foreground[curRgbOffset]*curMask + background[curRgbOffset]*(1 - curMask));
                    result[curRgbOffset + 1] = (byte) (foreground[curRgbOffset + 1]*curMask + background[curRgbOffset + 1]*(1 - curMask));
                    result[curRgbOffset + 2] = (byte) (foreground[curRgbOffset + 2]*curMask + background[curRgbOffset + 2]*(1 - curMask));
                }
            }
            return result;
        }
        #region 调整图片大小
        #region 限定大小的调整
        /// <summary>
        /// 自动调整图片大小到小于至少一个指定大小(像素值)，不改变原始宽高比，并且除非源小于指定大小，否则宽高都会比设定大小小。
        /// </summary>
        /// <param name="sourceImagePath">源图片地址</param>
        /// <param name="resizedImagePath">输出图片</param>
        /// <param name="width">图片最大宽度（单位像素）</param>
        /// <param name="height">图片最大高度（单位像素）</param>
        public static void ChangeImgMaxSize(string sourceImagePath, string resizedImagePath, int width, int height = -1)
        {
            // A negative height means the bound is a square, width by width.
            if (height < 0)
                height = width;
            using (var source = new Bitmap(sourceImagePath))
            {
                // The test is strict, so a source exactly width wide is still resized and
                // re-encoded. A smaller source is copied byte for byte, keeping its original
                // format.
                if (source.Width < width && source.Height < height)
                {
                    File.Copy(sourceImagePath, resizedImagePath, true);
                    return;
                }
                var bmp = ChangeImgMaxSize(source, width, height);
                // The source's property items are carried onto the resized bitmap before saving.
                // SaveToJpeg then disposes the resized bitmap, and the using block disposes the
                // source.
                CopyPropertyItem(source, bmp);
                SaveToJpeg(bmp, resizedImagePath, disposeImage: true);
            }
        }

        //指定宽高进行压缩，短边等比例变化（不被压缩），长度放大或者缩小
        /// <summary>
        /// 自动调整图片大小到小于至少一个指定大小(像素值)，不改变原始宽高比，并且除非源小于指定大小，否则宽高都会比设定大小小。
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap ChangeImgMaxSize(Bitmap sourceImage, int width, int height = -1, bool disposeSourceImage = false)
        {
            if (height < 0)
                height = width;

            Bitmap changedBitmap;
            // The same instance is returned unchanged, and disposeSourceImage is not applied in
            // this branch.
            if (sourceImage.Width < width && sourceImage.Height < height)
            {
                changedBitmap = sourceImage;
            }
            else
            {
                // For a 4000×3000 source with a 1000×1000 bound, ratioX is 4 and ratioY is 3.
                // Width is the tighter side, so the result is 1000×750.
                var ratioX = (double) sourceImage.Width/width;
                var ratioY = (double) sourceImage.Height/height;

                //图片的宽高比大于指定的比例时，调整高度，否则调整宽度
                if (ratioX > ratioY)
                {
                    // Dividing by the larger ratio keeps both sides within the bound. The other
                    // side is truncated toward zero.
                    changedBitmap = ChangeImgSize(sourceImage, width, (int) (sourceImage.Height/ratioX), disposeSourceImage: disposeSourceImage);
                }
                else
                {
                    changedBitmap = ChangeImgSize(sourceImage, (int) (sourceImage.Width/ratioY), height, disposeSourceImage: disposeSourceImage);
                }
            }

            return changedBitmap;
        }
        #endregion
        /// <summary>
        /// 按指定大小调整图片
        /// </summary>
        /// <param name="sourceImagePath">原图片地址</param>
        /// <param name="resizedImagePath">生成的图片地址</param>
        /// <param name="width">指定宽度</param>
        /// <param name="height">指定高度</param>
        public static void ChangeImgSize(string sourceImagePath, string resizedImagePath, int width, int height)
        {
            // The loaded source is disposed by ChangeImgSize. The resized bitmap is saved at the
            // default JPEG quality and then disposed.
            SaveToJpeg(ChangeImgSize(new Bitmap(sourceImagePath), width, height, disposeSourceImage: true), resizedImagePath, ConstValues.DefaultJpgQuality, disposeImage: true);
        }

        /// <summary>
        /// 按指定大小调整图片
        /// </summary>
        /// <param name="sourceImage">原图片地址</param>
        /// <param name="resizedImagePath">生成的图片地址</param>
        /// <param name="width">指定宽度</param>
        /// <param name="height">指定高度</param>
        public static Bitmap ChangeImgSize(Bitmap sourceImage, int width, int height, PixelFormat pixelFormat = PixelFormat.Undefined, bool disposeSourceImage = false)
        {
            // PixelFormat.Undefined is 0, so the default keeps the source's pixel format.
            var desImage = new Bitmap(width, height, pixelFormat == 0 ? sourceImage.PixelFormat : pixelFormat);
            var g = GetHQGraphicsFromImage(desImage);
            // The image is stretched to exactly width×height; the aspect ratio is not preserved
            // here.
            g.DrawImage(sourceImage, 0, 0, width, height);
            g.Dispose();
            if (disposeSourceImage)
                sourceImage.Dispose();
            return desImage;
        }

        /// <summary>
        /// 裁剪图片
        /// </summary>
        /// <param name="sourceImage"></param>
        /// <param name="rectangle"></param>
        /// <param name="disposeSourceImage"></param>
        /// <returns></returns>
        public static Bitmap CropImage(Bitmap sourceImage, System.Drawing.Rectangle rectangle, bool disposeSourceImage = false)
        {
            var bitmap = new Bitmap(rectangle.Width, rectangle.Height, sourceImage.PixelFormat);
            var g = GetHQGraphicsFromImage(bitmap);
            // The rectangle is read in source pixels and drawn at the origin at the same size, so
            // nothing is scaled.
            g.DrawImage(sourceImage, new System.Drawing.Rectangle(0, 0, rectangle.Width, rectangle.Height), rectangle, GraphicsUnit.Pixel);
            g.Dispose();
            if (disposeSourceImage)
                sourceImage.Dispose();
            return bitmap;
        }
        #endregion

        #region 修改图片格式
        public static Bitmap ConvertPixelFormat(Bitmap srcBmp, PixelFormat destFormat, bool disposeSrcBmp)
        {
            Bitmap destBmp = null;
            // If srcBmp already has destFormat, the method returns null and leaves srcBmp
            // undisposed, so callers must handle null.
            if (srcBmp.PixelFormat != destFormat)
            {
                if (srcBmp.PixelFormat == (PixelFormat) PixelFormat32bppCMYK)
                {
                    destBmp = new Bitmap(srcBmp.Width, srcBmp.Height, destFormat);
                    using (var g = GetHQGraphicsFromImage(destBmp))
                        g.DrawImage(srcBmp, 0, 0, srcBmp.Width, srcBmp.Height);
                }
                else
                {
                    // Every other source format is converted by Clone over the full bounds.
                    destBmp = srcBmp.Clone(new Rectangle(0, 0, srcBmp.Width, srcBmp.Height), destFormat);
                }
                if (disposeSrcBmp)
                    srcBmp.Dispose();
            }
            return destBmp;
        }
        #endregion

        #region 保存图片
        /// <param name="bitmap"></param>
        /// <param name="name"></param>
        /// <param name="quality">0-100</param>
        /// <param name="dpi">dpi设定</param>
        /// <param name="disposeImage"></param>
        public static void SaveToJpeg(Bitmap bitmap, string name, int quality = ConstValues.DefaultJpgQuality, int dpi = -1, bool disposeImage = false)
        {
            // Any existing file is removed first. SetDpiViaPropertyItem then changes the passed
            // bitmap's resolution, which the caller will see afterwards.
            if (File.Exists(name))
                File.Delete(name);
            SetDpiViaPropertyItem(bitmap, dpi);
            var ep = new EncoderParameters(1);
            // Quality is passed as the single encoder parameter; both parameter objects are
            // disposed after saving.
            var eqp = new EncoderParameter(Encoder.Quality, quality);
            ep.Param[0] = eqp;
            var ici = GetEncoder(ImageFormat.Jpeg);

            bitmap.Save(name, ici, ep);
            eqp.Dispose();
            ep.Dispose();
            if (disposeImage)
                bitmap.Dispose();
        }

        /// <summary>
        /// 保存图片到JPEG格式，如果保存后的文件大小不在指定大小之间，则调节图片质量使图片满足条件
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="name"></param>
        /// <param name="minFileSize">可能比minFileSize大1024字节</param>
        /// <param name="maxFileSize"></param>
        /// <param name="dpi"></param>
        /// <param name="disposeImage"></param>
        /// <exception cref="InvalidOperationException">如果minFileSize太小或者maxFileSize比minFileSize大的不够，无法达到要求抛出此异常</exception>
        public static void SaveToJpeg(Bitmap bitmap, string name, int minFileSize, int maxFileSize, int dpi = -1, bool disposeImage = false)
        {
            if (File.Exists(name))
                File.Delete(name);
            // A maxFileSize of 0 means there is no upper limit.
            if (maxFileSize == 0)
                maxFileSize = int.MaxValue;
            // Because 0 was already replaced, this branch is reached only when maxFileSize is
            // negative and minFileSize is not positive. With both set to 0, the loop runs instead
            // and saves at quality 100.
            if (maxFileSize <= 0 && minFileSize <= 0)
            {
                SaveToJpeg(bitmap, name, ConstValues.DefaultJpgQuality, dpi, disposeImage);
                return;
            }
            if (maxFileSize - minFileSize < 1024)
            {
                throw new InvalidOperationException("maxFileSize至少要比minFileSize大1024字节");
            }

            var tmpFile = Path.GetTempFileName();
            var quality = 100;//确定质量，每次降低的质量幅度是随着质量值成反比的
            // The step is 2200/quality − 20 in integer arithmetic. The qualities tried are 100,
            // 98, 96, 94, 91, 87, 82, 76, 68, 56, 37; after 37 the value drops to −2 and the loop
            // ends.
            for (; quality >= 10; quality -= 2200 / quality - 20)
            {
                SaveToJpeg(bitmap, tmpFile, quality, dpi: dpi);
                var fileSize = new FileInfo(tmpFile).Length;
                // The first quality whose file fits under maxFileSize is kept. Since quality only
                // falls, a file that is too small at 100 cannot grow by lowering quality, so it
                // gets padded instead.
                if (fileSize <= maxFileSize)
                {
                    if (fileSize < minFileSize)
                    {
                        using (var stream = new FileStream(tmpFile, FileMode.Append))
                        {
                            // Zero bytes are appended after the encoded data so the file ends 100
                            // bytes above the minimum. For example, a 5000-byte file with a
                            // minimum of 8000 gets 3100 bytes appended and ends at 8100.
                            var buf = new byte[minFileSize - fileSize + 100];
                            stream.Write(buf, 0, buf.Length);
                            stream.Flush();
                        }
                    }
                    break;
                }
            }
            if (disposeImage)
                bitmap.Dispose();
            // When no tried quality fits under maxFileSize, quality ends below 10; the temp file
            // is removed and the method throws.
            if (quality < 10)
            {
                File.Delete(tmpFile);
                throw new InvalidOperationException("minFileSize太小，无法满足");
            }
            // The destination was deleted at the start, so the move to name does not collide with
            // an old file.
            File.Move(tmpFile, name);
        }

        public static void SaveToPng(Bitmap bitmap, string name, int dpi = -1, bool disposeImage = false)
        {
            if (File.Exists(name))
                File.Delete(name);
            // A dpi below 0 leaves the resolution unchanged.
            SetDpiViaPropertyItem(bitmap, dpi);
            bitmap.Save(name, ImageFormat.Png);
            if (disposeImage)
                bitmap.Dispose();
        }

        public static void SaveToTempPath(MemoryStream stream, string name)
        {
            // name is relative to ConstValues.TempPath. Unlike the Bitmap overload, this one does
            // not create the directory.
            name = Path.Combine(ConstValues.TempPath, name);
            if (File.Exists(name))
                File.Delete(name);
            var fs = new FileStream(name, FileMode.Create);
            // ToArray writes the whole buffer, whatever the stream's current Position.
            fs.Write(stream.ToArray(), 0, (int) stream.Length);
            fs.Close();
        }

        public static void SaveToTempPath(Bitmap bitmap, string name)
        {
            name = Path.Combine(ConstValues.TempPath, name);
            // Creates any missing folders under the temp path, then saves as a JPEG at quality 90
            // with the default dpi.
            Directory.CreateDirectory(Path.GetDirectoryName(name));
            if (File.Exists(name))
                File.Delete(name);
            SaveToJpeg(bitmap, name, 90, dpi: ConstValues.DefaultDpi);
        }
        #endregion

        /// <summary>
        /// 根据字节流创建一个BitmapImage
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        public static BitmapImage Base64ToBitmapImage(string base64)
        {
            // The BitmapImage created on the next line is replaced by the one StreamToBitmapImage
            // returns. Disposing ms afterwards is fine, because that method loads with OnLoad.
            var buffer = Convert.FromBase64String(base64);
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(buffer))
            {
                bmp = StreamToBitmapImage(ms);
            }
            return bmp;
        }

        public static BitmapImage StreamToBitmapImage(Stream stream)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            // OnLoad makes EndInit read the stream fully, so the caller may close the stream once
            // this method returns. Freeze then makes the image read-only and usable across
            // threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }

        #region 方法细节
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec whose FormatID matches the format's Guid, or null if none
            // does; SaveToJpeg passes that result straight to Save.
            var codecs = ImageCodecInfo.GetImageDecoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        public static void CopyPropertyItem(Bitmap source, Bitmap dest)
        {
            // Every property item is set on dest, replacing any item with the same id already
            // there.
            foreach (var p in source.PropertyItems)
            {
                dest.SetPropertyItem(p);
            }
        }

        public static void SetDpiViaPropertyItem(Bitmap bitmap, int dpiX = -1, int dpiY = -1)
        {
            // A negative dpiX leaves the bitmap untouched; dpiY defaults to dpiX only when it is
            // −1.
            if (dpiX < 0)
                return;
            if (dpiY == -1)
                dpiY = dpiX;
            bitmap.SetResolution(dpiX, dpiY);
            Tools.TryCatchShell(() =>
            {
                // Runs only if property 0x011a exists. The dpi is written low byte first from
                // index 0, so 300 gives bytes 44 and 1; byte 4 is then set to 1. The loop consumes
                // dpiX down to 0.
                if (bitmap.PropertyIdList.Contains(0x011a))
                {
                    var propItm = bitmap.GetPropertyItem(0x011a);
                    var index = 0;
                    while (dpiX != 0)
                    {
                        propItm.Value[index] = (byte)(dpiX % 256);
                        dpiX = dpiX >> 8;
                        index++;
                    }
                    propItm.Value[4] = 1;
                    bitmap.SetPropertyItem(propItm);
                }
                // Same byte layout as above, written from dpiY into property 0x011b, and only if
                // that property exists.
                if (bitmap.PropertyIdList.Contains(0x011b))
                {
                    var propItm = bitmap.GetPropertyItem(0x011b);
                    var index = 0;
                    while (dpiY != 0)
                    {
                        propItm.Value[index] = (byte)(dpiY % 256);
                        dpiY = dpiY >> 8;
                        index++;
                    }
                    propItm.Value[4] = 1;
                    bitmap.SetPropertyItem(propItm);
                }
            }, null, true);
        }
        #endregion
    }

    /// <summary>
    /// Thrown by the buffer readers for an unsupported layout, carrying the offending format so
    /// callers can inspect it.
    /// </summary>
    public class PixelFormartNotSupportException : Exception
    {
        public PixelFormat PixelFormat { get; private set; }
        public PixelFormartNotSupportException(string message, PixelFormat pixelFormat)
            : base(message)
        {
            this.PixelFormat = pixelFormat;
        }
    }
}
