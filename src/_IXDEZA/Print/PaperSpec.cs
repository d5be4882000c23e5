/*
 * Holds a paper size both in millimetres and as the scanned image's pixels at a DPI. Each
 * constructor takes one form and derives the other at 25.4 mm per inch.
 */
using System;

namespace _IXDEZA.Print
{
    // 相纸信息
    public class PaperSpec
    {
        public double MmWidth;      // 相纸宽（mm）
        public double MmHeight;     // 相纸高（mm）
        public int PixelWidth;      // 相纸扫描图像宽像素部分
        public int PixelHeight;     // 相纸扫描图像高像素部分
        public int Dpi;             // 相纸扫描DPI

        // 根据相纸扫描图像像素尺寸生成
        public PaperSpec (int pixelWidth, int pixelHeight, int dpi = ConstValues.DefaultDpi)
        {
            this.PixelWidth = pixelWidth;
            this.PixelHeight = pixelHeight;
            this.Dpi = dpi;
            // Example: 2480 px at 300 dpi gives 2480 / 300 × 25.4 ≈ 209.97 mm.
            this.MmWidth = ((double)PixelWidth / Dpi) * 25.4;
            this.MmHeight = ((double)PixelHeight / Dpi) * 25.4;
        }

        // 根据相纸尺寸生成
        public PaperSpec (double mmWidth, double mmHeight, int dpi = ConstValues.DefaultDpi)
        {
            this.MmWidth = mmWidth;
            this.MmHeight = mmHeight;
            this.Dpi = dpi;
            // Example: 210 mm at 300 dpi gives 2480.3, rounded to 2480, so a round trip may not
            // return the exact millimetres.
            this.PixelWidth = (int)Math.Round((MmWidth / 25.4) * dpi);
            this.PixelHeight = (int)Math.Round((MmHeight / 25.4) * dpi);
        }
    }
}
