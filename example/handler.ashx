<%@ WebHandler Language="C#" Class="UploadHandlerPage" %>

using System.Web;
using Obtarix.Dext5;

public class UploadHandlerPage : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        using (UploadHandler handler = new UploadHandler())
        {
            handler.SetTempPath = context.Server.MapPath("~/temp");
            handler.SetPhysicalPath = context.Server.MapPath("~/upload");
            handler.SetVirtualPath = "/upload/";
            handler.SetConfigPhysicalPath = context.Server.MapPath("~/config");
            handler.Process(context);
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
