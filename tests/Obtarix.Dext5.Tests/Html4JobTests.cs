/*
 * Runs the HTML4 upload commands through UploadHandler and reads the answers as the client would.
 * A plain uploadHtml4Request answers with a page whose text sits between Base.strPostMessageText1
 * and strPostMessageText2. A refused file gets an error code there, is not saved, and fires
 * neither completion event. With ds=1 the handler moves the module's temp file named in the
 * UploadStatus kept in Application state and leaves its result in that status rather than in the
 * answer. uh4s and uh4fc with s=1 hand the status message back and remove the entry, so each
 * status is read once.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Html4.Entity;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// The HTML4 upload jobs as the site joins them (UploadHandler.Process). For ds=1, uh4s and uh4fc the
    /// test puts in Application state what UploadModule leaves there (it does not get that far under Mono's
    /// host: HasEntityBody() is false there).
    /// </summary>
    public class Html4JobTests
    {
        [Fact]
        public void UploadHtml4RequestSavesTheFileAndTheAnswerPageCarriesIt()
        {
            string root = TestSite.NewFolder();
            byte[] file = Encoding.ASCII.GetBytes("html4 body");

            // The form fields go in as name/value pairs, followed by the file name and file bytes
            // of the file part.
            string answer = TestSite.Post(TestSite.NewHandler(root), "dext5CMD=uploadHtml4Request&g=k1", new[] { "fileName", "a.txt" }, "a.txt", file);

            Assert.StartsWith(Base.strPostMessageText1, answer);
            // The inner text is what lies between the two fixed page texts, found by their
            // lengths.
            string inner = answer.Substring(Base.strPostMessageText1.Length, answer.Length - Base.strPostMessageText1.Length - Base.strPostMessageText2.Length);
            string saved = Path.Combine(root, "upload", "a.txt");
            // The answer is the original name, "::", the saved path, the saved name and the size;
            // 10 is the byte length of "html4 body".
            Assert.Equal("success|a.txt::" + Path.Combine(root, "upload") + "/a.txt|a.txt|10", TestSite.Plain(inner));
            Assert.Equal(file, File.ReadAllBytes(saved));
        }

        [Fact]
        public void UploadHtml4RequestRunsNoCompletionEventForARefusedFile()
        {
            string root = TestSite.NewFolder();
            string seen = "";
            UploadHandler handler = TestSite.NewHandler(root);
            // Both events append to one string, so an empty string at the end shows that neither
            // ran.
            handler.UploadCompleteEvent += (c, location, path, name) => { seen += location; };
            handler.UploadCompleteEventEx += e => { seen += e.NewFileLocation; };
            Func<string, string> inner = a => TestSite.Plain(a.Substring(Base.strPostMessageText1.Length, a.Length - Base.strPostMessageText1.Length - Base.strPostMessageText2.Length));

            // allowedZeroFileSize set to 0 together with a zero-byte file gives error 017.
            string empty = TestSite.Post(handler, "dext5CMD=uploadHtml4Request&g=k2", new[] { "fileName", "e.txt", "allowedZeroFileSize", "0" }, "e.txt", new byte[0]);
            // lofs of 3 against the 10-byte body gives error 026, with the limit 3 in its text.
            string large = TestSite.Post(handler, "dext5CMD=uploadHtml4Request&g=k3", new[] { "fileName", "l.txt", "lofs", "3" }, "l.txt", Encoding.ASCII.GetBytes("html4 body"));

            Assert.Equal("error|017|0 byte files can not be transferred.", inner(empty));
            Assert.Equal("error|026|Files larger than 3 can not be uploaded.", inner(large));
            Assert.False(File.Exists(Path.Combine(root, "upload", "l.txt")));
            Assert.Equal("", seen);
        }

        [Fact]
        public void UploadHtml4RequestWithDisplayFileSizeMovesTheModulesTempFileAndUh4sReportsIt()
        {
            string root = TestSite.NewFolder();
            string key = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(root, "temp"));
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            // Stands in for the temp file the module writes: temp/<key>.tmp, matching the status's
            // TempFileName.
            File.WriteAllText(Path.Combine(root, "temp", key + ".tmp"), "from module");
            // Message starts as "uploading|100"; the handler overwrites it with the result.
            UploadStatus status = new UploadStatus(key) { Message = "uploading|100", TempFileName = key + ".tmp", FileName = "b.txt" };
            HttpApplicationState application = TestSite.NewContext("", new StringWriter()).Application;
            application.Add(key, status);
            UploadHandler handler = TestSite.NewHandler(root);

            string answer = TestSite.Post(handler, "dext5CMD=uploadHtml4Request&ds=1&g=" + key, new[] { "fileName", "b.txt" }, "b.txt", Encoding.ASCII.GetBytes("from module"));

            // UploadProgress writes no answer: the result goes to the status, which the client polls with uh4s.
            string saved = Path.Combine(root, "upload", "b.txt");
            Assert.Equal("", answer);
            Assert.Equal("from module", File.ReadAllText(saved));
            // The temp file is moved, not copied: it is gone from temp once it sits in upload.
            Assert.False(File.Exists(Path.Combine(root, "temp", key + ".tmp")));
            // The status message has no "name::" prefix, unlike the direct answer; 11 is the
            // length of "from module".
            Assert.Equal("success|" + Path.Combine(root, "upload") + "/b.txt|b.txt|11", status.Message);

            Assert.Equal(status.Message, TestSite.Plain(TestSite.Process(handler, "dext5CMD=uh4s&g=" + key)));
            // Reading the status with uh4s removes it from Application state.
            Assert.Null(application[key]);
        }

        [Fact]
        public void UploadHtml4RequestWithDisplayFileSizeLeavesARefusalPlainForUh4s()
        {
            string root = TestSite.NewFolder();
            string key = Guid.NewGuid().ToString("N");
            UploadStatus status = new UploadStatus(key) { Message = "uploading|100", TempFileName = key + ".tmp", FileName = "c.exe" };
            TestSite.NewContext("", new StringWriter()).Application.Add(key, status);
            UploadHandler handler = TestSite.NewHandler(root);
            // Blacklisting "exe" makes the upload of c.exe fail with error 012 before anything is
            // saved.
            handler.SetFileBlackList = "exe";

            TestSite.Post(handler, "dext5CMD=uploadHtml4Request&ds=1&g=" + key, new[] { "fileName", "c.exe" }, "c.exe", new byte[1]);

            // The status holds the refusal plain; uh4s encodes it once.
            Assert.Equal("error|012|Not allowed file extension", TestSite.Plain(TestSite.Process(handler, "dext5CMD=uh4s&g=" + key)));
        }

        [Fact]
        public void Uh4fcCancelSetsCloseConnectionAndItsStatusReportRemovesTheStatus()
        {
            string root = TestSite.NewFolder();
            string key = Guid.NewGuid().ToString("N");
            UploadStatus status = new UploadStatus(key) { Message = "size|1234" };
            HttpApplicationState application = TestSite.NewContext("", new StringWriter()).Application;
            application.Add(key, status);
            UploadHandler handler = TestSite.NewHandler(root);

            // c=1 only flags the status for closing and writes nothing back.
            Assert.Equal("", TestSite.Process(handler, "dext5CMD=uh4fc&c=1&g=" + key));
            Assert.True(status.CloseConnection);

            // s=1 returns the stored message unchanged and then drops the status.
            Assert.Equal("size|1234", TestSite.Plain(TestSite.Process(handler, "dext5CMD=uh4fc&s=1&g=" + key)));
            Assert.Null(application[key]);
        }
    }
}
