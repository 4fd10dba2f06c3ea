using Newtonsoft.Json.Linq;
using NLog;
using sealClient.exception;
using sealClient.pojo;
using sealClient.utils;
using System;
using System.Collections.Generic;

namespace sealClient.service.seal
{
    /// <summary>
    /// 签章服务：UKey 印章、查找文字、盖章、扫码签署、验证
    /// </summary>
    class SealService
    {
        private static ILogger log = LogManager.GetCurrentClassLogger();
        /** 印章宽高（毫米），A4 页面 210 x 297 毫米 */
        private const double SEAL_MM = 40;
        /** 最近一次获取印章列表的系统编号 */
        static string systemCode;
        /** 最近一次盖章使用的印章 */
        static string selectSeal;
        /** 每个文件等待外部签名的印章（按盖章顺序） */
        internal static Dictionary<string, Queue<WaitingSeal>> waitingSeals = new Dictionary<string, Queue<WaitingSeal>>();

        internal class WaitingSeal
        {
            public string name;
            public int page, x, y, w, h;
        }

        private static HwPostil hwPostil
        {
            get { return HwPostilUtil.Instance().getHwPostil(); }
        }

        public static string getSystemCode()
        {
            return systemCode;
        }

        public static string getSelectSeal()
        {
            return selectSeal;
        }

        public static CertInfoEntity getUkeyCert()
        {
            return HwPostilUtil.Instance().GetUkeyCert();
        }

        public static bool CheckUkey()
        {
            // Only a return of exactly 1 counts as a UKey present.
            return hwPostil.CheckObj(0) == 1;
        }

        /// <summary>
        /// UKey 中的印章：[{sealId, sealName}]
        /// </summary>
        public static JArray GetKeySealList(JObject param)
        {
            // This overwrites the code from any earlier list call, and getSystemCode returns the
            // latest one.
            systemCode = param.Value<string>("system");
            JArray list = new JArray();
            foreach (string[] seal in ReadKeySeals())
            {
                JObject item = new JObject();
                item.Add("sealId", seal[0]);
                item.Add("sealName", seal[1]);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// UKey 中的印章图片：[{sealId, sealBase64}]
        /// </summary>
        public static JArray getKeySealImages()
        {
            JArray list = new JArray();
            foreach (string[] seal in ReadKeySeals())
            {
                JObject item = new JObject();
                item.Add("sealId", seal[0]);
                item.Add("sealBase64", seal[2]);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 签章平台上用户的印章
        /// </summary>
        public static JToken GetServerSealList(JObject param)
        {
            systemCode = param.Value<string>("system");
            JObject ret = ApiService.callAuthMethod("/auth/qrCodeSealList", param);
            if (ret.Value<int>("code") != 0)
            {
                throw new BusinessException(ret.Value<int>("code"), ret.Value<string>("msg"));
            }
            return ret["data"];
        }

        /// <summary>
        /// 查找文字，返回每处的页码和位置（页面宽高的比例）
        /// </summary>
        public static List<PositionEntity> SearchText(JObject param)
        {
            int nObjID = FileService.GetFileObj(param.Value<string>("fileId"));
            // Without startPage or endPage, the search covers the whole document.
            int startPage = param.Value<int?>("startPage") ?? 1;
            int endPage = param.Value<int?>("endPage") ?? hwPostil.GetPageCount(nObjID);
            CheckPages(nObjID, startPage, endPage);
            return hwPostil.FindTextAll(nObjID, param.Value<string>("text"), param.Value<bool>("caseSensitive") ? 1 : 0,
                startPage, endPage, 0, param.Value<int>("findMode"));
        }

        public static List<string> SignSeal(JObject param)
        {
            return SignRules(param, 0);
        }

        public static List<string> SignSealTest(JObject param)
        {
            return SignRules(param, 1);
        }

        public static List<string> SignSealPosMulti(JObject param)
        {
            string fileId = param.Value<string>("fileId");
            List<string> names = new List<string>();
            foreach (JToken rule in param.Value<JArray>("rules"))
            {
                names.AddRange(SignSealPosEx(fileId, rule.ToObject<SignRulePosEntity>(), 0));
            }
            return names;
        }

        /// <summary>
        /// 扫码签署：先放置印章，再逐个由签章平台签名后合成
        /// </summary>
        public static List<string> QrSignSeal(JObject param)
        {
            string fileId = param.Value<string>("fileId");
            List<string> names = SignRules(param, 2);
            // The queue exists here because SignRules in mode 2 placed at least one seal, and
            // PlaceSeal creates the queue before returning.
            Queue<WaitingSeal> queue = waitingSeals[fileId];
            while (queue.Count > 0)
            {
                JObject signParam = new JObject();
                signParam.Add("userId", param.Value<string>("userId"));
                signParam.Add("platform", param.Value<string>("platform"));
                signParam.Add("appKey", param.Value<string>("appKey"));
                signParam.Add("uniqueId", fileId);
                // Peek rather than Dequeue: SignSealSaveEx dequeues this same head after signing,
                // so the sign data and the merge refer to one seal. The loop ends because each
                // pass dequeues one seal. If it throws, the remaining seals stay queued.
                signParam.Add("signData", hwPostil.GetSignData(FileService.GetFileObj(fileId), queue.Peek().name));
                JObject data = QRCodeService.signData(signParam).Value<JObject>("data");
                SignSealSaveEx(fileId, data.Value<string>("publicCert"), data.Value<string>("signRet"));
            }
            return names;
        }

        /// <summary>
        /// 最早等待签名的印章合成签名值和证书
        /// </summary>
        public static string SignSealSaveEx(string fileId, string publicCert, string signRet)
        {
            int nObjID = FileService.GetFileObj(fileId);
            if (!waitingSeals.ContainsKey(fileId) || waitingSeals[fileId].Count == 0)
            {
                throw new BusinessException("没有等待签名的印章");
            }
            // The seal leaves the queue before merging, so it is gone even if the merge below
            // fails.
            WaitingSeal seal = waitingSeals[fileId].Dequeue();
            // Both calls must succeed. The second stores the certificate under "SIGN_" plus the
            // seal name.
            if (hwPostil.MergerSignData(nObjID, seal.name, signRet, seal.page, seal.x, seal.y, seal.w, seal.h) < 1
                || hwPostil.SetValueEx(nObjID, "SIGN_" + seal.name, 45, 0, publicCert) < 1)
            {
                throw new BusinessException("合成签名失败：" + seal.name);
            }
            return seal.name;
        }

        public static List<string> SignSealPosEx(string fileId, SignRulePosEntity rule, int signMode)
        {
            CheckPages(FileService.GetFileObj(fileId), rule.pageNumber, rule.pageNumber);
            return new List<string> { PlaceSeal(fileId, rule.pageNumber, rule.left, rule.top, rule.sealData, rule.sealBase64, rule.loginId, signMode) };
        }

        /// <summary>
        /// 多页签章：startPage 到 endPage 每页同一位置
        /// </summary>
        public static List<string> SignSealDyEx(string fileId, SignRuleDyEntity rule, int signMode)
        {
            CheckPages(FileService.GetFileObj(fileId), rule.startPage, rule.endPage);
            List<string> names = new List<string>();
            for (int page = rule.startPage; page <= rule.endPage; page++)
            {
                names.Add(PlaceSeal(fileId, page, rule.left, rule.top, rule.sealData, rule.sealBase64, rule.loginId, signMode));
            }
            return names;
        }

        /// <summary>
        /// 骑缝章：印章按页数等分，startPage 到 endPage 依次在页面右边缘露出其中一份，heightPercent 为页面高度的百分比
        /// </summary>
        public static List<string> SignSealQfEx(string fileId, SignRuleQfEntity rule, int signMode)
        {
            CheckPages(FileService.GetFileObj(fileId), rule.startPage, rule.endPage);
            // This is the share of page width each page shows. For 4 pages, slice = 40 / 210 / 4 ≈
            // 0.0476, so the first page gets left ≈ 0.952 and the last ≈ 0.810. CheckPages has
            // already ensured at least one page, so the divisor is never zero.
            double slice = SEAL_MM / 210 / (rule.endPage - rule.startPage + 1);
            List<string> names = new List<string>();
            for (int page = rule.startPage; page <= rule.endPage; page++)
            {
                // The seal moves one slice further left on each page. A heightPercent of 50 gives
                // top 0.5.
                names.Add(PlaceSeal(fileId, page, 1 - slice * (page - rule.startPage + 1), rule.heightPercent / 100, rule.sealData, rule.sealBase64, rule.loginId, signMode));
            }
            return names;
        }

        /// <summary>
        /// 验证文档中的签名：[{seal, signer, page, valid}]
        /// </summary>
        public static JArray verifySign(JObject param)
        {
            string certTree = hwPostil.VerifyNotes(FileService.GetFileObj(param.Value<string>("fileId")), "", "", 0);
            // A result starting with "X-" is an error, and its message follows the prefix.
            if (certTree.StartsWith("X-"))
            {
                throw new BusinessException(certTree.Substring(2));
            }
            JArray list = new JArray();
            foreach (string line in certTree.Split('\n'))
            {
                if (!line.StartsWith("seal="))
                {
                    continue;
                }
                JObject item = new JObject();
                // Each ";" part must contain "=", since otherwise Substring(0, -1) throws. A
                // repeated key makes JObject.Add throw.
                foreach (string pair in line.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    item.Add(pair.Substring(0, eq), pair.Substring(eq + 1));
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 按 signType（pos、dy、qf）盖章
        /// </summary>
        private static List<string> SignRules(JObject param, int signMode)
        {
            string fileId = param.Value<string>("fileId");
            string signType = param.Value<string>("signType");
            JObject rules = param.Value<JObject>("rules");
            log.Info("盖章 fileId={0},signType={1},signMode={2}", fileId, signType, signMode);
            switch (signType)
            {
                case "pos":
                    return SignSealPosEx(fileId, rules.ToObject<SignRulePosEntity>(), signMode);
                case "dy":
                    return SignSealDyEx(fileId, rules.ToObject<SignRuleDyEntity>(), signMode);
                case "qf":
                    return SignSealQfEx(fileId, rules.ToObject<SignRuleQfEntity>(), signMode);
                default:
                    throw new BusinessException("不支持的签章类型：" + signType);
            }
        }

        /// <summary>
        /// 在一页上放一个印章（页码已检查）。signMode：0 UKey 签章，1 测试盖章（只放图片），2 放图片并等待外部签名
        /// </summary>
        private static string PlaceSeal(string fileId, int page, double left, double top, string sealData, string sealBase64, string loginId, int signMode)
        {
            int nObjID = FileService.GetFileObj(fileId);
            int width = hwPostil.GetPageWidth(nObjID, page);
            int height = hwPostil.GetPageHeight(nObjID, page);
            // left and top are fractions of the page. For example, left 0.5 on a width of 1000
            // gives x = 500, and the cast truncates.
            int x = (int)(left * width);
            int y = (int)(top * height);
            // The name is "seal_" followed by 12 hex characters.
            string sealName = "seal_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // This is recorded in every mode and before the placement succeeds.
            selectSeal = sealData;
            int ret;
            if (signMode == 0)
            {
                // Login runs on every UKey placement. A null loginId is sent as "".
                if (hwPostil.Login(nObjID, loginId ?? "", 0, "@::ukey::@") != 1)
                {
                    throw new BusinessException(5001, "UKey登录失败");
                }
                ret = hwPostil.AddSeal(nObjID, page + "," + x + "," + y, sealData, sealName);
            }
            else
            {
                ret = hwPostil.InsertPicture(nObjID, sealBase64, page, x, y, 100);
            }
            if (ret < 1)
            {
                throw new BusinessException("盖章失败：" + ret);
            }
            if (signMode == 2)
            {
                if (!waitingSeals.ContainsKey(fileId))
                {
                    waitingSeals.Add(fileId, new Queue<WaitingSeal>());
                }
                // Seal size in page units. A page 2100 wide gives w = 400, and one 2970 high gives
                // h = 400.
                waitingSeals[fileId].Enqueue(new WaitingSeal { name = sealName, page = page, x = x, y = y, w = (int)(width * SEAL_MM / 210), h = (int)(height * SEAL_MM / 297) });
            }
            return sealName;
        }

        private static List<string[]> ReadKeySeals()
        {
            if (!CheckUkey())
            {
                throw new BusinessException(5001, "未检测到UKey");
            }
            List<string[]> seals = new List<string[]>();
            // RemoveEmptyEntries skips blank lines such as a trailing newline. Each line is split
            // on ",". GetKeySealList needs at least two fields and getKeySealImages three.
            foreach (string line in hwPostil.GetValue(0, "GET_KEY_SEALS").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                seals.Add(line.Split(','));
            }
            return seals;
        }

        private static void CheckPages(int nObjID, int startPage, int endPage)
        {
            int pageCount = hwPostil.GetPageCount(nObjID);
            // Pages are 1-based and inclusive, and a reversed range is rejected.
            if (startPage < 1 || startPage > endPage || endPage > pageCount)
            {
                throw new BusinessException("页码超出文档范围：" + startPage + "-" + endPage + "，共" + pageCount + "页");
            }
        }
    }
}
