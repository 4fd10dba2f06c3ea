using Nancy;
using System;
using System.Configuration;

namespace sealClient.utils
{
    public class Util
    {
        /// <summary>
        /// 读取 App.config 的 appSettings
        /// </summary>
        public static string GetConfigValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 跨域：请求的来源（Origin）在 allowOrigins 配置（逗号分隔）中时返回它，否则返回 "null"
        /// </summary>
        public static string AllowOrigin(NancyContext ctx)
        {
            string origin = ctx.Request.Headers["Origin"];
            // This is the literal string "null", not a C# null.
            return IsAllowedOrigin(origin) ? origin : "null";
        }

        /// <summary>
        /// 拒绝来源不在 allowOrigins 配置中的网页的调用；不带 Origin 的调用（非网页）照常处理
        /// </summary>
        public static Response RefuseOrigin(NancyContext ctx)
        {
            string origin = ctx.Request.Headers["Origin"];
            // null lets the pipeline go on to the route, while a Response ends the request with
            // 403.
            return origin == "" || IsAllowedOrigin(origin) ? null : (Response)HttpStatusCode.Forbidden;
        }

        private static bool IsAllowedOrigin(string origin)
        {
            // The match is exact, with no trimming. A setting of "a, b" allows "a" and " b", not
            // "b".
            return Array.IndexOf(GetConfigValue("allowOrigins").Split(','), origin) >= 0;
        }

        /// <summary>
        /// 地址是否属于配置的印章平台（authServer 或 sealServer，比较协议、主机和端口）
        /// </summary>
        public static bool IsPlatformUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && Array.Exists(new[] { "authServer", "sealServer" },
                key => new Uri(GetConfigValue(key)).GetLeftPart(UriPartial.Authority) == uri.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>
        /// 毫秒时间戳（自1970-01-01起，本地时间）
        /// </summary>
        public static long getTimeStamp(DateTime dt)
        {
            // The epoch is converted to local time, so results count from local midnight of
            // 1970-01-01, not from UTC.
            DateTime epoch = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (long)(dt - epoch).TotalMilliseconds;
        }

        public static long getNowTimeStamp()
        {
            return getTimeStamp(DateTime.Now);
        }
    }
}
