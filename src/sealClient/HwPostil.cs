using NLog;
using sealClient.pojo;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace sealClient
{
    internal class HwPostil
    {
        private ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// CharSet.Unicode passes the strings as UTF-16. A StringBuilder argument is an in/out
        /// buffer, and its capacity limits what the native side can write back. Callers pass null
        /// where no buffer is needed.
        /// </summary>
        [DllImport("HWPostil.ocx", EntryPoint = "InternalCmd", CharSet = CharSet.Unicode)]
        public static extern int
            InternalCmd(int ControlID, int openID, string QianMingInfo, string OutPutPath, StringBuilder posInfo);

        public int OpenTempObj(string openPath)
        {
            // The result is logged and returned unchanged.
            int pos = InternalCmd(300001, 0, openPath, "", null);
            log.Info("打开文件：" + pos + "," + openPath);
            return pos;
        }

        public int OpenTempData(byte[] aipData)
        {
            return 0;
        }

        public int SaveFile(int nObjID, String cPath, int saveType)
        {
            log.Info("关闭文件：" + nObjID);
            // This sends the same command code as CloseFile and differs only by the path argument.
            return InternalCmd(300003, nObjID, cPath, "", null);
        }

        public int CloseFile(int nObjID)
        {
            log.Info("关闭文件：" + nObjID);
            return InternalCmd(300003, nObjID, "", "", null);
        }

        public int AddSeal(int nObjID, String signRule, String pcOriSealName, String pcSealName)
        {
            // When pcSealName is null or empty, no buffer is passed at all.
            StringBuilder posInfo = null;
            if (!string.IsNullOrEmpty(pcSealName))
            {
                posInfo = new StringBuilder(pcSealName);
            }
            log.Info("盖章文件：" + nObjID);
            return InternalCmd(300004, nObjID, signRule, pcOriSealName, posInfo);
        }

        public int AddSeal(int nObjID, String sealName, int pageIndex, int x, int y, string pfxpath, String psw, string sealPath)
        {
            // Every placement method first reads the page size and returns -1 if either side is
            // not positive, so the scaling below never divides by zero.
            int width = InternalCmd(300025, nObjID, pageIndex.ToString(), "", null);
            int height = InternalCmd(300026, nObjID, pageIndex.ToString(), "", null);
            if (width <= 0 || height <= 0)
            {
                return -1;
            }

            // The coordinate is scaled relative to the page size and truncated. For example, x=100
            // on a width of 1000 gives (int)(0.1*1889.764)=188.
            x = (int)((float)x / width * 1889.764);
            y = (int)((float)y / height * 1889.764);
            StringBuilder posInfo = new StringBuilder();
            posInfo.Append("AUTO_ADD_SEAL_FROM_PATH:" + sealName);
            // An empty seal path is sent as "NOIMG".
            if (sealPath.Equals(""))
            {
                sealPath = "NOIMG";
            }
            if (null != pfxpath && !pfxpath.Equals(""))
            {
                // The first argument has the form "page,x,8,y,sealPath" and the second has the
                // form "pfxpath;PWD:=psw".
                return InternalCmd(300004, nObjID,
                  String.Concat(pageIndex.ToString(), ",", x.ToString(), ",", "8", ",", y.ToString(), ",", sealPath),
                  String.Concat(pfxpath, ";PWD:=", psw), posInfo);
            }
            else
            {
                return 1;
            }
        }

        public int DeleteNote(int nObjID, String name)
        {
            // The second deletion goes to the "SIGN_"-prefixed object that MergerSignData creates.
            // Its result is ignored, so only the first call's result is returned.
            int ret = InternalCmd(300022, nObjID, name, "1", null);//删除印章扫描内容
            InternalCmd(300022, nObjID, "SIGN_" + name, "1", null);//删除印章对象
            return ret;
        }

        public int GetPageCount(int nObjID)
        {
            return InternalCmd(300005, nObjID, "", "", null);
        }

        public int GetPageWidth(int nObjID, int nPageIndex)
        {
            return InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null);
        }

        public int GetPageHeight(int nObjID, int nPageIndex)
        {
            return InternalCmd(300026, nObjID, nPageIndex.ToString(), "", null);
        }

        public int InsertPicture(int nObjID, String picValue, int nPageIndex, int nLeft, int nTop, int nZoom)
        {
            int width = InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null);
            int height = InternalCmd(300026, nObjID, nPageIndex.ToString(), "", null);
            if (width <= 0 || height <= 0)
            {
                return -1;
            }

            nLeft = (int)((float)nLeft / width * 1889.764);
            nTop = (int)((float)nTop / height * 1889.764);
            StringBuilder posInfo = new StringBuilder();
            // Both offsets are packed into one integer. nLeft=188 and nTop=94 give
            // 188*50000+94=9400094. This only decodes correctly while nTop stays below 50000.
            posInfo.Append((nLeft * 50000) + nTop);
            // Page and zoom share one number. Page 2 with zoom 100 gives "2100", so nZoom must
            // stay below 1000.
            return InternalCmd(300015, nObjID, picValue, (nPageIndex * 1000 + nZoom).ToString(), posInfo);
        }

        public int GetPageImg(int nObjID, int nPageIndex, string imgType, string savePath, int nZoom)
        {
            log.Debug("GetPageImg@Start nObjID={},nPageIndex={},imgType={},savePath={},nZoom={}", nObjID, nPageIndex, imgType, savePath, nZoom);
            StringBuilder posInfo = new StringBuilder();
            // The zoom is a percentage of the page width. Zoom 150 on width 800 gives 1200.
            int width = (int)(nZoom / 100d * InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null));
            // Page 3 with width 1200 gives 31200, so the width must stay below 10000.
            posInfo.Append((nPageIndex * 10000) + width);
            return InternalCmd(300016, nObjID, savePath, imgType, posInfo);
        }

        public StringBuilder GetPageImgData(int nObjID, int nPageIndex, string imgType, int nZoom)
        {
            if (nZoom > 0)
            {
                // This converts a positive percentage to a rounded pixel width:
                // (150*801+50)/100=1202. Zero or negative values are passed through unchanged.
                nZoom = (nZoom * InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null) + 50) / 100;
            }
            StringBuilder data = new StringBuilder(1024 * 1024);
            StringBuilder posInfo = new StringBuilder();
            // The size sent here is the same 1024*1024 as the data buffer's capacity. Change both
            // together.
            posInfo.Append(nPageIndex.ToString() + "," + nZoom.ToString() + "," + (1024 * 1024).ToString());
            // The return code is ignored. On failure the caller gets whatever the buffer holds.
            InternalCmd(310016, nObjID, posInfo.ToString(), imgType, data);
            return data;
        }

        public int InsertText(int nObjID, int nPageIndex, int x, int y, int w, int h, String text, String name, String fontName, int fontSize, int align)
        {
            int width = InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null);
            int height = InternalCmd(300026, nObjID, nPageIndex.ToString(), "", null);
            if (width <= 0 || height <= 0)
            {
                return -1;
            }
            x = (int)((float)x / width * 1889.764);
            y = (int)((float)y / height * 1889.764);
            w = (int)((float)w / width * 1889.764);
            h = (int)((float)h / height * 1889.764);
            // The notes are addressed by name, so the three property calls and the text call must
            // use the same name as the note created here. Only this creation result is returned.
            int ret = InternalCmd(300027, nObjID, name,
                 "3;" + nPageIndex.ToString() + ";" + x.ToString() + ";" + y.ToString() + ";" + w.ToString() + ";" + h.ToString(), null);
            InternalCmd(300008, nObjID, name, ":PROP:FACENAME:" + fontName, null);
            InternalCmd(300008, nObjID, name, ":PROP:FONTSIZE:" + fontSize.ToString(), null);
            InternalCmd(300008, nObjID, name, ":PROP:HALIGN:" + align.ToString(), null);
            InternalCmd(300008, nObjID, name, text, null);
            return ret;
        }

        public int InsertPage(int nObjID, int nPageW, int nPageH)
        {
            // The dimensions are scaled by 96/2540 and truncated. For example, 21000 becomes 793.
            nPageW=(int)(nPageW*96.0f/2540.0f);
            nPageH = (int)(nPageH * 96.0f / 2540.0f);
            return InternalCmd(300030, nObjID, nPageW.ToString(), nPageH.ToString(), null);
        }

        public int DeletePage(int nObjID, int nPageIndex)
        {
            return InternalCmd(300031, nObjID, nPageIndex.ToString(), null, null);
        }

        public String GetNextSeal(int nObjID, String sealID)
        {
            return "";
        }

        public String GetSealInfo(int nObjID, String sealID, int nType)
        {
            return "";
        }

        public int SetValue(int nObjID, String name, String value)
        {
            return InternalCmd(300008, nObjID, name, value, null);
        }

        public int Login(int nObjID, String userID, int userType, String pwd)
        {
            log.Info("登录用户:" + userID + "::" + nObjID);
            StringBuilder posInfo = new StringBuilder();
            posInfo.Append(pwd);
            // The password travels in the buffer argument and is not logged.
            return InternalCmd(300006, nObjID, userID, userType.ToString(), posInfo);
        }

        public int InsertEmbFile(int nObjID,String embName, String filePath, int nPageIndex, int nLeft, int nTop)
        {
            return 0;
        }

        public int MergerSignData(int nObjID, String name, String signdata, int nPageIndex, int x, int y, int w, int h)
        {
            int width = InternalCmd(300025, nObjID, nPageIndex.ToString(), "", null);
            int height = InternalCmd(300026, nObjID, nPageIndex.ToString(), "", null);
            if (width <= 0 || height <= 0)
            {
                return -1;
            }
            x = (int)((float)x / width * 1889.764);
            y = (int)((float)y / height * 1889.764);
            w = (int)((float)w / width * 1889.764);
            h = (int)((float)h / height * 1889.764);
            // The "SIGN_" prefix is the name DeleteNote removes as the seal object.
            int ret = InternalCmd(300027, nObjID, "SIGN_" + name,
                 "2;" + nPageIndex.ToString() + ";" + x.ToString() + ";" + y.ToString() + ";" + w.ToString() + ";" + h.ToString(), null);
            StringBuilder posInfo = new StringBuilder();
            posInfo.Append("0;");
            posInfo.Append(signdata);
            InternalCmd(300020, nObjID, "SIGN_" + name, "44", posInfo);
            return ret;
        }

        public String GetSignData(int nObjID, String name)
        {
            StringBuilder data = new StringBuilder(1024 * 128);
            InternalCmd(300113, nObjID, name, "44", data);
            return data.ToString();
        }

        public int SetValueEx(int nObjID, String noteName, int lType, int lParam, String pParam)
        {
            StringBuilder posInfo = new StringBuilder();
            posInfo.Append(lParam).Append(";");
            posInfo.Append(pParam);
            return InternalCmd(300020, nObjID, noteName, lType.ToString(), posInfo);
        }

        public String GetValueEx(int nObjID, String pcName, int lValuetype, String pcValueName, int lParam, String pcParam)
        {
            StringBuilder noteName = new StringBuilder();
            noteName.Append(pcName);
            if (!string.IsNullOrEmpty(pcValueName))
            {
                // Each optional part is appended after a '0' character, value part before
                // parameter part.
                noteName.Append('0').Append("VALUE:").Append(pcValueName);
            }
            if (!string.IsNullOrEmpty(pcParam))
            {
                noteName.Append('0').Append("PARAM:").Append(pcParam);
            }
            StringBuilder data = new StringBuilder(1024 * 128);
            // lParam occupies the thousands. Type 5 with param 2 gives 2005, so lValuetype must
            // stay below 1000.
            int ctrlType = lValuetype + lParam * 1000;
            InternalCmd(300113, nObjID, noteName.ToString(), ctrlType.ToString(), data);
            return data.ToString();
        }

        public int CheckObj(int nObjID)
        {
            StringBuilder posInfo = new StringBuilder(1024 * 128);
            // Only the return code is used. The buffer contents are discarded.
            return InternalCmd(300009, nObjID, "GET_KEY_READYSTATE", "", posInfo);
        }

        public String GetValue(int nObjID, String noteName)
        {
            StringBuilder data = new StringBuilder(1024 * 128);
            InternalCmd(300009, nObjID, noteName, "", data);
            return data.ToString();
        }

        public int GetNoteNum(int nObjID, int noteType)
        {
            StringBuilder data = new StringBuilder();
            return InternalCmd(300014, nObjID, noteType.ToString(), null, data);
        }

        public int PrintDoc(int nObjID, String printerName, int copyNum)
        {
            StringBuilder posInfo = new StringBuilder(copyNum.ToString());
            return InternalCmd(300013, nObjID, printerName, null, posInfo);
        }

        public int PrintDocEx(int nObjID, String printerName, int copyNum, int nPageStart, int nPageEnd, int prnFlag,int blShowDlg,int blZoom)
        {
            log.Debug("PrintDocEx::Start  nObjID={},printerName={},copyNum={},nPageStart={},nPageEnd={},prnFlag={},blShowDlg={},blZoom={}", nObjID, printerName, copyNum, nPageStart, nPageEnd, prnFlag);
            // An end page of -1 means the last page, taken from the page count.
            if (nPageEnd==-1)
            {
                nPageEnd = GetPageCount(nObjID);
            }
            StringBuilder posInfo = new StringBuilder();
            // The native side reads these fields by position, so their order must not change.
            posInfo.Append("0;").Append(prnFlag).Append(";")
                .Append(blShowDlg).Append(";").Append(blZoom).Append(";")
                .Append(nPageStart).Append(";").Append(nPageEnd).Append(";")
                .Append("0;").Append(copyNum).Append(";")
                .Append("1;").Append("0;").Append("0");
            string printerid = "SET_PRINT_DOCEX:" + (string.IsNullOrEmpty(printerName) ? "" : printerName);
            int ret = InternalCmd(300020, nObjID, printerid, "0", posInfo);
            // Any result below 1 counts as failure.
            if (ret<1)
            {
                log.Error("PrintDocEx::Error  nObjID={},Ret={}", nObjID, ret);
                return ret;
            }
            log.Debug("PrintDocEx::End  nObjID={},Ret={}", nObjID, ret);
            return ret;
        }

        public int PrintDocExold(int nObjID, String printerName, int copyNum, int nPageStart, int nPageEnd, int prnFlag)
        {
            // Start goes into bits 20–30, end into bits 8–18 and copies into bits 0–7. Values
            // larger than their field are masked silently. Start 1, end 3 and copies 2 give
            // 1049346.
            int posInfo = ((nPageStart << 20) & 0x7ff00000) | ((nPageEnd << 8) & 0x7ff00) | (copyNum & 0xFF);
            StringBuilder posInfos = new StringBuilder(posInfo.ToString());
            if (prnFlag == 1)
            {
                return InternalCmd(300013, nObjID, printerName, null, posInfos);
            }
            else if ((prnFlag & 0x04) == 0x04)
            {
                // The mode flags are swapped only around this print. The two calls after the print
                // restore them, so later prints see the previous mode.
                InternalCmd(300008, nObjID, "SET_TEMPFLAG_MODE_ADD", "524288", null);
                InternalCmd(300008, nObjID, "SET_TEMPFLAG_MODE_DEL", "262144", null);
                int ret = InternalCmd(300013, nObjID, printerName, "<|>" + prnFlag.ToString(), posInfos);
                InternalCmd(300008, nObjID, "SET_TEMPFLAG_MODE_DEL", "524288", null);
                InternalCmd(300008, nObjID, "SET_TEMPFLAG_MODE_ADD", "262144", null);
                return ret;
            }
            else
            {
                return InternalCmd(300013, nObjID, printerName, "<|>" + prnFlag.ToString(), posInfos);
            }
        }

        /// <summary>
        /// 全文件查找文字
        /// </summary>
        /// <param name="nObjID"></param>
        /// <param name="pcText"></param>
        /// <param name="blCase"></param>
        /// <param name="lPageS"></param>
        /// <param name="lPageE"></param>
        /// <param name="lSearchIndex"></param>
        /// <returns></returns>
        public List<PositionEntity> FindTextAll(int nObjID, String pcText, int blCase, int lPageS, int lPageE, int lSearchIndex,int findMode)
        {
            StringBuilder posInfo = new StringBuilder(1024 * 128);
            string lParam = null;
            string[] result = new string[6] { null, null, null, Convert.ToString(lPageS), "0", "0" };
            List<PositionEntity> listEntities = new List<PositionEntity>();

            while (true)
            {
                // The buffer is cleared so that a shorter hit does not keep text from the previous
                // one.
                posInfo.Clear();
                // Only lSearchIndex changes between calls, which steps through successive hits.
                // The 50000 values match the divisor in convertPosition.
                lParam = blCase + ";" + lPageS + ";" + 0 + ";" + 0 + ";" + lPageE + ";" + 50000 + ";" + 50000 + ";" + lSearchIndex;

                int ret = InternalCmd(200038, nObjID, pcText, lParam, posInfo);
                log.Info("FindTextAll pcParam:{0},pcText:{1},ret:{2}", lParam, pcText, ret);
                // A return of 0 means no further hit.
                if (ret == 0) break;
                ++lSearchIndex;
                result = posInfo.ToString().Split(new char[] { ',' });
                listEntities.Add(convertPosition(result, findMode));
            }
            return listEntities;
        }

        private PositionEntity convertPosition(string[] positions, int findMode)
        {
            PositionEntity positionEntity = new PositionEntity();
            // Fields 0, 1–2 and 4–5 are read as page, first corner and second corner. Mode 0 and
            // mode 2 need at least three and six fields respectively. Non-numeric text throws
            // FormatException.
            positionEntity.page = Convert.ToInt32(positions[0]);
            if (findMode == 0)
            {
                positionEntity.posX = Convert.ToInt32(positions[1]) / 50000.0;
                positionEntity.posY = Convert.ToInt32(positions[2]) / 50000.0;
            }
            else if (findMode == 1)
            {
                // This is the midpoint, halved in integers before scaling. x1=10000 and x2=20001
                // give 15000/50000=0.3.
                positionEntity.posX = (Convert.ToInt32(positions[1]) + (Convert.ToInt32(positions[4]) - Convert.ToInt32(positions[1])) / 2) / 50000.0;
                positionEntity.posY = (Convert.ToInt32(positions[2]) + (Convert.ToInt32(positions[5]) - Convert.ToInt32(positions[2])) / 2) / 50000.0;
            }
            else if (findMode == 2)
            {
                positionEntity.posX = Convert.ToInt32(positions[4]) / 50000.0;
                positionEntity.posY = Convert.ToInt32(positions[5]) / 50000.0;
            }
            // Any other findMode leaves posX and posY at their defaults.
            return positionEntity;
        }

        public string VerifyNotes(int nObjID, string pcNoteName, string pcParam, int lParam)
        {
            StringBuilder pcresult = new StringBuilder(1024 * 128);
            int ret = InternalCmd(300007, nObjID, pcNoteName, pcParam, pcresult);
            if (ret == 1)
            {
                string certTree = pcresult.ToString();
                // On success the raw result is returned only when it is empty or contains
                // "RetCode=0". Failure strings start with "X-" so callers can tell them apart.
                if (string.IsNullOrEmpty(certTree) || certTree.IndexOf("RetCode=0") >= 0)
                {
                    return certTree;
                }
                return "X-文档验证未通过";
            }
            else if (ret == -120)
            {
                return "X-被验证文件对象无效";
            }
            return "X-文档验证出错";
        }
    }
}
