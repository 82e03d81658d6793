/*
 * Serves file downloads for an HTTP request. Run resolves each requested entry to a local file, an
 * external URL or a stream supplied by an event handler, then validates it, and finally sends one
 * file or a zip of several to the response. All entries are handled in one loop, and the first
 * failure ends the request: it writes a [FAIL] reply, records an "F|" status under the request
 * GUID when tracking applies, and returns an error string. Two optional delegates can rewrite
 * paths, names, headers or streams before and after resolution. SendFileToClient does the
 * transfer, either through ResumeDownload or by copying buffers itself with optional byte ranges
 * and AES encryption. CompressionFiles builds zips in tempPath, and ZipFileDownload can later
 * serve one of them by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.SessionState;
using System.Globalization;

using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Keeps the download configuration passed at construction in protected fields. Run combines
    /// these with per-request values from _entity_dextParam and with inherited members such as
    /// hContext, tempPath and the debug logging settings.
    /// </summary>
    public class Download : Base
    {
        #region Properties
        /// <summary>
        /// Name given to a multi-file zip. When it is empty, Run fills it from the generated zip's
        /// file name. ZipFileDownload uses it as the fallback header name and always passes it as
        /// the fileName argument.
        /// </summary>
        protected string zipFileName = string.Empty;
        /// <summary>
        /// Allow and deny extension lists, passed unchanged to CheckFileExtensionEx; a false result
        /// from that check ends Run with error 012.
        /// </summary>
        protected string fileWhiteList = string.Empty;
        protected string fileBlackList = string.Empty;
        /// <summary>
        /// Forbidden words checked against file names by CheckBlackWord. The short constructor
        /// leaves this null.
        /// </summary>
        protected string[] fileBlackWordList;
        /// <summary>
        /// Prefix tried first for local lookups: an entry is served from downloadRootPath + path
        /// when that file exists. The same prefix is also put in front of URL-derived paths before
        /// MapPath.
        /// </summary>
        protected string downloadRootPath = string.Empty;
        /// <summary>
        /// Comma-separated extra characters that Run adds to the character class it builds for
        /// extension checks.
        /// </summary>
        protected string allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// Selects where progress status is stored. "session" writes to hContext.Application under
        /// the GUID, and "file" goes through DownloadStatusInfoReadWrite. Any other value records
        /// nothing, including the empty default left by the short constructor.
        /// </summary>
        protected string downloadStatusSave = string.Empty;
        /// <summary>
        /// When non-null, every locally resolved file must pass AllowDirectoryPathCheck, or Run
        /// returns error 028.
        /// </summary>
        protected string[] allowDownloadDirectoryPath;
        protected bool bExternalFileBasicCookieSetting = true;
        /// <summary>
        /// List passed to AllowExternalDownloadUrlCheck before an external URL is fetched; also
        /// forwarded by the short constructor.
        /// </summary>
        protected string[] arrAllowExternalDownloadUrl;
        /// <summary>
        /// Read only by GetStartBytePosition; SendFileToClient parses the Range header by splitting
        /// it instead.
        /// </summary>
        protected const string RexRangeValuePattern = @"^bytes=(d+)-$";
        /// <summary>
        /// Physical and virtual base paths, forwarded to GetTempPath, GetTempFileFolder,
        /// DownloadOutsideUrlFile and every status-file write.
        /// </summary>
        protected string physicalPath = string.Empty;
        protected string virtualPath = string.Empty;

        #endregion

        #region Constructors
        /// <summary>
        /// Short form that sets only the temp, zip, cookie, external-URL and base-path values. The
        /// filter fields keep their defaults: empty lists, null arrays and an empty
        /// downloadStatusSave, so no status is recorded.
        /// </summary>
        public Download(HttpContext context, string pTempPath, string pZipFileName, bool bServerErrorMessageFlag, string strResponseStringMode, bool pExternalFileBasicCookieSetting, string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            zipFileName = pZipFileName;
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            arrAllowExternalDownloadUrl = pAllowExternalDownloadUrl;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }

        /// <summary>
        /// Full form that supplies every filter and status option. Arrays are stored by reference,
        /// so later changes to them by the caller are seen here.
        /// </summary>
        public Download(
            HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pDownloadRootPath, string pAllowExtensionSpecialSymbol, string pDownloadStatusSave, bool bServerErrorMessageFlag, string[] pAllowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            zipFileName = pZipFileName;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            downloadRootPath = pDownloadRootPath;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            downloadStatusSave = pDownloadStatusSave;
            allowDownloadDirectoryPath = pAllowDownloadDirectoryPath;
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            arrAllowExternalDownloadUrl = pAllowExternalDownloadUrl;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }
        #endregion

        #region Run
        /// <summary>
        /// Outcomes: null after a zip-name download or a cross-domain zip-name reply; an error
        /// string after a [FAIL] response has been written; on success a List&lt;string&gt; of path
        /// and name pairs. Entries are resolved and validated strictly in order, and the first
        /// failing entry stops the whole request without sending anything.
        /// </summary>
        public override object Run(
            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
            UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent,
            UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            #region Initialize

            // Replaces tempPath with what GetTempPath derives from the configured value and the
            // physical and virtual paths. CompressionFiles and ZipFileDownload both build their
            // file paths on this result, so it must run first.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            // A zipFileName request parameter means a zip already built in tempPath is being
            // requested. This matches the name sent back in the crossDomainZipFileName reply
            // below, so the per-file flow is skipped entirely.
            if (!string.IsNullOrEmpty(_entity_dextParam.zipFileName))
            {
                ZipFileDownload();
                return null;
            }

            string strRtnCode = string.Empty;
            string strRtn = string.Empty;
            string strGUID = _entity_dextParam.GUID;
            string strDownloadSizeCheck = _entity_dextParam.downloadSizeCheck;
            bool bIeplugin = CheckCaller("ieplugin");
            // Alternatives matched by CheckFilePath against local server paths; a true result ends
            // the request with error 031. When _b_useFilePathSemicolon is set, the ";|"
            // alternative is removed, leaving "%00|%zz", so semicolons are allowed in paths.
            string strFileIgnoreBlackList = ";|%00|%zz";
            if (_b_useFilePathSemicolon)
            {
                strFileIgnoreBlackList = strFileIgnoreBlackList.Replace(";|", "");
            }
            Regex rexFileIgnoreBlackList = new Regex(strFileIgnoreBlackList);
            // Builds a negated character class of letters, digits and the configured symbols,
            // appended as-is, for CheckFileExtensionEx. Example: allowExtensionSpecialSymbol "_,~"
            // gives [^0-9a-zA-Z_~]; with no symbols the class is [^0-9a-zA-Z].
            string strSetIgnoreSymbol = @"[^0-9a-zA-Z";
            Regex rexSetIgnoreSymbol;
            string strServerFileNm = string.Empty;

            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                string[] symbolArray = allowExtensionSpecialSymbol.Split(',');

                for (int i = 0, j = symbolArray.Length; i < j; i++)
                {
                    strSetIgnoreSymbol += symbolArray[i];
                }
            }

            strSetIgnoreSymbol += @"]";
            rexSetIgnoreSymbol = new Regex(strSetIgnoreSymbol);

            strServerFileNm = string.Empty;

            #endregion


            // A null or empty path array goes to the final else branch, which reports error 009.
            if (_entity_dextParam.fileVirtualPathAry != null && _entity_dextParam.fileVirtualPathAry.Length > 0)
            {
                // Status gate, repeated before the status writes in this class. Nothing is written
                // for an "ieplugin" caller, when downloadSizeCheck is exactly "0", or when there
                // is no GUID. Here the entry is set to "R|" before resolution starts; each later
                // failure overwrites it with "F|".
                if (!bIeplugin)
                {
                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                    {
                        if (!string.IsNullOrEmpty(strGUID))
                        {
                            if (downloadStatusSave == "session")
                            {
                                hContext.Application[strGUID] = "R|";
                            }
                            else if (downloadStatusSave == "file")
                            {
                                DownloadStatusInfoReadWrite("W", strGUID, "R|", physicalPath, virtualPath);
                            }
                        }
                    }
                }

                string[] strFileVirtualPathAry = _entity_dextParam.fileVirtualPathAry;
                string[] strFileOrgNameAry = _entity_dextParam.fileOrgNameAry;

                // In "normal" mode both arrays are URL-decoded in place as UTF-8; for example
                // "a%20b.pdf" or "a+b.pdf" becomes "a b.pdf". The name array is indexed by the
                // path index, so it needs at least as many entries as the path array.
                if (_entity_dextParam.mode == "normal")
                {
                    for (int k = 0; k < strFileVirtualPathAry.Length; k++)
                    {
                        strFileVirtualPathAry[k] = HttpUtility.UrlDecode(strFileVirtualPathAry[k], Encoding.UTF8);
                        strFileOrgNameAry[k] = HttpUtility.UrlDecode(strFileOrgNameAry[k], Encoding.UTF8);
                    }
                }

                // The same customValue request values are passed to both event delegates.
                string[] strBeforeCustomValueAry = GetRequestValue(hContext, "customValue");
                Hashtable hmHttpHeader = null;
                Stream[] sDownloadFileStream = null;

                // The path-change event may replace the path array, add HTTP headers later used
                // for external fetches, and supply ready streams; name changes made by the handler
                // are not read back. An exception from the handler records "F|" and returns error
                // 100. The exception text reaches the client only when bServerErrorMessageFlag is
                // true, but is always logged.
                if (pOpenDownloadPathChangeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity _entity_uploadEvent = new UploadEventEntity();
                        _entity_uploadEvent.Context = hContext;
                        _entity_uploadEvent.DownloadFilePath = strFileVirtualPathAry;
                        _entity_uploadEvent.DownloadFileName = strFileOrgNameAry;
                        _entity_uploadEvent.DownloadCustomValue = strBeforeCustomValueAry;
                        pOpenDownloadPathChangeEventEx(_entity_uploadEvent);
                        strFileVirtualPathAry = _entity_uploadEvent.DownloadFilePath;
                        hmHttpHeader = _entity_uploadEvent.HmAddHttpHeader;
                        sDownloadFileStream = _entity_uploadEvent.DownloadFileStream;
                    }
                    catch (Exception ex)
                    {
                        if (!bIeplugin)
                        {
                            if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                            {
                                if (!string.IsNullOrEmpty(strGUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[strGUID] = "F|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }

                        string errorMessage = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadPathChangeEventEx Exception : " + ex.Message : "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadPathChangeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                        hContext.Response.Clear();
                        hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(errorMessage, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                        return errorMessage;
                    }
                }

                // pCustomError is a ref parameter. If it is non-null at this point, its code and
                // message form the error reply. The full message is always logged, but the client
                // sees it only when bServerErrorMessageFlag is true.
                if (pCustomError != null)
                {
                    if (!bIeplugin)
                    {
                        if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                        {
                            if (!string.IsNullOrEmpty(strGUID))
                            {
                                if (downloadStatusSave == "session")
                                {
                                    hContext.Application[strGUID] = "F|";
                                }
                                else if (downloadStatusSave == "file")
                                {
                                    DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                }
                            }
                        }
                    }

                    string errorMessage = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                    hContext.Response.Clear();
                    hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(errorMessage, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    return errorMessage;
                }

                // Parallel lists filled by the loop. Each iteration that does not return adds
                // exactly one name to _strFileOrgName and one item to either _physicalPath or
                // _stream. This keeps name index i aligned with entry i in the checks further
                // down.
                List<string> _physicalPath = new List<string>();
                List<Stream> _stream = new List<Stream>();
                List<String> _strFileOrgName = new List<String>();
                String strFilePath = string.Empty;
                String strFileName = string.Empty;
                string strServerPath = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Authority;
                // A non-empty directDownload parameter skips every local lookup and all name
                // validation, leaving only the external URL route.
                string sDirectDownload = _entity_dextParam.directDownload;

                for (int i = 0; i < strFileVirtualPathAry.Length; i++)
                {
                    strServerFileNm = "";
                    // When the event supplied streams, entry i is sDownloadFileStream[i] and no
                    // path is resolved, so that array must be at least as long as the path array.
                    // strFilePath then stays empty, and the checks below validate the original
                    // name instead.
                    if (sDownloadFileStream != null)
                    {
                        _stream.Add(sDownloadFileStream[i]);
                        _strFileOrgName.Add(strFileOrgNameAry[i]);
                    }
                    else
                    {
                        strFilePath = strFileVirtualPathAry[i];

                        // Resolution order for a path: downloadRootPath + path, then the path
                        // itself, then a web path mapped to disk, and last an external URL. The
                        // first two lookups ignore anything starting with "http".
                        if (string.IsNullOrEmpty(sDirectDownload) && !strFilePath.StartsWith("http") && !string.IsNullOrEmpty(downloadRootPath) && File.Exists(downloadRootPath + strFilePath))
                        {
                            _physicalPath.Add(downloadRootPath + strFilePath);
                            _strFileOrgName.Add(strFileOrgNameAry[i]);
                            strServerFileNm = downloadRootPath + strFilePath;
                        }
                        else if (string.IsNullOrEmpty(sDirectDownload) && !strFilePath.StartsWith("http") && File.Exists(strFilePath))
                        {
                            _physicalPath.Add(strFilePath);
                            _strFileOrgName.Add(strFileOrgNameAry[i]);
                            strServerFileNm = strFilePath;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(sDirectDownload) && !string.IsNullOrEmpty(strFilePath))
                            {
                                string _filename = String.Empty;
                                _filename = strFilePath.Replace(@"http://", "");
                                _filename = _filename.Replace(@"https://", "");

                                if (_filename.IndexOf("/") > -1)
                                {
                                    _filename = _filename.Substring(_filename.IndexOf("/"));
                                }

                                try
                                {
                                    if (!string.IsNullOrEmpty(downloadRootPath))
                                    {
                                        _filename = hContext.Request.MapPath(downloadRootPath + _filename);
                                    }
                                    else
                                    {
                                        _filename = hContext.Request.MapPath(_filename);
                                    }

                                    if (File.Exists(_filename))
                                    {
                                        _physicalPath.Add(_filename);
                                        _strFileOrgName.Add(strFileOrgNameAry[i]);
                                        strServerFileNm = _filename;
                                    }
                                }
                                catch
                                {
                                    _filename = "";
                                }
                            }

                            // Nothing was found locally. External download is tried only when
                            // _b_useExternalDownload is set; otherwise strFilePath is cleared, and
                            // the entry fails with error 010 below.
                            if (string.IsNullOrEmpty(strServerFileNm))
                            {
                                if (_b_useExternalDownload)
                                {
                                    // A non-URL path containing "/" is made absolute against this
                                    // server, keeping the text from the first "/" on:
                                    // "/files/a.pdf" becomes strServerPath + "/files/a.pdf". A
                                    // path with no "/" is cleared and fails.
                                    if (strFilePath.IndexOf(@"http://") == -1 && strFilePath.IndexOf(@"https://") == -1 && strFilePath.IndexOf("/") != -1)
                                    {
                                        strFilePath = strServerPath + strFilePath.Substring(strFilePath.IndexOf("/"));
                                    }

                                    if (strFilePath.IndexOf(@"http://") > -1 || strFilePath.IndexOf(@"https://") > -1)
                                    {
                                        // A non-empty message from AllowExternalDownloadUrlCheck
                                        // rejects the URL. That message is written to the response
                                        // unchanged, while Run returns error 032.
                                        string errorMessage = AllowExternalDownloadUrlCheck(arrAllowExternalDownloadUrl, strFilePath, strServerPath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, true, strResponseStringMode, sDirectDownload);
                                        if (errorMessage != "")
                                        {
                                            if (!bIeplugin)
                                            {
                                                if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                                {
                                                    if (!string.IsNullOrEmpty(strGUID))
                                                    {
                                                        if (downloadStatusSave == "session")
                                                        {
                                                            hContext.Application[strGUID] = "F|";
                                                        }
                                                        else if (downloadStatusSave == "file")
                                                        {
                                                            DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                                        }
                                                    }
                                                }
                                            }
                                            hContext.Response.Clear();
                                            hContext.Response.Write(errorMessage);
                                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|032|It is not a downloadable / openable url. - filePath : " + strFilePath, _str_DebugFilePath);
                                            return "error|032|" + (bServerErrorMessageFlag ? "It is not a downloadable / openable url." : "");
                                        }
                                        // CheckExternalWebFile receives the extra headers from the
                                        // path-change event and the cookie option. An empty result
                                        // fails the entry with error 010; any other value becomes
                                        // the entry's stored path.
                                        strFilePath = CheckExternalWebFile(strFilePath, hmHttpHeader, bExternalFileBasicCookieSetting);
                                    }
                                    else
                                    {
                                        strFilePath = "";
                                    }
                                }
                                else
                                {
                                    strFilePath = "";
                                }

                                if (string.IsNullOrEmpty(strFilePath))
                                {
                                    if (!bIeplugin)
                                    {
                                        if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                        {
                                            if (!string.IsNullOrEmpty(strGUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[strGUID] = "F|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found chunk file on server - filePath : " + strFilePath, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|010|" + (bServerErrorMessageFlag ? "Not found chunk file on server" : "");
                                }

                                _physicalPath.Add(strFilePath);
                                _strFileOrgName.Add(strFileOrgNameAry[i]);
                            }
                        }
                    }

                    // Validation runs only when directDownload is empty and strFilePath does not
                    // start with "http". Local files get the pattern, extension, word and
                    // directory checks on the server path. Other entries, such as streams or
                    // external files whose resolved path is not a URL, get only the extension and
                    // word checks on their original name.
                    if (string.IsNullOrEmpty(sDirectDownload) && !strFilePath.StartsWith("http"))
                    {
                        if (strServerFileNm != "")
                        {
                            // True means the server path matched one of the alternatives in
                            // rexFileIgnoreBlackList.
                            if (CheckFilePath(rexFileIgnoreBlackList, strServerFileNm))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + strServerFileNm, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                            }

                            // The extension check uses the file name on the server here, not the
                            // name the client will receive.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rexSetIgnoreSymbol, strServerFileNm))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + strServerFileNm, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }

                            // Only the last path segment is tested against the black words, so
                            // directory names are not checked.
                            string filename = Path.GetFileName(strServerFileNm);
                            if (!CheckBlackWord(fileBlackWordList, filename))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + filename, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }

                            // The directory restriction applies only when
                            // allowDownloadDirectoryPath was configured. A non-empty message from
                            // AllowDirectoryPathCheck is written unchanged, and Run returns error
                            // 028.
                            if (allowDownloadDirectoryPath != null)
                            {
                                string errorMessage = AllowDirectoryPathCheck(allowDownloadDirectoryPath, strServerFileNm, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                if (errorMessage != "")
                                {
                                    if (!bIeplugin)
                                    {
                                        if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                        {
                                            if (!string.IsNullOrEmpty(strGUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[strGUID] = "F|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    hContext.Response.Clear();
                                    hContext.Response.Write(errorMessage);
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + strServerFileNm, _str_DebugFilePath);
                                    return "error|028|" + (bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                }
                            }
                        }
                        else
                        {
                            // Indexing by i reaches the current entry because each completed
                            // iteration adds exactly one name.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rexSetIgnoreSymbol, _strFileOrgName[i]))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + _strFileOrgName[i], _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }

                            if (!CheckBlackWord(fileBlackWordList, _strFileOrgName[i]))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + _strFileOrgName[i], _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(strRtnCode))
                {
                    // Both lists stay empty only if the path-change event replaced the path array
                    // with an empty one; that case ends with error 010.
                    if (_physicalPath.Count > 0 || _stream.Count > 0)
                    {
                        bool resumeMode = false;
                        // Only the value "1" turns on resume mode, which sends attachments through
                        // ResumeDownload.
                        if (!string.IsNullOrEmpty(_entity_dextParam.resumeMode) && _entity_dextParam.resumeMode == "1")
                        {
                            resumeMode = true;
                        }

                        // Array copies handed to the before-initialize event. In stream mode the
                        // path array holds one empty string per stream.
                        string[] lPhysicalPath = null;
                        if (_physicalPath != null && _physicalPath.Count > 0)
                        {
                            lPhysicalPath = new string[_physicalPath.Count];
                            for (int i = 0; i < _physicalPath.Count; i++)
                            {
                                lPhysicalPath[i] = _physicalPath[i];
                            }
                        }
                        else if (_stream != null && _stream.Count > 0)
                        {
                            lPhysicalPath = new string[_stream.Count];
                            for (int i = 0; i < _stream.Count; i++)
                            {
                                lPhysicalPath[i] = "";
                            }
                        }

                        string[] lFileOrgName = new string[_strFileOrgName.Count];
                        for (int i = 0; i < _strFileOrgName.Count; i++)
                        {
                            lFileOrgName[i] = _strFileOrgName[i];
                        }

                        bool downloadServerFileNameUse = false;

                        // The before-initialize event can rename entries and, for file entries,
                        // replace their paths. Results are copied back into the lists by index, so
                        // returned arrays must not be longer than the lists. The handler also
                        // decides whether the server file name is exposed through the X-Raon-FName
                        // header.
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity _entity_uploadEvent = new UploadEventEntity();
                                _entity_uploadEvent.Context = hContext;
                                _entity_uploadEvent.DownloadFilePath = lPhysicalPath;
                                _entity_uploadEvent.DownloadFileName = lFileOrgName;
                                _entity_uploadEvent.DownloadCustomValue = strBeforeCustomValueAry;
                                pOpenDownloadBeforeInitializeEventEx(_entity_uploadEvent);
                                lPhysicalPath = _entity_uploadEvent.DownloadFilePath;
                                lFileOrgName = _entity_uploadEvent.DownloadFileName;
                                if (_physicalPath != null && _physicalPath.Count > 0)
                                {
                                    for (int i = 0; i < lPhysicalPath.Length; i++)
                                    {
                                        _physicalPath[i] = lPhysicalPath[i];
                                    }
                                }
                                for (int i = 0; i < lFileOrgName.Length; i++)
                                {
                                    _strFileOrgName[i] = lFileOrgName[i];
                                }
                                downloadServerFileNameUse = _entity_uploadEvent.UseDownloadServerFileName;
                            }
                            catch (Exception ex)
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                    {
                                        if (!string.IsNullOrEmpty(strGUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[strGUID] = "F|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }

                                string errorMessage = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(errorMessage, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return errorMessage;
                            }
                        }

                        // A pCustomError set by the before-initialize handler replaces the send
                        // with its error reply.
                        if (pCustomError == null)
                        {
                            // Two or more entries are zipped in tempPath and sent as one
                            // attachment. When crossDomainZipFileName is set, only the zip's name
                            // is written back with [OK] and nothing is streamed. The client can
                            // then request it later through the zipFileName parameter.
                            if ((_physicalPath != null && _physicalPath.Count > 1) || (_stream != null && _stream.Count > 1))
                            {
                                string _rtnZipFileName = "";

                                if (_physicalPath != null && _physicalPath.Count > 1)
                                {
                                    _rtnZipFileName = CompressionFiles(_physicalPath, _strFileOrgName);
                                }
                                else if (_stream != null && _stream.Count > 1)
                                {
                                    _rtnZipFileName = CompressionFiles(_stream, _strFileOrgName);
                                }

                                if (!string.IsNullOrEmpty(_entity_dextParam.crossDomainZipFileName))
                                {
                                    // The last segment after m_PathChar is the zip's bare file
                                    // name, without the temp folder.
                                    string[] rtnZipFileNameAry = _rtnZipFileName.Split(m_PathChar);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(Base.GetResultMessage("[OK]" + Base.GetResponseString(rtnZipFileNameAry[rtnZipFileNameAry.Length - 1], strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return null;
                                }

                                // A configured zipFileName is kept. Otherwise the generated file
                                // name, such as "K1.zip", serves as both the name and the header
                                // name.
                                if (string.IsNullOrEmpty(zipFileName))
                                {
                                    zipFileName = Path.GetFileName(_rtnZipFileName);
                                }

                                SendFileToClient("attachment", _rtnZipFileName, zipFileName, zipFileName, resumeMode, downloadServerFileNameUse, null, downloadStatusSave);
                            }
                            else if (_physicalPath != null && _physicalPath.Count == 1)
                            {
                                // A single path starting with "http" in any letter case is an
                                // external file: DownloadOutsideUrlFile returns a local path to
                                // send. An empty result sends nothing here, yet Run still returns
                                // the success list.
                                string tempStr = _physicalPath[0].ToLower();
                                string _strFilePath = string.Empty;

                                if (tempStr.StartsWith("http"))
                                {
                                    _strFilePath = DownloadOutsideUrlFile(_physicalPath[0], _strFileOrgName[0], "attachment", downloadServerFileNameUse, downloadStatusSave, hmHttpHeader, bExternalFileBasicCookieSetting, physicalPath, virtualPath);
                                }
                                else
                                {
                                    _strFilePath = _physicalPath[0];
                                }

                                if (!string.IsNullOrEmpty(_strFilePath))
                                {
                                    // GetHeaderFileName prepares the name for the
                                    // Content-Disposition header, while the plain name goes to
                                    // X-Raon-FName.
                                    string headerFileName = GetHeaderFileName(_strFileOrgName[0]);
                                    SendFileToClient("attachment", _strFilePath, _strFileOrgName[0], headerFileName, resumeMode, downloadServerFileNameUse, null, downloadStatusSave);
                                }
                            }
                            else if (_stream != null && _stream.Count == 1)
                            {
                                string headerFileName = GetHeaderFileName(_strFileOrgName[0]);
                                SendFileToClient("attachment", null, _strFileOrgName[0], headerFileName, resumeMode, downloadServerFileNameUse, _stream[0], downloadStatusSave);
                            }

                            strRtn = "success||";
                            // On success each path is joined to its name with a form feed, for
                            // example "D:\files\a.pdf" + '\f' + "Report.pdf". In stream mode the
                            // path part is empty, giving '\f' + "Report.pdf". The lists are
                            // changed in place after the send, and zipped names keep any prefix
                            // CompressionFiles added.
                            if (_physicalPath != null && _physicalPath.Count > 0)
                            {
                                for (int i = 0; i < _physicalPath.Count; i++)
                                {
                                    _physicalPath[i] += '\f' + _strFileOrgName[i];
                                }
                                return _physicalPath;
                            }
                            else if (_stream != null && _stream.Count > 0)
                            {
                                for (int i = 0; i < _stream.Count; i++)
                                {
                                    _strFileOrgName[i] = '\f' + _strFileOrgName[i];
                                }
                                return _strFileOrgName;
                            }
                        }
                        else
                        {
                            if (!bIeplugin)
                            {
                                if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                {
                                    if (!string.IsNullOrEmpty(strGUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[strGUID] = "F|";
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }

                            string errorMessage = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(errorMessage, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                            return errorMessage;
                        }
                    }
                    else
                    {
                        if (!bIeplugin)
                        {
                            if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                            {
                                if (!string.IsNullOrEmpty(strGUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[strGUID] = "F|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                        hContext.Response.Clear();
                        hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                        return "error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : "");
                    }
                }
            }
            else
            {
                // Reached when the request carries no path array at all.
                if (!bIeplugin)
                {
                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                    {
                        if (!string.IsNullOrEmpty(strGUID))
                        {
                            if (downloadStatusSave == "session")
                            {
                                hContext.Application[strGUID] = "F|";
                            }
                            else if (downloadStatusSave == "file")
                            {
                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                            }
                        }
                    }
                }
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);
                hContext.Response.Clear();
                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                return "error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
            }

            return null;
        }
        #endregion

        #region ZipFileDownload
        /// <summary>
        /// Serves a zip in tempPath named by the zipFileName parameter. The name is joined to
        /// tempPath and accepted only if IsPathInsideFolder confirms it stays inside that folder
        /// and the file exists. Otherwise "F|" is recorded under the same gate as in Run, and error
        /// 010 is written.
        /// </summary>
        protected void ZipFileDownload()
        {
            string strFilePath = _entity_dextParam.zipFileName;
            string tmpPath = tempPath + m_PathChar + strFilePath;

            if (IsPathInsideFolder(tempPath, tmpPath) && System.IO.File.Exists(tmpPath))
            {
                bool resumeMode = false;
                if (!string.IsNullOrEmpty(_entity_dextParam.resumeMode) && _entity_dextParam.resumeMode == "1")
                {
                    resumeMode = true;
                }

                string fileName = string.Empty;
                string downloadZipFileName = _entity_dextParam.downloadZipFileName;

                // A downloadZipFileName parameter overrides the name shown to the client; the
                // zipFileName field is the fallback.
                if (!string.IsNullOrEmpty(downloadZipFileName))
                {
                    fileName = downloadZipFileName;
                }
                else
                {
                    fileName = zipFileName;
                }

                string headerFileName = GetHeaderFileName(fileName);

                SendFileToClient("attachment", tmpPath, zipFileName, headerFileName, resumeMode, false, null, downloadStatusSave);
            }
            else
            {
                string strGUID = _entity_dextParam.GUID;

                string strDownloadSizeCheck = _entity_dextParam.downloadSizeCheck;

                if (!CheckCaller("ieplugin"))
                {
                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                    {
                        if (!string.IsNullOrEmpty(strGUID))
                        {
                            if (downloadStatusSave == "session")
                            {
                                hContext.Application[strGUID] = "F|";
                            }
                            else if (downloadStatusSave == "file")
                            {
                                DownloadStatusInfoReadWrite("W", strGUID, "F|", physicalPath, virtualPath);
                            }
                        }
                    }
                }
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                hContext.Response.Clear();
                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                return;
            }
        }

        /// <summary>
        /// Compares normalized full paths: the base plus a trailing separator must be a
        /// case-insensitive prefix, and the path must be strictly longer. Example: base "C:\temp"
        /// with "C:\temp\a.zip" passes; "C:\temp\..\a.zip" resolves to "C:\a.zip" and fails;
        /// "C:\temp" itself fails on length. Any GetFullPath exception, for instance from invalid
        /// characters, gives false.
        /// </summary>
        private bool IsPathInsideFolder(string baseFolder, string path)
        {
            try
            {
                // The added separator stops a sibling such as "C:\temp2\x.zip" from matching the
                // base "C:\temp".
                string fullBase = Path.GetFullPath(baseFolder + m_PathChar);
                string fullPath = Path.GetFullPath(path);
                return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region SendFileToClient
        /// <summary>
        /// Sends one file from filePath, or from sFile when that is non-null, to the response.
        /// Resumable attachments go to ResumeDownload.DownloadFile. In every other case this method
        /// sets headers, honours a Range header, copies iBufferSize chunks and closes sFile,
        /// encrypting with AES when X-Raon-Fde is "securedAes".
        /// </summary>
        protected void SendFileToClient(string contentDispositionType, string filePath, string fileName, string headerFileName, bool resumeMode, bool bUseDownloadServerFileName, System.IO.Stream sFile, string downloadStatusSave)
        {
            string strDownloadSizeCheck = _entity_dextParam.downloadSizeCheck;
            string strGUID = _entity_dextParam.GUID;
            bool bIeplugin = CheckCaller("ieplugin");
            string headerXRaonFdeValue = hContext.Request.Headers["X-Raon-Fde"];

            if (contentDispositionType == "attachment" && resumeMode)
            {
                if (!string.IsNullOrEmpty(headerXRaonFdeValue) && headerXRaonFdeValue == "securedAes")
                {
                    // For encrypted resumable downloads with an X-Raon-Guid header,
                    // GetTempFileFolder is called with that value before handing over to
                    // ResumeDownload.
                    string _headerTempFolder = hContext.Request.Headers["X-Raon-Guid"];

                    if (!string.IsNullOrEmpty(_headerTempFolder))
                    {
                        GetTempFileFolder(tempPath, _headerTempFolder, physicalPath, virtualPath);
                    }
                }

                ResumeDownload.DownloadFile(hContext, filePath, fileName, headerFileName, tempPath, _UploadServerVersion, bUseDownloadServerFileName, iBufferSize, strGUID, bIeplugin, sFile, downloadStatusSave, strDownloadSizeCheck);
            }
            else
            {
                HttpResponse response = hContext.Response;
                response.Clear();
                // With buffering off, each chunk reaches the client as it is written, rather than
                // after the whole file is assembled in memory.
                response.BufferOutput = false;

                long lFileSize = 0;
                // The size comes from FileInfo or from the stream's Length, so a supplied stream
                // must support Length.
                if (sFile == null)
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                    lFileSize = fileInfo.Length;
                }
                else
                {
                    lFileSize = sFile.Length;
                }

                String sUserAgentType = hContext.Request.UserAgent != null ? hContext.Request.UserAgent.ToLower() : null;
                // User agents without the substring "chrome", or matching one of the other listed
                // substrings, get the extended filename* form with a utf-8 prefix. All others, and
                // a missing user agent, get a quoted filename.
                if (sUserAgentType != null && (sUserAgentType.IndexOf("chrome") < 0 || (sUserAgentType.IndexOf("mac os") >= 0 && sUserAgentType.IndexOf("safari") >= 0) || sUserAgentType.IndexOf("samsungbrowser") >= 0 || sUserAgentType.IndexOf("daum") >= 0))
                {
                    response.AddHeader("Content-Disposition", contentDispositionType + "; filename*=utf-8''" + headerFileName);
                }
                else
                {
                    response.AddHeader("Content-Disposition", contentDispositionType + "; filename=\"" + headerFileName + "\"");
                }

                if (bUseDownloadServerFileName)
                {
                    // UrlEncode turns spaces into "+", which is then replaced so that "my
                    // file.pdf" becomes "my%20file.pdf".
                    response.AddHeader("X-Raon-FName", HttpUtility.UrlEncode(fileName).Replace("+", "%20"));
                }

                String sMimeType = Dext5Mime.GetMimeType(headerFileName);
                response.ContentType = sMimeType;

                // A charset is added only for inline text/plain or text/html files read from disk,
                // using the WebName of the encoding detected by GetTextFileEncoding.
                if (contentDispositionType == "inline")
                {
                    if (sMimeType == "text/plain" || sMimeType == "text/html")
                    {
                        if (sFile == null)
                        {
                            System.Text.Encoding encoding = GetTextFileEncoding(filePath);
                            response.Charset = encoding.WebName;
                        }
                    }
                }

                string headerXRaonFdiValue = hContext.Request.Headers["X-Raon-Fdi"];

                // The integrity header is added only when the client asks with "hmc-sha256" and
                // the data comes from a file path.
                if (!String.IsNullOrEmpty(headerXRaonFdiValue) && headerXRaonFdiValue == "hmc-sha256" && sFile == null)
                {
                    string hmacValue = getIntegrityHashValue(filePath);
                    response.AddHeader("X-Raon-Fdi", hmacValue);
                }

                long startBytes = 0;
                long endBytes = -1;

                // Splits on '=' and '-'. Examples with a 2000-byte file: "bytes=100-" gives start
                // 100 and an open end; "bytes=-500" gives start max(0, 2000-500) = 1500;
                // "bytes=0-999" gives start 0 and end 999. A start that is negative or at or past
                // the size is reset to 0.
                if (hContext.Request.Headers["Range"] != null)
                {
                    string[] range = hContext.Request.Headers["Range"].Split(new char[] { '=', '-' });
                    startBytes = range[1] == "" ? Math.Max(0, lFileSize - Convert.ToInt64(range[2])) : Convert.ToInt64(range[1]);

                    if (startBytes < 0 || startBytes >= lFileSize)
                    {
                        startBytes = 0;
                    }

                    // An end at or beyond the size is clamped to size-1 when the start is 0, for
                    // example "bytes=0-5000" becomes 0-1999. With a non-zero start it becomes
                    // open-ended instead, for example "bytes=100-5000" covers 100 to the end.
                    if (range.Length == 3 && range[1] != "" && !string.IsNullOrEmpty(range[2]))
                    {
                        endBytes = Convert.ToInt64(range[2]);
                        if (endBytes <= 0 || endBytes >= lFileSize)
                        {
                            if (startBytes == 0)
                            {
                                endBytes = lFileSize - 1;
                            }
                            else
                            {
                                endBytes = -1;
                            }
                        }
                    }
                }

                long length = 0;

                // Open end: length = size - start, e.g. 2000-1500 = 500. Closed range: end - start
                // + 1, e.g. 999-0+1 = 1000.
                if (endBytes == -1)
                {
                    length = lFileSize - startBytes;
                }
                else
                {
                    length = endBytes - startBytes + 1;
                }

                long bytesLeft = 0;
                int read = 0;
                byte[] buffer = new byte[iBufferSize];

                if (!string.IsNullOrEmpty(headerXRaonFdeValue) && headerXRaonFdeValue == "securedAes")
                {
                    System.Security.Cryptography.CryptoStream encStream = null;
                    System.IO.Stream stream = null;

                    try
                    {
                        // The length headers count PKCS7 padding, which always adds 1 to a full
                        // block. With a _cipherRoanKeySize of 16 and 1000 bytes, 1000 % 16 = 8, so
                        // 8 padding bytes are added and Content-Length is 1008. A length of 1024
                        // gets a full extra 16.
                        long encPaddingCnt = _cipherRoanKeySize - (length % _cipherRoanKeySize);
                        response.AddHeader("Content-Length", (length + encPaddingCnt).ToString());
                        response.AddHeader("X-Raon-Cl", (length + encPaddingCnt).ToString());
                        bytesLeft = length;
                        // The key is the UTF-8 bytes of the first 11 characters of
                        // _UploadServerVersion, copied into a _cipherRoanKeySize array; unfilled
                        // bytes remain zero. Substring throws for a shorter version string, and
                        // the catch below ends the transfer.
                        string _UploadServerVersionSub = _UploadServerVersion.Substring(0, 11);
                        byte[] roanKey = new byte[_cipherRoanKeySize];
                        byte[] roanKeyInfo = System.Text.Encoding.UTF8.GetBytes(_UploadServerVersionSub);
                        Array.Copy(roanKeyInfo, roanKey, Math.Min(roanKey.Length, roanKeyInfo.Length));

                        // AES-128 in CBC mode with PKCS7 padding, with the key and the IV set from
                        // the same byte array.
                        var rijndael = new System.Security.Cryptography.RijndaelManaged
                        {
                            KeySize = 128,
                            BlockSize = 128,
                            Mode = System.Security.Cryptography.CipherMode.CBC,
                            Padding = System.Security.Cryptography.PaddingMode.PKCS7,
                            Key = roanKey,
                            IV = roanKey
                        };

                        var transformForEncrypt = rijndael.CreateEncryptor();

                        using (encStream = new System.Security.Cryptography.CryptoStream(response.OutputStream, transformForEncrypt, System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            if (sFile == null)
                            {
                                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            }
                            else
                            {
                                stream = sFile;
                            }

                            // For any Range request the reply is 206 with octet-stream content,
                            // and Content-Range uses the stream's total length. An open end is
                            // reported as Length-1.
                            if (hContext.Request.Headers["Range"] != null)
                            {
                                response.AppendHeader("Accept-Ranges", "bytes");
                                response.StatusCode = 206;
                                response.ContentType = "application/octet-stream";
                                if (endBytes == -1)
                                {
                                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", startBytes, stream.Length - 1, stream.Length));
                                }
                                else
                                {
                                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", startBytes, endBytes, stream.Length));
                                }
                            }

                            if (startBytes != 0)
                            {
                                // Seeking to the start of the range needs a seekable stream;
                                // reading then continues from that offset.
                                if (stream.Seek(startBytes, SeekOrigin.Begin) == -1)
                                {
                                    read = -1;
                                }
                            }

                            if (bytesLeft > 0)
                            {
                                while (bytesLeft > 0)
                                {
                                    // The last read is sized to the exact remainder so it never
                                    // goes past the requested range. Example: 10000 bytes left
                                    // with a 4096 buffer reads 4096, 4096, then a new 1808-byte
                                    // buffer.
                                    if (bytesLeft < iBufferSize)
                                    {
                                        buffer = new byte[bytesLeft];
                                    }
                                    read = stream.Read(buffer, 0, buffer.Length);
                                    if (read <= 0)
                                    {
                                        break;
                                    }
                                    encStream.Write(buffer, 0, read);
                                    bytesLeft -= read;
                                }
                            }

                            stream.Close();
                            if (sFile != null)
                            {
                                sFile.Close();
                            }

                            // FlushFinalBlock writes the padded last block that the length headers
                            // already counted. No progress status is recorded anywhere in this
                            // encrypted branch.
                            encStream.FlushFinalBlock();
                            encStream.Close();
                            response.Flush();
                        }
                    }
                    catch { }
                    finally
                    {
                        // Any exception above ends the transfer silently through the empty catch;
                        // this finally still closes both streams.
                        if (encStream != null)
                        {
                            encStream.Close();
                        }
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
                else
                {
                    try
                    {
                        // In the plain branch, Content-Length and X-Raon-Cl both carry the
                        // unpadded range length.
                        response.AddHeader("Content-Length", length.ToString());
                        response.AddHeader("X-Raon-Cl", length.ToString());
                        bytesLeft = length;

                        if (hContext.Request.Headers["Range"] != null)
                        {
                            response.AppendHeader("Accept-Ranges", "bytes");
                            response.StatusCode = 206;
                            response.ContentType = "application/octet-stream";

                            if (endBytes == -1)
                            {
                                response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", startBytes, lFileSize - 1, lFileSize));
                            }
                            else
                            {
                                response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", startBytes, endBytes, lFileSize));
                            }
                        }

                        BinaryReader br = null;
                        BinaryWriter bw = null;
                        bool bPopError = false;
                        try
                        {
                            // Status entries are not written for inline requests, in addition to
                            // the usual gate. The previous entry is removed before the first byte
                            // is sent.
                            if (!bIeplugin && contentDispositionType != "inline")
                            {
                                if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                {
                                    if (!string.IsNullOrEmpty(strGUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application.Remove(strGUID);
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("D", strGUID, "", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                            
                            if (sFile == null)
                            {
                                br = new BinaryReader(File.OpenRead(filePath));
                            }
                            else
                            {
                                br = new BinaryReader(sFile);
                            }                            

                            bw = new BinaryWriter(response.OutputStream);

                            if (startBytes != 0)
                            {
                                if (br.BaseStream.Seek(startBytes, SeekOrigin.Begin) == -1)
                                {
                                    read = -1;
                                }
                            }

                            long bytesSend = 0;

                            if (bytesLeft > 0)
                            {
                                while (bytesLeft > 0)
                                {
                                    if (bytesLeft < iBufferSize)
                                    {
                                        buffer = new byte[bytesLeft];
                                    }
                                    read = br.BaseStream.Read(buffer, 0, buffer.Length);
                                    if (read <= 0)
                                    {
                                        break;
                                    }
                                    bw.BaseStream.Write(buffer, 0, read);
                                    bytesLeft -= read;
                                    // Progress is stored as "size|sent" after each chunk. Example:
                                    // a 10000-byte file after one 4096-byte chunk gives
                                    // "10000|4096", then "10000|8192".
                                    if (!bIeplugin && contentDispositionType != "inline")
                                    {
                                        if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                        {
                                            bytesSend += read;
                                            if (!string.IsNullOrEmpty(strGUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[strGUID] = lFileSize.ToString() + "|" + bytesSend.ToString();
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", strGUID, lFileSize.ToString() + "|" + bytesSend.ToString(), physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // A copy failure stores "C|" plus the size, and bPopError stops the
                            // finally block from overwriting it with the end status.
                            bPopError = true;
                            if (!bIeplugin && contentDispositionType != "inline")
                            {
                                if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                {
                                    if (!string.IsNullOrEmpty(strGUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[strGUID] = "C|" + lFileSize.ToString();
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", strGUID, "C|" + lFileSize.ToString(), physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The writer's base stream is the response output stream, so it is
                            // flushed and closed along with the source streams.
                            if (bw != null)
                            {
                                bw.BaseStream.Flush();
                                bw.BaseStream.Close();
                            }

                            if (br != null)
                            {
                                br.BaseStream.Close();
                            }

                            if (sFile != null)
                            {
                                sFile.Close();
                            }

                            response.Flush();

                            if (!bIeplugin && contentDispositionType != "inline")
                            {
                                if (string.IsNullOrEmpty(strDownloadSizeCheck) || (!string.IsNullOrEmpty(strDownloadSizeCheck) && strDownloadSizeCheck != "0"))
                                {
                                    // Without an exception, the final entry is "E|" plus the size,
                                    // for example "E|10000". This is also written when the loop
                                    // stopped early on a zero-byte read.
                                    if (!string.IsNullOrEmpty(strGUID) && !bPopError)
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[strGUID] = "E|" + lFileSize.ToString();
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", strGUID, "E|" + lFileSize.ToString(), physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        #endregion
        #region Range
        /// <summary>
        /// Returns the value when the Range header matches RexRangeValuePattern and the matched
        /// text parses as a long under the invariant culture. A missing header or a failed match or
        /// parse gives 0.
        /// </summary>
        private long GetStartBytePosition()
        {
            Regex headerRangeParser = new Regex(RexRangeValuePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string headerRange = hContext.Request.Headers["Range"];

            if (!string.IsNullOrEmpty(headerRange))
            {
                long startByteRange;

                var match = headerRangeParser.Match(headerRange);

                if (match.Success && long.TryParse(match.Groups[0].Value,
                                                   NumberStyles.Any,
                                                   CultureInfo.InvariantCulture,
                                                   out startByteRange))
                {
                    return startByteRange;
                }
            }

            return 0;
        }
        #endregion

        #region CompressionFiles
        /// <summary>
        /// Creates an uncompressed zip in tempPath from files on disk and returns its full path.
        /// The file name is a GenerateUniqueKey value, regenerated until no file of that name
        /// exists. Duplicate entry names are made distinct first, which changes the caller's name
        /// list.
        /// </summary>
        protected string CompressionFiles(List<string> lPhysicalPath, List<string> lFileOrgName)
        {
            String _fileName = GenerateUniqueKey();
            string _rtnValue = string.Empty;
            while (true)
            {
                _rtnValue = tempPath + m_PathChar + _fileName + ".zip";
                if (!File.Exists(_rtnValue))
                {
                    break;
                }
                _fileName = GenerateUniqueKey();
            }
            int iSize = lFileOrgName.Count;

            // Each name is compared case-insensitively with every earlier one, and a match gets a
            // fresh key prefix. Example: ["a.txt", "B.txt", "A.TXT"] leaves the first two and
            // turns the third into key + "_A.TXT", since it matches index 0.
            for (int fIdx = iSize - 1; fIdx >= 0; fIdx--)
            {
                for (int j = fIdx - 1; j >= 0; j--)
                {
                    if (lFileOrgName[fIdx].ToLower() == lFileOrgName[j].ToLower())
                    {
                        lFileOrgName[fIdx] = GenerateUniqueKey() + "_" + lFileOrgName[fIdx];
                    }
                }
            }

            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                // Entry names that the default zip encoding cannot hold are written with code page
                // 949. CompressionLevel.None stores file data without compression.
                zip.AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary;
                zip.AlternateEncoding = Encoding.GetEncoding(949);
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                for (int i = 0; i < lPhysicalPath.Count; i++)
                {
                    // An empty directory argument puts each file at the zip root, and the entry is
                    // then renamed to the matching original name.
                    zip.AddFile(lPhysicalPath[i], "").FileName = lFileOrgName[i];
                }
                zip.Comment = "This zip was created from DEXT5 Upload.";
                zip.Save(_rtnValue);
            }

            return _rtnValue;
        }
        /// <summary>
        /// Same zip building as the path overload, but entries come from streams, and each stream
        /// is closed after the archive is saved.
        /// </summary>
        protected string CompressionFiles(List<Stream> lStream, List<string> lFileOrgName)
        {
            String _fileName = GenerateUniqueKey();
            string _rtnValue = string.Empty;
            while (true)
            {
                _rtnValue = tempPath + m_PathChar + _fileName + ".zip";
                if (!File.Exists(_rtnValue))
                {
                    break;
                }
                _fileName = GenerateUniqueKey();
            }
            int iSize = lFileOrgName.Count;

            for (int fIdx = iSize - 1; fIdx >= 0; fIdx--)
            {
                for (int j = fIdx - 1; j >= 0; j--)
                {
                    if (lFileOrgName[fIdx].ToLower() == lFileOrgName[j].ToLower())
                    {
                        lFileOrgName[fIdx] = GenerateUniqueKey() + "_" + lFileOrgName[fIdx];
                    }
                }
            }

            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                zip.AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary;
                zip.AlternateEncoding = Encoding.GetEncoding(949);
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                for (int i = 0; i < lStream.Count; i++)
                {
                    // The stream is only registered here; the library reads it while Save runs,
                    // which is why the close loop must come after Save.
                    zip.AddEntry(lFileOrgName[i], lStream[i]).FileName = lFileOrgName[i];
                }
                zip.Comment = "This zip was created from DEXT5 Upload.";
                zip.Save(_rtnValue);
            }

            for (int i = 0; i < lStream.Count; i++)
            {
                lStream[i].Close();
            }

            return _rtnValue;
        }
        #endregion
    }
}
