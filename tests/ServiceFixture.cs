using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sealClient;
using sealClient.utils;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace sealClient.Tests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the seal platform stand-in and the program's main form (which starts the local service), with the sample UKey plugged in.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// This climbs four directories up from the test binaries to the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Ukey = Path.Combine(Root, "stubs", "hwpostil", "ukey", "HWKEY0001");
        public static readonly string Base = "http://localhost:" + Util.GetConfigValue("port");
        public static readonly string AuthServer = Util.GetConfigValue("authServer");
        /** the origin of the web pages allowed to call the service */
        public static readonly string Origin = Util.GetConfigValue("allowOrigins").Split(',')[0];
        /** a three-page document: pages split at form feeds */
        public const string Text = "合同编号 HT-001\n甲方：示例科技有限公司\f第二页 签字页\n乙方：张三\f第三页\n附件：合同清单\n";
        public readonly string FirstSealList, FirstCurSeal;
        private Process authServer;
        private MainForm form;

        public ServiceFixture()
        {
            StartAuthServer();
            // This must be set before MainForm starts the service, so the key is present from the
            // start.
            Environment.SetEnvironmentVariable("HWPOSTIL_UKEY", Ukey);
            form = new MainForm();
            form.Show();
            // Read before any test runs, so the empty state can still be checked.
            FirstSealList = Post("/serviceForAip/GetSealList", "");
            FirstCurSeal = Post("/serviceForAip/GetCurSeal", "");
        }

        public void RestartAuthServer()
        {
            authServer.Kill();
            authServer.WaitForExit();
            StartAuthServer();
        }

        private void StartAuthServer()
        {
            int port = new Uri(AuthServer).Port;
            // Standard error is redirected and read in the background so the child process cannot
            // stall on a full pipe.
            authServer = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "authserver", "authserver.py") + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
            authServer.BeginErrorReadLine();
            // The port is polled up to 100 times, 100 ms apart, about ten seconds in all. If it
            // never opens, the loop ends without an error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            form.Close();
            authServer.Kill();
        }

        public static string Get(string path)
        {
            // UTF-8 keeps the Chinese text intact both ways.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers["Origin"] = Origin;
                string answer = client.DownloadString(Base + path);
                // Every successful call must echo the Origin in the CORS header.
                Assert.Equal(Origin, client.ResponseHeaders["Access-Control-Allow-Origin"]);
                return answer;
            }
        }

        public static string Post(string path, string body, string contentType = "application/json")
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers["Origin"] = Origin;
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                string answer = client.UploadString(Base + path, body);
                Assert.Equal(Origin, client.ResponseHeaders["Access-Control-Allow-Origin"]);
                return answer;
            }
        }

        public static JObject PostJson(string path, object body)
        {
            return JObject.Parse(Post(path, JsonConvert.SerializeObject(body)));
        }

        /// <summary>/seal/auth/callMethod</summary>
        public static JObject Call(string method, object parameters)
        {
            return PostJson("/seal/auth/callMethod", new { method, @params = parameters });
        }

        /// <summary>
        /// A GUID name keeps the documents of concurrent or repeated runs apart.
        /// </summary>
        public static string NewFile(string text = Text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>loads a document and answers its fileId</summary>
        public static string Load(string path = null)
        {
            return (string)PostJson("/seal/file/loadFile", new { filePath = path ?? NewFile() })["data"]["fileId"];
        }

        /// <summary>the document as saveLocal writes it</summary>
        public static string Saved(string fileId)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // Fails the test unless the save reports code 0.
            Assert.Equal(0, (int)PostJson("/seal/upload/saveLocal", new { fileId, filePath = path })["code"]);
            return File.ReadAllText(path);
        }

        public static void WithoutUkey(Action action)
        {
            Environment.SetEnvironmentVariable("HWPOSTIL_UKEY", null);
            try
            {
                action();
            }
            finally
            {
                // The key is put back even when the action throws, so later tests still see it.
                Environment.SetEnvironmentVariable("HWPOSTIL_UKEY", Ukey);
            }
        }

        /// <summary>runs the action with an appSettings value changed in Mono's loaded configuration</summary>
        public static void WithSetting(string key, string value, Action action)
        {
            // The key must already exist in appSettings, because setting would otherwise be null.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            KeyValueConfigurationElement setting = config.AppSettings.Settings[key];
            string old = setting.Value;
            setting.Value = value;
            try
            {
                action();
            }
            finally
            {
                // The old value is restored even if the action fails.
                setting.Value = old;
            }
        }
    }
}
