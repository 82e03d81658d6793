using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Obtarix.Dext5.Common;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// The upload jobs (JOBS.md 3-7, 10, 12-15, 32) as the client sends them, with the name rules, the lists and the events.
    /// </summary>
    public class UploadJobTests
    {
        /// <summary>
        /// This user agent marks a request as coming from the plugin, whose answers are wrapped as
        /// [OK] or [FAIL] plus a parameter.
        /// </summary>
        private const string Plugin = "dext5 plugin";

        /// <summary>A chunk POSTed as the HTML5 client sends it: multipart, the file part named "Slice" (TestSite.Post names it "Filedata").</summary>
        private static string Chunk(UploadHandler handler, string cmd, string guid, string name, int number, int of, string data)
        {
            // The last pair writes the header as name="Slice"; filename="blob", so the request
            // parses that part as a file upload rather than a form field. "cs" is 5 because every
            // test slice is five characters long. "fs" is the whole size: two slices give 10.
            string[] fields = { "dext5CMD", cmd, "GUID", guid, "fileName", name, "chunkNumber", number.ToString(), "numberOfChunks", of.ToString(), "cs", "5", "fs", (of * 5).ToString(), "Slice\"; filename=\"blob", data };
            StringBuilder body = new StringBuilder();
            for (int i = 0; i < fields.Length; i += 2)
            {
                body.Append("--b\r\nContent-Disposition: form-data; name=\"" + fields[i] + "\"\r\n\r\n" + fields[i + 1] + "\r\n");
            }
            StringWriter writer = new StringWriter();
            // The closing "--b--" boundary must match the "b" boundary in SliceRequest's
            // Content-Type, or no part is read.
            HttpContext context = new HttpContext(new SliceRequest(Encoding.ASCII.GetBytes(body.Append("--b--\r\n").ToString()), writer));
            handler.Process(context);
            // Nothing reaches the writer until the response is flushed, so an unflushed call would
            // return an empty string.
            context.Response.Flush();
            return writer.ToString();
        }

        private static string Form(UploadHandler handler, params string[] fields)
        {
            return TestSite.Post(handler, "", fields);
        }

        /// <summary>
        /// Hands the whole body over as preloaded, so the form is parsed from these bytes without
        /// reading a stream. Content-Length must stay equal to the body's length.
        /// </summary>
        private class SliceRequest : SimpleWorkerRequest
        {
            private readonly byte[] _body;

            public SliceRequest(byte[] body, TextWriter output) : base("/", Path.GetTempPath(), "handler.ashx", "", output) { _body = body; }
            public override string GetHttpVerbName() { return "POST"; }
            public override byte[] GetPreloadedEntityBody() { return _body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override string GetKnownRequestHeader(int index)
            {
                // Any header not listed here is answered with null.
                return index == HeaderContentType ? "multipart/form-data; boundary=b" : index == HeaderContentLength ? _body.Length.ToString()
                    : index == HeaderUserAgent ? "Mozilla/5.0" : index == HeaderReferer ? "http://127.0.0.1/upload.html" : null;
            }
        }

        [Fact]
        public void UploadRequestAppendsTheSlicesAndMergeRequestAnswersTheFile()
        {
            string root = TestSite.NewFolder();
            string saved = Path.Combine(root, "upload", "a.txt");

            // The first slice answers an empty string. Slices are appended straight into
            // upload/a.txt, and merge then removes temp/g1.
            Assert.Equal("", Chunk(TestSite.NewHandler(root), "uploadRequest", "g1", "a.txt", 1, 2, "hello"));
            Chunk(TestSite.NewHandler(root), "uploadRequest", "g1", "a.txt", 2, 2, "world");
            Assert.Equal("helloworld", File.ReadAllText(saved));

            string answer = Form(TestSite.NewHandler(root), "dext5CMD", "mergeRequest", "GUID", "g1", "fileName", "a.txt");
            Assert.Equal("a.txt::" + saved + "|a.txt", TestSite.Plain(answer));
            Assert.False(Directory.Exists(Path.Combine(root, "temp", "g1")));
        }

        [Fact]
        public void MergeRequestInD00JoinsTheSlicesKeptInTemp()
        {
            string root = TestSite.NewFolder();
            UploadHandler handler = TestSite.NewHandler(root);
            // With append off, slices stay in temp. Sending slice 2 before slice 1 shows that
            // merge joins them by number, not by arrival order.
            handler.SetHtml5SliceAppend = false;
            Chunk(handler, "uploadRequest", "g2", "b.txt", 2, 2, "world");
            Chunk(handler, "uploadRequest", "g2", "b.txt", 1, 2, "hello");

            // The d00 form packs key\fvalue pairs separated by \v. Here it carries the same
            // command, GUID g2, file name b.txt and the slice count 2.
            string answer = Form(handler, "d00", Dext5Parameter.MakeParameter("d01\fmergeRequest\vd07\fg2\vd08\fb.txt\vd19\f2"));

            string saved = Path.Combine(root, "upload", "b.txt");
            Assert.Equal("b.txt::" + saved + "|b.txt", TestSite.Plain(answer));
            Assert.Equal("helloworld", File.ReadAllText(saved));
        }

        [Fact]
        public void UploadPRequestSavesUnderTheFileNameRules()
        {
            string root = TestSite.NewFolder();
            string folder = Path.Combine(root, "upload");
            byte[] file = Encoding.ASCII.GetBytes("hello");

            UploadHandler guid = TestSite.NewHandler(root);
            guid.SetFileNameRule = "GUID";
            Assert.Equal("success|a.txt::" + folder + "/g3.txt|g3.txt|5", TestSite.Plain(TestSite.Post(guid, "", new[] { "dext5CMD", "uploadPRequest", "GUID", "g3", "fileName", "a.txt" }, "a.txt", file)));

            File.WriteAllText(Path.Combine(folder, "a.txt"), "old");
            UploadHandler real = TestSite.NewHandler(root);
            real.SetFileNameRule = "REALFILENAME";
            real.SetFileNameRuleEx = "i";
            // The handler's REALFILENAME rule wins over the request's GUID rule. The "i" pattern
            // numbers a taken name as "a (1)" and leaves the old file as it was.
            Assert.Equal("success|a.txt::" + folder + "/a (1).txt|a (1).txt|5", TestSite.Plain(TestSite.Post(real, "", new[] { "dext5CMD", "uploadPRequest", "GUID", "g4", "fileName", "a.txt", "fileNameRule", "GUID" }, "a.txt", file)));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "a.txt")));

            string[] fields = { "dext5CMD", "uploadPRequest", "GUID", "g21", "fileName", "b.txt", "folderNameRule", "../out" };
            // A "../out" folder rule is dropped: the file lands in the upload root and no "out"
            // folder is made.
            Assert.Equal("success|b.txt::" + folder + "/b.txt|b.txt|5", TestSite.Plain(TestSite.Post(TestSite.NewHandler(root), "", fields, "b.txt", file)));
            Assert.False(Directory.Exists(Path.Combine(root, "out")));
            fields = new[] { "dext5CMD", "uploadPRequest", "GUID", "g22", "fileName", "b.txt", "folderNameRule", "sub", "folderPath", "docs" };
            // The folder rule comes first, then folderPath beneath it.
            Assert.Equal("success|b.txt::" + folder + "/sub/docs/b.txt|b.txt|5", TestSite.Plain(TestSite.Post(TestSite.NewHandler(root), "", fields, "b.txt", file)));
            fields = new[] { "dext5CMD", "uploadPRequest", "GUID", "g23", "fileName", "b.txt", "fileNameRuleEx", "_i" };
            // b.txt already exists from the call above, so the request's "_i" pattern gives
            // b_1.txt.
            Assert.Equal("success|b.txt::" + folder + "/b_1.txt|b_1.txt|5", TestSite.Plain(TestSite.Post(TestSite.NewHandler(root), "", fields, "b.txt", file)));
        }

        [Fact]
        public void ResumeUploadStartsReportsResumesEndsAndDeletes()
        {
            string root = TestSite.NewFolder();
            string saved = Path.Combine(root, "upload", "c.txt");

            Chunk(TestSite.NewHandler(root), "h5rur", "g5", "c.txt", 1, 2, "hello");
            // h5ps answers [SKIP] with the number of bytes already held: one five-byte slice.
            Assert.Equal("[SKIP]" + Dext5Parameter.MakeParameter("5"), Form(TestSite.NewHandler(root), "dext5CMD", "h5ps", "GUID", "g5"));
            Chunk(TestSite.NewHandler(root), "h5rur", "g5", "c.txt", 2, 2, "world");
            Assert.Equal("c.txt::" + saved + "|c.txt", TestSite.Plain(Form(TestSite.NewHandler(root), "dext5CMD", "h5rer", "GUID", "g5", "fileName", "c.txt")));
            Assert.Equal("helloworld", File.ReadAllText(saved));

            Chunk(TestSite.NewHandler(root), "h5rur", "g6", "d.txt", 1, 2, "hello");
            // h5pdf drops the partial upload, so no file is ever made.
            Assert.Equal("", Form(TestSite.NewHandler(root), "dext5CMD", "h5pdf", "GUID", "g6"));
            Assert.False(File.Exists(Path.Combine(root, "upload", "d.txt")));
        }

        [Fact]
        public void UploadEventsMoveTheFileAndTheirValuesReachTheAnswer()
        {
            string root = TestSite.NewFolder();
            string moved = Path.Combine(root, "upload", "ev", "e-x.txt");
            string seen = "";
            UploadHandler handler = TestSite.NewHandler(root);
            handler.UploadBeforeInitializeEvent += (HttpContext c, ref string location, ref string name) => { location = Path.Combine(Path.GetDirectoryName(location), "ev", Path.GetFileName(location)); };
            handler.UploadBeforeInitializeEventEx += e => { e.NewFileLocation = e.NewFileLocation.Replace(".txt", "-x.txt"); e.ResponseFileName = "e-x.txt"; };
            // The "?v=1" goes into the path in the answer only. The location the complete events
            // see keeps no query.
            handler.UploadCompleteBeforeEvent += (HttpContext c, ref string location, ref string path, ref string name, ref string custom) => { path += "?v=1"; };
            handler.UploadCompleteBeforeEventEx += e => { e.ResponseCustomValue = "cv"; e.ResponseGroupId = "gid"; };
            handler.UploadCompleteEvent += (c, location, path, name) => { seen += location; };
            handler.UploadCompleteEventEx += e => { seen += "|" + e.ResponseFileName; };

            string answer = TestSite.Post(handler, "", new[] { "dext5CMD", "uploadPRequest", "GUID", "g7", "fileName", "e.txt" }, "e.txt", Encoding.ASCII.GetBytes("hello"));

            // Custom value and group id follow the size as a fifth field, joined by \b.
            Assert.Equal("success|e.txt::" + moved + "?v=1|e-x.txt|5|cv\bgid", TestSite.Plain(answer));
            // The plain complete event runs before the Ex event.
            Assert.Equal(moved + "|e-x.txt", seen);
            Assert.Equal("hello", File.ReadAllText(moved));
        }

        [Fact]
        public void H5pbeThenH5paeMovesTheChunkAndHandsOnTheShareValue()
        {
            string root = TestSite.NewFolder();
            string share = null;
            UploadHandler handler = TestSite.NewHandler(root);
            // With SetUseShareValue set, the value placed by the before event reaches the complete
            // event in a later request.
            handler.SetUseShareValue = true;
            handler.SetFileNameRule = "GUID";
            handler.UploadBeforeInitializeEventEx += e => { e.ShareValue = "sv"; };
            handler.UploadCompleteEventEx += e => { share = e.ShareValue; };

            string[] before = TestSite.Plain(Form(handler, "dext5CMD", "h5pbe", "GUID", "g8", "fileName", "f.txt")).Split('|');
            string saved = Path.Combine(root, "upload", "g8.txt");
            // h5pbe answers nine fields: the temp folder, three empty fields, the saved location
            // twice, the saved name and two empty fields.
            Assert.Equal(new[] { Path.Combine(root, "temp"), "", "", "", saved, saved, "g8.txt", "", "" }, before);

            // The slice is written by hand, under the GUID's folder and named with the GUID and
            // the slice number. This is the file h5pae joins for numberOfChunks 1.
            File.WriteAllText(Path.Combine(before[0], "g8", "g8.0000000000000001.tmp"), "hello");
            // h5pae gets back the fields h5pbe answered, joined in this order and Base64 encoded:
            // temp folder, GUID, temp folder, location, path, name.
            string info = Dext5Utils.Base64Encoding(before[0] + "|g8|" + before[0] + "|" + before[4] + "|" + before[5] + "|" + before[6]);
            string answer = Form(handler, "dext5CMD", "h5pae", "info", info, "fileName", "f.txt", "numberOfChunks", "1");

            Assert.Equal("complete|f.txt::" + saved + "|g8.txt|5", TestSite.Plain(answer));
            Assert.Equal("hello", File.ReadAllText(saved));
            Assert.Equal("sv", share);
        }

        /// <summary>
        /// The info string is sent by the client, so h5pae must check it. A target outside the
        /// upload folder is refused with error 023 and is not written. A temp folder outside the
        /// temp folder is refused and is not deleted.
        /// </summary>
        [Fact]
        public void H5paeKeepsTheFileAndTheTempFolderItDeletesInsideTheHandlersFolders()
        {
            string root = TestSite.NewFolder();
            string temp = Path.Combine(root, "temp");
            string outside = Path.Combine(root, "x.txt");
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            Directory.CreateDirectory(Path.Combine(temp, "g21"));
            File.WriteAllText(Path.Combine(temp, "g21", "g21.0000000000000001.tmp"), "hello");
            string answer = Form(TestSite.NewHandler(root), "dext5CMD", "h5pae", "info", Dext5Utils.Base64Encoding(temp + "|g21|" + temp + "|" + outside + "|" + outside + "|x.txt"), "fileName", "x.txt", "numberOfChunks", "1");
            Assert.Equal("error|023|Error occured on after upload", TestSite.Plain(answer));
            Assert.False(File.Exists(outside));

            Directory.CreateDirectory(Path.Combine(root, "g22"));
            File.WriteAllText(Path.Combine(root, "g22", "g22.0000000000000001.tmp"), "hello");
            string saved = Path.Combine(root, "upload", "y.txt");
            answer = Form(TestSite.NewHandler(root), "dext5CMD", "h5pae", "info", Dext5Utils.Base64Encoding(root + "|g22|" + root + "|" + saved + "|" + saved + "|y.txt"), "fileName", "y.txt", "numberOfChunks", "1");
            Assert.Equal("error|023|Error occured on after upload", TestSite.Plain(answer));
            Assert.True(Directory.Exists(Path.Combine(root, "g22")));

            UploadHandler allowed = TestSite.NewHandler(root);
            allowed.SetAllowUploadDirectoryPath = new[] { root };
            // This reuses temp/g21 from the first call, which also shows that the refused call
            // left the slice in place. Once root is an allowed path, the same target is accepted.
            answer = Form(allowed, "dext5CMD", "h5pae", "info", Dext5Utils.Base64Encoding(temp + "|g21|" + temp + "|" + outside + "|" + outside + "|x.txt"), "fileName", "x.txt", "numberOfChunks", "1");
            Assert.Equal("complete|x.txt::" + outside + "|x.txt|5", TestSite.Plain(answer));
        }

        [Fact]
        public void UploadHtml4SwfRequestSavesTheFile()
        {
            string root = TestSite.NewFolder();
            string saved = Path.Combine(root, "upload", "w.txt");

            string answer = TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uploadHtml4SWFRequest", "GUID", "g9", "fileName", "w.txt" }, "w.txt", Encoding.ASCII.GetBytes("hello"), "Shockwave Flash");

            Assert.Equal("success|w.txt::" + saved + "|w.txt", TestSite.Plain(answer));
            Assert.Equal("hello", File.ReadAllText(saved));
        }

        [Fact]
        public void UploadHtml4SwfRequestRunsNoCompletionEventForAFileTheDetectorRefuses()
        {
            string root = TestSite.NewFolder();
            string seen = "";
            UploadHandler handler = TestSite.NewHandler(root);
            handler.UploadCompleteEvent += (c, location, path, name) => { seen += location; };
            handler.UploadCompleteEventEx += e => { seen += e.NewFileLocation; };

            // With "fed" 1, the content is checked against the .png extension. Five ASCII bytes
            // fail, so error 019 comes back and no complete event runs.
            string answer = TestSite.Post(handler, "", new[] { "dext5CMD", "uploadHtml4SWFRequest", "GUID", "g9b", "fileName", "w.png", "fed", "1" }, "w.png", Encoding.ASCII.GetBytes("hello"), "Shockwave Flash");

            Assert.Equal("error|019|This file is an extension of falsification has been detected.", TestSite.Plain(answer));
            Assert.Equal("", seen);
        }

        [Fact]
        public void UefrCreatesTheEmptyFolder()
        {
            string root = TestSite.NewFolder();
            string folder = Path.Combine(root, "upload", "docs") + "/";

            string answer = Form(TestSite.NewHandler(root), "dext5CMD", "uefr", "GUID", "g10", "fileName", "docs");

            // The folder comes back with "/" on its path and "\" on its name.
            Assert.Equal("docs::" + folder + "|docs\\", TestSite.Plain(answer));
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void PluginUploadSavesWholeOrResumedFilesAndResumeEndAnswersIt()
        {
            string root = TestSite.NewFolder();
            string whole = Path.Combine(root, "upload", "k.txt");
            string resumed = Path.Combine(root, "upload", "m.txt");
            byte[] file = Encoding.ASCII.GetBytes("hello");

            string answer = TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uploadPlugIn", "GUID", "g11", "fileName", "k.txt" }, "k.txt", file, Plugin);
            Assert.Equal(whole + "*k.txt", TestSite.Plain(answer));

            // A resumed plugin upload answers [OK] with an empty value. partialSize then reports
            // the 5 bytes held for that GUID.
            Assert.Equal("[OK]" + Dext5Parameter.MakeParameter(""), TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uploadPlugIn", "RESUMEUP", "1", "RESUMEGUID", "g12", "fileName", "m.txt" }, "m.txt", file, Plugin));
            Assert.Equal("[OK]" + Dext5Parameter.MakeParameter("5"), TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "partialSize", "g", "g12" }, null, null, Plugin));
            answer = TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uploadPLResumeEnd", "RESUMEGUID", "g12", "fileName", "m.txt" }, null, null, Plugin);
            Assert.Equal("[OK]" + Dext5Parameter.MakeParameter(resumed + "*m.txt"), answer);
            Assert.Equal("hello", File.ReadAllText(resumed));

            TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "uploadPlugIn", "RESUMEUP", "1", "RESUMEGUID", "g13", "fileName", "n.txt" }, "n.txt", file, Plugin);
            // partialDelete removes the held part, and no n.txt is ever written.
            Assert.Equal("[OK]", TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "partialDelete", "g", "g13" }, null, null, Plugin));
            Assert.False(File.Exists(Path.Combine(root, "upload", "n.txt")));
        }

        [Fact]
        public void PluginUploadAnswersError100WhenAHostEventThrows()
        {
            string root = TestSite.NewFolder();
            byte[] file = Encoding.ASCII.GetBytes("hello");
            // A throwing host event becomes error 100, with the event's name and the exception's
            // message.
            Func<string, string> fail = name => "[FAIL]" + Dext5Parameter.MakeParameter("error|100|Dext5_" + name + " Exception : boom");

            UploadHandler before = TestSite.NewHandler(root);
            // The location is changed before the throw. No "elsewhere" folder and no file may
            // appear, so a failed event leaves nothing behind.
            before.UploadBeforeInitializeEvent += (HttpContext c, ref string location, ref string name) => { location = Path.Combine(root, "elsewhere", "k.txt"); throw new Exception("boom"); };
            Assert.Equal(fail("UploadBeforeInitializeEvent"), TestSite.Post(before, "", new[] { "dext5CMD", "uploadPlugIn", "GUID", "g21", "fileName", "k.txt" }, "k.txt", file, Plugin));
            UploadHandler beforeEx = TestSite.NewHandler(root);
            beforeEx.UploadBeforeInitializeEventEx += e => { throw new Exception("boom"); };
            Assert.Equal(fail("UploadBeforeInitializeEventEx"), TestSite.Post(beforeEx, "", new[] { "dext5CMD", "uploadPlugIn", "GUID", "g22", "fileName", "k.txt" }, "k.txt", file, Plugin));
            Assert.False(File.Exists(Path.Combine(root, "upload", "k.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "elsewhere")));

            UploadHandler complete = TestSite.NewHandler(root);
            complete.UploadCompleteEvent += (c, location, path, name) => { throw new Exception("boom"); };
            // kc01 opens the upload with size 5, and kc03 with the same GUID completes it, which
            // is the step that runs the complete events.
            TestSite.Post(complete, "", new[] { "dext5CMD", "uploadPlugIn", "kcmd", "kc01", "GUID", "g23", "fileName", "q.txt", "fs", "5" }, null, null, Plugin);
            Assert.Equal(fail("UploadCompleteEvent"), TestSite.Post(complete, "", new[] { "dext5CMD", "uploadPlugIn", "kcmd", "kc03", "GUID", "g23", "fileName", "q.txt" }, null, null, Plugin));
            UploadHandler completeEx = TestSite.NewHandler(root);
            completeEx.UploadCompleteEventEx += e => { throw new Exception("boom"); };
            TestSite.Post(completeEx, "", new[] { "dext5CMD", "uploadPlugIn", "kcmd", "kc01", "GUID", "g24", "fileName", "r.txt", "fs", "5" }, null, null, Plugin);
            Assert.Equal(fail("UploadCompleteEventEx"), TestSite.Post(completeEx, "", new[] { "dext5CMD", "uploadPlugIn", "kcmd", "kc03", "GUID", "g24", "fileName", "r.txt" }, null, null, Plugin));
        }

        [Fact]
        public void CfsAndDeleteFileThroughTheExampleSite()
        {
            const string Site = "http://127.0.0.1:8080/handler.ashx";
            string name = Guid.NewGuid().ToString("N") + ".txt";
            string file = Path.Combine(TestSite.NewFolder(), name);
            File.WriteAllText(file, "hello");
            using (WebClient web = new WebClient())
            {
                // Each form post sets both the plugin user agent and the urlencoded content type.
                Func<string, string> send = form => { web.Headers["User-Agent"] = Plugin; web.Headers["Content-Type"] = "application/x-www-form-urlencoded"; return web.UploadString(Site, form); };
                web.Headers["User-Agent"] = Plugin;
                web.UploadFile(Site + "?dext5CMD=uploadPlugIn&fileName=" + name, file);

                Assert.Equal("[OK]" + Dext5Parameter.MakeParameter("5"), send("dext5CMD=cfs&fi=" + HttpUtility.UrlEncode("http://127.0.0.1:8080/upload/" + name)));
                Assert.Equal("[OK]", send("dext5CMD=deleteFile&p=/upload/" + name));
                // Deleting the same file a second time answers error 010.
                Assert.Equal("[FAIL]" + Dext5Parameter.MakeParameter("error|010|Not found file on server"), send("dext5CMD=deleteFile&p=/upload/" + name));
            }
        }

        [Fact]
        public void DeleteFileDeletesOnlyInsideTheHandlersFolders()
        {
            string root = TestSite.NewFolder();
            string outside = Path.Combine(root, "outside.txt");
            string inside = Path.Combine(root, "upload", "in.txt");
            File.WriteAllText(outside, "keep");
            Directory.CreateDirectory(Path.GetDirectoryName(inside));
            File.WriteAllText(inside, "hello");

            // a refused path goes on to Request.MapPath, which throws outside a hosted site (error 020 here, 010 on the site)
            Assert.StartsWith("[FAIL]", TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "deleteFile", "p", outside }, null, null, Plugin));
            // The ".." is resolved, so this reaches the outside file and is refused like the
            // direct path.
            Assert.StartsWith("[FAIL]", TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "deleteFile", "p", Path.Combine(root, "upload", "..", "outside.txt") }, null, null, Plugin));
            Assert.True(File.Exists(outside));
            Assert.Equal("[OK]", TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "deleteFile", "p", inside }, null, null, Plugin));
            Assert.False(File.Exists(inside));
        }

        [Fact]
        public void PhotoUbSavesTheBase64ImageAndTheEventChangesTheAnswer()
        {
            string root = TestSite.NewFolder();
            string folder = Path.Combine(root, "photo") + "/";
            const string Image = "R0lGODlhAQABAIAAAP///wAAACwAAAAAAQABAAACAkQBADs=";
            string saved = null;
            PhotoHandler handler = new PhotoHandler();
            handler.SetPhysicalPath = folder;
            handler.PhotoCompleteBeforeEvent += (HttpContext c, ref string location, ref string url, ref string name, ref string custom) => { url += "?v=1"; };
            handler.PhotoCompleteEvent += (c, location, url, name) => { saved = location; };
            StringWriter writer = new StringWriter();
            string query = "dext5CMD=ub&GUID=g14&fileName=p.gif&fileNameRule=GUID&serverdomain=&imagedata=" + HttpUtility.UrlEncode(Image);

            HttpContext context = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "photo.ashx", query, writer));
            handler.Process(context);
            context.Response.Flush();

            // The before event's "?v=1" shows in the answered URL only. The location seen
            // afterwards keeps none.
            Assert.Equal("http://127.0.0.1/g14.gif?v=1", writer.ToString());
            Assert.Equal(folder + "g14.gif", saved);
            Assert.True(File.Exists(saved));
        }

        [Fact]
        public void PhotoUbNumbersATakenNameByTheRule()
        {
            string folder = Path.Combine(TestSite.NewFolder(), "photo") + "/";
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "g23.gif", "old");
            PhotoHandler handler = new PhotoHandler();
            handler.SetPhysicalPath = folder;
            StringWriter writer = new StringWriter();
            string query = "dext5CMD=ub&GUID=g23&fileName=p.gif&fileNameRule=GUID&fileNameRuleEx=_i&serverdomain=&imagedata=" + HttpUtility.UrlEncode("R0lGODlhAQABAIAAAP///wAAACwAAAAAAQABAAACAkQBADs=");

            HttpContext context = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "photo.ashx", query, writer));
            handler.Process(context);
            context.Response.Flush();

            // g23.gif is taken, so the "_i" pattern gives g23_1.gif and the old file stays
            // unchanged.
            Assert.Equal("http://127.0.0.1/g23_1.gif", writer.ToString());
            Assert.True(File.Exists(folder + "g23_1.gif"));
            Assert.Equal("old", File.ReadAllText(folder + "g23.gif"));
        }

        [Fact]
        public void RefusedExtensionBlackWordAndFolderGetTheirErrors()
        {
            string root = TestSite.NewFolder();
            UploadHandler black = TestSite.NewHandler(root);
            black.SetFileBlackList = "exe,bat";
            // A black word is refused when it appears anywhere in the name, as in "mysecret".
            black.SetFileBlackWordList = new[] { "secret" };
            Assert.Equal("error|012|Not allowed file extension", TestSite.Plain(Chunk(black, "uploadRequest", "g15", "v.exe", 1, 1, "hello")));
            Assert.Equal("error|018|There does not allow the string included in file name", TestSite.Plain(TestSite.Post(black, "", new[] { "dext5CMD", "uploadPRequest", "GUID", "g16", "fileName", "mysecret.txt" }, "mysecret.txt", new byte[] { 1 })));

            UploadHandler white = TestSite.NewHandler(root);
            white.SetUploadCheckFileExtension(1, "txt");
            white.SetAllowUploadDirectoryPath = new[] { Path.Combine(root, "other") };
            Assert.Equal("error|012|Not allowed file extension", TestSite.Plain(Chunk(white, "h5rur", "g17", "v.png", 1, 1, "hello")));
            // When the allowed paths leave out the upload folder, error 027 comes back and the
            // folder is never created.
            Assert.Equal("error|027|This is not an uploadable path.", TestSite.Plain(Chunk(white, "h5rur", "g18", "d.txt", 1, 1, "hello")));
            Assert.False(Directory.Exists(Path.Combine(root, "upload")));
        }

        [Fact]
        public void EmptyFileNameIsRefused()
        {
            string root = TestSite.NewFolder();
            UploadHandler handler = TestSite.NewHandler(root);
            handler.SetHtml5SliceAppend = false;

            // An empty name has no extension and fails the extension check with 012. Through the
            // plugin it fails with 009 instead.
            Assert.Equal("error|012|Not allowed file extension", TestSite.Plain(Chunk(handler, "uploadRequest", "g19", "", 1, 1, "hello")));
            Assert.Equal("[FAIL]" + Dext5Parameter.MakeParameter("error|009|Invalid parameter"), TestSite.Post(handler, "", new[] { "dext5CMD", "uploadPlugIn", "kcmd", "kc01", "GUID", "g20", "fileName", "", "fs", "5" }, null, null, Plugin));
        }
    }
}
