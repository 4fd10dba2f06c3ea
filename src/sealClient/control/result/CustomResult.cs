using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace sealClient.control.result
{
    /// <summary>
    /// 统一返回结果 {"code":0,"msg":"成功","data":...}
    /// </summary>
    public class CustomResult
    {
        public static string success(object data)
        {
            JObject result = new JObject();
            result.Add("code", 0);
            result.Add("msg", "成功");
            result.Add("data", data == null ? null : JToken.FromObject(data));
            return JsonConvert.SerializeObject(result);
        }

        public static string failed(int code, string msg)
        {
            JObject result = new JObject();
            result.Add("code", code);
            result.Add("msg", msg);
            return JsonConvert.SerializeObject(result);
        }

        public static string failed(string msg)
        {
            return failed(4000, msg);
        }
    }
}
