using Newtonsoft.Json.Linq;
using sealClient.utils;
using System;

namespace sealClient.service.seal
{
    /// <summary>
    /// 文档大纲：每页的页码和标题
    /// </summary>
    class OutlineService
    {
        public static JArray getOutlineList(JObject param)
        {
            int nObjID = FileService.GetFileObj(param.Value<string>("fileId"));
            string outline = HwPostilUtil.Instance().getHwPostil().GetValue(nObjID, "GET_OUTLINE");
            JArray list = new JArray();
            foreach (string line in outline.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int comma = line.IndexOf(',');
                JObject item = new JObject();
                item.Add("page", int.Parse(line.Substring(0, comma)));
                item.Add("title", line.Substring(comma + 1));
                list.Add(item);
            }
            return list;
        }
    }
}
