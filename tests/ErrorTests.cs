/*
 * Checks the code lookup in Error. A known code gives its message, and GetFullMessage prefixes the
 * code and a colon. An unknown code gives a null Error, and its full message is just the number.
 */
using _IXDEZA;
using _IXDEZA.ImageUtils;
using ErrorHandling;
using Xunit;

namespace IXDEZA.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void KnownAndUnknownCodes()
        {
            Assert.Equal("没有检测到人脸，请换张照片再试", Error.GetError(-5).Message);
            Assert.Equal("-6: 检测到多张人脸，请换张照片再试", Error.GetFullMessage(-6));
            Assert.Null(Error.GetError(99));
            Assert.Equal("99", Error.GetFullMessage(99));
        }

        [Fact]
        public void ExceptionsCarryTheErrorOfTheirCode()
        {
            // Assert.Same shows that exceptions built from a code hold the very instance that
            // GetError returns.
            Assert.Same(Error.GetError(-7), new BeautifyFailedException(-7).Error);
            Assert.Same(Error.GetError(-4), new ErrorException(-4).GetInnerError());
        }
    }
}
