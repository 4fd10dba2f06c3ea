using Newtonsoft.Json.Linq;
using RestSharp;
using sealClient.exception;
using System.IO;
using System.Net;

namespace sealClient.service.seal
{
    /// <summary>
    /// 保存到本地、上传到服务器
    /// </summary>
    class UploadService
    {
        /// <summary>
        /// 保存文档（含印章）到 filePath
        /// </summary>
        public static string SaveLocal(JObject param)
        {
            string fileId = param.Value<string>("fileId");
            string filePath = param.Value<string>("filePath");
            FileService.ReLoadFile(fileId, false);
            File.Copy(FileService.GetFilePath(fileId), filePath, true);
            return filePath;
        }

        /// <summary>
        /// 保存文档后以 multipart（字段 file）上传到 uploadUrl，返回服务器的 JSON
        /// </summary>
        public static JObject UploadFile(JObject param)
        {
            string fileId = param.Value<string>("fileId");
            FileService.ReLoadFile(fileId, false);
            RestRequest request = new RestRequest(Method.POST);
            request.AddFile("file", FileService.GetFilePath(fileId));
            IRestResponse res = new RestClient(param.Value<string>("uploadUrl")).Execute(request);
            if (res.StatusCode != HttpStatusCode.OK)
            {
                throw new BusinessException(4012, "上传文件失败：" + (res.ErrorMessage ?? res.StatusCode.ToString()));
            }
            return JObject.Parse(res.Content);
        }
    }
}
