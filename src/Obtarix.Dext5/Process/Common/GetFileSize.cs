/*
 * Resolves each requested file to a size in bytes, trying in turn a local path, the site path
 * behind an address, and an HTTP request. It writes all sizes in request order, or fails the whole
 * request on the first file it cannot size. bServerErrorMessageFlag decides whether error
 * descriptions reach the client, and every failure is also logged.
 */
#region Using Namespace

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Obtarix.Dext5.Common;

#endregion

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Answers the sizes of the files named by urlAddress (one or more values; a local path, a path or address of
    /// this site, or a web address), as "[OK]size|size...", or "[FAIL]" with error 010 for a file it cannot find.
    /// </summary>
    public class GetFileSize : Base
    {
        /// <summary>
        /// Whether remote size requests carry the incoming request's cookies; the constructor
        /// overrides this default.
        /// </summary>
        protected bool bExternalFileBasicCookieSetting = true;

        #region Constructors
        public GetFileSize(HttpContext context, bool bServerErrorMessageFlag, string strResponseStringMode, bool pExternalFileBasicCookieSetting)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
        }
        #endregion

        #region Methods
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
                                UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                               UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                               UploadHandlerDelegate pCompleteEvent,
                               UploadHandlerDelegateEx pCompleteEventEx,
                               OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                               OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                               ref Dext5CustomError pCustomError)
        {
            string[] strAryFilePath = _entity_dextParam.urlAddressAry;
            // A null or empty list gives error 009, and no file is looked at.
            if (strAryFilePath == null || strAryFilePath.Length == 0)
            {
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
                return null;
            }

            string fileSizeList = string.Empty;
            for (int i = 0; i < strAryFilePath.Length; i++)
            {
                string filePath = strAryFilePath[i];
                // Values are URL-decoded as UTF-8 only in mode "normal"; other modes use them as
                // given.
                if (_entity_dextParam.mode == "normal")
                {
                    filePath = HttpUtility.UrlDecode(filePath, Encoding.UTF8);
                }

                long fileSize = -1;
                // Anything starting with "http" skips the local check, even if a file of that name
                // exists.
                if (!filePath.StartsWith("http") && File.Exists(filePath))
                {
                    fileSize = new FileInfo(filePath).Length;
                }
                else
                {
                    // a path or address of this site is looked up on disk first, as Plugin.Utils does for "cfs"
                    string mapFilePath = filePath.Replace("http://", "").Replace("https://", "");
                    if (mapFilePath.IndexOf("/") > -1)
                    {
                        // Any failure in mapping only leaves the size at -1, so the remote request
                        // can still be tried.
                        try
                        {
                            mapFilePath = hContext.Request.MapPath(mapFilePath.Substring(mapFilePath.IndexOf("/")));
                            if (File.Exists(mapFilePath))
                            {
                                fileSize = new FileInfo(mapFilePath).Length;
                            }
                        }
                        catch { }
                    }

                    if (fileSize < 0 && filePath.StartsWith("http"))
                    {
                        fileSize = GetUrlFileSize(filePath);
                    }
                }

                // The first missing file ends the request, and sizes already found are not sent.
                if (fileSize < 0)
                {
                    ClientResponse("[FAIL]", "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - filePath : " + filePath, _str_DebugFilePath);
                    return null;
                }

                // Sizes are joined with "|": files of 10 and 20 bytes give "10|20".
                fileSizeList += (i > 0 ? "|" : "") + fileSize.ToString();
            }

            hContext.Response.Clear();
            hContext.Response.Write("[OK]" + GetResponseString(fileSizeList, strResponseStringMode));
            return null;
        }

        private long GetUrlFileSize(string pFileUrl)
        {
            long fileSize = -1;
            try
            {
                HttpWebRequest oHttpWebRequest = (HttpWebRequest)WebRequest.Create(pFileUrl);

                // Forwards the incoming request's cookie value, built by GetCookieValue, to the
                // remote server.
                if (bExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                // 30 000 ms timeout; a timeout, like any other error, is swallowed and leaves -1.
                oHttpWebRequest.Timeout = 30000;
                HttpWebResponse oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();
                // ContentLength is -1 when the response gives no length, which counts as not
                // found; the response is closed without its body being read.
                fileSize = oHttpWebResponse.ContentLength;
                oHttpWebResponse.Close();
            }
            catch { }
            return fileSize;
        }
        #endregion
    }
}
