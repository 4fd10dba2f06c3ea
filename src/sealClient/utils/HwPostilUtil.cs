using sealClient.exception;
using sealClient.pojo;
using System;
using System.Security.Cryptography.X509Certificates;

namespace sealClient.utils
{
    /// <summary>
    /// 持有唯一的 HwPostil 控件对象，读取 UKey 证书
    /// </summary>
    class HwPostilUtil
    {
        private static HwPostilUtil instance = new HwPostilUtil();

        private HwPostil hwPostil = new HwPostil();

        public static HwPostilUtil Instance()
        {
            return instance;
        }

        public HwPostil getHwPostil()
        {
            return hwPostil;
        }

        /// <summary>
        /// 读取 UKey 中的证书信息
        /// </summary>
        public CertInfoEntity GetUkeyCert()
        {
            if (hwPostil.CheckObj(0) != 1)
            {
                throw new BusinessException(5001, "未检测到UKey");
            }
            string certData = hwPostil.GetValue(0, "GET_KEY_CERT");
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certData));
            CertInfoEntity info = new CertInfoEntity();
            info.certData = certData;
            info.certSn = cert.SerialNumber;
            info.keyNo = hwPostil.GetValue(0, "GET_KEY_SN");
            info.subjectName = cert.GetNameInfo(X509NameType.SimpleName, false);
            foreach (string part in cert.Subject.Split(','))
            {
                if (part.Trim().StartsWith("OU="))
                {
                    info.userId = part.Trim().Substring(3);
                }
            }
            info.certType = cert.PublicKey.Oid.FriendlyName;
            info.dtStartDate = cert.NotBefore;
            info.dtEndDate = cert.NotAfter;
            return info;
        }
    }
}
