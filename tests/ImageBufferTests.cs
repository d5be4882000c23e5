/*
 * Tests how ImageUtil converts between Bitmaps and packed byte buffers: packing rows without
 * stride padding, merging a colour buffer with a one-byte-per-pixel mask into a 32-bit image, and
 * blending a foreground over a background by the mask. The helpers build counting byte sequences,
 * copy a bitmap's locked memory out raw, and write packed rows into a bitmap at its stride. This
 * lets expected and actual layouts be compared byte for byte. A reflection helper picks the
 * ComposeBackground overload by its parameter types.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using _IXDEZA;
using _IXDEZA.ImageUtils;
using Xunit;

namespace IXDEZA.Tests
{
    /// <summary>
    /// The packed buffers that carry the service's images through the headshot, the background
    /// colour and the cut-out.
    /// </summary>
    public class ImageBufferTests
    {
        /// <summary>
        /// Gives start, start+1, and so on; for example, length 3 from 10 gives 10, 11, 12. Values
        /// above 255 wrap because of the byte cast.
        /// </summary>
        private static byte[] Sequence(int length, int start = 1)
        {
            var buf = new byte[length];
            for (var i = 0; i < length; i++)
                buf[i] = (byte)(start + i);
            return buf;
        }

        private static byte[] RawBytes(Bitmap bitmap)
        {
            // Copies Stride times Height bytes, padding included, so the result matches the
            // bitmap's memory exactly.
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            var buf = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            bitmap.UnlockBits(data);
            return buf;
        }

        private static void WriteRows(Bitmap bitmap, byte[] packed, int bytesPerRow)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // Each row lands at Scan0 + row * Stride, while bytesPerRow is the unpadded width, so
            // any padding bytes at row ends are left untouched.
            for (var row = 0; row < bitmap.Height; row++)
                Marshal.Copy(packed, row * bytesPerRow, data.Scan0 + row * data.Stride, bytesPerRow);
            bitmap.UnlockBits(data);
        }

        [Fact]
        public void CutOutTakesAlphaFromMaskAndColourFromForeground()
        {
            var fg = Sequence(2 * 2 * 3, 10);
            var mask = new byte[] { 255, 0, 128, 7 };

            using (var png = ImageUtil.MergeFGAndMaskToPng(fg, mask, 2, 2))
            {
                Assert.Equal(PixelFormat.Format32bppArgb, png.PixelFormat);
                // Each pixel takes its three foreground bytes, then the mask byte as alpha; the
                // third pixel, for example, is 16, 17, 18 with alpha 128.
                Assert.Equal(new byte[] { 10, 11, 12, 255, 13, 14, 15, 0, 16, 17, 18, 128, 19, 20, 21, 7 }, RawBytes(png));
            }
            // Eleven colour bytes is one short of 2×2×3, and three mask bytes is one short of 2×2,
            // so both size mismatches throw.
            Assert.Throws<ArgumentException>(() => ImageUtil.MergeFGAndMask(new byte[11], mask, 2, 2));
            Assert.Throws<ArgumentException>(() => ImageUtil.MergeFGAndMask(fg, new byte[3], 2, 2));
        }

        /// <summary>
        /// Mono binds a call to ComposeBackground by comparing all its overloads, and those that
        /// take a WPF Brush can't load here; so the overload is found among those that load.
        /// </summary>
        private static object ComposeBackground(Type[] types, params object[] args)
        {
            // Walks the public methods by name, skips any whose parameter types fail to load, and
            // invokes the first one whose types match exactly; the null target works because the
            // method is static.
            foreach (var method in typeof(ImageUtil).GetMethods())
            {
                if (method.Name != "ComposeBackground")
                    continue;
                Type[] parameters;
                try
                {
                    parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                if (parameters.SequenceEqual(types))
                    return method.Invoke(null, args);
            }
            throw new MissingMethodException("ComposeBackground");
        }

        [Fact]
        public void BackgroundIsBlendedByTheMask()
        {
            var fg = new byte[] { 200, 200, 200, 200, 200, 200, 200, 200, 200 };
            var bg = new byte[] { 100, 100, 100, 100, 100, 100, 100, 100, 100 };

            // Mask 255 keeps the foreground value 200, mask 0 takes the background value 100, and
            // 128 out of 255 lands roughly halfway, at 150.
            Assert.Equal(new byte[] { 200, 200, 200, 100, 100, 100, 150, 150, 150 },
                ComposeBackground(new[] { typeof(byte[]), typeof(byte[]), typeof(byte[]), typeof(int), typeof(int) },
                    fg, bg, new byte[] { 255, 0, 128 }, 3, 1));

            using (var brush = new SolidBrush(Color.FromArgb(10, 20, 30)))
            {
                // With a brush as the background and a mask of 0 everywhere, every pixel takes the
                // brush colour in B, G, R order: 30, 20, 10 for red 10, green 20 and blue 30.
                Assert.Equal(new byte[] { 30, 20, 10, 30, 20, 10 },
                    ComposeBackground(new[] { typeof(byte[]), typeof(Brush), typeof(byte[]), typeof(int), typeof(int) },
                        new byte[6], brush, new byte[2], 2, 1));
            }
        }

        [Fact]
        public void ColourBuffersDropRowPaddingAndTheFourthByte()
        {
            // A 5-pixel 24-bit row is 15 bytes, but GDI+ rounds the stride up to 16.
            // GetBGR24Buffer must therefore drop one padding byte per row to match the 30-byte
            // sequence.
            var packed = Sequence(5 * 2 * 3);
            using (var rgb24 = new Bitmap(5, 2, PixelFormat.Format24bppRgb))
            {
                WriteRows(rgb24, packed, 15);
                Assert.Equal(packed, ImageUtil.GetBGR24Buffer(rgb24));
            }

            using (var argb = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
            {
                // Each 32-bit pixel loses its fourth byte, so 8 bytes become 6.
                WriteRows(argb, new byte[] { 1, 2, 3, 255, 4, 5, 6, 255 }, 8);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, ImageUtil.GetBGR24Buffer(argb));
            }
        }

        [Fact]
        public void MaskBufferDropsRowPadding()
        {
            // A 10-byte 8-bit row has a stride of 12, so two padding bytes per row must be
            // removed.
            var packed = Sequence(10 * 3);
            using (var mask = new Bitmap(10, 3, PixelFormat.Format8bppIndexed))
            {
                WriteRows(mask, packed, 10);
                Assert.Equal(packed, ImageUtil.GetMaskBuffer(mask));
            }
        }

        [Fact]
        public void UnsupportedFormatsAndSizesAreRejected()
        {
            using (var rgb16 = new Bitmap(4, 4, PixelFormat.Format16bppRgb565))
            using (var rgb24 = new Bitmap(4, 4, PixelFormat.Format24bppRgb))
            using (var mask = new Bitmap(3, 4, PixelFormat.Format8bppIndexed))
            {
                // GetBGR24Buffer refuses 16-bit colour, and GetMaskBuffer refuses a 24-bit image.
                Assert.Throws<PixelFormartNotSupportException>(() => ImageUtil.GetBGR24Buffer(rgb16));
                Assert.Throws<PixelFormartNotSupportException>(() => ImageUtil.GetMaskBuffer(rgb24));
                // BitmapBytesCache throws for a 3×4 mask with a 4×4 image, and also when built
                // from the 24-bit image alone.
                Assert.Throws<ArgumentException>(() => new BitmapBytesCache(rgb24, mask));
                Assert.Throws<ArgumentException>(() => new BitmapBytesCache(rgb24));
            }
        }
    }
}
