/*
 * Checks how UserBasicInfo reads a JObject. It accepts counts given as strings or as numbers and a
 * login flag given as the string "true". Missing fields, or an empty rest_total, fall back to
 * null, 0 and false.
 */
using _IXDEZA;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXDEZA.Tests
{
    public class UserBasicInfoTests
    {
        [Fact]
        public void ReadsTheSignedInUser()
        {
            var user = new UserBasicInfo(JObject.Parse(
                @"{""nickname"":""小明"",""rest_total"":""12"",""used_total"":3,""is_wx_login"":""true"",""head_img_url"":""h.png""}"));

            Assert.Equal("小明", user.NickName);
            Assert.Equal(12, user.RestCount);
            Assert.Equal(3, user.UsedCount);
            Assert.True(user.IsWxLogined);
            Assert.Equal("h.png", user.HeadImageUrl);
        }

        [Fact]
        public void MissingFieldsGiveDefaults()
        {
            var user = new UserBasicInfo(JObject.Parse(@"{""rest_total"":""""}"));

            Assert.Null(user.NickName);
            Assert.Equal(0, user.RestCount);
            Assert.Equal(0, user.UsedCount);
            Assert.False(user.IsWxLogined);
        }
    }
}
