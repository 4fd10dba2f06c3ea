// Stand-in for the Nancy self host (not served by the package registry): only the members sealClient's program calls, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace Nancy.Hosting.Self
{
    public class NancyHost
    {
        private readonly Uri[] baseUris;
        /** "METHOD /path" -> the module type, and the method and path its constructor registers the route under */
        private readonly Dictionary<string, Tuple<Type, string, string>> routes = new Dictionary<string, Tuple<Type, string, string>>(StringComparer.OrdinalIgnoreCase);
        private HttpListener listener;
        private Thread thread;
        private volatile bool stopping;

        public NancyHost(params Uri[] baseUris) => this.baseUris = baseUris;

        public void Start()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).Where(t => !t.IsAbstract && typeof(NancyModule).IsAssignableFrom(t)))
            {
                var module = (NancyModule)Activator.CreateInstance(type);
                foreach (var builder in new[] { module.Get, module.Post })
                {
                    foreach (var route in builder.Routes)
                    {
                        routes[builder.Method + " " + Normalize(module.ModulePath + "/" + route.Key)] = Tuple.Create(type, builder.Method, route.Key);
                    }
                }
            }
            listener = new HttpListener();
            foreach (var uri in baseUris)
            {
                listener.Prefixes.Add(uri.ToString().TrimEnd('/') + "/");
            }
            listener.Start();
            stopping = false;
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
            listener?.Close();
            thread?.Join(5000);
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (Exception)
            {
                return new Type[0];
            }
        }

        private void Loop()
        {
            while (!stopping)
            {
                HttpListenerContext context = null;
                try
                {
                    context = listener.GetContext();
                    Write(context.Response, Handle(context.Request));
                    context.Response.Close();
                }
                catch (Exception)
                {
                    try
                    {
                        context?.Response.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private Response Handle(HttpListenerRequest request)
        {
            if (!routes.TryGetValue(request.HttpMethod + " " + Normalize(Uri.UnescapeDataString(request.Url.AbsolutePath)), out var route))
            {
                return Response.Text(404, "Not Found");
            }
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var module = (NancyModule)Activator.CreateInstance(route.Item1); // as in Nancy, a new module for each request
                var context = new NancyContext { Request = module.Request = new Request(request.Headers, request.RawUrl, body.ToArray()) };
                context.Response = module.Before.Invoke(context);
                if (context.Response == null)
                {
                    object result = (route.Item2 == "GET" ? module.Get : module.Post).Routes[route.Item3](new DynamicDictionary());
                    context.Response = result as Response ?? Response.Text(200, result?.ToString());
                }
                module.After.Invoke(context);
                return context.Response;
            }
            catch (Exception e)
            {
                bool wrapper = (e is TargetInvocationException || e is RuntimeBinderException) && e.InnerException != null;
                return Response.Text(500, (wrapper ? e.InnerException : e).Message);
            }
        }

        private static void Write(HttpListenerResponse output, Response response)
        {
            byte[] contents = response.Contents ?? new byte[0];
            output.StatusCode = response.StatusCode;
            output.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                output.AddHeader(header.Key, header.Value);
            }
            output.ContentLength64 = contents.Length;
            output.OutputStream.Write(contents, 0, contents.Length);
        }

        private static string Normalize(string path) => "/" + Regex.Replace(path, "/+", "/").Trim('/');
    }
}
