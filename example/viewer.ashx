<%@ WebHandler Language="C#" Class="ViewerPage" %>

using System.Web;
using Obtarix.Dext5;

public class ViewerPage : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        using (UploadHandler handler = new UploadHandler())
        {
            handler.SetTempPath = context.Server.MapPath("~/temp");
            handler.SetPhysicalPath = context.Server.MapPath("~/upload");
            handler.SetVirtualPath = "/upload/";
            handler.Viewer(context);
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
