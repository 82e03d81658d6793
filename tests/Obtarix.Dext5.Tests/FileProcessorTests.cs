/*
 * Feeds one multipart body to FileProcessor in 7-byte pieces and checks that the file part lands
 * intact in the temp file named at construction, that the form fields and file name are read, and
 * that every byte is also copied into the caller's stream. The body has two text fields before the
 * file, and the file data holds a near-boundary to catch a split or early boundary match. The loop
 * shows the order of calls a caller needs: GetFieldSeperators until FieldSeperator is set, then
 * ProcessBuffer for every piece, then CloseStreams before the saved file is read.
 */
using System;
using System.IO;
using System.Text;
using Obtarix.Dext5.Process.Html4;
using Xunit;

namespace Obtarix.Dext5.Tests
{
    public class FileProcessorTests
    {
        [Fact]
        public void BodyFedInSmallBuffersLeavesTheFilePartWholeAndTheFieldsRead()
        {
            string root = TestSite.NewFolder();
            string strBoundary = "----dext5boundary";
            // Seed 5 makes the random file content the same on every run.
            byte[] file = new byte[3000];
            new Random(5).NextBytes(file);
            // CRLF, two dashes and only the first 10 boundary characters: it looks like a boundary
            // start but never completes, so it must stay file data.
            byte[] nearBoundary = Encoding.ASCII.GetBytes("\r\n--" + strBoundary.Substring(0, 10));
            Buffer.BlockCopy(nearBoundary, 0, file, 1000, nearBoundary.Length);

            MemoryStream body = new MemoryStream();
            Write(body, "--" + strBoundary + "\r\nContent-Disposition: form-data; name=\"folderNameRule\"\r\n\r\nyyyy/mm\r\n");
            Write(body, "--" + strBoundary + "\r\nContent-Disposition: form-data; name=\"d5_prefix\"\r\n\r\npre_\r\n");
            Write(body, "--" + strBoundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a b.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            body.Write(file, 0, file.Length);
            Write(body, "\r\n--" + strBoundary + "--\r\n");
            byte[] all = body.ToArray();

            // 7-byte buffers, as UploadModule hands them on: every boundary and header line is split.
            FileProcessor processor = new FileProcessor(root, "g1.tmp");
            MemoryStream received = new MemoryStream();
            for (int i = 0; i < all.Length; i += 7)
            {
                // The last piece is shorter when the body length is not a multiple of 7.
                byte[] buffer = new byte[Math.Min(7, all.Length - i)];
                Buffer.BlockCopy(all, i, buffer, 0, buffer.Length);
                // The separator is looked for only until one is found; later buffers go straight
                // to ProcessBuffer.
                if (string.IsNullOrEmpty(processor.FieldSeperator))
                {
                    processor.GetFieldSeperators(ref buffer);
                }
                processor.ProcessBuffer(ref buffer, true, "Content-Type: ", ref received);
            }
            // CloseStreams comes before the temp file is read back, so its bytes are on disk by
            // then.
            processor.CloseStreams();

            Assert.Equal("g1.tmp", processor.FinishedFiles[0]);
            Assert.Equal(file, File.ReadAllBytes(Path.Combine(root, "g1.tmp")));
            Assert.Equal("a b.bin", processor.FileName);
            Assert.Equal("yyyy/mm", processor.FolderNameRule);
            Assert.Equal("pre_", processor.D5_prefix);
            // Everything passed through ProcessBuffer is echoed unchanged into the ref stream,
            // boundaries and headers included.
            Assert.Equal(all, received.ToArray());
            processor.Dispose();
        }

        private static void Write(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
