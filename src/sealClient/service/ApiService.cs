using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using sealClient.exception;
using sealClient.utils;
using System.Net;

namespace sealClient.service
{
    /// <summary>
    /// 调用签章平台（authServer、sealServer）的接口
    /// </summary>
    class ApiService
    {
        private static ILogger log = LogManager.GetCurrentClassLogger();
        /** seal-auth返回的token */
        private static string token;

        public static string getToken(bool refresh)
        {
            if (refresh || string.IsNullOrEmpty(token))
            {
                JObject param = new JObject();
                param.Add("appKey", Util.GetConfigValue("appKey"));
                param.Add("appSecret", Util.GetConfigValue("appSecret"));
                JObject ret = httpPost("/auth/getToken", param);
                if (ret.Value<int>("code") != 0)
                {
                    throw new BusinessException(ret.Value<int>("code"), "获取token失败：" + ret.Value<string>("msg"));
                }
                token = ret["data"].Value<string>("token");
            }
            return token;
        }

        public static JObject httpPost(string method, JObject param)
        {
            return JObject.Parse(post(Util.GetConfigValue("authServer") + method, param));
        }

        /// <summary>
        /// 调用授权方法：先查缓存，再调用接口，失败时按错误处理，成功时缓存结果
        /// </summary>
        public static JObject callAuthMethod(string method, JObject param)
        {
            JObject ret = QRCodeService.beforeCall(method, param);
            if (ret != null)
            {
                return ret;
            }
            ret = QRCodeService.callAuthMethod(method, param);
            if (ret.Value<int>("code") != 0)
            {
                return QRCodeService.errorExecute(method, ret) ?? ret;
            }
            QRCodeService.afterCall(method, param, ret);
            return ret;
        }

        public static string sealHttpPost(string method, JObject param)
        {
            return post(Util.GetConfigValue("sealServer") + "/" + method, param);
        }

        private static string post(string url, JObject param)
        {
            RestClient client = new RestClient(url);
            RestRequest request = new RestRequest(Method.POST);
            //10秒超时
            request.Timeout = 10000;
            request.AddHeader("token", token ?? "");
            request.AddParameter("application/json", param == null ? "{}" : param.ToString(), ParameterType.RequestBody);
            IRestResponse res = client.Execute(request);
            log.Debug("::post:: url={0} status={1} result={2}", url, res.StatusCode, res.Content);
            if (res.StatusCode != HttpStatusCode.OK)
            {
                throw new BusinessException(4012, "调用服务错误：" + url + " " + (res.ErrorMessage ?? res.StatusCode.ToString()));
            }
            return res.Content;
        }
    }
}
