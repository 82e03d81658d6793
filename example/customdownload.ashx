<%@ WebHandler Language="C#" Class="CustomDownloadPage" %>

using System.Collections.Generic;
using System.IO;
using System.Web;
using Obtarix.Dext5;

// The site's own download: it picks the files (here: the names sent as fileOrgName, from its upload
// folder) and hands them to ProcessCustomDownload as paths, or as streams when list=stream.
public class CustomDownloadPage : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        using (UploadHandler handler = new UploadHandler())
        {
            handler.SetTempPath = context.Server.MapPath("~/temp");
            handler.SetPhysicalPath = context.Server.MapPath("~/upload");
            handler.SetVirtualPath = "/upload/";

            string[] names = context.Request.Form.GetValues("fileOrgName") ?? context.Request.QueryString.GetValues("fileOrgName") ?? new string[0];
            List<string> paths = new List<string>();
            foreach (string name in names)
            {
                paths.Add(Path.Combine(context.Server.MapPath("~/upload"), Path.GetFileName(name)));
            }

            if (context.Request["list"] == "stream")
            {
                List<Stream> streams = new List<Stream>();
                foreach (string path in paths)
                {
                    streams.Add(File.OpenRead(path));
                }
                handler.ProcessCustomDownload(context, streams);
                foreach (Stream stream in streams)
                {
                    stream.Dispose();
                }
            }
            else
            {
                handler.ProcessCustomDownload(context, paths);
            }
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
