/*
 * Sends zs, gfs, mzf and uzr to UploadHandler.Process, each as a query or as posted form fields,
 * with a new handler on a temp folder. Answers carry a marker in square brackets followed by the
 * encoded text, which TestSite.Plain decodes once the marker is cut off. The zip status test
 * relies on mzf writing temp/<zfn>.zip, which zs then reports. The file size test serves one web
 * request from a local HttpListener so a local path and a URL can be sized in one call.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// zs, gfs and uzr sent to UploadHandler.Process as the client sends them (plain form or query).
    /// </summary>
    public class ProcessClassTests
    {
        [Fact]
        public void ZipStatusAnswersTheZipThatMzfMade()
        {
            string root = TestSite.NewFolder();
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "upload")).FullName, "a.txt");
            File.WriteAllText(file, "abc");

            // Before any zip exists, zs still answers [OKDS], with an empty body.
            string before = TestSite.Process(TestSite.NewHandler(root), "dext5CMD=zs&zfn=z1&GUID=g1");
            Assert.StartsWith("[OKDS]", before);
            // Substring(6) drops the six characters of "[OKDS]".
            Assert.Equal("", TestSite.Plain(before.Substring(6)));

            // mzf zips the file given by fileVirtualPath under the name zfn, so z1 ends up as
            // temp/z1.zip.
            TestSite.Process(TestSite.NewHandler(root), "dext5CMD=mzf&zfn=z1&GUID=g1&fileVirtualPath=" + HttpUtility.UrlEncode(file) + "&fileOrgName=a.txt");
            string zip = Path.Combine(root, "temp", "z1.zip");
            Assert.True(File.Exists(zip));

            string answer = TestSite.Process(TestSite.NewHandler(root), "dext5CMD=zs&zfn=z1&GUID=g1");
            Assert.StartsWith("[OKDS]", answer);
            // Once the zip exists the answer is "E|" followed by its size in bytes.
            Assert.Equal("E|" + new FileInfo(zip).Length, TestSite.Plain(answer.Substring(6)));
        }

        [Fact]
        public void GetFileSizeAnswersLocalAndWebFiles()
        {
            string root = TestSite.NewFolder();
            string file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "abc");

            using (HttpListener listener = new HttpListener())
            {
                // Binding port 0 lets the system pick a free port, which is read and released for
                // the HttpListener to take.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // One request is served in the background: a 5-byte body with Content-Length 5.
                Task.Run(() =>
                {
                    HttpListenerContext web = listener.GetContext();
                    web.Response.ContentLength64 = 5;
                    web.Response.OutputStream.Write(new byte[5], 0, 5);
                    web.Response.Close();
                });

                // urlAddress is repeated; the sizes come back in the same order, joined by "|": 3
                // for "abc" and 5 for the web file.
                string answer = TestSite.Process(TestSite.NewHandler(root), "dext5CMD=gfs&urlAddress=" + HttpUtility.UrlEncode(file) + "&urlAddress=" + HttpUtility.UrlEncode("http://127.0.0.1:" + port + "/b.bin"));

                Assert.StartsWith("[OK]", answer);
                // Substring(4) drops "[OK]".
                Assert.Equal("3|5", TestSite.Plain(answer.Substring(4)));
            }
        }

        [Fact]
        public void GetFileSizeOfAMissingFileIsError010()
        {
            string root = TestSite.NewFolder();

            string answer = TestSite.Process(TestSite.NewHandler(root), "dext5CMD=gfs&urlAddress=" + HttpUtility.UrlEncode(Path.Combine(root, "none.txt")));

            Assert.StartsWith("[FAIL]", answer);
            // A missing file makes the whole answer [FAIL] with error 010.
            Assert.Equal("error|010|Not found file on server", TestSite.Plain(answer.Substring(6)));
        }

        [Fact]
        public void UploadZeroFileSavesAnEmptyFileWhereAnUploadGoes()
        {
            string root = TestSite.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            // An existing empty.txt makes the upload take the next free name.
            File.WriteAllText(Path.Combine(root, "upload", "empty.txt"), "old");

            // With fileNameRuleEx "i" the clash is settled by adding " (1)" before the extension.
            string answer = TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uzr", "fileName", "empty.txt", "GUID", "g2", "fileNameRuleEx", "i" });

            string saved = Path.Combine(root, "upload", "empty (1).txt");
            // The answer is the requested name, "::", the saved path, then the saved name.
            Assert.Equal("empty.txt::" + saved + "|empty (1).txt", TestSite.Plain(answer));
            Assert.Equal(0, new FileInfo(saved).Length);
        }
    }
}
