using Newtonsoft.Json.Linq;
using NLog;
using sealClient.exception;
using sealClient.utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace sealClient.service.seal
{
    /// <summary>
    /// 文件服务：按 fileId 管理打开的文档
    /// </summary>
    class FileService
    {
        private static ILogger log = LogManager.GetCurrentClassLogger();
        /** 临时文件目录（与 UploadModule.openFile 相同） */
        public static readonly string TempPath = Path.Combine(Application.StartupPath, "webapp\\temp");
        /// <summary>
        /// Both maps are keyed by fileId and written together in OpenFile. A key present in
        /// fileObjs is therefore always present in filePaths.
        /// </summary>
        static Dictionary<string, int> fileObjs = new Dictionary<string, int>();
        static Dictionary<string, string> filePaths = new Dictionary<string, string>();

        private static HwPostil hwPostil
        {
            get { return HwPostilUtil.Instance().getHwPostil(); }
        }

        /// <summary>
        /// 导入文件：本地路径或 http(s) 地址，复制到临时目录后打开
        /// </summary>
        public static JObject LoadFile(JObject param)
        {
            string fileId = param.Value<string>("fileId");
            if (string.IsNullOrEmpty(fileId))
            {
                // The generated id is returned in the result, which is how the caller learns it.
                fileId = Guid.NewGuid().ToString("N");
            }
            string filePath = param.Value<string>("filePath");
            if (string.IsNullOrEmpty(filePath))
            {
                throw new BusinessException("文件路径为空");
            }
            bool isUrl = filePath.StartsWith("http://") || filePath.StartsWith("https://");
            Directory.CreateDirectory(TempPath);
            // Path.GetFileName drops any folder part of fileId, so the copy always lands directly
            // in TempPath. The extension comes from the URL path, not the query. For example,
            // fileId "contracts/HT-001" and "a.pdf" give TempPath\HT-001.pdf.
            string tempFile = Path.Combine(TempPath, Path.GetFileName(fileId) + Path.GetExtension(isUrl ? new Uri(filePath).AbsolutePath : filePath));
            try
            {
                if (isUrl)
                {
                    new WebClient().DownloadFile(filePath, tempFile);
                }
                else
                {
                    File.Copy(filePath, tempFile, true);
                }
            }
            catch (Exception e)
            {
                log.Info("导入文件失败：" + e.Message);
                throw new BusinessException("导入文件失败：" + e.Message);
            }
            return OpenFile(fileId, tempFile);
        }

        /// <summary>
        /// 重新导入文件：recoverFile 为 false 时先保存（保留印章），为 true 时放弃修改
        /// </summary>
        public static JObject ReLoadFile(string fileId, bool recoverFile)
        {
            int nObjID = GetFileObj(fileId);
            if (recoverFile)
            {
                // Discarding closes the object and drops the queued seals, whose names belong to
                // the closed document.
                hwPostil.CloseFile(nObjID);
                SealService.waitingSeals.Remove(fileId);
            }
            else if (hwPostil.SaveFile(nObjID, filePaths[fileId], 0) < 1)
            {
                throw new BusinessException("保存文件失败");
            }
            return OpenFile(fileId, filePaths[fileId]);
        }

        public static void FilePrint(string fileId)
        {
            int ret = hwPostil.PrintDocEx(GetFileObj(fileId), Util.GetConfigValue("printerName"), 1, 1, -1, 0, 0, 0);
            if (ret < 1)
            {
                throw new BusinessException("打印失败：" + ret);
            }
        }

        /// <summary>
        /// fileId 对应的文档对象
        /// </summary>
        public static int GetFileObj(string fileId)
        {
            if (string.IsNullOrEmpty(fileId) || !fileObjs.ContainsKey(fileId))
            {
                throw new BusinessException("文件不存在：" + fileId);
            }
            return fileObjs[fileId];
        }

        public static string GetFilePath(string fileId)
        {
            // Called only for its check, which throws for an unknown or empty fileId.
            GetFileObj(fileId);
            return filePaths[fileId];
        }

        private static JObject OpenFile(string fileId, string path)
        {
            int nObjID = hwPostil.OpenTempObj(path);
            if (nObjID <= 0)
            {
                throw new BusinessException("打开文件失败：" + path);
            }
            // Reopening under the same fileId replaces the earlier object id.
            fileObjs[fileId] = nObjID;
            filePaths[fileId] = path;
            JObject result = new JObject();
            result.Add("fileId", fileId);
            result.Add("pageCount", hwPostil.GetPageCount(nObjID));
            return result;
        }
    }
}
