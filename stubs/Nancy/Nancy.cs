// Stand-in for the Nancy web framework (not served by the package registry): only the members sealClient's modules call, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Nancy
{
    public abstract class NancyModule
    {
        protected NancyModule(string modulePath) => ModulePath = modulePath;

        public string ModulePath { get; }
        public RouteBuilder Get { get; } = new RouteBuilder("GET");
        public RouteBuilder Post { get; } = new RouteBuilder("POST");
        public BeforePipeline Before { get; } = new BeforePipeline();
        public AfterPipeline After { get; } = new AfterPipeline();
        public Request Request { get; set; }
    }

    public class RouteBuilder
    {
        internal readonly string Method;
        internal readonly Dictionary<string, Func<dynamic, dynamic>> Routes = new Dictionary<string, Func<dynamic, dynamic>>();

        internal RouteBuilder(string method) => Method = method;

        public Func<dynamic, dynamic> this[string path]
        {
            set => Routes[path] = value;
        }
    }

    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> items = new List<Func<NancyContext, Response>>();

        public void AddItemToEndOfPipeline(Func<NancyContext, Response> item) => items.Add(item);

        /// <summary>the first response a hook answers, or null to run the route</summary>
        internal Response Invoke(NancyContext context) => items.Select(item => item(context)).FirstOrDefault(response => response != null);
    }

    public class AfterPipeline
    {
        private readonly List<Action<NancyContext>> items = new List<Action<NancyContext>>();

        public void AddItemToEndOfPipeline(Action<NancyContext> item) => items.Add(item);

        internal void Invoke(NancyContext context) => items.ForEach(item => item(context));
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
    }

    public class Response
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }
        public byte[] Contents { get; set; } = new byte[0];
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Response WithHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        public static implicit operator Response(HttpStatusCode statusCode) => Text((int)statusCode, "");

        internal static Response Text(int statusCode, string text) =>
            new Response { StatusCode = statusCode, ContentType = "text/plain; charset=utf-8", Contents = Encoding.UTF8.GetBytes(text ?? "") };
    }

    /// <summary>
    /// Only Forbidden is defined here, whereas Nancy's HttpStatusCode lists all the standard status
    /// codes.
    /// </summary>
    public enum HttpStatusCode
    {
        Forbidden = 403
    }
}

namespace Nancy.IO
{
    public class RequestStream : MemoryStream
    {
        public RequestStream(byte[] bytes) : base(bytes, false)
        {
        }
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        public static string AsString(this Stream stream)
        {
            stream.Position = 0;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
