/*
 * Builds a single-page FixedDocument that prints a bitmap centred in the printable area the chosen
 * printer reports for its current ticket, optionally refusing when the image does not fit.
 */
using System;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace _IXDEZA.Print
{
    internal static class PrintHelper
    {
        /// <summary>
        /// Divides pixel counts into WPF layout units, so a 3125-pixel-wide bitmap becomes 1000
        /// units wide.
        /// </summary>
        private static readonly double IMAGE_DPI_SCALE = 3.125;

        public static FixedDocument GenerateDocument(BitmapSource bitmap, PrintDialog print, bool checkMargin = false)
        {
            var imageableArea = print.PrintQueue.GetPrintCapabilities(print.PrintTicket);
            var page = new FixedPage();
            page.Width = imageableArea.PageImageableArea.ExtentWidth;
            page.Height = imageableArea.PageImageableArea.ExtentHeight;

            var image = new Image();
            image.Source = bitmap;
            // Image real size is larger than what WPF needs to output.
            image.Width = bitmap.PixelWidth / IMAGE_DPI_SCALE;
            image.Height = bitmap.PixelHeight / IMAGE_DPI_SCALE;

            // Half the leftover space goes to each side; a 1000-wide image on an 800-wide page
            // gives -100.
            double offsetX = (page.Width - image.Width) / 2;
            double offsetY = (page.Height - image.Height) / 2;

            // Tolerates up to 2 units of overflow per side; without checkMargin, oversized images
            // simply get negative margins.
            if (checkMargin && (offsetX < -2 || offsetY < -2))
            {
                throw new InvalidOperationException("所选打印用纸太小或方向不正确，放不下要打印的图片");
            }
            image.Margin = new System.Windows.Thickness(offsetX, offsetY, offsetX, offsetY);
            page.Children.Add(image);
            page.UpdateLayout();
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            var doc = new FixedDocument
            {
                Pages =
                {
                    pageContent
                }
            };
            return doc;
        }
    }
}
