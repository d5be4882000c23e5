/*
 * Checks the exact multipart body that FormData builds for two fields, including a non-ASCII value
 * that must come back unchanged after the UTF-8 round trip.
 */
using System.Collections.Generic;
using System.Text;
using _IXDEZA.Net.DataTypes;
using Xunit;

namespace IXDEZA.Tests
{
    public class FormDataTests
    {
        [Fact]
        public void BodyHoldsEachFieldBetweenBoundaries()
        {
            var form = new FormData(new Dictionary<string, string>() { { "key", "abc" }, { "name", "证件照" } });
            form.PrepareFormData();
            var body = Encoding.UTF8.GetString(form.GetFormData());
            Assert.NotEmpty(form.Boundary);
            // Each part starts with "--" and the boundary, and the body ends with that delimiter
            // followed by "--".
            var boundary = "--" + form.Boundary;

            Assert.Equal(
                boundary + "\r\nContent-Disposition: form-data; name=\"key\"\r\n\r\nabc\r\n" +
                boundary + "\r\nContent-Disposition: form-data; name=\"name\"\r\n\r\n证件照\r\n" +
                boundary + "--\r\n", body);
        }
    }
}
