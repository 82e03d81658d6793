/*
 * Gives a file name's MIME type from ASP.NET's extension table.
 */
using System.Web;

namespace Obtarix.Dext5.Common
{
    public static class Dext5Mime
    {
        public static string GetMimeType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
}
