using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static sealClient.Tests.ServiceFixture;

namespace sealClient.Tests
{
    [Collection("service")]
    public class FileTests
    {
        /// <summary>
        /// One seal at the centre of page 1, in the shape the "pos" sign type reads.
        /// </summary>
        private static object stamp = new { pageNumber = 1, left = 0.5, top = 0.5, sealData = "S001" };

        [Fact]
        public void LoadFileOpensLocalAndHttpDocumentsAndFailsOnAMissingOne()
        {
            Assert.Equal(3, (int)PostJson("/seal/file/loadFile", new { filePath = NewFile() })["data"]["pageCount"]);
            // a fileId with a folder in it: the copy still goes into the temp folder
            Assert.Equal(3, (int)PostJson("/seal/file/loadFile", new { filePath = NewFile(), fileId = "contracts/HT-001" })["data"]["pageCount"]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18095/");
            listener.Start();
            // The listener answers exactly one request, the download made by the next call. Port
            // 18095 must be free.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] bytes = Encoding.UTF8.GetBytes(Text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            // The extension .txt is taken from the URL path.
            Assert.Equal(3, (int)PostJson("/seal/file/loadFile", new { filePath = "http://127.0.0.1:18095/contract.txt" })["data"]["pageCount"]);
            listener.Close();
            // Failures come back as a nonzero code in the JSON body, not as an HTTP error.
            Assert.NotEqual(0, (int)PostJson("/seal/file/loadFile", new { filePath = "/no/such/file.txt" })["code"]);
        }

        [Fact]
        public void OutlineListsEachPagesFirstLine()
        {
            JArray outline = (JArray)PostJson("/seal/outline/getOutlineList", new { fileId = Load() })["data"];
            Assert.Equal("[[1,\"合同编号 HT-001\"],[2,\"第二页 签字页\"],[3,\"第三页\"]]",
                new JArray(outline.Select(o => new JArray(o["page"], o["title"]))).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void ReLoadFileDropsOrKeepsUnsavedStamps()
        {
            string fileId = Load();
            PostJson("/seal/seal/signSealTest", new { fileId, signType = "pos", rules = stamp });
            // Discarding drops the first test seal.
            PostJson("/seal/file/reLoadFile", new { fileId, recoverFile = true });
            PostJson("/seal/seal/signSealTest", new { fileId, signType = "pos", rules = stamp });
            // Saving keeps the second test seal, so the discard that follows reopens a file that
            // still has it.
            PostJson("/seal/file/reLoadFile", new { fileId, recoverFile = false });
            PostJson("/seal/file/reLoadFile", new { fileId, recoverFile = true });
            // Exactly one picture seal survives the sequence above.
            Assert.Single(Saved(fileId).Split(new[] { "#HWNOTE|P" }, StringSplitOptions.None), s => s.StartsWith("|PIC"));
            Assert.NotEqual(0, (int)PostJson("/seal/file/reLoadFile", new { fileId = "unknown", recoverFile = true })["code"]);
        }

        [Fact]
        public void PrintSendsTheDocumentToThePrinter()
        {
            Assert.Equal(0, (int)JObject.Parse(Get("/seal/file/print?fileId=" + Load()))["code"]);
            Assert.NotEqual(0, (int)JObject.Parse(Get("/seal/file/print?fileId=unknown"))["code"]);
        }

        [Fact]
        public void SaveAndUploadWriteTheDocumentWithItsSeals()
        {
            string fileId = Load();
            // SignSealPos places a seal in mode 0 (UKey), unlike signSealTest, which places only a
            // picture.
            PostJson("/seal/seal/SignSealPos", new { fileId, rules = stamp });
            string saved = Saved(fileId);
            Assert.StartsWith(Text, saved);
            Assert.Contains("#HWNOTE|K", saved);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            PostJson("/seal/upload/saveFileToLocal", new { fileId, filePath = path });
            Assert.Equal(saved, File.ReadAllText(path));
            JObject uploaded = PostJson("/seal/upload/uploadFile", new { fileId, uploadUrl = AuthServer + "/upload" });
            // The uploaded copy must equal the saved document byte for byte, as stored by the
            // receiving server under the name it reports.
            Assert.Equal(saved, File.ReadAllText(Path.Combine(Root, "stubs", "authserver", "uploads", (string)uploaded["data"]["data"]["fileName"])));
        }

        [Fact]
        public void OpenFileStoresTheUploadInTheTempFolder()
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                JObject result = JObject.Parse(Encoding.UTF8.GetString(client.UploadFile(Base + "/seal/upload/openFile", NewFile())));
                string path = (string)result["data"];
                // This is the same folder as FileService.TempPath.
                Assert.StartsWith(Path.Combine(Application.StartupPath, "webapp\\temp"), path);
                Assert.Equal(Text, File.ReadAllText(path));
                // a browser that sends the file's full path as its name: the file is still stored in the temp folder
                string source = NewFile("原件");
                client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=b";
                result = JObject.Parse(client.UploadString(Base + "/seal/upload/openFile", "--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + source + "\"\r\n\r\n" + Text + "\r\n--b--\r\n"));
                // Only the file name of the sent full path is used, so the source file is left
                // unchanged, as the next assertion checks.
                Assert.Equal(Path.Combine(Application.StartupPath, "webapp\\temp", Path.GetFileName(source)), (string)result["data"]);
                Assert.Equal("原件", File.ReadAllText(source));
            }
        }
    }
}
