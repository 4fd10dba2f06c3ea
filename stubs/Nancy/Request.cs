// Stand-in for the Nancy web framework (not served by the package registry): only the members sealClient's modules call, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.IO;

namespace Nancy
{
    public class Request
    {
        private readonly DynamicDictionary query = new DynamicDictionary(), form = new DynamicDictionary();
        private readonly List<HttpFile> files = new List<HttpFile>();

        public Request(NameValueCollection headers, string rawUrl, byte[] body)
        {
            Headers = new RequestHeaders(headers);
            Body = new RequestStream(body);
            int q = rawUrl.IndexOf('?');
            ParseUrlEncoded(q < 0 ? "" : rawUrl.Substring(q + 1), query);
            string contentType = Headers["Content-Type"];
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                ParseUrlEncoded(Encoding.UTF8.GetString(body), form);
            }
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && Attribute(contentType, "boundary") != null)
            {
                ParseMultipart(body, "--" + Attribute(contentType, "boundary"));
            }
        }

        public RequestStream Body { get; }
        public dynamic Query => query;
        public dynamic Form => form;
        public RequestHeaders Headers { get; }
        public IEnumerable<HttpFile> Files => files;

        private static void ParseUrlEncoded(string text, DynamicDictionary into)
        {
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                into.Values[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        private void ParseMultipart(byte[] body, string delimiter)
        {
            string raw = Encoding.GetEncoding(28591).GetString(body); // ISO-8859-1: one char per byte, so offsets in raw are offsets in body
            for (int pos = raw.IndexOf(delimiter, StringComparison.Ordinal); pos >= 0;)
            {
                int start = pos + delimiter.Length, headerEnd = raw.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                int next = raw.IndexOf(delimiter, start, StringComparison.Ordinal), dataStart = headerEnd + 4, length = next - 2 - dataStart;
                if (next >= 0 && headerEnd >= 0 && length >= 0)
                {
                    string headers = Encoding.UTF8.GetString(body, start, headerEnd - start), name = Attribute(headers, "name"), fileName = Attribute(headers, "filename");
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        files.Add(new HttpFile { Name = fileName, Value = new MemoryStream(body, dataStart, length, false) });
                    }
                    else if (name != null)
                    {
                        form.Values[name] = Encoding.UTF8.GetString(body, dataStart, length);
                    }
                }
                pos = next;
            }
        }

        private static string Attribute(string text, string name)
        {
            var m = Regex.Match(text, @"(?<![\w-])" + name + @"=(?:""([^""]*)""|([^;\r\n]*))", RegexOptions.IgnoreCase);
            return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim();
        }
    }

    public class RequestHeaders
    {
        private readonly NameValueCollection values;

        internal RequestHeaders(NameValueCollection values) => this.values = values;

        public string this[string name] => values[name] ?? "";
    }

    public class HttpFile
    {
        public string Name { get; set; }
        public Stream Value { get; set; }
    }

    public class DynamicDictionary : DynamicObject
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = Get(binder.Name);
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = Get(Convert.ToString(indexes[0]));
            return true;
        }

        private string Get(string key) => key != null && Values.TryGetValue(key, out string value) ? value : null;
    }
}
