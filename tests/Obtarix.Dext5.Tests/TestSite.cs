using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

// The tests share the library's static state (the garbage-clean date), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Obtarix.Dext5.Tests
{
    /// <summary>
    /// Joins the library the way a site's handler page does: a handler with its folders, and a request.
    /// </summary>
    internal static class TestSite
    {
        /// <summary>
        /// Each call gives a new folder, so tests never see each other's files.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dext5test", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static UploadHandler NewHandler(string root)
        {
            UploadHandler handler = new UploadHandler();
            // The tests look for "temp" and "upload" under the root.
            handler.SetTempPath = Path.Combine(root, "temp");
            handler.SetPhysicalPath = Path.Combine(root, "upload");
            handler.SetVirtualPath = "/upload";
            return handler;
        }

        public static HttpContext NewContext(string query, TextWriter writer)
        {
            return new HttpContext(new HttpRequest("handler.ashx", "http://127.0.0.1/handler.ashx", query), new HttpResponse(writer));
        }

        public static string Process(UploadHandler handler, string query)
        {
            StringWriter writer = new StringWriter();
            HttpContext context = NewContext(query, writer);
            handler.Process(context);
            // The response buffers its output, so it is flushed before the writer is read.
            context.Response.Flush();
            return writer.ToString();
        }

        /// <summary>A POST with a form body, as the client sends it (multipart when a file is given).</summary>
        public static string Post(UploadHandler handler, string query, string[] fields, string fileName = null, byte[] file = null, string userAgent = null)
        {
            StringWriter writer = new StringWriter();
            // The context is built over a worker request, because that is how the request gets a
            // form body.
            HttpContext context = new HttpContext(new PostRequest(query, fields, fileName, file, userAgent, writer));
            handler.Process(context);
            context.Response.Flush();
            return writer.ToString();
        }

        private class PostRequest : SimpleWorkerRequest
        {
            private const string Boundary = "----dext5testboundary";
            private readonly byte[] _body;
            private readonly string _contentType;
            private readonly string _userAgent;

            public PostRequest(string query, string[] fields, string fileName, byte[] file, string userAgent, TextWriter output)
                : base("/", Path.GetTempPath(), "handler.ashx", query, output)
            {
                _userAgent = userAgent;
                MemoryStream body = new MemoryStream();
                if (file == null)
                {
                    _contentType = "application/x-www-form-urlencoded";
                    StringBuilder form = new StringBuilder();
                    // The fields come as name, value pairs. An odd count throws on fields[i + 1].
                    for (int i = 0; i < fields.Length; i += 2)
                    {
                        form.Append(i == 0 ? "" : "&").Append(HttpUtility.UrlEncode(fields[i])).Append('=').Append(HttpUtility.UrlEncode(fields[i + 1]));
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(form.ToString());
                    body.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    _contentType = "multipart/form-data; boundary=" + Boundary;
                    StringBuilder head = new StringBuilder();
                    for (int i = 0; i < fields.Length; i += 2)
                    {
                        // Multipart field values go in as they are, with no escaping.
                        head.Append("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"" + fields[i] + "\"\r\n\r\n" + fields[i + 1] + "\r\n");
                    }
                    // The file part is always named Filedata and always comes after the fields.
                    head.Append("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"Filedata\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
                    body.Write(bytes, 0, bytes.Length);
                    body.Write(file, 0, file.Length);
                    bytes = Encoding.UTF8.GetBytes("\r\n--" + Boundary + "--\r\n");
                    body.Write(bytes, 0, bytes.Length);
                }
                _body = body.ToArray();
            }

            public override string GetHttpVerbName() { return "POST"; }
            public override byte[] GetPreloadedEntityBody() { return _body; }
            /// <summary>
            /// The whole body counts as preloaded, so the runtime never asks the request for more
            /// bytes.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType: return _contentType;
                    // Content-Length must equal the body's byte length, or the form is read short
                    // or long.
                    case HeaderContentLength: return _body.Length.ToString();
                    // A browser-like agent is used when none is given.
                    case HeaderUserAgent: return _userAgent ?? "Mozilla/5.0";
                    case HeaderReferer: return "http://127.0.0.1/upload.html";
                    default: return base.GetKnownRequestHeader(index);
                }
            }
        }

        /// <summary>An answer in response mode 1, read back the way the client reads it.</summary>
        public static string Plain(string answer)
        {
            // Mode 1 is undone like this: %2B goes back to '+', a Base64 decode, the first
            // character dropped, then a second Base64 decode.
            return Obtarix.Dext5.Common.Dext5Utils.Base64Decoding(Obtarix.Dext5.Common.Dext5Utils.Base64Decoding(answer.Replace("%2B", "+")).Substring(1));
        }
    }
}
