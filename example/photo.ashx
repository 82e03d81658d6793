<%@ WebHandler Language="C#" Class="PhotoHandlerPage" %>

using System.Web;
using Obtarix.Dext5;

public class PhotoHandlerPage : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        using (PhotoHandler handler = new PhotoHandler())
        {
            handler.SetTempPath = context.Server.MapPath("~/temp");
            handler.SetPhysicalPath = context.Server.MapPath("~/upload") + "/";
            handler.SetVirtualPath = "/upload/";
            handler.SetConfigPhysicalPath = context.Server.MapPath("~/config");
            handler.SetFileWhiteList = "jpg;jpeg;gif;png;bmp;";
            handler.Process(context);
        }
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
