using Newtonsoft.Json.Linq;
using sealClient.utils;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static sealClient.Tests.ServiceFixture;

namespace sealClient.Tests
{
    [Collection("service")]
    public class SealTests
    {
        /// <summary>the seals that verifySign lists: name -> page</summary>
        private static ILookup<string, JToken> Verified(string fileId)
        {
            JObject result = PostJson("/seal/seal/verifySign", new { fileId });
            Assert.Equal(0, (int)result["code"]);
            return result["data"].ToLookup(s => (string)s["seal"]);
        }

        [Fact]
        public void CheckUkeyAnswersWhetherAKeyIsIn()
        {
            // HWPOSTIL_UKEY points at the sample key folder, and WithoutUkey clears it.
            Assert.True((bool)JObject.Parse(Get("/seal/seal/CheckUkey"))["data"]);
            WithoutUkey(() => Assert.False((bool)JObject.Parse(Get("/seal/seal/CheckUkey"))["data"]));
        }

        [Fact]
        public void CertInfoReadsTheKeysCertificate()
        {
            var cert = new X509Certificate2(Path.Combine(Ukey, "cert.cer"));
            JToken info = JObject.Parse(Get("/seal/seal/certInfo"))["data"];
            // The subject and the user id come from the certificate in the key folder.
            Assert.Equal("示例科技有限公司", (string)info["subjectName"]);
            Assert.Equal("91310000MA1FL0001X", (string)info["userId"]);
            JToken data = JObject.Parse(Get("/seal/seal/getCertInfo"))["data"];
            Assert.Equal(cert.SerialNumber, (string)data["certSN"]);
            Assert.Equal("HWKEY0001", (string)data["keySN"]);
            Assert.Equal("91310000MA1FL0001X", (string)data["uniformSocialCreditCode"]);
            // The end date is compared in the unit that Util.getTimeStamp gives.
            Assert.Equal(Util.getTimeStamp(cert.NotAfter), (long)data["validityEndDate"]);
            Assert.Equal(Convert.ToBase64String(cert.RawData), (string)data["certBase64"]);
            WithoutUkey(() =>
            {
                // With no key present, both certificate routes answer code 5001.
                Assert.Equal(5001, (int)JObject.Parse(Get("/seal/seal/certInfo"))["code"]);
                Assert.Equal(5001, (int)JObject.Parse(Get("/seal/seal/getCertInfo"))["code"]);
            });
        }

        [Fact]
        public void SealListsComeFromTheKeyOrTheServer()
        {
            JArray images = (JArray)JObject.Parse(Get("/seal/seal/getKeySeals"))["data"];
            // The second image is S002, read byte for byte from the key folder.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Ukey, "S002_公章.png"))), (string)images[1]["sealBase64"]);
            Assert.Equal("S001:合同专用章,S002:公章", Names(PostJson("/seal/seal/getUserSealList", new { system = "OA" })));
            // With SealSaveType set to server, the list comes from the server for the given user
            // and not from the key.
            WithSetting("SealSaveType", "server", () =>
                Assert.Equal("QS001:合同专用章,QS002:财务专用章", Names(PostJson("/seal/seal/getUserSealList", new { system = "OA", userId = "zhangsan" }))));
        }

        private static string Names(JObject result)
        {
            return string.Join(",", result["data"].Select(s => s["sealId"] + ":" + s["sealName"]));
        }

        [Fact]
        public void SearchTextFindsEveryHitAsPageFractions()
        {
            string fileId = Load();
            JArray hits = (JArray)PostJson("/seal/seal/searchText", new { fileId, text = "合同" })["data"];
            // "合同" is on pages 1 and 3 only. Page 2 has no hit.
            Assert.Equal(new[] { 1, 3 }, hits.Select(h => (int)h["page"]));
            Assert.Equal(3 * 625 / 50000.0, (double)hits[1]["posX"]);
            Assert.Equal(833 / 50000.0, (double)hits[1]["posY"]);
            // startPage = 2 leaves only the page 3 hit. findMode 1 moves x by one character, to
            // 2500/50000 = 0.05.
            JToken centre = PostJson("/seal/seal/searchText", new { fileId, text = "合同", startPage = 2, findMode = 1 })["data"].Single();
            Assert.Equal((3 * 625 + 625) / 50000.0, (double)centre["posX"]);
            JToken corner = PostJson("/seal/seal/searchText", new { fileId, text = "合同", startPage = 2, findMode = 2 })["data"].Single();
            Assert.Equal(new[] { 5 * 625 / 50000.0, 1666 / 50000.0 }, new[] { (double)corner["posX"], (double)corner["posY"] });
            Assert.Empty(PostJson("/seal/seal/searchText", new { fileId, text = "不存在" })["data"]);
            // endPage 9 lies past the three pages and is refused rather than clipped.
            Assert.NotEqual(0, (int)PostJson("/seal/seal/searchText", new { fileId, text = "合同", endPage = 9 })["code"]);
        }

        [Fact]
        public void SigningRoutesPlaceSignedSealsOnTheAskedPages()
        {
            string fileId = Load();
            var pos = new { pageNumber = 2, left = 0.5, top = 0.5, sealData = "S001" };
            var pages = new { startPage = 1, endPage = 3, left = 0.5, top = 0.8, sealData = "S002" };
            var qf = new { startPage = 1, endPage = 3, heightPercent = 50, sealData = "S002" };
            // Each call answers the names of the seals it placed, and these are mapped to pages
            // through verifySign.
            var placed = new[]
            {
                PostJson("/seal/seal/SignSealPos", new { fileId, rules = pos }),
                PostJson("/seal/seal/SignSealDy", new { fileId, rules = pages }),
                PostJson("/seal/seal/SignSealQf", new { fileId, rules = qf }),
                PostJson("/seal/seal/signSealPtMulti", new { fileId, rules = new[] { pos, new { pageNumber = 3, left = 0.1, top = 0.1, sealData = "S001" } } }),
                PostJson("/seal/seal/signSeal", new { fileId, signType = "pos", rules = pos }),
                PostJson("/seal/seal/signSeal", new { fileId, signType = "dy", rules = pages }),
                PostJson("/seal/seal/signSeal", new { fileId, signType = "qf", rules = qf }),
            };
            var verified = Verified(fileId);
            Assert.Equal(new[] { "2", "1,2,3", "1,2,3", "2,3", "2", "1,2,3", "1,2,3" },
                placed.Select(r => string.Join(",", r["data"].Select(n => (string)verified[(string)n].Single()["page"]))));
            // Every seal is signed by the key certificate's subject and verifies as valid.
            Assert.All(verified.SelectMany(s => s), s => Assert.Equal("示例科技有限公司|1", s["signer"] + "|" + s["valid"]));
            // a straddle seal shows another part of itself on each page: its x differs from page to page
            string saved = Saved(fileId);
            // In the saved text each seal name is followed by two numbers, and the second is taken
            // here as x. Three pages give three distinct values.
            Assert.Equal(3, placed[2]["data"].Select(n => Regex.Match(saved, Regex.Escape("|" + n + "|") + @"\d+\|(\d+)\|").Groups[1].Value).Distinct().Count());
        }

        [Fact]
        public void SigningRejectsPagesOutsideTheDocumentAndUnknownTypes()
        {
            string fileId = Load();
            Assert.NotEqual(0, (int)PostJson("/seal/seal/SignSealPos", new { fileId, rules = new { pageNumber = 9, left = 0.5, top = 0.5 } })["code"]);
            Assert.NotEqual(0, (int)PostJson("/seal/seal/SignSealDy", new { fileId, rules = new { startPage = 3, endPage = 1 } })["code"]);
            Assert.NotEqual(0, (int)PostJson("/seal/seal/signSeal", new { fileId, signType = "abc", rules = new { } })["code"]);
            // The key check fails with 5001 even when the rules are incomplete.
            WithoutUkey(() => Assert.Equal(5001, (int)PostJson("/seal/seal/SignSealPos", new { fileId, rules = new { pageNumber = 1 } })["code"]));
            // None of the refused calls leaves a seal behind.
            Assert.Empty(Verified(fileId));
        }

        [Fact]
        public void TestStampsAreNotSignatures()
        {
            string fileId = Load();
            Assert.Equal(0, (int)PostJson("/seal/seal/signSealTest", new { fileId, signType = "dy", rules = new { startPage = 1, endPage = 2, sealBase64 = "iVBOR" } })["code"]);
            Assert.Empty(Verified(fileId));
            // Stamping pages 1–2 writes one note marker per page and adds no signature.
            Assert.Equal(2, Saved(fileId).Split(new[] { "#HWNOTE|P" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void QrSignSealUsesTheGrantSealBySeal()
        {
            string fileId = Load();
            var qr = new { fileId, userId = "zhangsan", platform = "web", appKey = "k", signType = "dy", rules = new { startPage = 1, endPage = 2, left = 0.5, top = 0.5, sealData = "QS001" } };
            // This fails before a grant exists.
            Assert.Equal("签署授权码已过期！", (string)PostJson("/seal/seal/qrSignSeal", qr)["msg"]);
            string uniqueId = (string)Call("/auth/qrCodeSign", new { userId = "zhangsan", platform = "web", appKey = "k" })["data"]["uniqueId"];
            // Reading the result is what grants the signatures, two of them, as in HomeTests.
            Call("/auth/qrCodeSignResult", new { uniqueId, userId = "zhangsan", platform = "web", appKey = "k" });
            // Pages 1 and 2 use up both granted signatures.
            Assert.Equal(0, (int)PostJson("/seal/seal/qrSignSeal", qr)["code"]);
            // Saving here keeps the two seals before the refused third attempt.
            Saved(fileId);
            // the grant of two signatures is used up: the next seal is refused and the unsaved, half-made seal dropped
            Assert.Equal("签署授权码已过期！", (string)PostJson("/seal/seal/qrSignSeal", qr)["msg"]);
            // The signer is the grant's user and not the key's company.
            Assert.Equal(new[] { "1|张三|1", "2|张三|1" }, Verified(fileId).SelectMany(s => s).Select(s => s["page"] + "|" + s["signer"] + "|" + s["valid"]).OrderBy(s => s));
            // Nothing is left pending, so saving with empty values fails.
            Assert.NotEqual(0, (int)PostJson("/seal/seal/SignSealSave", new { fileId, publicCert = "", signRet = "" })["code"]);
        }

        [Fact]
        public void VerifyFailsWhenTheSavedTextIsEdited()
        {
            string fileId = Load();
            PostJson("/seal/seal/SignSealPos", new { fileId, rules = new { pageNumber = 1, left = 0.5, top = 0.5, sealData = "S001" } });
            string path = NewFile(Saved(fileId));
            Assert.Single(Verified(Load(path)));
            // Changing text covered by the seal makes verification fail.
            File.WriteAllText(path, File.ReadAllText(path).Replace("HT-001", "HT-009"));
            JObject result = PostJson("/seal/seal/verifySign", new { fileId = Load(path) });
            Assert.Equal("文档验证未通过", (string)result["msg"]);
        }
    }
}
