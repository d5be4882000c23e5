/*
 * Holds the logged-in user's display data for binding: avatar URL, nickname, login status, and the
 * remaining and used counts. Each setter stores the value and raises PropertyChanged with its
 * property name, even when the value is unchanged. The JObject constructor fills all five
 * properties from a server response.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;

namespace _IXDEZA
{
    public class UserBasicInfo : INotifyPropertyChanged
    {
        private string headImageUrl;

        private bool isWxLogined;

        private string nickName;

        private int restCount;

        private int usedCount;
        public event PropertyChangedEventHandler PropertyChanged;

        public string HeadImageUrl
        {
            get
            {
                return this.headImageUrl;
            }
            set
            {
                this.headImageUrl = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HeadImageUrl"));
            }
        }

        public bool IsWxLogined
        {
            get
            {
                return this.isWxLogined;
            }
            set
            {
                this.isWxLogined = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWxLogined"));
            }
        }

        public string NickName
        {
            get
            {
                return this.nickName;
            }
            set
            {
                this.nickName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NickName"));
            }
        }

        public int RestCount
        {
            get
            {
                return this.restCount;
            }
            set
            {
                this.restCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RestCount"));
            }
        }

        public int UsedCount
        {
            get
            {
                return this.usedCount;
            }
            set
            {
                this.usedCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UsedCount"));
            }
        }

        /// <summary>
        /// Leaves every property at its default: null strings, false and 0.
        /// </summary>
        public UserBasicInfo()
        {
        }

        /// <summary>
        /// Missing keys give null through ?. and fall back to false or 0. For example,
        /// {"rest_total": "5"} yields RestCount 5, UsedCount 0 and IsWxLogined false.
        /// </summary>
        public UserBasicInfo(JObject jObject)
        {
            var statusStr = jObject["is_wx_login"]?.ToString();
            var restStr = jObject["rest_total"]?.ToString();
            var usedStr = jObject["used_total"]?.ToString();
            HeadImageUrl = jObject["head_img_url"]?.ToString();
            NickName = jObject["nickname"]?.ToString();
            // Convert.ToBoolean accepts only text such as "True" or "false" in any letter case. A
            // value like "1" throws FormatException, and so do non-numeric counts on the next
            // lines.
            IsWxLogined = !string.IsNullOrEmpty(statusStr) && Convert.ToBoolean(statusStr);
            RestCount = string.IsNullOrEmpty(restStr) ? 0 : Convert.ToInt32(restStr);
            UsedCount = string.IsNullOrEmpty(usedStr) ? 0 : Convert.ToInt32(usedStr);
        }
    }
}
