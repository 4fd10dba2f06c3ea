using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using Xunit;
using static sealClient.Tests.ServiceFixture;

namespace sealClient.Tests
{
    /// <summary>
    /// Tests in this collection share one running service, so state left by one test, such as the
    /// last seal list's system or the last stamped seal, is seen by the others.
    /// </summary>
    [Collection("service")]
    public class HomeTests
    {
        private readonly ServiceFixture service;

        public HomeTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void VersionRoutesAnswerAsWrittenAndUnknownRoutesAre404()
        {
            // The root and the version routes answer plain text, while getVersion answers JSON
            // with its own version number.
            Assert.Equal("1.1", Get("/"));
            Assert.Equal("true", Get("/active"));
            Assert.Equal("1.1", Get("/version"));
            Assert.Equal("1.1", Get("/seal/version"));
            Assert.Equal("1.0.2", (string)JObject.Parse(Get("/getVersion"))["data"]["version"]);
            // A 404 comes back from WebClient as a WebException, so the status is read from its
            // response.
            var e = Assert.Throws<WebException>(() => Get("/seal/nothing"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void EngineCallbacksAnswerAsWritten()
        {
            Assert.Equal("DataBegin::0::DataEnd", Post("/serviceForAip/GetDocID", ""));
            // SealLog ends with fourteen digits after the closing marker.
            Assert.Matches(@"^DataBegin::0::::DataEnd::\d{14}", Post("/serviceForAip/SealLog", ""));
            Assert.Equal("", Post("/serviceForAip/PrintNum", ""));
            // These four methods are refused with code 4000 rather than with a 404.
            foreach (string method in new[] { "encryptFile", "decryptFile", "signData", "verifyData" })
            {
                JObject result = PostJson("/seal/seal/" + method, new { });
                Assert.Equal(4000, (int)result["code"]);
                Assert.Equal("不支持此方法", (string)result["msg"]);
            }
        }

        [Fact]
        public void GetVerifyDataAnswersByTheUsersStatus()
        {
            string form = "application/x-www-form-urlencoded";
            // The form is URL-encoded, so the password's "@" and ":" are sent as %40 and %3A.
            Assert.Equal("DataBegin::0::::DataEnd::3", Post("/serviceForAip/GetVerifyData", "USER_ID=zhangsan&PWD=1", form));
            Assert.Contains("用户授权已过期", Post("/serviceForAip/GetVerifyData", "USER_ID=lisi&PWD=1", form));
            Assert.Contains("用户服务未授权", Post("/serviceForAip/GetVerifyData", "USER_ID=wangwu&PWD=1", form));
            Assert.Contains("用户不存在", Post("/serviceForAip/GetVerifyData", "USER_ID=nobody&PWD=1", form));
            // UKey login: the user must be authorised for the system of the last seal list
            PostJson("/seal/seal/getUserSealList", new { system = "ERP" });
            Assert.Contains("用户服务未授权", Post("/serviceForAip/GetVerifyData", "USER_ID=zhangsan&PWD=%40%3A%3Aukey%3A%3A%40", form));
            PostJson("/seal/seal/getUserSealList", new { system = "OA" });
            Assert.Equal("DataBegin::0::::DataEnd::3", Post("/serviceForAip/GetVerifyData", "USER_ID=zhangsan&PWD=%40%3A%3Aukey%3A%3A%40", form));
        }

        [Fact]
        public void SealListAndCurSealServeTheLastStampedSeal()
        {
            // These were read in the fixture's constructor before any test could stamp a seal, so
            // they still show the empty state.
            Assert.Contains("未选择印章", service.FirstSealList);
            Assert.Contains("未选择印章", service.FirstCurSeal);
            PostJson("/seal/seal/signSealTest", new { fileId = Load(), signType = "pos", rules = new { pageNumber = 1, left = 0.1, top = 0.1, sealData = "QS001" } });
            // After a test stamp, the list begins with the stamped seal twice, separated by CRLF.
            Assert.StartsWith("DataBegin::0::QS001\r\nQS001", Post("/serviceForAip/GetSealList", ""));
            // "iVBOR" is how a PNG image begins in Base64.
            Assert.StartsWith("DataBegin::0::iVBOR", Post("/serviceForAip/GetCurSeal", ""));
        }

        [Fact]
        public void HttpPostForwardsToTheUrl()
        {
            JObject result = PostJson("/seal/httpPost", new { url = AuthServer + "/auth/getToken", @params = new { appKey = "sealclient-app", appSecret = "sealclient-secret" } });
            Assert.Equal(0, (int)result["code"]);
            Assert.NotEmpty((string)result["data"]["data"]["token"]);
            // An address that is not allowed is refused before anything is forwarded, and msg
            // begins with the refusal text.
            Assert.StartsWith("不允许转发的地址", (string)PostJson("/seal/httpPost", new { url = "http://127.0.0.1:18095/auth/getToken", @params = new { } })["msg"]);
        }

        [Fact]
        public void PagesFromOtherOriginsAreRefused()
        {
            string[] gets = { "/seal/version", "/seal/seal/certInfo", "/seal/file/print?fileId=x" }, posts = { "/seal/outline/getOutlineList", "/seal/upload/saveLocal" };
            foreach (string path in gets.Concat(posts))
            {
                using (var client = new WebClient())
                {
                    client.Headers["Origin"] = "http://other.example";
                    // Paths in posts are sent as POST with a "{}" body and the others as GET.
                    // Every one must answer 403 to a foreign Origin.
                    var e = Assert.Throws<WebException>(() => posts.Contains(path) ? client.UploadString(Base + path, "{}") : client.DownloadString(Base + path));
                    Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
                }
            }
        }

        [Fact]
        public void QrLoginIsCachedAndAnExpiredCodeAnswersStatus2()
        {
            // relogin = true forces a fresh code, so the cached login below comes from this test.
            string uniqueId = (string)Call("/auth/qrCodeLogin", new { platform = "web", appKey = "k", relogin = true })["data"]["uniqueId"];
            Assert.Equal("zhangsan", (string)Call("/auth/qrCodeLoginResult", new { uniqueId, platform = "web", appKey = "k" })["data"]["userId"]);
            // Without relogin, the cached login answers the user at once.
            Assert.Equal("zhangsan", (string)Call("/auth/qrCodeLogin", new { platform = "web", appKey = "k" })["data"]["userId"]);
            Assert.Equal(2, ((JArray)Call("/auth/qrCodeSealList", new { userId = "zhangsan" })["data"]).Count);
            // An unknown code answers qrStatus 2, the same as an expired one.
            Assert.Equal(2, (int)Call("/auth/qrCodeLoginResult", new { uniqueId = "made-up", platform = "web", appKey = "k", relogin = true })["data"]["qrStatus"]);
        }

        [Fact]
        public void QrSignGrantIsHeldForTheUser()
        {
            string uniqueId = (string)Call("/auth/qrCodeSign", new { userId = "lisi", platform = "web", appKey = "k" })["data"]["uniqueId"];
            Assert.Equal(2, (int)Call("/auth/qrCodeSignResult", new { uniqueId, userId = "lisi", platform = "web", appKey = "k" })["data"]["grantVal"]);
            // Asking again while the grant is held answers the same grantVal of 2 without a new
            // code.
            Assert.Equal(2, (int)Call("/auth/qrCodeSign", new { userId = "lisi", platform = "web", appKey = "k" })["data"]["grantVal"]);
            Assert.Equal(2, (int)Call("/auth/qrCodeSignResult", new { uniqueId = "made-up", userId = "nobody", platform = "web", appKey = "k" })["data"]["qrStatus"]);
        }

        [Fact]
        public void AFreshTokenIsFetchedAfterTheServerRestarts()
        {
            Assert.Equal(1, (int)Call("/auth/getUserStatus", new { userId = "zhangsan" })["data"]);
            // The same answer after the restart shows that the service copes with the server
            // losing its state.
            service.RestartAuthServer();
            Assert.Equal(1, (int)Call("/auth/getUserStatus", new { userId = "zhangsan" })["data"]);
        }
    }
}
