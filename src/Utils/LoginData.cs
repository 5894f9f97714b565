using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace NorlaTro.Utils
{
    public enum MemberType
    {
        Day,
        Month,
        Year
    }

    /// <summary>
    /// 登录信息，与 static/userinfo_*.bin 中的 JSON 字段一一对应；
    /// MemberType、MemberExpireTime 由对应的字符串字段换算，写入时也写回字符串字段。
    /// </summary>
    public class LoginData
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        [JsonPropertyName("openid")]
        public string Openid { get; set; } = "";

        [JsonPropertyName("nickname")]
        public string NickName { get; set; } = "";

        [JsonPropertyName("headimgurl")]
        public string HeadImgUrl { get; set; } = "";

        [JsonPropertyName("memberType")]
        public string MemberTypeStr { get; set; } = "";

        [JsonPropertyName("enddate")]
        public string EndDateStr { get; set; } = "";

        [JsonPropertyName("memberExpireTime")]
        public string MemberExpireTimeStr { get; set; } = "";

        [JsonPropertyName("islogin")]
        public bool islogin { get; set; }

        [JsonIgnore]
        public MemberType MemberType
        {
            get => Enum.TryParse(MemberTypeStr, true, out MemberType t) ? t : MemberType.Day;
            set => MemberTypeStr = value.ToString();
        }

        /// <summary>会员到期时间；memberExpireTime 缺失时取 enddate，都读不出为 DateTime.MinValue</summary>
        [JsonIgnore]
        public DateTime MemberExpireTime
        {
            get
            {
                foreach (string s in new[] { MemberExpireTimeStr, EndDateStr })
                {
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t))
                        return t;
                }
                return DateTime.MinValue;
            }
            set => MemberExpireTimeStr = value == DateTime.MinValue ? "" : value.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static string GetMemberTypeName(MemberType memberType) => memberType switch
        {
            MemberType.Day => "天会员",
            MemberType.Month => "月会员",
            MemberType.Year => "年会员",
            _ => "未知会员"
        };
    }
}
