/*
 * Builds a zip archive from requested files and answers each refusal by writing an
 * "error|code|message" string to the HTTP response and returning the same string. Run takes paths
 * from the request and resolves each one against the download root, the file system, the mapped
 * web path or an external URL, then checks it. Two optional events may rewrite the paths, names,
 * headers, streams or the zip password before CompressionFiles runs. The two Run2 overloads do the
 * same for a caller-supplied list of paths or streams. CompressionFiles renames duplicate entry
 * names, picks a free archive name under tempPath and writes the zip. A successful run returns its
 * entries as "path\fname" strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.SessionState;
using System.Text;
using System.Security.Cryptography;
using Ionic.Zip;

using Obtarix.Dext5.Security;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Every handler method first resolves tempPath through GetTempPath and then reads request
    /// parameters from _entity_dextParam, so the state it inherits from Base must be filled before
    /// Run or Run2 is called.
    /// </summary>
    public class MakeZip : Base
    {
        protected string zipFileName = string.Empty;
        /// <summary>
        /// Extension allow and deny lists, passed as they stand to CheckFileExtensionEx for each
        /// resolved path or display name.
        /// </summary>
        protected string fileWhiteList = string.Empty;
        protected string fileBlackList = string.Empty;
        /// <summary>
        /// Words checked by CheckBlackWord: against the server file name when a local path was
        /// found, otherwise against the display name.
        /// </summary>
        protected string[] fileBlackWordList = null;
        /// <summary>
        /// Prefix tried first when resolving a requested path, both by plain concatenation and as a
        /// prefix before MapPath; when it is empty, those two lookups fall back to the raw path.
        /// </summary>
        protected string downloadRootPath = string.Empty;
        /// <summary>
        /// Comma-separated symbols that are joined without separators into the extension character
        /// class, for example "_,-" gives "[^0-9a-zA-Z_-]".
        /// </summary>
        private string allowExtensionSpecialSymbol = string.Empty;
        protected string downloadStatusSave = string.Empty;
        /// <summary>
        /// A non-empty value turns on WinZip AES-256 encryption in CompressionFiles; the
        /// before-initialize event may replace it with its own non-empty password.
        /// </summary>
        protected string zipFilePassword = string.Empty;
        /// <summary>
        /// When this is null the download directory check (error 028) is skipped entirely.
        /// </summary>
        protected string[] allowDownloadDirectoryPath = null;
        /// <summary>
        /// Passed on to every external fetch: the existence check, the streamed fetch and the
        /// download to a local file.
        /// </summary>
        protected bool bExternalFileBasicCookieSetting = true;
        /// <summary>
        /// When true, a file that cannot be found is kept as an empty "(Deleted)" zip entry instead
        /// of stopping the run with error 010.
        /// </summary>
        protected bool bZipFailFileAllow = false;
        /// <summary>
        /// List that AllowExternalDownloadUrlCheck compares each external URL against before the
        /// file is fetched.
        /// </summary>
        protected string[] arrAllowExternalDownloadUrl = null;
        /// <summary>
        /// Passed with virtualPath to GetTempPath at the start of each run, and to
        /// DownloadOutsideUrlFile when an external file is saved locally.
        /// </summary>
        protected string physicalPath = string.Empty;
        protected string virtualPath = string.Empty;
        /// <summary>
        /// Selects BestCompression when true; otherwise entries are stored with
        /// CompressionLevel.None.
        /// </summary>
        protected bool useHighCompressionRatio;

        protected const string RexRangeValuePattern = "^bytes=(d+)-$";

        /// <summary>
        /// Only stores the settings. tempPath keeps the raw value here and is resolved through
        /// GetTempPath at the start of each Run or Run2 call, so repeated runs resolve it again
        /// from the value the last run stored.
        /// </summary>
        public MakeZip(HttpContext context, string pTempPath, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pDownloadRootPath, string pAllowExtensionSpecialSymbol, string pDownloadStatusSave, string pZipFilePassword, bool bServerErrorMessageFlag, string[] pAllowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, bool pZipFailFileAllow, string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath, bool pUseHighCompressionRatio)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            downloadRootPath = pDownloadRootPath;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            downloadStatusSave = pDownloadStatusSave;
            zipFilePassword = pZipFilePassword;
            allowDownloadDirectoryPath = pAllowDownloadDirectoryPath;
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            bZipFailFileAllow = pZipFailFileAllow;
            arrAllowExternalDownloadUrl = pAllowExternalDownloadUrl;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            useHighCompressionRatio = pUseHighCompressionRatio;
        }

        /// <summary>
        /// Validates and zips the files named by the request parameters. It returns an error string
        /// when it refuses, a list of "path\fname" strings for disk files, or a list of "\fname"
        /// strings when an event supplied streams. Only the open-download path-change and
        /// before-initialize events are raised; the other delegate parameters are not used in this
        /// method.
        /// </summary>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // Resolved here rather than in the constructor so that CompressionFiles writes into
            // the resolved folder.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
            // The requested archive name. CompressionFiles uses it as the zip's base name unless a
            // file of that name already exists in tempPath.
            string fileOrgNameMerge = _entity_dextParam.zipFileName;

            CheckCaller("ieplugin");

            // Pattern that CheckFilePath applies to each resolved local path: it matches a
            // semicolon, "%00" or "%zz". A match is answered with error 031.
            string lRegexFileBlackfilePath = ";|%00|%zz";
            // When semicolons are allowed in paths, the ";|" alternative is removed, leaving
            // "%00|%zz".
            if (_b_useFilePathSemicolon)
            {
                lRegexFileBlackfilePath = lRegexFileBlackfilePath.Replace(";|", "");
            }

            Regex lRegexFileBlackFilter = new Regex(lRegexFileBlackfilePath);

            // Character class of everything that is not an ASCII letter or digit, widened by the
            // configured symbols. CheckFileExtensionEx receives it together with the allow and
            // deny lists.
            String regStr = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                String[] arrAllowExtensionSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, j = arrAllowExtensionSpecialSymbol.Length; i < j; i++)
                {
                    regStr += arrAllowExtensionSpecialSymbol[i];
                }
            }
            // Closing the class after the optional symbols; with no symbols the pattern is exactly
            // "[^0-9a-zA-Z]".
            regStr += "]";
            Regex lRegexFileExtensionFilter = new Regex(regStr);

            string savePath = "";
            string fileName = string.Empty;

            // A request with a null path array is answered with error 009. An empty array passes
            // only when a zip name was sent, and then the loop adds nothing and the run ends with
            // error 010.
            if (_entity_dextParam.fileVirtualPathAry != null && (_entity_dextParam.fileVirtualPathAry.Length > 0 || !string.IsNullOrEmpty(fileOrgNameMerge)))
            {
                string[] fileVirtualPathAry = _entity_dextParam.fileVirtualPathAry;
                string[] fileOrgNameAry = _entity_dextParam.fileOrgNameAry;
                // In "normal" mode both arrays are URL-decoded in place as UTF-8. The name array
                // is indexed by the path index, so it must be at least as long as the path array.
                if (_entity_dextParam.mode == "normal")
                {
                    for (int i = 0; i < fileVirtualPathAry.Length; i++)
                    {
                        fileVirtualPathAry[i] = HttpUtility.UrlDecode(fileVirtualPathAry[i], Encoding.UTF8);
                        fileOrgNameAry[i] = HttpUtility.UrlDecode(fileOrgNameAry[i], Encoding.UTF8);
                    }
                }

                // Values sent as "customValue" are handed to both events unchanged.
                string[] arrCustomValue = GetRequestValue(hContext, "customValue");
                Hashtable hmAddHttpHeader = null;
                Stream[] OpenDownloadStreamArr = null;

                // The path-change event can replace the path array, supply extra HTTP headers for
                // external fetches, or supply ready streams. Any stream array it returns switches
                // the whole loop below to stream mode.
                if (pOpenDownloadPathChangeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity args = new UploadEventEntity();
                        args.Context = hContext;
                        args.DownloadFilePath = fileVirtualPathAry;
                        args.DownloadFileName = fileOrgNameAry;
                        args.DownloadCustomValue = arrCustomValue;
                        pOpenDownloadPathChangeEventEx(args);

                        // The name array is not read back from the event, so names stay as the
                        // request sent them, apart from changes the event made in the array
                        // itself.
                        fileVirtualPathAry = args.DownloadFilePath;
                        hmAddHttpHeader = args.HmAddHttpHeader;
                        OpenDownloadStreamArr = args.DownloadFileStream;
                    }
                    catch (Exception e)
                    {
                        // A custom error set by the event is answered below instead.
                        if (pCustomError == null)
                        {
                            string massageString = "error|" +
                                            "100|" +
                                            (bServerErrorMessageFlag ? "Dext5_OpenDownloadPathChangeEventEx Exception : " + e.Message : "");

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadPathChangeEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return massageString;
                        }
                    }
                }

                // Reached both when the event ran and when it threw while a custom error was
                // already set. The custom code and message are answered instead of continuing.
                if (pCustomError != null)
                {
                    string massageString = "error|" +
                                            pCustomError.ErrorCode + "|" +
                                            (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                    return massageString;
                }

                // The loop adds exactly one name per request entry on every branch that does not
                // return, so downloadFileName[idx] always lines up with idx. downloadFilePath gets
                // an entry only in file mode, and downloadFileStream only in stream mode.
                List<string> downloadFilePath = new List<string>();
                List<Stream> downloadFileStream = new List<Stream>();
                List<string> downloadFileName = new List<string>();
                string isExistsNotAllowedFile = string.Empty;
                string serverHostPathPort = string.Empty;
                // Scheme plus host and port of the current request, used to turn a site-relative
                // path into an absolute URL and passed to the external URL check.
                serverHostPathPort = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Authority;
                // When a direct download is requested, all three local lookups are skipped and
                // each entry goes straight to the external URL branch.
                string directUrlDownload = _entity_dextParam.directDownload;
                for (int idx = 0; idx < fileVirtualPathAry.Length; idx++)
                {
                    savePath = "";

                    // In stream mode the stream at the same index is taken as is; no lookup
                    // happens and savePath stays empty.
                    if (OpenDownloadStreamArr != null)
                    {
                        downloadFileStream.Add(OpenDownloadStreamArr[idx]);
                        downloadFileName.Add(fileOrgNameAry[idx]);
                    }
                    else
                    {
                        fileName = fileVirtualPathAry[idx];
                        #region 파일 가상경로 or 물리경로로 파일명 조회
                        //파일 가상경로로 파일명 조회
                        if (string.IsNullOrEmpty(directUrlDownload) && !fileName.StartsWith("http") && !string.IsNullOrEmpty(downloadRootPath) && File.Exists(downloadRootPath + fileName))
                        {
                            // First lookup: the path is appended to the download root, for example
                            // root "D:\data" plus "\a.txt" gives "D:\data\a.txt". savePath records
                            // the path that the local checks below validate.
                            downloadFilePath.Add(downloadRootPath + fileName);
                            downloadFileName.Add(fileOrgNameAry[idx]);
                            savePath = downloadRootPath + fileName;
                        }
                        //파일 물리경로로 파일명 조회
                        else if (string.IsNullOrEmpty(directUrlDownload) && !fileName.StartsWith("http") && File.Exists(fileName))
                        {
                            // Second lookup: the requested value is used as a physical path as
                            // given.
                            downloadFilePath.Add(fileName);
                            downloadFileName.Add(fileOrgNameAry[idx]);
                            savePath = fileName;
                        }
                        else
                        {
                            //파일 가상경로로 파일명 조회 실패시 세션경로 추가 및 원본이름 추가
                            if (string.IsNullOrEmpty(directUrlDownload) && !string.IsNullOrEmpty(fileName))
                            {
                                string sessionFilePath = string.Empty;
                                sessionFilePath = fileName.Replace("http://", "");
                                sessionFilePath = sessionFilePath.Replace("https://", "");
                                if (sessionFilePath.IndexOf("/") > -1)
                                {
                                    sessionFilePath = sessionFilePath.Substring(sessionFilePath.IndexOf("/"));
                                }
                                try
                                {
                                    // With a root configured, the root string is prefixed before
                                    // mapping. Any MapPath exception is swallowed by the empty
                                    // catch, so a path that cannot be mapped falls through to the
                                    // external branch.
                                    if (!string.IsNullOrEmpty(downloadRootPath))
                                    {
                                        sessionFilePath = hContext.Request.MapPath(downloadRootPath + sessionFilePath);
                                    }
                                    else
                                    {
                                        sessionFilePath = hContext.Request.MapPath(sessionFilePath);
                                    }

                                    // A mapped path counts only if a file exists there; otherwise
                                    // savePath stays empty and the external branch runs.
                                    if (File.Exists(sessionFilePath))
                                    {
                                        downloadFilePath.Add(sessionFilePath);
                                        downloadFileName.Add(fileOrgNameAry[idx]);
                                        savePath = sessionFilePath;
                                    }
                                }
                                catch { sessionFilePath = ""; }
                            }

                            //파일 가상경로 or 물리경로로 파일명 조회 실패시 세션경로 추가 및 원본이름 추가 실패시 외부 경로를 요구했는지 파악
                            if (string.IsNullOrEmpty(savePath))
                            {
                                //외부 url 사용 설정 되어있을 경우.
                                if (_b_useExternalDownload)
                                {
                                    if (fileName.IndexOf("http://") == -1 && fileName.IndexOf("https://") == -1 && fileName.IndexOf("/") != -1)
                                    {
                                        fileName = serverHostPathPort + fileName.Substring(fileName.IndexOf("/"));
                                    }
                                    // 외부 경로 요청했는지 유무 확인 .
                                    if (fileName.IndexOf("http://") > -1 || fileName.IndexOf("https://") > -1)
                                    {
                                        // A non-empty result is a ready response body, written as
                                        // is and answered with error 032.
                                        string allowExternalDownloadUrlCheckResult = AllowExternalDownloadUrlCheck(arrAllowExternalDownloadUrl, fileName, serverHostPathPort, _entity_dextParam.crossDomain, bServerErrorMessageFlag, true, strResponseStringMode, directUrlDownload);
                                        if (allowExternalDownloadUrlCheckResult != "")
                                        {
                                            hContext.Response.Clear();
                                            hContext.Response.Write(allowExternalDownloadUrlCheckResult);
                                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|032|It is not a downloadable / openable url. - filePath : " + fileName, _str_DebugFilePath);
                                            return "error|032|" + (bServerErrorMessageFlag ? "It is not a downloadable / openable url." : "");
                                        }

                                        // Whatever CheckExternalWebFile returns becomes the
                                        // entry's path. An empty result is treated as a missing
                                        // file just below.
                                        fileName = CheckExternalWebFile(fileName, hmAddHttpHeader, bExternalFileBasicCookieSetting);
                                    }
                                    else
                                    {
                                        // Without a scheme, even after the rebuild above, the
                                        // entry is treated as not found.
                                        fileName = "";
                                    }
                                }
                                else
                                {
                                    fileName = "";
                                }


                                // Any entry that is still unresolved ends the run with error 010,
                                // unless failed files are allowed.
                                if (string.IsNullOrEmpty(fileName))
                                {
                                    if (!bZipFailFileAllow)
                                    {
                                        hContext.Response.Clear();
                                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                                            (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - filePath : " + fileName, _str_DebugFilePath);
                                        return "error|010|" +
                                               (bServerErrorMessageFlag ? "Not found file on server" : "");
                                    }
                                    else
                                    {
                                        // An empty path marks a missing file. CompressionFiles
                                        // writes it as an empty entry named with a " (Deleted)"
                                        // suffix.
                                        downloadFilePath.Add("");
                                        downloadFileName.Add(fileOrgNameAry[idx]);
                                    }
                                }
                                else
                                {
                                    // Here fileName is the value returned by CheckExternalWebFile.
                                    // CompressionFiles fetches it again if it still starts with
                                    // "http".
                                    downloadFilePath.Add(fileName);
                                    downloadFileName.Add(fileOrgNameAry[idx]);
                                }
                            }
                        }
                        #endregion
                    }

                    // 파일 경로가 FilePath 보다 설정값으로 해야 한다. directDownload 가 아닐 경우는 http 로 시작도 X
                    if (string.IsNullOrEmpty(directUrlDownload) && !fileName.StartsWith("http"))
                    {
                        // Validation runs only for non-direct requests whose current fileName does
                        // not start with "http". A resolved local file is checked by its server
                        // path; anything else is checked by its display name.
                        if (savePath != "")
                        {
                            #region 금칙이 있는지 확인 정규식에 있는 형식으로 되어있는지 확인 금칙 설정 유무 검사
                            // The checks run in a fixed order (forbidden path pattern 031,
                            // extension 012, black word 018, allowed directory 028), and the first
                            // failure answers the request.
                            if (CheckFilePath(lRegexFileBlackFilter, savePath))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + savePath, _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(
                                    GetResultMessage(
                                    "[FAIL]" + GetResponseString("error|031|"
                                    + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                                );
                                return "error|031|" +
                                       (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                            }
                            #endregion

                            #region 디렉토리 화이트, 블랙 리스트 확인
                            // The extension is judged on the resolved server path, not on the
                            // display name the zip entry will get.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, lRegexFileExtensionFilter, savePath))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + savePath, _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(
                                    GetResultMessage(
                                    "[FAIL]" + GetResponseString("error|012|"
                                    + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                                );
                                return "error|012|" +
                                       (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }
                            #endregion
                            #region 파일명 검증
                            // Only the last path segment is tested for black words, so directory
                            // names do not trigger error 018.
                            string fileNameCheckVal = System.IO.Path.GetFileName(savePath);
                            if (!CheckBlackWord(fileBlackWordList, fileNameCheckVal))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileNameCheckVal, _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(
                                    GetResultMessage(
                                    "[FAIL]" + GetResponseString("error|018|"
                                    + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                                );
                                return "error|018|" +
                                       (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                            #endregion
                            #region ASP 업로드 허용 폴더 이하에 업로드를 제어 하는 설정 유무
                            // The "D" argument selects the download mode of the shared directory
                            // check. A non-empty result is a ready response body.
                            if (allowDownloadDirectoryPath != null)
                            {
                                string allowDownloadDirectoryPathCheckResult =
                                    AllowDirectoryPathCheck(allowDownloadDirectoryPath, savePath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                if (allowDownloadDirectoryPathCheckResult != "")
                                {
                                    hContext.Response.Clear();
                                    hContext.Response.Write(allowDownloadDirectoryPathCheckResult);
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + savePath, _str_DebugFilePath);
                                    return "error|028|" +
                                           (bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            // For entries without a local path (streams, external files or missing
                            // placeholders) the display name is checked instead; the directory
                            // check does not apply to them.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, lRegexFileExtensionFilter, downloadFileName[idx]))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName" + downloadFileName[idx], _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(
                                    GetResultMessage(
                                    "[FAIL]" + GetResponseString("error|012|"
                                    + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                                );
                                return "error|012|" +
                                       (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }

                            if (!CheckBlackWord(fileBlackWordList, downloadFileName[idx]))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + downloadFileName[idx], _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(
                                    GetResultMessage(
                                    "[FAIL]" + GetResponseString("error|018|"
                                    + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                                );
                                return "error|018|" +
                                       (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                        }
                    }
                }
                #region upload temp 폴더에 합치기 작업
                // This flag is never set in this method, so the block always runs.
                if (string.IsNullOrEmpty(isExistsNotAllowedFile))
                {
                    // The event gets a path for every stream too: in stream mode each path is an
                    // empty string, so both arrays have one slot per entry.
                    string[] arrDownloadFilePath = null;
                    string[] arrDownloadFileName = new string[downloadFileName.Count];
                    if (downloadFilePath != null && downloadFilePath.Count > 0)
                    {
                        arrDownloadFilePath = new string[downloadFilePath.Count];
                        for (int i = 0; i < downloadFilePath.Count; i++)
                        {
                            arrDownloadFilePath[i] = downloadFilePath[i];
                        }
                    }
                    else if (downloadFileStream != null && downloadFileStream.Count > 0)
                    {
                        arrDownloadFilePath = new string[downloadFileStream.Count];
                        for (int i = 0; i < downloadFileStream.Count; i++)
                        {
                            arrDownloadFilePath[i] = "";
                        }
                    }

                    for (int i = 0; i < downloadFileName.Count; i++)
                    {
                        arrDownloadFileName[i] = downloadFileName[i];
                    }

                    // The before-initialize event sees the final lists and may change paths, names
                    // and the zip password. Returned arrays must not be longer than the lists,
                    // because the copy-back would then throw and be answered as error 100.
                    if (pOpenDownloadBeforeInitializeEventEx != null)
                    {
                        try
                        {
                            UploadEventEntity args = new UploadEventEntity();
                            args.Context = hContext;
                            args.DownloadFilePath = arrDownloadFilePath;
                            args.DownloadFileName = arrDownloadFileName;
                            args.DownloadCustomValue = arrCustomValue;
                            pOpenDownloadBeforeInitializeEventEx(args);

                            // Paths are copied back only in file mode. In stream mode the returned
                            // paths are ignored and only names and the password are used.
                            arrDownloadFilePath = args.DownloadFilePath;
                            arrDownloadFileName = args.DownloadFileName;

                            if (downloadFilePath != null && downloadFilePath.Count > 0)
                            {
                                for (int i = 0; i < arrDownloadFilePath.Length; i++)
                                {
                                    downloadFilePath[i] = arrDownloadFilePath[i];
                                }
                            }

                            for (int i = 0; i < arrDownloadFileName.Length; i++)
                            {
                                downloadFileName[i] = arrDownloadFileName[i];
                            }

                            // An empty password from the event keeps the configured one instead of
                            // turning encryption off.
                            if (!string.IsNullOrEmpty(args.ZipFilePassword))
                            {
                                zipFilePassword = args.ZipFilePassword;
                            }
                        }
                        catch (Exception e)
                        {
                            string massageString = "error|" +
                                            "100|" +
                                            (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.Message : "");

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return massageString;
                        }
                    }

                    // Either event may set the custom error through the shared reference; it is
                    // checked here, after the event and before any archive is written.
                    if (pCustomError == null)
                    {
                        // Streams take priority, since only one of the two lists is filled in a
                        // given run.
                        if (downloadFileStream.Count > 0)
                        {
                            CompressionFiles(fileOrgNameMerge, downloadFileStream, downloadFileName);

                            // The empty path before the "\f" keeps the same "path\fname" shape as
                            // the file-mode result.
                            for (int i = 0; i < downloadFileStream.Count; i++)
                            {
                                downloadFileName[i] = "\f" + downloadFileName[i];
                            }

                            return downloadFileName;
                        }
                        else if (downloadFilePath.Count > 0)
                        {
                            // The headers supplied by the path-change event, or null, are passed
                            // on to external fetches made while zipping.
                            CompressionFiles(fileOrgNameMerge, downloadFilePath, downloadFileName, hmAddHttpHeader);

                            // CompressionFiles may have renamed duplicate names and swapped URLs
                            // for local download paths, so these pairs reflect what was actually
                            // packed.
                            for (int i = 0; i < downloadFilePath.Count; i++)
                            {
                                downloadFilePath[i] = downloadFilePath[i] + "\f" + downloadFileName[i];
                            }

                            return downloadFilePath;
                        }
                        else
                        {
                            // Reached when every entry was skipped without an error, which the
                            // loop allows only for an empty request array.
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                                (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                            return "error|010|" +
                                   (bServerErrorMessageFlag ? "Not found file on server" : "");
                        }
                    }
                    else
                    {
                        string massageString = "error|" +
                                            pCustomError.ErrorCode + "|" +
                                            (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return massageString;
                    }
                }
                #endregion
            }
            else
            {
                // Answer for a request without a path array, or with an empty one and no zip name.
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);
                return "error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
            }
            return null;
        }

        /// <summary>
        /// Zips a caller-supplied list of physical paths, pairing them by index with the request's
        /// name list. Only the before-initialize event is raised. The caller's list is modified in
        /// place: on success each entry becomes "path\fname".
        /// </summary>
        public object Run2(UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerDelegate pCompleteEvent, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, ref Dext5CustomError pCustomError, List<string> downloadList)
        {
            // Same temp-folder resolution and regex setup as Run, so both produce archives in the
            // same folder under the same rules.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
            string fileOrgNameMerge = _entity_dextParam.zipFileName;

            CheckCaller("ieplugin");

            string lRegexFileBlackfilePath = ";|%00|%zz";
            if (_b_useFilePathSemicolon)
            {
                lRegexFileBlackfilePath = lRegexFileBlackfilePath.Replace(";|", "");
            }

            Regex lRegexFileBlackFilter = new Regex(lRegexFileBlackfilePath);

            String regStr = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                String[] arrAllowExtensionSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, j = arrAllowExtensionSpecialSymbol.Length; i < j; i++)
                {
                    regStr += arrAllowExtensionSpecialSymbol[i];
                }
            }
            regStr += "]";
            Regex lRegexFileExtensionFilter = new Regex(regStr);

            string savePath = "";

            // Unlike Run, a zip name is required here; without one the request is answered with
            // error 009.
            if (!string.IsNullOrEmpty(fileOrgNameMerge))
            {
                // Without the name list the count check below answers invalid parameter.
                string[] fileOrgNameAry = _entity_dextParam.fileOrgNameAry ?? new string[0];

                // Names are URL-decoded only for non-mobile callers.
                if (!IsMobile())
                {
                    for (int i = 0; i < fileOrgNameAry.Length; i++)
                    {
                        fileOrgNameAry[i] = HttpUtility.UrlDecode(fileOrgNameAry[i], Encoding.UTF8);
                    }
                }

                // Every path needs exactly one display name. For example, three paths and two
                // names stop the run with error 009 before any file is touched.
                if (fileOrgNameAry.Length != downloadList.Count)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server - FileOrgName Count : " + fileOrgNameAry.Length + ", downloadList Count : " + downloadList.Count, _str_DebugFilePath);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" +
                         (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    return "error|009|" +
                         (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
                }

                // This is the caller's own list, not a copy, so the event results and the final
                // "\f" suffixes written below are visible to the caller.
                List<string> downloadFilePath = downloadList;
                List<string> downloadFileName = new List<string>();
                string isExistsNotAllowedFile = string.Empty;

                // Each path must exist as given; there is no root, MapPath or URL fallback, and a
                // single missing file ends the run with error 010.
                for (int idx = 0; idx < downloadFilePath.Count; idx++)
                {
                    savePath = "";

                    string filePath = downloadFilePath[idx];
                    #region 파일 가상경로 or 물리경로로 파일명 조회
                    //파일 가상경로로 파일명 조회
                    if (File.Exists(filePath))
                    {
                        // savePath is always set when execution reaches the checks, so they run
                        // for every entry.
                        downloadFileName.Add(fileOrgNameAry[idx]);
                        savePath = filePath;
                    }
                    else
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                            (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - PhysicalPath : " + filePath, _str_DebugFilePath);
                        return "error|010|" +
                               (bServerErrorMessageFlag ? "Not found file on server" : "");
                    }
                    #endregion

                    // Same order as in Run: path pattern 031, extension 012, black word 018,
                    // allowed directory 028.
                    if (savePath != "")
                    {
                        #region 금칙이 있는지 확인 정규식에 있는 형식으로 되어있는지 확인 금칙 설정 유무 검사
                        if (CheckFilePath(lRegexFileBlackFilter, savePath))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + filePath, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(
                                GetResultMessage(
                                "[FAIL]" + GetResponseString("error|031|"
                                + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                            );
                            return "error|031|" +
                                   (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                        }
                        #endregion

                        #region 디렉토리 화이트, 블랙 리스트 확인
                        if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, lRegexFileExtensionFilter, savePath))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + filePath, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(
                                GetResultMessage(
                                "[FAIL]" + GetResponseString("error|012|"
                                + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                            );
                            return "error|012|" +
                                   (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                        }
                        #endregion
                        #region 파일명 검증
                        // The black-word check uses the server file name from the path; the
                        // display name is not checked here.
                        string fileNameCheckVal = System.IO.Path.GetFileName(filePath);
                        if (!CheckBlackWord(fileBlackWordList, fileNameCheckVal))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileNameCheckVal, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(
                                GetResultMessage(
                                "[FAIL]" + GetResponseString("error|018|"
                                + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                            );
                            return "error|018|" +
                                   (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                        }
                        #endregion
                        #region ASP 업로드 허용 폴더 이하에 업로드를 제어 하는 설정 유무
                        if (allowDownloadDirectoryPath != null)
                        {
                            string allowDownloadDirectoryPathCheckResult =
                                AllowDirectoryPathCheck(allowDownloadDirectoryPath, savePath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                            if (allowDownloadDirectoryPathCheckResult != "")
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(allowDownloadDirectoryPathCheckResult);
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + savePath, _str_DebugFilePath);
                                return "error|028|" +
                                       (bServerErrorMessageFlag ? "Not a downloadable path" : "");
                            }
                        }
                        #endregion
                    }
                }
                #region upload temp 폴더에 합치기 작업
                if (string.IsNullOrEmpty(isExistsNotAllowedFile))
                {
                    // Only an empty caller list reaches the else branch, since every non-empty
                    // list either returns early or fills both lists.
                    if (downloadFilePath.Count > 0)
                    {
                        string[] arrDownloadFilePath = new string[downloadFilePath.Count];
                        string[] arrDownloadFileName = new string[downloadFileName.Count];

                        for (int i = 0; i < downloadFilePath.Count; i++)
                        {
                            arrDownloadFilePath[i] = downloadFilePath[i];
                        }

                        for (int i = 0; i < downloadFileName.Count; i++)
                        {
                            arrDownloadFileName[i] = downloadFileName[i];
                        }

                        // Custom values are read only when there is something to zip.
                        string[] arrCustomValue = GetRequestValue(hContext, "customValue");
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity args = new UploadEventEntity();
                                args.Context = hContext;
                                args.DownloadFilePath = arrDownloadFilePath;
                                args.DownloadFileName = arrDownloadFileName;
                                args.DownloadCustomValue = arrCustomValue;
                                pOpenDownloadBeforeInitializeEventEx(args);

                                arrDownloadFilePath = args.DownloadFilePath;
                                arrDownloadFileName = args.DownloadFileName;

                                // Paths returned by the event replace entries of the caller's
                                // list. An array longer than the list throws and is answered as
                                // error 100.
                                for (int i = 0; i < arrDownloadFilePath.Length; i++)
                                {
                                    downloadFilePath[i] = arrDownloadFilePath[i];
                                }

                                for (int i = 0; i < arrDownloadFileName.Length; i++)
                                {
                                    downloadFileName[i] = arrDownloadFileName[i];
                                }

                                if (!string.IsNullOrEmpty(args.ZipFilePassword))
                                {
                                    zipFilePassword = args.ZipFilePassword;
                                }
                            }
                            catch (Exception e)
                            {
                                string massageString = "error|" +
                                                "100|" +
                                                (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.Message : "");

                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return massageString;
                            }
                        }

                        // A custom error set through the reference during the event stops the run
                        // before any archive is written.
                        if (pCustomError == null)
                        {
                            // No extra headers are available here, so any "http" path the event
                            // introduced is fetched without them.
                            CompressionFiles(fileOrgNameMerge, downloadFilePath, downloadFileName, null);

                            for (int i = 0; i < downloadFilePath.Count; i++)
                            {
                                downloadFilePath[i] = downloadFilePath[i] + "\f" + downloadFileName[i];
                            }

                            // The same list object the caller passed in, now holding "path\fname"
                            // strings.
                            return downloadFilePath;
                        }
                        else
                        {
                            string massageString = "error|" +
                                            pCustomError.ErrorCode + "|" +
                                            (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return massageString;
                        }
                    }
                    else
                    {
                        // Answer for an empty caller list.
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                            (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                        return "error|010|" +
                               (bServerErrorMessageFlag ? "Not found file on server" : "");
                    }
                }
                #endregion
            }
            else
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009Invalid parameter on server", _str_DebugFilePath);
                return "error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
            }
            return null;
        }

        /// <summary>
        /// Zips caller-supplied streams, pairing them by index with the request's name list. Only
        /// the extension allow and deny lists and the black-word list apply, both to display names;
        /// there is no path pattern or directory check. On success it returns the names prefixed
        /// with "\f".
        /// </summary>
        public object Run2(UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerDelegate pCompleteEvent, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, ref Dext5CustomError pCustomError, List<Stream> downloadList)
        {
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
            string fileOrgNameMerge = _entity_dextParam.zipFileName;

            CheckCaller("ieplugin");

            // No path pattern is built, because streams have no server path to test.
            String regStr = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                String[] arrAllowExtensionSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, j = arrAllowExtensionSpecialSymbol.Length; i < j; i++)
                {
                    regStr += arrAllowExtensionSpecialSymbol[i];
                }
            }
            regStr += "]";
            Regex lRegexFileExtensionFilter = new Regex(regStr);

            // As in the path overload, a zip name and a name count equal to the stream count are
            // required.
            if (!string.IsNullOrEmpty(fileOrgNameMerge))
            {
                // Without the name list the count check below answers invalid parameter.
                string[] fileOrgNameAry = _entity_dextParam.fileOrgNameAry ?? new string[0];

                if (!IsMobile())
                {
                    for (int i = 0; i < fileOrgNameAry.Length; i++)
                    {
                        fileOrgNameAry[i] = HttpUtility.UrlDecode(fileOrgNameAry[i], Encoding.UTF8);
                    }
                }

                // For example, two streams and two names pass, while two streams and three names
                // are answered with error 009.
                if (fileOrgNameAry.Length != downloadList.Count)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server - FileOrgName Count : " + fileOrgNameAry.Length + ", downloadList Count : " + downloadList.Count, _str_DebugFilePath);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" +
                         (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
                    return "error|009|" +
                         (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
                }

                // The caller's stream list is used directly and handed to CompressionFiles
                // unchanged.
                List<Stream> downloadStream = downloadList;
                List<string> downloadFileName = new List<string>();
                string isExistsNotAllowedFile = string.Empty;

                for (int idx = 0; idx < downloadStream.Count; idx++)
                {
                    // Always true inside the loop, since the loop runs only while the list has
                    // entries; every stream gets its display name.
                    if (downloadStream != null && downloadStream.Count > 0)
                    {
                        downloadFileName.Add(fileOrgNameAry[idx]);
                    }
                    else
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                            (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                        return "error|010|" +
                               (bServerErrorMessageFlag ? "Not found file on server" : "");
                    }

                    #region 디렉토리 화이트, 블랙 리스트 확인
                    // Extension rules are judged on the display name, which becomes the entry name
                    // in the zip.
                    if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, lRegexFileExtensionFilter, downloadFileName[idx]))
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + downloadFileName[idx], _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(
                            GetResultMessage(
                            "[FAIL]" + GetResponseString("error|012|"
                            + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                        );
                        return "error|012|" +
                               (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                    }
                    #endregion

                    #region 파일명 검증
                    if (!CheckBlackWord(fileBlackWordList, downloadFileName[idx]))
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + downloadFileName[idx], _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(
                            GetResultMessage(
                            "[FAIL]" + GetResponseString("error|018|"
                            + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain))
                        );
                        return "error|018|" +
                               (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                    }
                    #endregion
                }

                #region stream temp 폴더에 합치기 작업
                if (string.IsNullOrEmpty(isExistsNotAllowedFile))
                {
                    if (downloadStream != null && downloadStream.Count > 0)
                    {
                        // The event receives one empty path per stream so both arrays have the
                        // same length, but only the names and the password it returns are used.
                        string[] arrDownloadFilePath = new string[downloadStream.Count];
                        string[] arrDownloadFileName = new string[downloadFileName.Count];

                        for (int i = 0; i < downloadStream.Count; i++)
                        {
                            arrDownloadFilePath[i] = "";
                        }

                        for (int i = 0; i < downloadFileName.Count; i++)
                        {
                            arrDownloadFileName[i] = downloadFileName[i];
                        }

                        string[] arrCustomValue = GetRequestValue(hContext, "customValue");
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity args = new UploadEventEntity();
                                args.Context = hContext;
                                args.DownloadFilePath = arrDownloadFilePath;
                                args.DownloadFileName = arrDownloadFileName;
                                args.DownloadCustomValue = arrCustomValue;
                                pOpenDownloadBeforeInitializeEventEx(args);

                                // Returned names overwrite by index. An array longer than the
                                // stream list throws and is answered as error 100.
                                arrDownloadFileName = args.DownloadFileName;

                                for (int i = 0; i < arrDownloadFileName.Length; i++)
                                {
                                    downloadFileName[i] = arrDownloadFileName[i];
                                }

                                if (!string.IsNullOrEmpty(args.ZipFilePassword))
                                {
                                    zipFilePassword = args.ZipFilePassword;
                                }
                            }
                            catch (Exception e)
                            {
                                string massageString = "error|" +
                                                "100|" +
                                                (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.Message : "");

                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return massageString;
                            }
                        }

                        if (pCustomError == null)
                        {
                            // The return value is the archive path and is not used here.
                            CompressionFiles(fileOrgNameMerge, downloadStream, downloadFileName);

                            for (int i = 0; i < downloadStream.Count; i++)
                            {
                                // An empty path before the "\f" gives the same "path\fname" shape
                                // as the path-based results.
                                downloadFileName[i] = "\f" + downloadFileName[i];
                            }

                            return downloadFileName;
                        }
                        else
                        {
                            string massageString = "error|" +
                                            pCustomError.ErrorCode + "|" +
                                            (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString(massageString, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return massageString;
                        }
                    }
                    else
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|010|" +
                            (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                        return "error|010|" +
                               (bServerErrorMessageFlag ? "Not found file on server" : "");
                    }
                }
                #endregion
            }
            else
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Invalid parameter on server", _str_DebugFilePath);
                return "error|009|" +
                     (bServerErrorMessageFlag ? "Invalid parameter on server" : "");
            }
            return null;
        }

        /// <summary>
        /// Writes the archive for disk paths and URLs into tempPath and returns its full path. It
        /// mutates both lists: duplicate names are rewritten in lFileOrgName, and URLs fetched to
        /// local files are replaced by those local paths in lPhysicalPath.
        /// </summary>
        protected string CompressionFiles(string zipFileUniqueName, List<string> lPhysicalPath, List<string> lFileOrgName, Hashtable hmAddHttpHeader)
        {
            string fileUniqueName = zipFileUniqueName;
            string fileFullPathMerge = string.Empty;

            // Tries the requested name first and then fresh keys from GenerateUniqueKey until a
            // name is free. For example, if "docs.zip" exists, the archive is written as
            // "<key>.zip".
            while (true)
            {
                fileFullPathMerge = tempPath + m_PathChar + fileUniqueName + ".zip";
                if (!File.Exists(fileFullPathMerge))
                {
                    break;
                }
                else
                {
                    fileUniqueName = GenerateUniqueKey();
                }
            }

            // The lists must be index-aligned. Every path needs a name at the same index, and the
            // entry loop below walks lPhysicalPath.
            int intFileOrgCount = lFileOrgName.Count;

            // The rule for renaming duplicates. Empty means a unique-key prefix; "i" means " (n)";
            // a rule containing "i" uses that "i" as a counter slot; any other rule text is
            // appended repeatedly.
            string policy = _entity_dextParam.fileNameRuleEx;

            // Walking from last to first renames later duplicates while the first occurrence keeps
            // its name. With rule "i", ["a","a","a"] becomes ["a","a (2)","a (1)"], because index
            // 2 is renamed first and index 1 must then avoid "a (1)".
            for (int i = intFileOrgCount - 1; i >= 0; i--)
            {
                string policyAddString = "";
                // A fresh copy of all names with the current one removed, so a name never collides
                // with itself. Later entries in the copy already carry their new names.
                List<string> tempList = lFileOrgName.GetRange(0, intFileOrgCount);
                tempList.RemoveAt(i);
                string tempStr = lFileOrgName[i];

                if (tempList.IndexOf(tempStr) > -1)
                {
                    // With no rule, the duplicate gets a unique key and an underscore in front,
                    // for example "<key>_a.txt".
                    if (string.IsNullOrEmpty(policy))
                    {
                        lFileOrgName[i] = GenerateUniqueKey() + "_" + tempStr;
                    }
                    else
                    {
                        // The extension is split at the last dot, so "report.tar.gz" keeps ".gz"
                        // and numbering goes before it, giving "report.tar (1).gz". A name without
                        // a dot is numbered at its end.
                        int dotPos = tempStr.LastIndexOf(".");
                        string pureFileName = tempStr;
                        string extensionString = string.Empty;
                        if (dotPos > -1)
                        {
                            pureFileName = tempStr.Substring(0, dotPos);
                            extensionString = tempStr.Substring(dotPos);
                        }

                        // Counts up until the candidate is free: with "a.txt" and "a (1).txt"
                        // already taken, the result is "a (2).txt".
                        if (policy.Equals("i"))
                        {
                            int cnt = 0;
                            while (tempList.IndexOf(tempStr) > -1)
                            {
                                cnt++;
                                policyAddString = " (" + cnt + ")";
                                tempStr = pureFileName + policyAddString + extensionString;
                            }
                            lFileOrgName[i] = tempStr;
                        }
                        else
                        {
                            // Each "i" in the rule is replaced by the counter. The rule "_i" turns
                            // a duplicate "a.txt" into "a_1.txt", or "a_2.txt" when that is taken.
                            // The continue skips the appending branch below.
                            if (policy.IndexOf("i") > -1)
                            {
                                int cnt = 0;
                                string cntString = string.Empty;
                                while (tempList.IndexOf(tempStr) > -1)
                                {
                                    cnt++;
                                    cntString = policy.Replace("i", cnt.ToString());
                                    tempStr = pureFileName + cntString + extensionString;
                                }
                                lFileOrgName[i] = tempStr;
                                continue;
                            }

                            // A rule without "i" is appended again and again until the name is
                            // free. The rule "_" gives "a_.txt", then "a__.txt".
                            while (tempList.IndexOf(tempStr) > -1)
                            {
                                policyAddString += policy;
                                tempStr = pureFileName + policyAddString + extensionString;
                            }

                            lFileOrgName[i] = tempStr;
                        }
                    }
                }
            }

            // Disposing the ZipFile after Save releases its resources. Entries added from streams
            // are read during Save, so they must stay readable until then.
            using (ZipFile zip = new ZipFile())
            {
                // The alternate encoding is applied only to entry names and comments that need it;
                // other names keep the default encoding.
                zip.AlternateEncodingUsage = ZipOption.AsNecessary;
                zip.AlternateEncoding = System.Text.Encoding.GetEncoding(949);
                // The default is to store without compression; only the high-ratio setting
                // switches to BestCompression.
                Ionic.Zlib.CompressionLevel setCompressionLevel = Ionic.Zlib.CompressionLevel.None;
                if (useHighCompressionRatio)
                    setCompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zip.CompressionLevel = setCompressionLevel;
                // Zip64 follows the inherited setting, which governs archives with large or many
                // entries.
                zip.UseZip64WhenSaving = _enableZip64;

                // An empty password leaves the archive unencrypted; otherwise every entry added
                // afterwards uses AES-256 with this password.
                if (!string.IsNullOrEmpty(zipFilePassword))
                {
                    zip.Password = zipFilePassword;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                // Entries are added in list order, and each gets the (possibly renamed) display
                // name at the same index.
                for (int i = 0; i < lPhysicalPath.Count; i++)
                {
                    // An empty path is the placeholder for a file that could not be found.
                    if (lPhysicalPath[i] != "")
                    {
                        // A path that still starts with "http" is an external file, fetched either
                        // as a stream or as a downloaded local file.
                        if (lPhysicalPath[i].ToLower().StartsWith("http"))
                        {
                            // Direct mode reads the URL into a stream. The shared flag is cleared
                            // around the fetch and set back afterwards, so GetOutsideUrlFileStream
                            // runs with it off.
                            if (_b_externalWebFileDirectDownload)
                            {
                                //DirectDownload 임시 처리
                                _b_externalWebFileDirectDownload = false;

                                // Fetched with the same headers and cookie setting as the earlier
                                // existence check.
                                Stream tempData = GetOutsideUrlFileStream(lPhysicalPath[i], hmAddHttpHeader, bExternalFileBasicCookieSetting);
                                zip.AddEntry(lFileOrgName[i], tempData).FileName = lFileOrgName[i];

                                _b_externalWebFileDirectDownload = true;
                            }
                            else
                            {
                                // The URL is downloaded into a local file, and the list slot is
                                // overwritten with that file's path, so the caller's result pairs
                                // the display name with the local copy rather than the URL.
                                lPhysicalPath[i] = DownloadOutsideUrlFile(lPhysicalPath[i], lFileOrgName[i], "attachment", false, "", hmAddHttpHeader, bExternalFileBasicCookieSetting, physicalPath, virtualPath);
                                // The empty directory argument places the file at the archive root
                                // before its entry is renamed to the display name.
                                zip.AddFile(lPhysicalPath[i], "").FileName = lFileOrgName[i];
                            }
                        }
                        else
                        {
                            // A local file is stored at the archive root under its display name,
                            // whatever its name on disk.
                            zip.AddFile(lPhysicalPath[i], "").FileName = lFileOrgName[i];
                        }
                    }
                    else
                    {
                        // A zero-length entry keeps the missing file visible in the archive.
                        // "a.txt" appears as "a.txt (Deleted)".
                        Stream stream = new MemoryStream(new byte[] { });
                        stream.SetLength(0);
                        zip.AddEntry(lFileOrgName[i] + " (Deleted)", stream).FileName = lFileOrgName[i] + " (Deleted)";
                    }
                }

                // The archive comment is set before Save so that it is written into the file.
                zip.Comment = "This zip was created from DEXT5 Upload.";
                zip.Save(fileFullPathMerge);
            }
            // The full path of the saved archive, chosen by the name loop above.
            return fileFullPathMerge;
        }

        /// <summary>
        /// Stream counterpart of the path version: the same free-name search and duplicate
        /// renaming, with each stream added as an entry under its display name. Here no URL,
        /// missing-file or header handling takes place.
        /// </summary>
        protected string CompressionFiles(string zipFileUniqueName, List<Stream> lStream, List<string> lFileOrgName)
        {
            string fileUniqueName = zipFileUniqueName;
            string fileFullPathMerge = string.Empty;

            // Same free-name search as the path version: the requested name first, then generated
            // keys.
            while (true)
            {
                fileFullPathMerge = tempPath + m_PathChar + fileUniqueName + ".zip";
                if (!File.Exists(fileFullPathMerge))
                {
                    break;
                }
                else
                {
                    fileUniqueName = GenerateUniqueKey();
                }
            }

            int intFileOrgCount = lFileOrgName.Count;

            string policy = _entity_dextParam.fileNameRuleEx;

            // Identical renaming pass. Names are rewritten in place in the caller's list, which
            // Run2 then returns with "\f" prefixes.
            for (int i = intFileOrgCount - 1; i >= 0; i--)
            {
                string policyAddString = "";
                List<string> tempList = lFileOrgName.GetRange(0, intFileOrgCount);
                tempList.RemoveAt(i);
                string tempStr = lFileOrgName[i];

                if (tempList.IndexOf(tempStr) > -1)
                {
                    if (string.IsNullOrEmpty(policy))
                    {
                        lFileOrgName[i] = GenerateUniqueKey() + "_" + tempStr;
                    }
                    else
                    {
                        int dotPos = tempStr.LastIndexOf(".");
                        string pureFileName = tempStr;
                        string extensionString = string.Empty;
                        if (dotPos > -1)
                        {
                            pureFileName = tempStr.Substring(0, dotPos);
                            extensionString = tempStr.Substring(dotPos);
                        }

                        if (policy.Equals("i"))
                        {
                            int cnt = 0;
                            while (tempList.IndexOf(tempStr) > -1)
                            {
                                cnt++;
                                policyAddString = " (" + cnt + ")";
                                tempStr = pureFileName + policyAddString + extensionString;
                            }
                            lFileOrgName[i] = tempStr;
                        }
                        else
                        {
                            if (policy.IndexOf("i") > -1)
                            {
                                int cnt = 0;
                                string cntString = string.Empty;
                                while (tempList.IndexOf(tempStr) > -1)
                                {
                                    cnt++;
                                    cntString = policy.Replace("i", cnt.ToString());
                                    tempStr = pureFileName + cntString + extensionString;
                                }
                                lFileOrgName[i] = tempStr;
                                continue;
                            }

                            while (tempList.IndexOf(tempStr) > -1)
                            {
                                policyAddString += policy;
                                tempStr = pureFileName + policyAddString + extensionString;
                            }

                            lFileOrgName[i] = tempStr;
                        }
                    }
                }
            }

            // Same archive settings as the path version: alternate name encoding, stored or best
            // compression, the Zip64 setting and optional AES-256.
            using (ZipFile zip = new ZipFile())
            {
                zip.AlternateEncodingUsage = ZipOption.AsNecessary;
                zip.AlternateEncoding = System.Text.Encoding.GetEncoding(949);
                Ionic.Zlib.CompressionLevel setCompressionLevel = Ionic.Zlib.CompressionLevel.None;
                if (useHighCompressionRatio)
                    setCompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zip.CompressionLevel = setCompressionLevel;
                zip.UseZip64WhenSaving = _enableZip64;

                if (!string.IsNullOrEmpty(zipFilePassword))
                {
                    zip.Password = zipFilePassword;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                // Each stream is added at the index of its name. The name list must be at least as
                // long as the stream list, which the callers keep by adding one name per stream.
                for (int i = 0; i < lStream.Count; i++)
                {
                    zip.AddEntry(lFileOrgName[i], lStream[i]).FileName = lFileOrgName[i];
                }

                zip.Comment = "This zip was created from DEXT5 Upload.";
                zip.Save(fileFullPathMerge);
            }
            // The caller ignores the returned path and reports the renamed display names instead.
            return fileFullPathMerge;
        }
    }
}
