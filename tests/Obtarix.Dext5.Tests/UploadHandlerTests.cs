using System;
using System.IO;
using System.Text;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Security;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// The handler's own jobs: licence answer, config, garbage clean, errors, encryption, logging.
    /// </summary>
    public class UploadHandlerTests
    {
        private const string WrongOperation = "error|001|Wrong operation type";

        [Fact]
        public void MissingOrUnknownCommandIsAWrongOperation()
        {
            string root = TestSite.NewFolder();

            // Each of these must fail the same way: no command at all, an unknown command in a
            // POST form, and a plain command when encryption is enforced.
            Assert.Equal(WrongOperation, TestSite.Plain(TestSite.Process(TestSite.NewHandler(root), "")));
            Assert.Equal(WrongOperation, TestSite.Plain(TestSite.Post(TestSite.NewHandler(root), "", new[] { "dext5CMD", "nothing" })));

            UploadHandler enforced = TestSite.NewHandler(root);
            // With encryption enforced, the plain dext5CMD query is not taken as a command.
            enforced.SetEnforceEncryptParameter = true;
            Assert.Equal(WrongOperation, TestSite.Plain(TestSite.Process(enforced, "dext5CMD=uzr&fileName=a.txt")));
        }

        [Fact]
        public void ExampleSiteAnswersThroughItsHandlerPages()
        {
            // This needs the example site running on the local machine. It fails when that site is
            // not up.
            using (System.Net.WebClient web = new System.Net.WebClient())
            {
                Assert.Equal("Invalid licensekey.\v" + Obtarix.Dext5.Process.Version._UploadServerVersion,
                    web.DownloadString("http://127.0.0.1:8080/handler.ashx?dext5CMD=initRequest&domain=127.0.0.1&productKey=P"));
                Assert.StartsWith("[OK-NE2]", web.DownloadString("http://127.0.0.1:8080/photo.ashx?dext5CMD=cr&f=upload_config.xml"));
            }
        }

        [Fact]
        public void InitRequestAnswersTheLicenceRefusalWithTheServerVersion()
        {
            string root = TestSite.NewFolder();
            string version = Obtarix.Dext5.Process.Version._UploadServerVersion;

            // Without a licenseKey, the answer is the refusal, then \v, then the upload server
            // version.
            Assert.Equal("Invalid licensekey.\v" + version, TestSite.Process(TestSite.NewHandler(root), "dext5CMD=initRequest&domain=127.0.0.1&productKey=P"));

            // With a wrong licenseKey, the refusal text comes before \v and the version after it.
            string[] refused = TestSite.Process(TestSite.NewHandler(root), "dext5CMD=initRequest&domain=127.0.0.1&productKey=P&licenseKey=K").Split('\v');
            Assert.StartsWith("Licensekey is incorrect. Please contact us.", refused[0]);
            Assert.Equal(version, refused[1]);

            StringWriter writer = new StringWriter();
            // The photo handler's short forms ir and pn end with the photo server version.
            new PhotoHandler().Process(TestSite.NewContext("dext5CMD=ir&pn=dext5p&domain=127.0.0.1&productKey=P&licenseKey=K", writer));
            Assert.StartsWith("Licensekey is incorrect. Please contact us.", writer.ToString());
            Assert.EndsWith("\v" + Obtarix.Dext5.Process.Version._PhotoServerVersion, writer.ToString());
        }

        [Fact]
        public void ConfigRequestSendsTheConfigFile()
        {
            string root = TestSite.NewFolder();
            File.WriteAllText(Path.Combine(root, "upload_config.xml"), "<config><extension>jpg</extension></config>");
            UploadHandler handler = TestSite.NewHandler(root);
            // The config folder is the root, where the file was written.
            handler.SetConfigPhysicalPath = root;

            string answer = TestSite.Process(handler, "dext5CMD=configRequest&f=upload_config.xml");
            Assert.StartsWith("[OK-NE2]", answer);
            // After [OK-NE2], the file text follows in response mode 3.
            Assert.Equal("[OK-NE2]" + Obtarix.Dext5.Process.Base.GetResponseString("<config><extension>jpg</extension></config>", "3"), answer);
            // A missing config file is answered with [FAIL-NE].
            Assert.StartsWith("[FAIL-NE]", TestSite.Process(handler, "dext5CMD=configRequest&f=none.xml"));

            StringWriter writer = new StringWriter();
            // The photo handler's cr must give the same answer as configRequest.
            new PhotoHandler { SetConfigPhysicalPath = root }.Process(TestSite.NewContext("dext5CMD=cr&f=upload_config.xml", writer));
            Assert.Equal(answer, writer.ToString());
        }

        [Fact]
        public void GarbageCleanRemovesOldTempFilesOnly()
        {
            string root = TestSite.NewFolder();
            string temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            string oldFile = Path.Combine(temp, "old.tmp");
            string newFile = Path.Combine(temp, "new.tmp");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "new");
            // Both the creation time and the write time are set back five days, so the file counts
            // as old under either time.
            File.SetCreationTime(oldFile, DateTime.Now.AddDays(-5));
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-5));

            // Clearing the shared date makes the next request run the clean. That is why the tests
            // run one at a time.
            Obtarix.Dext5.Process.Base.strGarbageCleanDate = null;
            // Even an unknown command runs the clean before it is refused.
            TestSite.Process(TestSite.NewHandler(root), "dext5CMD=nothing");

            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(newFile));
        }

        [Fact]
        public void EncryptStringRoundTrips()
        {
            // Each string has to come back through its own key. A different key must not give the
            // plain text back.
            string secret = UploadHandler.GetEncryptString("a/b/c.txt");
            Assert.NotEqual("a/b/c.txt", secret);
            Assert.Equal("a/b/c.txt", UploadHandler.GetDecryptString(secret));

            string keyed = UploadHandler.GetEncryptString("a/b/c.txt", "my-own-key");
            Assert.NotEqual(secret, keyed);
            Assert.Equal("a/b/c.txt", UploadHandler.GetDecryptString(keyed, "my-own-key"));
            Assert.NotEqual("a/b/c.txt", UploadHandler.GetDecryptString(keyed, "another-key"));
        }

        [Fact]
        public void RequestValueAndCustomErrorMessage()
        {
            UploadHandler handler = TestSite.NewHandler(TestSite.NewFolder());

            Assert.Equal(new[] { "a.txt" }, handler.GetRequestValue(TestSite.NewContext("fileName=a.txt", new StringWriter()), "fileName"));
            // d01 is the command and d08 the fileName. GetRequestValue reads the packed d00 form
            // as it reads the query.
            string d00 = Uri.EscapeDataString(Obtarix.Dext5.Common.Dext5Parameter.MakeParameter("d01\fuploadRequest\vd08\fa.txt"));
            Assert.Equal(new[] { "a.txt" }, handler.GetRequestValue(TestSite.NewContext("d00=" + d00, new StringWriter()), "fileName"));

            // A custom error is [FAIL] followed by "error|code|message" in response mode 1.
            Assert.Equal("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|901|Not today", "1"),
                handler.GetCustomErrorMessage(TestSite.NewContext("dext5CMD=downloadRequest", new StringWriter()), "901", "Not today"));
        }

        [Fact]
        public void DebugModeWritesTheLogFileAndRaisesLoggerEvent()
        {
            string root = TestSite.NewFolder();
            string logFolder = Path.Combine(root, "log");
            StringBuilder seen = new StringBuilder();
            UploadHandler handler = TestSite.NewHandler(root);
            // The log file in this folder is named by the day, as yyyy-MM-dd.log.
            handler.SetDebugMode(true, logFolder);
            handler.LoggerEvent += delegate (UploadEventEntity e) { seen.AppendLine(e.LogText); };

            TestSite.Process(handler, "dext5CMD=nothing");

            string log = File.ReadAllText(Path.Combine(logFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("ERROR error|001|Wrong operation type - cmd : nothing", log);
            Assert.Contains("error|001|Wrong operation type - cmd : nothing", seen.ToString());
        }

        [Fact]
        public void DebugModeWritesThroughLog4Net()
        {
            string root = TestSite.NewFolder();
            string logFile = Path.Combine(root, "log4net.log");
            // The settings file must be named Log4Net.xml. LogConfigPath gives the folder it sits
            // in.
            File.WriteAllText(Path.Combine(root, "Log4Net.xml"),
                "<log4net><appender name=\"file\" type=\"log4net.Appender.FileAppender\"><file value=\"" + logFile + "\" />"
                + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message%newline\" /></layout></appender>"
                + "<root><level value=\"ALL\" /><appender-ref ref=\"file\" /></root></log4net>");
            UploadHandler handler = TestSite.NewHandler(root);
            handler.SetDebugMode(new DEXT5ParameterVo { IsDebug = true, LogType = "L", LogLevel = "DEBUG", LogConfigPath = root });

            TestSite.Process(handler, "dext5CMD=nothing");

            // The photo handler's L form, given the folder of the settings file.
            PhotoHandler photo = new PhotoHandler();
            photo.SetDebugMode(true, "L", root);
            photo.Process(TestSite.NewContext("dext5CMD=photo", new StringWriter()));
            // Shutdown closes the file appender, so its lines are written before the file is read.
            log4net.LogManager.Shutdown();

            Assert.Contains("ERROR error|001|Wrong operation type - cmd : nothing", File.ReadAllText(logFile));
            Assert.Contains("ERROR error|001|Wrong operation type - cmd : photo", File.ReadAllText(logFile));
        }

        [Fact]
        public void FileExtensionDetectorChecksTheBytes()
        {
            string root = TestSite.NewFolder();
            string png = Path.Combine(root, "a.png");
            string fake = Path.Combine(root, "b.png");
            // This is the PNG signature followed by the start of the IHDR chunk. 1 means the bytes
            // fit the extension, and 0 means they do not.
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 });
            File.WriteAllText(fake, "<html>not an image</html>");

            Assert.Equal(1, new FileExtensionDetector().checkFileExtension(png, null));
            Assert.Equal(0, new FileExtensionDetector().checkFileExtension(fake, null));

            // A gzip-compressed tar under tgz.
            string tgz = Path.Combine(root, "c.tgz");
            // 1024 zero bytes are gzipped here. The tgz is accepted on the gzip header.
            using (FileStream file = File.Create(tgz))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Compress))
                gz.Write(new byte[1024], 0, 1024);
            Assert.Equal(1, new FileExtensionDetector().checkFileExtension(tgz, null));

            // A docx whose "word/" entry name takes the file's last bytes.
            string docx = Path.Combine(root, "d.docx");
            byte[] zip = new byte[1024];
            // This is a zip local file header signature. "word/" at offset 1019 fills bytes 1019
            // to 1023, so the name search has to reach the very end of the file.
            new byte[] { 0x50, 0x4B, 3, 4, 20 }.CopyTo(zip, 0);
            Encoding.ASCII.GetBytes("word/").CopyTo(zip, 1019);
            File.WriteAllBytes(docx, zip);
            Assert.Equal(1, new FileExtensionDetector().checkFileExtension(docx, null));

            // Plain text starting with x, with Korean, or with a mail-like header word is not refused.
            foreach (string text in new[] { "xml files are read here, see below.", "다음 파일을 올려 주세요. 감사합니다.", "From the notes of the last meeting." })
            {
                string txt = Path.Combine(root, "e.txt");
                // Writing without a BOM makes the text itself the first bytes. -1 is the result
                // expected for each of these.
                File.WriteAllText(txt, text, new UTF8Encoding(false));
                Assert.Equal(-1, new FileExtensionDetector().checkFileExtension(txt, null));
            }
        }
    }
}
