using _IXDEZA;
using Xunit;

namespace IXDEZA.Tests
{
    public class FBLevelTests
    {
        /// <summary>
        /// The beautify cache reuses an image only for an equal level, so each of the ten
        /// strengths must count.
        /// </summary>
        [Fact]
        public void LevelsCompareAllTenStrengths()
        {
            Assert.True(new FBLevel(0.5) == new FBLevel(0.5, 0.5, 0.5, 0.5, 0.5, 0.5, 0.5, 0.5, 0.5, 0.5));
            for (var i = 0; i < 10; i++)
            {
                var s = new double[10];
                s[i] = 0.1;
                var other = new FBLevel(s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9]);
                Assert.True(new FBLevel(0) != other);
                Assert.False(new FBLevel(0) == other);
            }
        }
    }
}
