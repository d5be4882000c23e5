/*
 * Checks version comparison and the upper-case hex digests returned by Tools.
 */
using System;
using System.IO;
using System.Text;
using _IXDEZA;
using Xunit;

namespace IXDEZA.Tests
{
    /// <summary>
    /// Versions and hashes behind the self-update and the machine code.
    /// </summary>
    public class ToolsTests
    {
        [Fact]
        public void NewerVersionIsGreater()
        {
            // Parts compare as numbers, not as text, so 10 beats 9; the second part decides 1.1
            // against 1.2. Equal versions give false, so true means strictly newer.
            Assert.True(Tools.CompareVersion("1.2.0.10", "1.2.0.9"));
            Assert.False(Tools.CompareVersion("1.1.9.9", "1.2.0.0"));
            Assert.False(Tools.CompareVersion("1.2.3.4", "1.2.3.4"));
        }

        [Fact]
        public void HashesOfFileAndString()
        {
            var path = Path.Combine(Path.GetTempPath(), "IXDEZA.Tests." + Guid.NewGuid().ToString("N") + ".zip");
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the three
            // bytes that get hashed.
            File.WriteAllText(path, "abc", new UTF8Encoding(false));
            try
            {
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Tools.MD5Stream(path));
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Tools.GetHashString("abc"));
        }
    }
}
