/*
 * Drives UploadHandler.Process through an in-memory worker request for each download-side command
 * and checks the bytes, status and headers it writes. Each instance gets its own site folder from
 * TestSite, holding an upload folder with three small files. Files turns names into
 * fileVirtualPath and fileOrgName pairs with absolute paths in that folder. Run wraps a Worker in
 * an HttpContext, calls Process and flushes so the answer reaches the worker. Fail checks the
 * [FAIL] prefix, and Entries reads zip answers back with DotNetZip as name=content pairs. Some
 * tests hook handler events to swap paths, names or streams, and two run a local web server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Ionic.Zip;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// The download, open, zip and status jobs, sent to UploadHandler as the client sends them
    /// (with a browser's user agent and referer, and a Range header where the client sends one).
    /// </summary>
    public class DownloadJobTests
    {
        /// <summary>
        /// A new folder per instance, so handlers and temp zip files from one test never see
        /// another's.
        /// </summary>
        private readonly string root = TestSite.NewFolder();
        private readonly string up;

        public DownloadJobTests()
        {
            up = Directory.CreateDirectory(Path.Combine(root, "upload")).FullName;
            // a.txt holds ten bytes. The expected byte ranges and the E|10 download status follow
            // from that length.
            File.WriteAllText(Path.Combine(up, "a.txt"), "0123456789");
            File.WriteAllText(Path.Combine(up, "b.txt"), "abcdef");
            File.WriteAllText(Path.Combine(up, "c.exe"), "exe");
        }

        private string Files(params string[] names)
        {
            StringBuilder query = new StringBuilder();
            foreach (string name in names)
            {
                // Each path is absolute and URL-encoded, while the original name is appended as
                // is, which suffices for these plain ASCII names.
                query.Append("&fileVirtualPath=" + HttpUtility.UrlEncode(Path.Combine(up, name)) + "&fileOrgName=" + name);
            }
            return query.ToString();
        }

        [Fact]
        public void DownloadRequestSendsTheFileAndARangeGetsTheRest()
        {
            Worker whole = Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest" + Files("a.txt"));
            Assert.Equal("0123456789", whole.Text);
            // The name is sent in the filename* form with the utf-8 charset and an empty language
            // tag.
            Assert.Equal("attachment; filename*=utf-8''a.txt", whole.Headers["Content-Disposition"]);

            foreach (string resumeMode in new[] { "0", "1" })
            {
                // bytes=4- asks for byte 4 through the end: of "0123456789" that is "456789". Both
                // resume modes answer it with 206.
                Worker rest = Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest&resumeMode=" + resumeMode + Files("a.txt"), "bytes=4-");
                Assert.Equal(206, rest.Status);
                Assert.Equal("456789", rest.Text);
            }
            // A range like bytes=2-4 includes both ends, giving the three bytes "234".
            Assert.Equal("234", Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest&resumeMode=1" + Files("a.txt"), "bytes=2-4").Text);
        }

        [Fact]
        public async Task ResumedDownloadEndsWhenTheFileEndsBeforeItsLength()
        {
            UploadHandler handler = TestSite.NewHandler(root);
            // The event replaces the file with a stream that claims ten bytes but holds only five.
            handler.OpenDownloadPathChangeEventEx += e => e.DownloadFileStream = new Stream[] { new Shrunk("01234") };
            Task<Worker> sent = Task.Run(() => Run(handler, "dext5CMD=downloadRequest&resumeMode=1" + Files("a.txt")));
            // The ten-second race fails the test if the handler keeps waiting for the five bytes
            // that never come.
            Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(10000)));
            Assert.Equal("01234", (await sent).Text);
        }

        [Fact]
        public void MissingFileListsAndPathsGetTheCodesErrors()
        {
            Assert.Equal("error|010|Not found file on server", Fail(Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest" + Files("none.txt"))));

            UploadHandler white = TestSite.NewHandler(root);
            white.SetFileWhiteList = "txt";
            Assert.Equal("error|012|Not allowed file extension", Fail(Run(white, "dext5CMD=downloadRequest" + Files("c.exe"))));

            UploadHandler words = TestSite.NewHandler(root);
            // "b." occurs in the name b.txt, so the whole multi-download request is refused with
            // code 018.
            words.SetFileBlackWordList = new[] { "b." };
            Assert.Equal("error|018|There does not allow the string included in file name", Fail(Run(words, "dext5CMD=mdr" + Files("a.txt", "b.txt"))));

            UploadHandler paths = TestSite.NewHandler(root);
            paths.SetAllowDownloadDirectoryPath = new[] { Path.Combine(root, "elsewhere") };
            Assert.Equal("error|028|It is not a downloadable / openable path.", Fail(Run(paths, "dext5CMD=ofc" + Files("a.txt"))));
            // root/up is a text prefix of root/upload but a different folder, so it must still be
            // refused. Only the exact upload folder passes next.
            paths.SetAllowDownloadDirectoryPath = new[] { Path.Combine(root, "up") };
            Assert.Equal("error|028|It is not a downloadable / openable path.", Fail(Run(paths, "dext5CMD=ofc" + Files("a.txt"))));
            paths.SetAllowDownloadDirectoryPath = new[] { up };
            Assert.Equal("[OK]", Run(paths, "dext5CMD=ofc" + Files("a.txt")).Text);

            string otherHost = "&fileVirtualPath=" + HttpUtility.UrlEncode("http://127.0.0.10/w.txt") + "&fileOrgName=w.txt";
            Assert.Equal("error|032|It is not a downloadable / openable url.", Fail(Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest" + otherHost)));

            UploadHandler rooted = TestSite.NewHandler(root);
            rooted.SetDownloadRootPath = up;
            // With a download root set, the virtual path /b.txt resolves under that root.
            Assert.Equal("abcdef", Run(rooted, "dext5CMD=downloadRequest&fileVirtualPath=%2Fb.txt&fileOrgName=b.txt").Text);
        }

        [Fact]
        public void WithoutAListAFileOutsideTheUploadFolderIsNotSent()
        {
            string outside = Path.Combine(root, "outside.txt");
            File.WriteAllText(outside, "outside");
            string query = "&fileVirtualPath=" + HttpUtility.UrlEncode(outside) + "&fileOrgName=outside.txt";
            foreach (string cmd in new[] { "downloadRequest", "mdr", "openRequest", "ofc" })
            {
                // With no allow list set, each of the four commands refuses a file lying just
                // outside the upload folder with the same code.
                Assert.Equal("error|028|It is not a downloadable / openable path.", Fail(Run(TestSite.NewHandler(root), "dext5CMD=" + cmd + query)));
            }
            Assert.Equal("error|028|It is not a downloadable / openable path.", Fail(Run(TestSite.NewHandler(root), "dext5CMD=mzf&zfn=out" + query)));
            // The zip command is refused the same way and writes no zip into the temp folder.
            Assert.False(File.Exists(Path.Combine(root, "temp", "out.zip")));
        }

        [Fact]
        public void MultiDownloadSendsOneZipWhoseEntriesAreTheFiles()
        {
            // A single file sent through mdr still arrives as a zip with one entry.
            Assert.Equal("a.txt=0123456789", Entries(Run(TestSite.NewHandler(root), "dext5CMD=mdr" + Files("a.txt")).Bytes));

            UploadHandler handler = TestSite.NewHandler(root);
            handler.SetZipFileName = "files.zip";
            handler.SetZipFilePassword = "pw";
            handler.SetEnableZip64 = "Always";
            Worker zip = Run(handler, "dext5CMD=mdr" + Files("a.txt", "b.txt"));
            Assert.Equal("attachment; filename*=utf-8''files.zip", zip.Headers["Content-Disposition"]);
            Assert.Equal("a.txt=0123456789;b.txt=abcdef", Entries(zip.Bytes, "pw"));
            Assert.Contains("PK\u0006\u0006", Encoding.ASCII.GetString(zip.Bytes));
        }

        [Fact]
        public void MakeZipThenZipStatusThenTheZipFetched()
        {
            UploadHandler handler = TestSite.NewHandler(root);
            handler.SetEnableZip64 = "Always";
            // The first six characters of the answer are cut off before TestSite.Plain reads the
            // rest. Before mzf has run, the status for z1 is empty.
            Assert.Equal("", TestSite.Plain(Run(handler, "dext5CMD=zs&zfn=z1").Text.Substring(6)));

            Run(handler, "dext5CMD=mzf&zfn=z1" + Files("a.txt", "b.txt"));
            long length = new FileInfo(Path.Combine(root, "temp", "z1.zip")).Length;
            // Once mzf has run, the status holds E| followed by the byte length of the zip as it
            // lies in the temp folder.
            Assert.Equal("E|" + length, TestSite.Plain(Run(handler, "dext5CMD=zs&zfn=z1").Text.Substring(6)));

            // zfn names the zip that was built and dzfn the name the browser receives, as the
            // header check shows.
            Worker zip = Run(handler, "dext5CMD=downloadRequest&zfn=z1.zip&dzfn=mine.zip");
            Assert.Equal("attachment; filename*=utf-8''mine.zip", zip.Headers["Content-Disposition"]);
            Assert.Equal(length, zip.Bytes.Length);
            Assert.Equal("a.txt=0123456789;b.txt=abcdef", Entries(zip.Bytes));
            Assert.Contains("PK\u0006\u0006", Encoding.ASCII.GetString(zip.Bytes));

            UploadHandler failing = TestSite.NewHandler(root);
            failing.OpenDownloadPathChangeEventEx += e => { throw new InvalidOperationException("no"); };
            // An exception thrown in the event is reported as code 100 with its message, and no
            // zip is left behind.
            Assert.Equal("error|100|Dext5_OpenDownloadPathChangeEventEx Exception : no", Fail(Run(failing, "dext5CMD=mzf&zfn=z2" + Files("a.txt"))));
            Assert.False(File.Exists(Path.Combine(root, "temp", "z2.zip")));
        }

        [Fact]
        public void OpenSendsInlineAndViewerDownloadCompleteAnswersOkOnce()
        {
            Worker open = Run(TestSite.NewHandler(root), "dext5CMD=openRequest&viewerguid=v1" + Files("a.txt"));
            Assert.Equal("0123456789", open.Text);
            Assert.StartsWith("inline;", open.Headers["Content-Disposition"]);
            Assert.Equal("error|010|Not found file on server", Fail(Run(TestSite.NewHandler(root), "dext5CMD=openRequest" + Files("none.txt"))));

            Assert.Equal("ok", Run(TestSite.NewHandler(root), "dext5CMD=vdc&viewerguid=v1").Text);
            // A second vdc for the same viewer guid answers empty, so the completion is reported
            // only once.
            Assert.Equal("", Run(TestSite.NewHandler(root), "dext5CMD=vdc&viewerguid=v1").Text);
        }

        [Fact]
        public void OpenFileCheckAnswersOk()
        {
            Assert.Equal("[OK]", Run(TestSite.NewHandler(root), "dext5CMD=ofc" + Files("a.txt", "b.txt")).Text);

            UploadHandler streams = TestSite.NewHandler(root);
            Stream given = Stream("S1");
            streams.OpenDownloadPathChangeEventEx += e => e.DownloadFileStream = new[] { given };
            Assert.Equal("[OK]", Run(streams, "dext5CMD=ofc" + Files("a.txt")).Text);
            // After the check the handler has closed the stream the event gave it, which a
            // MemoryStream shows as CanRead false.
            Assert.False(given.CanRead);
        }

        [Fact]
        public void DownloadStatusFollowsTheDownloadInSessionOrFile()
        {
            foreach (string save in new[] { "session", "file" })
            {
                UploadHandler handler = TestSite.NewHandler(root);
                handler.SetDownloadStatusSave = save;
                Run(handler, "dext5CMD=downloadRequest&GUID=g" + save + Files("a.txt"));
                // E|10 is the ten bytes of a.txt. The second ds call answers empty, so the status
                // can be read once in both storage modes.
                Assert.Equal("E|10", TestSite.Plain(Run(handler, "dext5CMD=ds&GUID=g" + save).Text.Substring(6)));
                Assert.Equal("", TestSite.Plain(Run(handler, "dext5CMD=ds&GUID=g" + save).Text.Substring(6)));
            }

            string kept = Directory.CreateDirectory(Path.Combine(root, "kept")).FullName;
            File.WriteAllText(Path.Combine(kept, "E^1.tmp"), "");
            UploadHandler outside = TestSite.NewHandler(root);
            outside.SetDownloadStatusSave = "file";
            // ..%2Fkept decodes to ../kept. The kept folder must survive a file-mode status lookup
            // with that GUID.
            Run(outside, "dext5CMD=ds&GUID=..%2Fkept");
            Assert.True(Directory.Exists(kept));
        }

        [Fact]
        public void ViewerPageLeadsToTheOpenRequest()
        {
            Worker page = new Worker("fileExt=zip&downloadUrl=%2Fhandler.ashx&viewerguid=v2" + Files("a.txt"), null);
            HttpContext context = new HttpContext(page);
            TestSite.NewHandler(root).Viewer(context);
            context.Response.Flush();

            // The viewer page carries its redirect in a location.href script line. Regex.Unescape
            // undoes the escaping in that script string before the link is replayed.
            string link = Regex.Unescape(Regex.Match(page.Text, "location.href = \"([^\"]*)\"").Groups[1].Value);
            Assert.StartsWith("/handler.ashx?dext5CMD=openRequest&", link);
            // The query after the ? is fed to a fresh handler, which shows the page's link really
            // downloads a.txt.
            Assert.Equal("0123456789", Run(TestSite.NewHandler(root), link.Substring(link.IndexOf('?') + 1)).Text);
        }

        [Fact]
        public void CustomDownloadSendsTheSitesFilesOrStreams()
        {
            string a = Path.Combine(up, "a.txt"), b = Path.Combine(up, "b.txt");
            Assert.Equal("0123456789", Custom((h, c) => h.ProcessCustomDownload(c, new List<string> { a }), "fileOrgName=a.txt").Text);
            Assert.Equal("a.txt=0123456789;b.txt=abcdef", Entries(Custom((h, c) => h.ProcessCustomDownload(c, new List<string> { a, b }), "fileOrgName=a.txt&fileOrgName=b.txt").Bytes));
            // Streams carry no names, so the entry names come from the fileOrgName values in
            // order.
            Assert.Equal("x.txt=S1;y.txt=S22", Entries(Custom((h, c) => h.ProcessCustomDownload(c, new List<Stream> { Stream("S1"), Stream("S22") }), "fileOrgName=x.txt&fileOrgName=y.txt").Bytes));
        }

        [Fact]
        public void CustomDownloadWithoutTheNameListTakesTheSingleNameOrAnswersInvalidParameter()
        {
            string a = Path.Combine(up, "a.txt");
            // With a single path and no name list, the file is sent whether or not a command is
            // given and whatever the empty fileOrgName value.
            foreach (string query in new[] { "dext5CMD=downloadRequest&fileOrgName=", "fileOrgName=" })
            {
                Assert.Equal("0123456789", Plugin(query, a).Text);
            }
            // Custom download answers code 009 both to a multi-download from the plug-in client
            // and to the zip command.
            Assert.Equal("error|009|Invalid parameter on server", Fail(Plugin("dext5CMD=mdr", a)));
            Assert.Equal("error|009|Invalid parameter on server", Fail(Custom((h, c) => h.ProcessCustomDownload(c, new List<string> { a }), "dext5CMD=mzf&zfn=z4")));
        }

        private Worker Plugin(string query, string file)
        {
            // Calls ProcessCustomDownload directly rather than Process, with a request whose user
            // agent names dext5.
            Worker worker = new PluginWorker(query);
            HttpContext context = new HttpContext(worker);
            TestSite.NewHandler(root).ProcessCustomDownload(context, new List<string> { file });
            context.Response.Flush();
            return worker;
        }

        /// <summary>The plug-in client's request: its user agent names dext5.</summary>
        private class PluginWorker : Worker
        {
            public PluginWorker(string query) : base(query, null) { }
            public override string GetKnownRequestHeader(int index) { return index == HeaderUserAgent ? "dext5 plugin" : base.GetKnownRequestHeader(index); }
        }

        [Fact]
        public void DownloadEventsChangeWhatIsSentAndHearItSent()
        {
            UploadHandler handler = TestSite.NewHandler(root);
            List<string> heard = new List<string>();
            // The path-change event swaps a.txt for b.txt, and the next handler renames the
            // download. Both completion events then see the swapped path, the new name and the
            // customValue.
            handler.OpenDownloadPathChangeEventEx += e => e.DownloadFilePath = new[] { Path.Combine(up, "b.txt") };
            handler.OpenDownloadBeforeInitializeEventEx += e => e.DownloadFileName = new[] { "renamed.txt" };
            handler.OpenDownloadCompleteEvent += (c, paths, names, values) => heard.Add(Path.GetFileName(paths[0]) + "/" + names[0] + "/" + values[0]);
            handler.OpenDownloadCompleteEventEx += e => heard.Add(Path.GetFileName(e.DownloadFilePath[0]) + "/" + e.DownloadFileName[0] + "/" + e.DownloadCustomValue[0]);

            Worker sent = Run(handler, "dext5CMD=downloadRequest&customValue=cv" + Files("a.txt"));
            Assert.Equal("abcdef", sent.Text);
            Assert.Equal("attachment; filename*=utf-8''renamed.txt", sent.Headers["Content-Disposition"]);
            // Each completion event fires once, and both report the swapped file, the new name and
            // cv.
            Assert.Equal(new[] { "b.txt/renamed.txt/cv", "b.txt/renamed.txt/cv" }, heard);
        }

        [Fact]
        public void WebAddressOfTheSiteIsFetched()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so
            // HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (HttpListener web = new HttpListener())
            {
                web.Prefixes.Add("http://127.0.0.1:" + port + "/");
                web.Start();
                // Answers every request with "web file" and its exact length for as long as the
                // listener is listening.
                Task.Run(() =>
                {
                    byte[] data = Encoding.ASCII.GetBytes("web file");
                    while (web.IsListening)
                    {
                        HttpListenerContext request = web.GetContext();
                        request.Response.ContentLength64 = data.Length;
                        request.Response.OutputStream.Write(data, 0, data.Length);
                        request.Response.Close();
                    }
                });
                string url = "&fileVirtualPath=" + HttpUtility.UrlEncode("http://127.0.0.1:" + port + "/web/w.txt") + "&fileOrgName=w.txt";

                // The port is passed to the worker, so the handler sees its own site on that port
                // and the address as one of its own.
                Assert.Equal("web file", Run(TestSite.NewHandler(root), "dext5CMD=downloadRequest" + url, null, port).Text);

                Worker made = Run(TestSite.NewHandler(root), "dext5CMD=mzf&zfn=w1" + url, null, port);
                // mzf writes no body and no nonzero Content-Length. The zip is instead read from
                // the temp folder.
                Assert.Equal("", made.Text);
                Assert.False(made.Headers.ContainsKey("Content-Length") && made.Headers["Content-Length"] != "0");
                Assert.Equal("w.txt=web file", Entries(File.ReadAllBytes(Path.Combine(root, "temp", "w1.zip"))));
            }
        }

        [Fact]
        public async Task WebAddressThatEndsBeforeItsLengthIsNotWaitedOnForever()
        {
            // A raw TCP server is used so the answer can promise 100 bytes, send ten and then
            // close.
            TcpListener web = new TcpListener(IPAddress.Loopback, 0);
            web.Start();
            int port = ((IPEndPoint)web.LocalEndpoint).Port;
            _ = Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = web.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader request = new StreamReader(stream);
                        // Reads the request's header lines up to the blank line before answering.
                        while (!string.IsNullOrEmpty(request.ReadLine())) { }
                        byte[] data = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\nConnection: close\r\n\r\n0123456789");
                        stream.Write(data, 0, data.Length);
                    }
                }
            });
            UploadHandler handler = TestSite.NewHandler(root);
            handler.SetExternalWebFileDirectDownload = false;
            string url = "&fileVirtualPath=" + HttpUtility.UrlEncode("http://127.0.0.1:" + port + "/web/w.txt") + "&fileOrgName=w.txt";

            Task<Worker> sent = Task.Run(() => Run(handler, "dext5CMD=downloadRequest" + url, null, port));
            // The 30-second race fails the test if the handler waits forever for the 90 missing
            // bytes. The answer it gives is then empty.
            Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(30000)));
            web.Stop();
            Assert.Equal("", (await sent).Text);
        }

        private static Stream Stream(string text)
        {
            return new MemoryStream(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>A file that shrank while it is sent: it reads fewer bytes than its length.</summary>
        private class Shrunk : MemoryStream
        {
            public Shrunk(string text) : base(Encoding.ASCII.GetBytes(text)) { }
            /// <summary>
            /// Length claims five bytes more than the data, so a reader trusting it expects ten
            /// bytes but gets five.
            /// </summary>
            public override long Length { get { return base.Length + 5; } }
        }

        private static string Fail(Worker worker)
        {
            Assert.StartsWith("[FAIL]", worker.Text);
            // Removes the six characters of "[FAIL]" and passes the rest through TestSite.Plain.
            return TestSite.Plain(worker.Text.Substring(6));
        }

        private static string Entries(byte[] zip, string password = null)
        {
            List<string> entries = new List<string>();
            using (ZipFile file = ZipFile.Read(new MemoryStream(zip)))
            {
                foreach (ZipEntry entry in file)
                {
                    MemoryStream data = new MemoryStream();
                    // The same call serves unencrypted zips, where the password is left null.
                    entry.ExtractWithPassword(data, password);
                    entries.Add(entry.FileName + "=" + Encoding.ASCII.GetString(data.ToArray()));
                }
            }
            return string.Join(";", entries);
        }

        private static Worker Run(UploadHandler handler, string query, string range = null, int port = 80)
        {
            // Port 80 by default. The web-address tests pass the listener's port so the host
            // header matches it.
            Worker worker = new Worker(query, range, port);
            HttpContext context = new HttpContext(worker);
            handler.Process(context);
            // The flush pushes buffered output through SendResponseFromMemory into the worker's
            // body before the worker is returned.
            context.Response.Flush();
            return worker;
        }

        private Worker Custom(Action<UploadHandler, HttpContext> page, string query)
        {
            Worker worker = new Worker(query, null);
            HttpContext context = new HttpContext(worker);
            page(TestSite.NewHandler(root), context);
            context.Response.Flush();
            return worker;
        }

        /// <summary>A browser's request to the site on 127.0.0.1 (with a Range header when given); keeps the answer's bytes.</summary>
        private class Worker : SimpleWorkerRequest
        {
            /// <summary>
            /// Collects every response byte; Bytes and Text copy it out each time they are read.
            /// </summary>
            private readonly MemoryStream body = new MemoryStream();
            private readonly string range;
            private readonly int port;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public int Status = 200;

            /// <summary>
            /// Maps the virtual root / to the temp folder with page handler.ashx. Output goes to
            /// TextWriter.Null because the overrides below capture the body instead.
            /// </summary>
            public Worker(string query, string range, int port = 80) : base("/", Path.GetTempPath(), "handler.ashx", query, TextWriter.Null)
            {
                this.range = range;
                this.port = port;
            }

            public byte[] Bytes { get { return body.ToArray(); } }
            public string Text { get { return Encoding.UTF8.GetString(body.ToArray()); } }

            public override string GetServerName() { return "127.0.0.1"; }
            public override int GetLocalPort() { return port; }
            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    // Null when the test gives no range, so no Range header is seen.
                    case HeaderRange: return range;
                    case HeaderHost: return "127.0.0.1:" + port;
                    case HeaderUserAgent: return "Mozilla/5.0";
                    case HeaderReferer: return "http://127.0.0.1/upload.html";
                    default: return base.GetKnownRequestHeader(index);
                }
            }
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            /// <summary>
            /// Stored under the standard header name; a header sent twice keeps the last value.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { body.Write(data, 0, length); }
        }
    }
}
