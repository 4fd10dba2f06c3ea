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
        /// 毫秒时间戳（自1970-01-01起，本地时间）
        /// </summary>
        public static long getTimeStamp(DateTime dt)
        {
            DateTime epoch = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (long)(dt - epoch).TotalMilliseconds;
        }

        public static long getNowTimeStamp()
        {
            return getTimeStamp(DateTime.Now);
        }
    }
}
