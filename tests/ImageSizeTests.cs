/*
 * Saves and resizes real bitmaps in a temp folder for each test; the constructor creates the
 * folder and Dispose deletes it with its contents, and xUnit builds a fresh instance for each
 * test. Noise makes random images that compress poorly, while blank bitmaps compress well. This
 * contrast lets the tests push SaveToJpeg both to pad a small file upward and to fail on one it
 * can't fit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using _IXDEZA.ImageUtils;
using Xunit;

namespace IXDEZA.Tests
{
    /// <summary>
    /// The sizes of the saved photos: the spec-size JPEG within the spec's file sizes, the resized
    /// upload and the cropped headshot.
    /// </summary>
    public class ImageSizeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "IXDEZA.Tests." + Guid.NewGuid().ToString("N"));

        public ImageSizeTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static Bitmap Noise(int width, int height)
        {
            // The fixed seed gives the same pixels on every run.
            var random = new Random(1);
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            return bitmap;
        }

        [Fact]
        public void SpecSizeJpegIsPaddedUpToTheMinimum()
        {
            var path = Path.Combine(folder, "一寸-白.jpg");
            using (var bitmap = new Bitmap(16, 16, PixelFormat.Format24bppRgb))
            {
                // A blank 16×16 JPEG is much smaller than 20000 bytes, so this checks that
                // SaveToJpeg grows the file into the range.
                ImageUtil.SaveToJpeg(bitmap, path, minFileSize: 20000, maxFileSize: 30000);
            }
            var size = new FileInfo(path).Length;
            Assert.InRange(size, 20000, 30000);
        }

        [Fact]
        public void SpecSizeJpegThatCannotFitThrows()
        {
            var path = Path.Combine(folder, "photo.jpg");
            using (var bitmap = Noise(200, 200))
            {
                // 200×200 noise can't be brought into either window, a band from 20000 to 21000
                // bytes or a cap of 1100 bytes, and the failed saves leave no file behind.
                Assert.Throws<InvalidOperationException>(() => ImageUtil.SaveToJpeg(bitmap, path, minFileSize: 20000, maxFileSize: 21000));
                Assert.Throws<InvalidOperationException>(() => ImageUtil.SaveToJpeg(bitmap, path, minFileSize: 1, maxFileSize: 1100));
            }
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ResizeKeepsTheRequestedSizeOrRatio()
        {
            using (var source = new Bitmap(400, 300, PixelFormat.Format24bppRgb))
            using (var exact = ImageUtil.ChangeImgSize(source, 295, 413))
            using (var boxed = ImageUtil.ChangeImgMaxSize(source, 100))
            using (var small = new Bitmap(50, 40, PixelFormat.Format24bppRgb))
            {
                Assert.Equal(new Size(295, 413), exact.Size);
                // Fitting 400×300 into 100 keeps the 4:3 ratio: the longer side becomes 100 and
                // the other becomes 300 × 100 / 400 = 75.
                Assert.Equal(new Size(100, 75), boxed.Size);
                // An image already within the limit is returned as the same object.
                Assert.Same(small, ImageUtil.ChangeImgMaxSize(small, 100));
            }
        }

        [Fact]
        public void CropTakesTheRectanglesPixels()
        {
            // FromLTRB(5, 2, 15, 8) is 10 wide and 6 tall, and each cropped pixel (x, y) must
            // equal source pixel (x+5, y+2).
            using (var source = Noise(20, 10))
            using (var cropped = ImageUtil.CropImage(source, Rectangle.FromLTRB(5, 2, 15, 8)))
            {
                Assert.Equal(new Size(10, 6), cropped.Size);
                for (var y = 0; y < 6; y++)
                    for (var x = 0; x < 10; x++)
                        Assert.Equal(source.GetPixel(x + 5, y + 2), cropped.GetPixel(x, y));
            }
        }
    }
}
