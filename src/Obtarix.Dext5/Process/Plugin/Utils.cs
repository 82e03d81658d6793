/*
 * Serves utility requests from the IE plugin caller, selected by workType. The requests report the
 * size of a file given by URL or of the partial file recorded for an upload GUID, delete that
 * partial file, or delete a named file. Run first rejects any caller other than "ieplugin" and
 * resolves tempPath, then dispatches. Each handler writes either "[OK]" with an optional value or
 * a "[FAIL]" error through ClientResponse. The delete handler accepts a file only if IsInOwnFolder
 * places it under the upload root or the temp folder.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Plugin
{
    public class Utils   //플러그인
        : Base
    {
        /// <summary>
        /// Must equal one of the four case labels exactly. Any other value passes the caller check
        /// and writes no response at all.
        /// </summary>
        private string workType = string.Empty;
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;

        public Utils(HttpContext context, string pWorkType, string pTempPath, bool bServerErrorMessageFlag, string strResponseStringMode, string pPhysicalPath, string pVirtualPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            this.workType = pWorkType;
            this.tempPath = pTempPath;

            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }

        public override object Run(
            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
            UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
            UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent,
            UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
            OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx
            , ref Dext5CustomError pCustomError
            )
        {
            // A non-plugin caller receives error 013 before any path is resolved or any file is
            // touched.
            if (!CheckCaller("ieplugin"))
            {
                ClientResponse("[FAIL]", "error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|013|Bad Request Type - CheckCaller('ieplugin') : " + CheckCaller("ieplugin").ToString(), _str_DebugFilePath);
                return null;
            }

            // This must run before dispatch, because IsInOwnFolder compares paths against the
            // resolved tempPath.
            tempPath = GetTempPath(tempPath, this.physicalPath, this.virtualPath);

            switch (workType)
            {
                case "ProcessCheckFileSize":
                    this.ProcessCheckFileSize();
                    break;
                case "ProcessGetPartialSize":
                    this.ProcessGetPartialSize();
                    break;
                case "ProcessPartialDelete":
                    this.ProcessPartialDelete();
                    break;
                case "ProcessDeleteFile":
                    this.ProcessDeleteFile();
                    break;
            }

            return null;
        }
        /// <summary>
        /// The fiAry parameter must hold exactly one entry. A null array or any other count returns
        /// error 009.
        /// </summary>
        private void ProcessCheckFileSize()
        {
            string[] strAryfilenameList = _entity_dextParam.fiAry;
            if (strAryfilenameList != null)
            {
                if (strAryfilenameList.Length == 1)
                {
                    // The entry is URL-decoded as UTF-8 in place inside the parameter array.
                    strAryfilenameList[0] = HttpUtility.UrlDecode(strAryfilenameList[0], Encoding.UTF8);

                    string filepath = strAryfilenameList[0];

                    filepath = filepath.Replace("http://", "");
                    filepath = filepath.Replace("https://", "");
                    // After the scheme text is stripped, everything from the first '/' onward is
                    // kept, so "host/app/a.txt" becomes "/app/a.txt". A value with no '/' becomes
                    // empty, File.Exists on it is false, and the request fails with error 010.
                    filepath = (filepath.IndexOf("/") > -1) ? filepath.Substring(filepath.IndexOf("/")) : "";
                    filepath = (filepath != "") ? hContext.Request.MapPath(filepath) : "";
                    if (File.Exists(filepath))
                    {
                        FileInfo fi = new FileInfo(filepath);

                        hContext.Response.Clear();
                        // The size in bytes is written as decimal text after "[OK]". Only the
                        // number passes through GetResponseString.
                        hContext.Response.Write("[OK]" + GetResponseString(fi.Length.ToString(), this.strResponseStringMode));
                    }
                    else
                    {
                        ClientResponse("[FAIL]", "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - filePath : " + filepath, _str_DebugFilePath);
                    }
                }
                else
                {
                    ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
                }
            }
            else
            {
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
            }
        }

        private void ProcessGetPartialSize()
        {
            string guid = _entity_dextParam.g;
            if (!string.IsNullOrEmpty(guid))
            {
                // The path comes from the location record stored under the GUID. If that record
                // gives no existing file, the request fails with error 010.
                string filePath = FileLocationInfoReadWrite("R", guid, "", physicalPath, virtualPath);

                if (File.Exists(filePath))
                {
                    FileInfo fi = new FileInfo(filePath);

                    hContext.Response.Clear();
                    // Reports the current byte length of the recorded file.
                    hContext.Response.Write("[OK]" + GetResponseString(fi.Length.ToString(), this.strResponseStringMode));
                }
                else
                {
                    ClientResponse("[FAIL]", "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - newfilelocation : " + filePath, _str_DebugFilePath);
                }
            }
            else
            {
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
            }
        }

        private void ProcessPartialDelete()
        {
            string guid = _entity_dextParam.g;
            if (!string.IsNullOrEmpty(guid))
            {
                string filePath = FileLocationInfoReadWrite("R", guid, "", physicalPath, virtualPath);

                if (File.Exists(filePath))
                {
                    // Only the recorded file is deleted here. Nothing in this method touches the
                    // location record itself.
                    File.Delete(filePath);
                    hContext.Response.Clear();
                    hContext.Response.Write("[OK]");
                }
                else
                {
                    ClientResponse("[FAIL]", "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - newfilelocation : " + filePath, _str_DebugFilePath);
                }
            }
            else
            {
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
            }
        }

        private void ProcessDeleteFile()
        {
            string path = _entity_dextParam.p;
            if (!string.IsNullOrEmpty(path))
            {
                // The value is tried first as given. If it is not an existing file inside the
                // allowed folders, it is tried again as an app-relative path through MapPath. Both
                // attempts require IsInOwnFolder to pass.
                if (File.Exists(path) && IsInOwnFolder(path))
                {
                    File.Delete(path);
                    hContext.Response.Clear();
                    hContext.Response.Write("[OK]");
                }
                else
                {
                    if (File.Exists(hContext.Request.MapPath(path)) && IsInOwnFolder(hContext.Request.MapPath(path)))
                    {
                        File.Delete(hContext.Request.MapPath(path));
                        hContext.Response.Clear();
                        hContext.Response.Write("[OK]");
                    }
                    else
                    {
                        ClientResponse("[FAIL]", "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - path : " + path, _str_DebugFilePath);
                    }
                }
            }
            else
            {
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag) ? "Invalid parameter" : ""), "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter", _str_DebugFilePath);
            }
        }

        // deleteFile deletes only inside the upload folder (physical path, else the mapped virtual path) or the temp folder
        private bool IsInOwnFolder(string pFilePath)
        {
            // When neither physicalPath nor virtualPath is set, both IsPathUnderFolder calls
            // compare against tempPath.
            string strUploadPath = !string.IsNullOrEmpty(physicalPath) ? physicalPath : (!string.IsNullOrEmpty(virtualPath) ? hContext.Request.MapPath(virtualPath) : tempPath);
            return IsPathUnderFolder(strUploadPath, pFilePath) || IsPathUnderFolder(tempPath, pFilePath);
        }
    }
}
