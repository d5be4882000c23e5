/*
 * Checks PaperSpec conversions at 300 dpi. 152 mm is 152 / 25.4 × 300 ≈ 1795.3 px, and 102 mm ≈
 * 1204.7 px, which gives 1205. In the other direction, 1800 px is 1800 / 300 × 25.4 = 152.4 mm.
 */
using _IXDEZA.Print;
using Xunit;

namespace IXDEZA.Tests
{
    public class PaperSpecTests
    {
        [Fact]
        public void SixInchSheetInMillimetresAndPixels()
        {
            var fromMm = new PaperSpec(152.0, 102.0, 300);
            Assert.Equal(1795, fromMm.PixelWidth);
            Assert.Equal(1205, fromMm.PixelHeight);

            var fromPixels = new PaperSpec(1800, 1200, 300);
            Assert.Equal(152.4, fromPixels.MmWidth, 6);
            Assert.Equal(101.6, fromPixels.MmHeight, 6);
        }
    }
}
