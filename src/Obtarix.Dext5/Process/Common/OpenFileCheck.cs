/*
 * Checks, without sending any file bytes, that the files named by a download or open request can
 * be served, and answers [OK] or a [FAIL] code. When built with settings only, Run takes paths
 * from the request and lets pOpenDownloadPathChangeEventEx rewrite them or supply streams. It
 * resolves each path on disk, through MapPath or as an external URL, then applies null-byte,
 * extension, black-word and allowed-directory checks. When built with a caller's list of paths or
 * streams, it checks that list against the request's names instead. The first failing entry ends
 * the request; Run returns null on success or the error string.
 */
#region Using Namespace

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Collections;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

#endregion

namespace Obtarix.Dext5.Process.Common
{
    public class OpenFileCheck : Download
    {
        /// <summary>
        /// Caller-supplied server paths, set only by the second constructor. Each must already
        /// exist on disk, because Run does no root prefixing or mapping for them.
        /// </summary>
        private List<string> strDownloadList = null;
        /// <summary>
        /// Caller-supplied streams, set only by the third constructor. Run never reads them; only
        /// the names at the same indexes are checked.
        /// </summary>
        private List<Stream> sDownloadList = null;
        /// <summary>
        /// True for the two list constructors. Run then ignores request paths and never raises the
        /// path-change event.
        /// </summary>
        private bool isCustom = false;

        #region Constructors
        /// <summary>
        /// Settings-only form: the paths arrive with the request at Run time, and external URLs are
        /// judged against pAllowExternalDownloadUrl.
        /// </summary>
        public OpenFileCheck(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList,
                            string pDownloadRootPath, string pAllowExtensionSpecialSymbol,
                            bool bServerErrorMessageFlag, string[] pallowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath)
            : base(context, pTempPath, pZipFileName, pFileWhiteList, pFileBlackList, pFileBlackWordList, pDownloadRootPath, pAllowExtensionSpecialSymbol, "", bServerErrorMessageFlag, pallowDownloadDirectoryPath, strResponseStringMode, pExternalFileBasicCookieSetting, pAllowExternalDownloadUrl, pPhysicalPath, pVirtualPath) // use an appropriate constructor for the base class
        {
        }

        /// <summary>
        /// Passes an empty download root and no external URL list to the base, since the paths are
        /// supplied directly and never joined to a root.
        /// </summary>
        public OpenFileCheck(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, 
                            List<string> pDownloadList, string pAllowExtensionSpecialSymbol,
                            bool bServerErrorMessageFlag, string[] pallowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, string pPhysicalPath, string pVirtualPath)
            : base(context, pTempPath, pZipFileName, pFileWhiteList, pFileBlackList, pFileBlackWordList, "", pAllowExtensionSpecialSymbol, "", bServerErrorMessageFlag, pallowDownloadDirectoryPath, strResponseStringMode, pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath) // use an appropriate constructor for the base class
        {
            strDownloadList = pDownloadList;
            isCustom = true;
        }

        public OpenFileCheck(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList,
                            List<Stream> pDownloadList, string pAllowExtensionSpecialSymbol,
                            bool bServerErrorMessageFlag, string[] pallowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, string pPhysicalPath, string pVirtualPath)
            : base(context, pTempPath, pZipFileName, pFileWhiteList, pFileBlackList, pFileBlackWordList, "", pAllowExtensionSpecialSymbol, "", bServerErrorMessageFlag, pallowDownloadDirectoryPath, strResponseStringMode, pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath) // use an appropriate constructor for the base class
        {
            sDownloadList = pDownloadList;
            isCustom = true;
        }

        #endregion

        #region Methods

        // it can be overridden in the subclasses
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, // if necessary, plus more for specific downloader routines
                                UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                               UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                               UploadHandlerDelegate pCompleteEvent,
                               UploadHandlerDelegateEx pCompleteEventEx,
                               OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                               OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                               ref Dext5CustomError pCustomError)
        {

            // Regex alternation matching ";", "%00" or "%zz" anywhere in a path. With
            // _b_useFilePathSemicolon it becomes "%00|%zz", so semicolons then pass.
            string filePathChkStr = ";|%00|%zz";
            if (_b_useFilePathSemicolon)
            {
                filePathChkStr = filePathChkStr.Replace(";|", "");
            }

            Regex filePathCheckRegex = new Regex(filePathChkStr);

            //특수문자 + 일부문자외 차단하도록 변경
            //&quot;(")|&39(')|&amp;(&)
            string special = @"[^0-9a-zA-Z";
            // Builds a negated character class of everything except digits, ASCII letters and the
            // configured comma-separated symbols. For example, "_,." gives [^0-9a-zA-Z_.]. Each
            // symbol is inserted unescaped, so it keeps any meaning it has inside a regex class.
            // The pattern is handed to CheckFileExtensionEx.
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                string[] specialAry = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, il = specialAry.Length; i < il; i++)
                {
                    special += specialAry[i];
                }
            }
            special += "]";
            Regex fileExtensionRegex = new Regex(special);

            // Holds the resolved local path of the current entry, or stays empty when the entry is
            // a stream or an external URL. The checks after the resolution steps branch on it:
            // path-based when set, name-based when empty.
            string fileDownloadPath = "";
            
            if(!isCustom)
            { 
                #region Start Upload File Check
                tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
           
                // Stays empty in this method, so the count test at the end decides the reply.
                string targetAllowPath = string.Empty;

                //Client를 통해서 받아온 FilePath
                if (_entity_dextParam.fileVirtualPathAry != null && _entity_dextParam.fileVirtualPathAry.Length > 0)
                {
                    // The decode step below changes these request arrays in place. The name array
                    // is indexed within the path array's bounds, so it must be at least as long.
                    string[] downloadFilePathAry = _entity_dextParam.fileVirtualPathAry;
                    string[] downloadFileNameAry = _entity_dextParam.fileOrgNameAry;

                    // Only "normal" mode URL-decodes, as UTF-8; for example, "a%20b.txt" becomes
                    // "a b.txt". Other modes use the values exactly as sent.
                    if (_entity_dextParam.mode == "normal")
                    {
                        for (int i = 0; i < downloadFilePathAry.Length; i++)
                        {
                            downloadFilePathAry[i] = HttpUtility.UrlDecode(downloadFilePathAry[i], Encoding.UTF8);
                            downloadFileNameAry[i] = HttpUtility.UrlDecode(downloadFileNameAry[i], Encoding.UTF8);
                        }
                    }

                    // The customValue request values are handed only to the event and are not used
                    // by any check.
                    string[] downloadCustomValueAry = GetRequestValue(hContext, "customValue");

                    Hashtable hmAddHttpHeader = null;
                    Stream[] fileStreamAry = null;

                    // The handler receives paths, names and custom values. Only DownloadFilePath,
                    // HmAddHttpHeader and DownloadFileStream are read back. A replaced name array
                    // is not picked up, though edits made inside the same array object are.
                    if (pOpenDownloadPathChangeEventEx != null)
                    {
                        try
                        {
                            UploadEventEntity returnEventEntity = new UploadEventEntity();
                            returnEventEntity.Context = hContext;
                            returnEventEntity.DownloadFilePath = downloadFilePathAry;
                            returnEventEntity.DownloadFileName = downloadFileNameAry;
                            returnEventEntity.DownloadCustomValue = downloadCustomValueAry;
                            pOpenDownloadPathChangeEventEx(returnEventEntity);
                            downloadFilePathAry = returnEventEntity.DownloadFilePath;

                            hmAddHttpHeader = returnEventEntity.HmAddHttpHeader; //접속간의 COOKIE 값을 유지하기 위하여 필요하다.
                            fileStreamAry = returnEventEntity.DownloadFileStream;
                        }
                        catch (Exception ex)
                        {
                            // The client sees the exception text only with
                            // bServerErrorMessageFlag. The log always receives ex.ToString(),
                            // including the stack trace.
                            string returnMsg = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadPathChangeEventEx Exception : " + ex.Message : "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadPathChangeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(returnMsg, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                            // Returns before any path is resolved or checked.
                            return returnMsg;
                        }

                        // The check only counts the event's streams and reads none of them.
                        if (fileStreamAry != null)
                        {
                            // fileStreamAry itself stays non-null, so the loop below takes the
                            // stream branch for every entry even though these streams are now
                            // closed.
                            foreach (Stream fileStream in fileStreamAry)
                            {
                                if (fileStream != null) fileStream.Close();
                            }
                        }
                    }

                    // pCustomError is a ref argument. If it is non-null at this point, the request
                    // fails with its code, and its message is shown only with
                    // bServerErrorMessageFlag.
                    if (pCustomError != null)
                    {
                        string returnMsgCustom = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(returnMsgCustom, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                        return returnMsgCustom;
                    }

                    List<string> filePathList = new List<string>();
                    List<Stream> fileStreamList = new List<Stream>();
                    List<string> downloadFileNameList = new List<string>();

                    string filePath =string.Empty;
                    string currentWebDomain = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Authority;
                    // Any non-empty directDownload skips all three local lookups, so every entry
                    // must then pass as an external URL.
                    string directDownload = _entity_dextParam.directDownload;
                    for (int i = 0; i < downloadFilePathAry.Length; i++)
                    {
                        fileDownloadPath = "";
                        if (fileStreamAry != null)
                        {
                            // Streams from the event are paired with names by index, so
                            // fileStreamAry must be at least as long as the path array. filePath
                            // is never set on this branch and stays empty for every entry.
                            fileStreamList.Add(fileStreamAry[i]);
                            downloadFileNameList.Add(downloadFileNameAry[i]);
                        }
                        else
                        {
                            filePath = downloadFilePathAry[i];

                            // First lookup: the configured root joined to the client path by plain
                            // concatenation, with no separator added. For example, "D:\files" plus
                            // "\a.txt" gives "D:\files\a.txt".
                            if (string.IsNullOrEmpty(directDownload) && !filePath.StartsWith("http") && !string.IsNullOrEmpty(downloadRootPath) && File.Exists(downloadRootPath + filePath))
                            {
                                filePathList.Add(downloadRootPath + filePath);
                                downloadFileNameList.Add(downloadFileNameAry[i]);
                                fileDownloadPath = downloadRootPath + filePath;
                            }
                            else if (string.IsNullOrEmpty(directDownload) && !filePath.StartsWith("http") && File.Exists(filePath))
                            {
                                // Second lookup: the client path taken as a complete server path
                                // on its own.
                                filePathList.Add(filePath);
                                downloadFileNameList.Add(downloadFileNameAry[i]);
                                fileDownloadPath = filePath;
                            }
                            else
                            {
                                //설정된 루트경로 + 파일경로 조합해서 해당 파일 존재하는지 한번 더 체크하도록 변경
                                if (string.IsNullOrEmpty(directDownload) && !string.IsNullOrEmpty(filePath))
                                {
                                    string tempTargetPath = string.Empty;
                                    tempTargetPath = filePath.Replace("http://", "");
                                    tempTargetPath = tempTargetPath.Replace("https://", "");

                                    if (tempTargetPath.IndexOf("/") > -1)
                                    {
                                        tempTargetPath = tempTargetPath.Substring(tempTargetPath.IndexOf("/"));
                                    }

                                    try
                                    {
                                        if (!string.IsNullOrEmpty(downloadRootPath))
                                        {
                                            tempTargetPath = hContext.Request.MapPath(downloadRootPath + tempTargetPath);
                                        }
                                        else
                                        {
                                            tempTargetPath = hContext.Request.MapPath(tempTargetPath);
                                        }
                                        if (File.Exists(tempTargetPath))
                                        {
                                            filePathList.Add(tempTargetPath);
                                            downloadFileNameList.Add(downloadFileNameAry[i]);
                                            fileDownloadPath = tempTargetPath;
                                        }
                                    }
                                    catch //잘못된 경로로 MAPPATH 경로를 만들려고 하면 Mapping error 발생하여 예외처리
                                    {
                                        // An unmappable path leaves fileDownloadPath empty, so the
                                        // entry falls to the external step.
                                        tempTargetPath = "";
                                    }
                                }

                                // Reached when none of the local lookups found a file.
                                if (string.IsNullOrEmpty(fileDownloadPath))
                                {
                                    //외부로부터 파일을 가져오는 옵션이 설정되어 있을때에만 체크하도록 수정
                                    if (_b_useExternalDownload)
                                    {
                                        //외부경로 예외처리
                                        if (filePath.IndexOf("http://") == -1 && filePath.IndexOf("https://") == -1 && filePath.IndexOf("/") != -1)
                                        {
                                            // A path with no scheme is rebuilt on this site from
                                            // its first "/", dropping any text before it. For
                                            // example, "docs/a.txt" becomes currentWebDomain +
                                            // "/a.txt".
                                            filePath = currentWebDomain + filePath.Substring(filePath.IndexOf("/"));
                                        }
                                        if (filePath.IndexOf("http://") > -1 || filePath.IndexOf("https://") > -1)
                                        {
                                            // A non-empty result is already a complete reply and
                                            // is written as it is. The method then returns error
                                            // 032.
                                            string messageValidAllowExternalDownloadUrl = AllowExternalDownloadUrlCheck(arrAllowExternalDownloadUrl, filePath, currentWebDomain, _entity_dextParam.crossDomain, bServerErrorMessageFlag, true, strResponseStringMode, directDownload);
                                            if (messageValidAllowExternalDownloadUrl != "")
                                            {
                                                hContext.Response.Clear();
                                                hContext.Response.Write(messageValidAllowExternalDownloadUrl);
                                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "It is not a downloadable / openable url. - filePath : " + filePath, _str_DebugFilePath);
                                                return "error|032|" + (bServerErrorMessageFlag ? "It is not a downloadable / openable url." : "");
                                            }

                                            // Whatever CheckExternalWebFile returns replaces
                                            // filePath and enters the list. The event's header
                                            // table and the cookie setting are passed along. An
                                            // empty result fails just below with error 010.
                                            filePath = CheckExternalWebFile(filePath, hmAddHttpHeader, bExternalFileBasicCookieSetting);
                                        }
                                        else
                                        {
                                            // A relative path with no "/" and no scheme cannot
                                            // become a URL, so the entry counts as not found.
                                            filePath = "";
                                        }
                                    }
                                    else
                                    {
                                        // With external download off, any entry not found locally
                                        // is rejected.
                                        filePath = "";
                                    }

                                    if (string.IsNullOrEmpty(filePath))
                                    {
                                        // filePath is already empty here, so the log line names no
                                        // path.
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - filePath : " + filePath, _str_DebugFilePath);
                                        hContext.Response.Clear();
                                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                        // The returned string mirrors the reply's error text, but
                                        // without the [FAIL] marker or GetResponseString's
                                        // encoding.
                                        return "error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : "");
                                    }

                                    // External entries leave fileDownloadPath empty, so only the
                                    // name checks below can apply to them.
                                    filePathList.Add(filePath);
                                    downloadFileNameList.Add(downloadFileNameAry[i]);
                                }
                            }

                        }

                        //Null Byte Attack Check
                        if (string.IsNullOrEmpty(directDownload) && !filePath.StartsWith("http"))
                        {
                            // These checks run only when directDownload is empty and filePath does
                            // not start with "http". An entry rewritten with currentWebDomain, or
                            // one whose CheckExternalWebFile result still starts with "http",
                            // skips them all. Stream entries keep filePath empty and so receive
                            // the name checks.
                            if (fileDownloadPath != "")
                            {
                                // A true result means the pattern matched somewhere in the
                                // resolved path, which rejects the entry with error 031.
                                if (CheckFilePath(filePathCheckRegex, fileDownloadPath))
                                {
                                    //The file path contains a null byte attack string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                                }
                            }

                            //파일 경로 명시되어 있는 경우는 파일경로로 체크, 명시되어 있지 않은 경우는 파일명으로 체크하도록 수정
                            if (fileDownloadPath != "")
                            {
                                // A resolved file is judged by its server path and the file name
                                // taken from it. The client's display name is not checked on this
                                // branch.
                                if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, fileExtensionRegex, fileDownloadPath))
                                {
                                    //The file path contains a disallowed extension string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                                }

                                string fileName = Path.GetFileName(fileDownloadPath);
                                if (!CheckBlackWord(fileBlackWordList, fileName))
                                {
                                    //File names do not allow the string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                                }

                                // A null list turns the directory check off. Otherwise, a
                                // non-empty message is a complete reply written as it is, and the
                                // method returns error 028.
                                if (allowDownloadDirectoryPath != null)
                                {
                                    string validAllowDirectocyPathMsg = AllowDirectoryPathCheck(allowDownloadDirectoryPath, fileDownloadPath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                    if (validAllowDirectocyPathMsg != "")
                                    {
                                        hContext.Response.Clear();
                                        hContext.Response.Write(validAllowDirectocyPathMsg);
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);
                                        return "error|028|" + (bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                    }
                                }
                            }
                            else
                            {
                                // With no local path (a stream or an external entry), the original
                                // name from the request is checked in its place.
                                if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, fileExtensionRegex, downloadFileNameAry[i]))
                                {
                                    //The file path contains a disallowed extension string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + downloadFileNameAry[i], _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                                }

                                // The black-word check uses the whole request name, exactly as
                                // decoded above.
                                if (!CheckBlackWord(fileBlackWordList, downloadFileNameAry[i]))
                                {
                                    //File names do not allow the string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + downloadFileNameAry[i], _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                                }

                            }
                        }
                    }

                    if (string.IsNullOrEmpty(targetAllowPath))
                    {
                        // Success returns null with a bare [OK] and sends no file data; the
                        // download itself is handled elsewhere.
                        if (filePathList.Count > 0 || fileStreamList.Count > 0)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[OK]", !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                            return null;
                        }
                        else
                        {
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                            return "error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : "");
                        }
                    }
                }
                else
                {
                    // The request carried no file path parameter at all.
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    return "error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
                }
                #endregion
            }
            else
            {
                string targetAllowPath2 = string.Empty;
                if ((sDownloadList != null && sDownloadList.Count > 0) || (strDownloadList != null && strDownloadList.Count > 0))
                {
                    // Names come from fileOrgNameAry. When that array is null, fileOrgName alone
                    // fills a one-element array, which matches a caller list of one entry only.
                    // Only a null array is replaced, whatever dext5CMD holds.
                    string[] downloadFileNameAry = _entity_dextParam.fileOrgNameAry;
                    if(!string.IsNullOrEmpty(_entity_dextParam.dext5CMD) || downloadFileNameAry == null)
                    {
                        if(downloadFileNameAry == null)
                        {
                            downloadFileNameAry = new string[1];
                            downloadFileNameAry[0] = _entity_dextParam.fileOrgName;
                        }
                    }

                    List<string> filePathList = new List<string>();
                    List<Stream> fileStreamList = new List<Stream>();
                    List<string> downloadFileNameList = new List<string>();
                    List<string> downloadFileNameList2 = new List<string>();

                    // Applies the same UTF-8 decoding as the request branch, but to names only;
                    // caller paths are used exactly as given.
                    if (_entity_dextParam.mode == "normal")
                    {
                        for (int i = 0; i < downloadFileNameAry.Length; i++)
                        {
                            downloadFileNameAry[i] = HttpUtility.UrlDecode(downloadFileNameAry[i], Encoding.UTF8);
                        }
                    }

                    // Each constructor sets at most one of the two lists, so only one of these
                    // loops runs for a given instance.
                    if (sDownloadList != null)
                    {
                        for (int i = 0; i < sDownloadList.Count; i++)
                        {
                            // Each stream is judged only by the name at the same index. A list
                            // longer than the name array runs past its end.
                            fileStreamList.Add(sDownloadList[i]);
                            downloadFileNameList.Add(downloadFileNameAry[i]);
                            downloadFileNameList2.Add("");

                            // Extension and black-word rules here see only the caller-side name,
                            // since a stream has no path to inspect.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, fileExtensionRegex, downloadFileNameList[i]))
                            {
                                //The file path contains a disallowed extension string
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + downloadFileNameList[i], _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }

                            if (!CheckBlackWord(fileBlackWordList, downloadFileNameList[i]))
                            {
                                //File names do not allow the string
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + downloadFileNameList[i], _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                        }
                    }
                    else if (strDownloadList != null)
                    {
                        for (int i = 0; i < strDownloadList.Count; i++)
                        {
                            fileDownloadPath = "";
                            // Unlike the request branch, a caller path gets no root prefix,
                            // MapPath or URL handling. A missing file fails at once with error
                            // 010, before any later entry is looked at.
                            if (File.Exists(strDownloadList[i]))
                            {
                                filePathList.Add(strDownloadList[i]);
                                downloadFileNameList.Add(downloadFileNameAry[i]);
                                downloadFileNameList2.Add("");
                                fileDownloadPath = strDownloadList[i];
                            }
                            else
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - DownloadFilePath : " + strDownloadList[i], _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                return "error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : "");
                            }

                            //Null Byte Attack Check
                            if (fileDownloadPath != "")
                            {
                                // The same null-byte, extension, black-word and directory checks
                                // as for request paths follow, in the same order and with the same
                                // codes.
                                if (CheckFilePath(filePathCheckRegex, fileDownloadPath))
                                {
                                    //The file path contains a null byte attack string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                                }
                            }
                            if (fileDownloadPath != "")
                            {
                                if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, fileExtensionRegex, fileDownloadPath))
                                {
                                    //The file path contains a disallowed extension string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                                }

                                // The black-word check covers only the last path segment, not the
                                // directory names above it.
                                string fileName = Path.GetFileName(fileDownloadPath);
                                if (!CheckBlackWord(fileBlackWordList, fileName))
                                {
                                    //File names do not allow the string
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);

                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                                    return "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                                }

                                if (allowDownloadDirectoryPath != null)
                                {
                                    string validAllowDirectocyPathMsg = AllowDirectoryPathCheck(allowDownloadDirectoryPath, fileDownloadPath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                    if (validAllowDirectocyPathMsg != "")
                                    {
                                        hContext.Response.Clear();
                                        hContext.Response.Write(validAllowDirectocyPathMsg);
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + fileDownloadPath, _str_DebugFilePath);
                                        return "error|028|" + (bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                    }
                                }
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(targetAllowPath2))
                    {
                        // At least one entry was accepted, so the reply is [OK] and the method
                        // returns null.
                        if ((fileStreamList != null && fileStreamList.Count > 0) || (filePathList != null && filePathList.Count > 0))
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[OK]", !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Neither caller list has any entries.
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);

                    //invalid parameter on server
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    // Same 009 reply as a request with no paths in the settings-only form.
                    return "error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
                }
            }
            // Falling through to this point writes no reply and returns null.
            return null;
        }

        #endregion
    }
}
