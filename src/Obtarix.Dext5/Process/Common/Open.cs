/*
 * Resolves each requested file for inline opening, checks it, and sends one file directly or
 * several as one zip. Run reads the path and name arrays from _entity_dextParam. An optional
 * path-change handler may swap paths, add HTTP headers or supply streams. Each entry then becomes
 * a stream, a local path, a mapped virtual path or an allowed external URL. An optional
 * before-initialize handler may then rewrite paths and names before SendFileToClient writes the
 * response. A failure clears the response, writes an error and returns an "error|code|message"
 * string, while success returns the served entries as a list of strings.
 */
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Process.Html4.Entity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace Obtarix.Dext5.Process.Common
{
    public class Open : Download
    {
        /// <summary>
        /// Forwards every argument to Download unchanged, except that an empty string fills the
        /// base slot between the special-symbol list and the server error message flag.
        /// </summary>
        public Open(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList,
            string[] pFileBlackWordList, string pDownloadRootPath, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string[] pAllowDownloadDirectoryPath,
             string strResponseStringMode,
            bool pExternalFileBasicCookieSetting, string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath) :
            base(context, pTempPath, pZipFileName, pFileWhiteList, pFileBlackList, pFileBlackWordList, pDownloadRootPath, pAllowExtensionSpecialSymbol, "",
                bServerErrorMessageFlag, pAllowDownloadDirectoryPath,
                strResponseStringMode,
                pExternalFileBasicCookieSetting, pAllowExternalDownloadUrl, pPhysicalPath, pVirtualPath)
        {

        }

        /// <summary>
        /// Returns a List&lt;string&gt; on success and an "error|code|message" string on any
        /// failure. It returns null when the request carries no virtual paths. The message part of
        /// an error is empty unless bServerErrorMessageFlag is set, while the log always gets the
        /// full text. pCustomError is checked twice, once before the files are resolved and once
        /// before sending, and a non-null value stops the run at either point.
        /// </summary>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
            OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // tempPath is replaced before anything else, so later code, such as the zip step,
            // works from the resolved location.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
            string error = string.Empty;
            string status = string.Empty;
            string[] returnFileName = null;


            // This pattern is handed to CheckFilePath for each resolved local path. It matches a
            // semicolon, the text "%00" or the text "%zz".
            string strRegex = ";|%00|%zz";

            // With semicolons allowed in file paths, removing ";|" leaves "%00|%zz", so a
            // semicolon no longer fails the check.
            if (_b_useFilePathSemicolon)
            {
                strRegex = strRegex.Replace(";|", "");
            }

            Regex nullByteAttackCheck = new Regex(strRegex);

            // This builds a negated character class that is passed to every extension check.
            string allowRegex = @"[^0-9a-zA-Z";

            // Each comma-separated symbol is appended as written, with no escaping, so it keeps
            // any regex meaning it has inside a class. For example, "_,." gives "[^0-9a-zA-Z_.]".
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                string[] arrSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, cnt = arrSpecialSymbol.Length; i < cnt; i++)
                {
                    allowRegex += arrSpecialSymbol[i];
                }
            }

            allowRegex += "]";


            Regex extAllow = new Regex(allowRegex);



            string allowOpenPathTemp = "";

            // Everything below runs only when at least one virtual path was sent. Otherwise
            // execution falls through to the final return of null.
            if (_entity_dextParam.fileVirtualPathAry != null && _entity_dextParam.fileVirtualPathAry.Length > 0)
            {
                string[] filePathArr = _entity_dextParam.fileVirtualPathAry;
                string[] fileOrgName = _entity_dextParam.fileOrgNameAry;

                // In "normal" mode, paths and original names arrive URL-encoded and are decoded as
                // UTF-8 in place. Because the arrays are shared references, the decoded values are
                // also what _entity_dextParam now holds. The name array must be at least as long
                // as the path array, or the indexing fails.
                if (_entity_dextParam.mode == "normal")
                {
                    for (int i = 0; i < filePathArr.Length; i++)
                    {
                        filePathArr[i] = HttpUtility.UrlDecode(filePathArr[i], System.Text.Encoding.UTF8);
                        fileOrgName[i] = HttpUtility.UrlDecode(fileOrgName[i], System.Text.Encoding.UTF8);
                    }
                }

                // The custom values are read once and handed to both event handlers, so the
                // handlers can see what the client sent.
                string[] customValue = GetRequestValue(hContext, "customValue");

                Hashtable hmAddHttpHeader = null;

                Stream[] openStreamValue = null;
                //blob파일 오픈 경로 추가
                if (pOpenDownloadPathChangeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity entity = new UploadEventEntity();
                        entity.Context = hContext;
                        entity.DownloadFilePath = filePathArr;
                        entity.DownloadFileName = fileOrgName;
                        entity.DownloadCustomValue = customValue;


                        pOpenDownloadPathChangeEventEx.Invoke(entity);

                        filePathArr = entity.DownloadFilePath;
                        hmAddHttpHeader = entity.HmAddHttpHeader;
                        openStreamValue = entity.DownloadFileStream;

                    }
                    catch (Exception eex)
                    {
                        // A handler exception becomes error 100. The client sees the exception
                        // message only when server error messages are enabled, while the log
                        // records the full exception text.
                        string eMsg = "error|100|" + ((bServerErrorMessageFlag) ? "Dext5_OpenDownloadPathChangeEventEx Exception : " + eex.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|100|Dext5_OpenDownloadPathChangeEventEx Exception : " + eex.ToString(), _str_DebugFilePath);
                        hContext.Response.Clear();
                        // This is the failure response format used by most branches: "[FAIL]" plus
                        // the formatted error, wrapped for cross-domain output when a crossDomain
                        // value is present.
                        hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(eMsg, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return eMsg;
                    }
                }



                // A custom error that is already set at this point stops the run before any file
                // is resolved. The code and message go into the same "error|code|message" form as
                // the built-in errors.
                if (pCustomError != null)
                {
                    string errMsg = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag) ? pCustomError.ErrorMessage : "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                    hContext.Response.Clear();
                    hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(errMsg, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    return errMsg;
                }

                // fileList holds resolved local paths or external URLs, and outsideFileList holds
                // supplied streams. outsideFileOrgName receives one display name per entry in
                // either case, so its indexes line up with whichever list is filled.
                List<string> fileList = new List<string>();
                List<Stream> outsideFileList = new List<Stream>();
                List<string> outsideFileOrgName = new List<string>();


                string fullUrl = string.Empty;
                string actionUrl = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Authority;

                // A non-empty directDownload skips every local lookup and every local path check.
                // Entries then go straight to the external branch or fail as not found.
                string directDownload = _entity_dextParam.directDownload;

                for (int i = 0; i < filePathArr.Length; i++)
                {
                    // allowOpenPathTemp is reset for each entry. It stays empty unless a local
                    // file is found, and that decides which set of checks runs after resolution.
                    allowOpenPathTemp = "";

                    // The stream array is indexed with the same position as the path array. This
                    // branch adds the stream and its name without touching fullUrl.
                    if (openStreamValue != null)
                    {
                        outsideFileList.Add(openStreamValue[i]);
                        outsideFileOrgName.Add(fileOrgName[i]);
                    }
                    else
                    {

                        fullUrl = filePathArr[i];



                        // Lookup order for a path entry: first the download root joined with the
                        // path, then the path as given, then the path mapped as a virtual path.
                        // Only when all three miss does the external branch run. The first two are
                        // tried only for values that do not start with "http".
                        if (string.IsNullOrEmpty(directDownload) && !fullUrl.StartsWith("http") && !string.IsNullOrEmpty(downloadRootPath) && File.Exists(downloadRootPath + fullUrl))
                        {
                            fileList.Add(downloadRootPath + fullUrl);
                            outsideFileOrgName.Add(fileOrgName[i]);

                            allowOpenPathTemp = downloadRootPath + fullUrl;
                        }
                        else if (string.IsNullOrEmpty(directDownload) && !fullUrl.StartsWith("http") && File.Exists(fullUrl))
                        {
                            fileList.Add(fullUrl);
                            outsideFileOrgName.Add(fileOrgName[i]);

                            allowOpenPathTemp = fullUrl;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(directDownload) && !string.IsNullOrEmpty(fullUrl))
                            {
                                string fullUrl2 = string.Empty;



                                fullUrl2 = fullUrl.Replace("http://", "");
                                fullUrl2 = fullUrl2.Replace("https://", "");



                                if (fullUrl2.IndexOf("/") > -1)
                                {
                                    fullUrl2 = fullUrl2.Substring(fullUrl2.IndexOf("/"));
                                }


                                try
                                {
                                    if (!string.IsNullOrEmpty(downloadRootPath))
                                    {
                                        fullUrl2 = hContext.Request.MapPath(downloadRootPath + fullUrl2);
                                    }
                                    else
                                    {
                                        fullUrl2 = hContext.Request.MapPath(fullUrl2);
                                    }

                                    if (File.Exists(fullUrl2))
                                    {
                                        fileList.Add(fullUrl2);
                                        outsideFileOrgName.Add(fileOrgName[i]);

                                        allowOpenPathTemp = fullUrl2;
                                    }
                                }
                                catch
                                {
                                    fullUrl2 = "";
                                }
                            }

                            // Reached when no local file was found. With external download
                            // disabled, the entry always ends in error 010.
                            if (string.IsNullOrEmpty(allowOpenPathTemp))
                            {
                                if (_b_useExternalDownload)
                                {
                                    // A value with a slash but no scheme is joined to the request
                                    // origin from its first slash onward. For example,
                                    // "/docs/a.pdf" becomes actionUrl + "/docs/a.pdf".
                                    if (fullUrl.IndexOf("http://") == -1
                                        && fullUrl.IndexOf("https://") == -1
                                        && fullUrl.IndexOf("/") != -1)
                                    {
                                        fullUrl = actionUrl + fullUrl.Substring(fullUrl.IndexOf("/"));
                                    }

                                    if (fullUrl.IndexOf("http://") > -1 || fullUrl.IndexOf("https://") > -1)
                                    {
                                        // The URL must pass the allowed external URL list. A
                                        // non-empty result is a complete, ready-made response
                                        // body, written without further wrapping, and the run ends
                                        // with error 032.
                                        string urlCheckError = Base.AllowExternalDownloadUrlCheck(arrAllowExternalDownloadUrl, fullUrl, actionUrl, _entity_dextParam.crossDomain,
                                            bServerErrorMessageFlag, true, strResponseStringMode, directDownload);

                                        if (urlCheckError != "")
                                        {
                                            hContext.Response.Clear();
                                            hContext.Response.Write(urlCheckError);

                                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|032|It is not a downloadable / openable url. - filePath : " + fullUrl, _str_DebugFilePath);
                                            return "error|032|" + ((bServerErrorMessageFlag) ? "It is not a downloadable / openable url." : "");
                                        }



                                        // An empty result from CheckExternalWebFile is treated as
                                        // a missing file and produces error 010 below. Otherwise
                                        // the returned value is stored as the entry's path.
                                        fullUrl = CheckExternalWebFile(fullUrl, hmAddHttpHeader, bExternalFileBasicCookieSetting);
                                    }
                                    else
                                    {
                                        fullUrl = "";
                                    }
                                }
                                else
                                {
                                    fullUrl = "";
                                }

                                if (string.IsNullOrEmpty(fullUrl))
                                {
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|010|Not found file on server - filePath : " + filePathArr[i], _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|010|" + ((bServerErrorMessageFlag) ? "Not found file on server" : "");
                                }

                                // The external URL is stored in fileList like a local path. The
                                // single-file branch later recognises it by its "http" prefix and
                                // downloads it first.
                                fileList.Add(fullUrl);
                                outsideFileOrgName.Add(fileOrgName[i]);
                            }

                        }
                    }



                    // Checks after resolution run in this order: the path pattern (031), the
                    // extension (012), forbidden words in the file name (018), then the allowed
                    // directories (028). The first failure ends the run. fullUrl is not reset for
                    // stream entries, so for those this condition depends on the value left by an
                    // earlier entry.
                    if (string.IsNullOrEmpty(directDownload) && !fullUrl.StartsWith("http"))
                    {
                        if (allowOpenPathTemp != "")
                        {
                            // CheckFilePath returning true means the path matched the pattern, so
                            // true here is the failure case.
                            if (CheckFilePath(nullByteAttackCheck, allowOpenPathTemp))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|031|The file path contains a null byte attack string - CheckFilePath : " + allowOpenPathTemp, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|031|" + ((bServerErrorMessageFlag) ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|031|" + ((bServerErrorMessageFlag) ? "The file path contains a null byte attack string" : "");
                            }
                            else if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, extAllow, allowOpenPathTemp))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|012|Not allowed file extension - CheckFilePath : " + allowOpenPathTemp, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + ((bServerErrorMessageFlag) ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|012|" + ((bServerErrorMessageFlag) ? "Not allowed file extension" : "");
                            }
                            else
                            {
                                // Forbidden words are checked against the file name part of the
                                // resolved path, not the display name sent by the client.
                                string fileName = Path.GetFileName(allowOpenPathTemp);

                                if (!CheckBlackWord(fileBlackWordList, fileName))
                                {
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + ((bServerErrorMessageFlag) ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|018|" + ((bServerErrorMessageFlag) ? "There does not allow the string included in file name" : "");
                                }
                                else
                                {
                                    //allowed downloadPath check
                                    if (allowDownloadDirectoryPath != null)
                                    {
                                        string downloadCheckError = Base.AllowDirectoryPathCheck(allowDownloadDirectoryPath, allowOpenPathTemp,
                                            _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);

                                        if (downloadCheckError != "")
                                        {
                                            hContext.Response.Clear();
                                            hContext.Response.Write(downloadCheckError);

                                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|028|Not a downloadable path - CheckFilePath : " + allowOpenPathTemp, _str_DebugFilePath);
                                            return "error|028|" + ((bServerErrorMessageFlag) ? "Not a downloadable path" : "");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a resolved local path, as for stream entries, the extension
                            // and forbidden-word checks use the client's original name instead.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, extAllow, fileOrgName[i]))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|012|Not allowed file extension - FileOrgName : " + fileOrgName[i], _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + ((bServerErrorMessageFlag) ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|012|" + ((bServerErrorMessageFlag) ? "Not allowed file extension" : "");
                            }
                            else if (!CheckBlackWord(fileBlackWordList, fileOrgName[i]))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|018|There does not allow the string included in file name - FileOrgName : " + fileOrgName[i], _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + ((bServerErrorMessageFlag) ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|018|" + ((bServerErrorMessageFlag) ? "There does not allow the string included in file name" : "");
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(error))
                {
                    if (fileList.Count > 0 || outsideFileList.Count > 0)
                    {
                        // outsideStr gives the second handler one path per entry. Local entries
                        // pass their paths, while stream entries pass empty strings so that the
                        // path and name arrays keep the same length.
                        string[] outsideStr = null;

                        if (fileList != null && fileList.Count > 0)
                        {
                            outsideStr = new string[fileList.Count];
                            for (int i = 0; i < fileList.Count; i++)
                            {
                                outsideStr[i] = fileList[i];
                            }
                        }
                        else if (outsideFileList != null && outsideFileList.Count > 0)
                        {
                            outsideStr = new string[outsideFileList.Count];
                            for (int i = 0; i < outsideFileList.Count; i++)
                            {
                                outsideStr[i] = "";
                            }
                        }


                        string[] outsideFileOrgNameStr = new string[outsideFileOrgName.Count];
                        for (int i = 0; i < outsideFileOrgName.Count; i++)
                        {
                            outsideFileOrgNameStr[i] = outsideFileOrgName[i];
                        }

                        // The handler may rewrite paths and names. They are copied back by index,
                        // so the returned arrays must not be longer than the lists they replace.
                        // Paths are copied back only for path entries, because streams have no
                        // path.
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity entity = new UploadEventEntity();
                                entity.Context = hContext;
                                entity.DownloadFilePath = outsideStr;
                                entity.DownloadFileName = outsideFileOrgNameStr;
                                entity.DownloadCustomValue = customValue;

                                pOpenDownloadBeforeInitializeEventEx.Invoke(entity);

                                outsideStr = entity.DownloadFilePath;
                                outsideFileOrgNameStr = entity.DownloadFileName;

                                if (fileList != null && fileList.Count > 0)
                                {
                                    for (int i = 0; i < outsideStr.Length; i++)
                                    {
                                        fileList[i] = outsideStr[i];
                                    }
                                }

                                for (int i = 0; i < outsideFileOrgNameStr.Length; i++)
                                {
                                    outsideFileOrgName[i] = outsideFileOrgNameStr[i];
                                }



                            }
                            catch (Exception exx)
                            {
                                // Unlike most other failures, this error string is written without
                                // the "[FAIL]" wrapper.
                                string errMsg = "error|100|" + ((bServerErrorMessageFlag) ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + exx.Message : "");

                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + exx.ToString(), _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(errMsg);

                                return errMsg;
                            }
                        }

                        // A custom error set by this point, for example during the second handler,
                        // cancels sending and produces the failure branch below.
                        if (pCustomError == null)
                        {
                            // More than one entry is sent as one zip opened inline. Paths are
                            // zipped when there are any, otherwise streams. The configured zip
                            // name is used when set, and the generated archive's file name is used
                            // when not.
                            if (fileList.Count > 1 || outsideFileList.Count > 1)
                            {
                                string zipFilePath = "";

                                if (fileList != null && fileList.Count > 1)
                                {
                                    zipFilePath = CompressionFiles(fileList, outsideFileOrgName);
                                }
                                else if (outsideFileList != null && outsideFileList.Count > 1)
                                {
                                    zipFilePath = CompressionFiles(outsideFileList, outsideFileOrgName);
                                }

                                if (string.IsNullOrEmpty(zipFileName))
                                {
                                    zipFileName = Path.GetFileName(zipFilePath);
                                }

                                SendFileToClient("inline", zipFilePath, zipFileName, zipFileName, false, false, null, "");
                            }
                            else if (fileList != null && fileList.Count == 1)
                            {
                                // The lowercased copy is used only to test for the "http" prefix,
                                // and the original string is what gets downloaded.
                                string fPath = fileList[0].ToLower();

                                string downPath = string.Empty;

                                if (fPath.StartsWith("http"))
                                {
                                    // An external URL is first fetched with the extra headers and
                                    // cookie setting, and the local result is sent. An empty
                                    // result means nothing is sent, yet the run still continues to
                                    // the success return.
                                    downPath = DownloadOutsideUrlFile(fileList[0], outsideFileOrgName[0], "inline", false, "", hmAddHttpHeader, bExternalFileBasicCookieSetting, physicalPath, virtualPath);
                                }
                                else
                                {
                                    downPath = fileList[0];
                                }

                                if (!string.IsNullOrEmpty(downPath))
                                {
                                    string fileName = GetHeaderFileName(outsideFileOrgName[0]);
                                    SendFileToClient("inline", downPath, outsideFileOrgName[0], fileName, false, false, null, "");
                                }

                            }
                            else if (outsideFileList != null && outsideFileList.Count == 1)
                            {
                                string fileName = GetHeaderFileName(outsideFileOrgName[0]);
                                // A single stream is sent with a null path, and the stream itself
                                // is passed as the content source.
                                SendFileToClient("inline", null, outsideFileOrgName[0], fileName, false, false, outsideFileList[0], "");
                            }

                            string viewerGUID = _entity_dextParam.viewerGUID;

                            // When a viewer GUID was sent, an UploadStatus with message "ok" is
                            // stored in application state under that GUID, so it can be read
                            // outside this request.
                            if (!string.IsNullOrEmpty(viewerGUID))
                            {
                                UploadStatus obj = new UploadStatus();
                                obj.Message = "ok";
                                hContext.Application.Add(viewerGUID, obj);
                            }



                            status = "success" + "|" + "" + "|";

                            // Each returned entry joins the path and the display name with a form
                            // feed. For example, "C:\files\a.pdf" and "a.pdf" become
                            // "C:\files\a.pdf\fa.pdf". Stream entries have no path, so they return
                            // a leading form feed followed by the name. These in-place changes
                            // come after sending, so they do not affect what was served.
                            if (fileList != null && fileList.Count > 0)
                            {
                                for (int i = 0; i < fileList.Count; i++)
                                {
                                    fileList[i] = fileList[i] + '\f' + outsideFileOrgName[i];
                                }
                                return fileList;
                            }
                            else if (outsideFileList != null && outsideFileList.Count > 0)
                            {
                                for (int i = 0; i < outsideFileList.Count; i++)
                                {
                                    outsideFileOrgName[i] = '\f' + outsideFileOrgName[i];
                                }
                                return outsideFileOrgName;
                            }

                            return fileList;
                        }
                        else
                        {
                            // The response body here is the plain error string, with no "[FAIL]"
                            // wrapper.
                            string errMsg = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag) ? pCustomError.ErrorMessage : "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.ERROR, "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(errMsg);
                            return errMsg;
                        }
                    }
                }
            }

            // Reached only when no virtual paths were sent, and returns null.
            return returnFileName;
        }

    }
}
