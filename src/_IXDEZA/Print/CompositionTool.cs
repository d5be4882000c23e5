using System.Drawing;
using System.Drawing.Imaging;
using _IXDEZA.ImageUtils;

namespace _IXDEZA.Print
{
    /// <summary>
    /// 排版：把证件照排满一张六寸相纸
    /// </summary>
    public static class CompositionTool
    {
        /// <summary>
        /// White six-inch sheet at dpi with as many whole copies of the photo as fit; the space
        /// left over is shared out evenly between the copies and the edges.
        /// </summary>
        public static Bitmap Composition(Bitmap photo, int dpi)
        {
            PaperSpec paper = new PaperSpec(ConstValues.SixInchPaperMmWidth, ConstValues.SixInchPaperMmHeight, dpi);
            Bitmap sheet = new Bitmap(paper.PixelWidth, paper.PixelHeight, PixelFormat.Format24bppRgb);
            sheet.SetResolution(dpi, dpi);
            int columns = paper.PixelWidth / photo.Width;
            int rows = paper.PixelHeight / photo.Height;
            int gapX = (paper.PixelWidth - columns * photo.Width) / (columns + 1);
            int gapY = (paper.PixelHeight - rows * photo.Height) / (rows + 1);
            using (Graphics g = ImageUtil.GetHQGraphicsFromImage(sheet))
            {
                g.Clear(Color.White);
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        int x = gapX + column * (photo.Width + gapX);
                        int y = gapY + row * (photo.Height + gapY);
                        g.DrawImage(photo, new Rectangle(x, y, photo.Width, photo.Height));
                    }
                }
            }
            return sheet;
        }
    }
}
