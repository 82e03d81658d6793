/*
 * Serves custom downloads in which the host supplies either server file paths or already-open
 * streams, instead of paths taken from the request. Run resolves the temp path and then dispatches
 * on the work type to a form flow or a plugin flow. Both flows check each entry against the
 * extension white and black lists and the blocked words; path entries also go through existence,
 * forbidden-token and allowed-directory checks. An optional before-download handler may then
 * rename or repoint entries, and a single source is sent directly while several are zipped and the
 * archive is sent. The form flow also records a per-request status keyed by the request GUID,
 * while the plugin flow writes plain [FAIL] responses and keeps no status. On success both return
 * a list of path, form-feed, name strings; on rejection they write the error to the response and
 * return an error|code|message string.
 */
#region using

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Security;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Process.Html4.Entity;
#endregion

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// 파일 멀티 다운로드 처리 (사용자 지정으로 변경 요청)
    /// </summary>
    public class CustomDownload : Download
    {
        #region [CLASS 변수 선언부]

        /// <summary>
        /// Set by every constructor and compared in Run against the two exact strings
        /// ProcessCustomDownload and ProcessCustomDownloadPlugin. Any other value, including the
        /// empty default, makes Run return null without running either flow.
        /// </summary>
        private string workType = string.Empty;

        /// <summary>
        /// Server file paths to send. Only the two constructors taking List&lt;string&gt; set it,
        /// and they leave sDownloadList null, so at most one of the two lists is filled per
        /// instance.
        /// </summary>
        private List<string> strDownloadList;
        /// <summary>
        /// Open streams to send, set only by the List&lt;Stream&gt; constructors. When this is
        /// non-null both flows take the stream branch, which checks only display names and skips
        /// the existence, forbidden-token and allowed-directory checks applied to paths.
        /// </summary>
        private List<Stream> sDownloadList;

        #endregion

        #region [생성자]

        /// <summary>
        /// Path-list overload without a file-type policy: the base receives no white list, black
        /// list or blocked-word list, and null in the slot after the cookie setting.
        /// </summary>
        public CustomDownload
            (HttpContext context, 
             string pTempPath, 
             string pZipFileName, 
             string pWorkType , 
             List<string> pDownloadList ,
             bool    bServerErrorMessageFlag, 
             string  strResponseStringMode , 
             bool    pExternalFileBasicCookieSetting, 
             string pPhysicalPath, 
             string pVirtualPath)
            : base(context, pTempPath, pZipFileName , bServerErrorMessageFlag , strResponseStringMode, pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath)
        {
            // The work type is fixed here; Run reads it once per call to pick the flow.
            this.workType = pWorkType;
            this.strDownloadList = pDownloadList;
        }

        /// <summary>
        /// Stream-list counterpart of the short overload; the base arguments are identical and only
        /// the list type differs.
        /// </summary>
        public CustomDownload
            (HttpContext context,
                string pTempPath,
                string pZipFileName,
                string pWorkType,
                List<Stream> pDownloadList,
                bool bServerErrorMessageFlag,
                string strResponseStringMode, 
                bool pExternalFileBasicCookieSetting, 
                string pPhysicalPath, 
                string pVirtualPath) 
            : base(context, pTempPath, pZipFileName , bServerErrorMessageFlag , strResponseStringMode, pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath)
        {
            // Only sDownloadList is assigned, so strDownloadList stays null and the stream branch
            // is always the one taken.
            this.workType = pWorkType;
            this.sDownloadList = pDownloadList;
        }

        /// <summary>
        /// Path-list overload with the full validation policy. The base receives an empty string
        /// between the blocked-word list and the special-symbol setting, plus the allowed download
        /// directories that the path branch checks.
        /// </summary>
        public CustomDownload
            (HttpContext context, 
             string pTempPath, 
             string pZipFileName , 
             string pWorkType , 
             List<string> pDownloadList ,
             string pFileWhiteList ,
             string pFileBlackList ,
             string[] pFileBlackWordList ,
             string pAllowExtensionSpecialSymbol,
             string pDownloadStatusSave,
             bool bServerErrorMessageFlag ,
             string[] pAllowDownloadDirectoryPath,
             string strResponseStringMode,
             bool pExternalFileBasicCookieSetting,
             string pPhysicalPath, 
             string pVirtualPath)
            : base(context, pTempPath, pZipFileName , pFileWhiteList, pFileBlackList, pFileBlackWordList, "" , pAllowExtensionSpecialSymbol , pDownloadStatusSave , bServerErrorMessageFlag , pAllowDownloadDirectoryPath , strResponseStringMode , pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath)
        {
            this.workType = pWorkType;
            this.strDownloadList = pDownloadList;
            // Stored again after the base call, so downloadStatusSave holds this value when the
            // flows below choose between application state and the status file.
            this.downloadStatusSave = pDownloadStatusSave;
        }

        /// <summary>
        /// Stream-list overload with the full policy; the allowed-directory list it passes is never
        /// consulted for streams, because that check runs only in the path branches.
        /// </summary>
        public CustomDownload
            (HttpContext context, 
             string pTempPath, 
             string pZipFileName , 
             string pWorkType , 
             List<Stream> pDownloadList ,
             string pFileWhiteList ,
             string pFileBlackList ,
             string[] pFileBlackWordList ,
             string pAllowExtensionSpecialSymbol,
             string pDownloadStatusSave,
             bool bServerErrorMessageFlag ,
             string[] pAllowDownloadDirectoryPath,
             string strResponseStringMode,
             bool pExternalFileBasicCookieSetting,
             string pPhysicalPath, 
             string pVirtualPath)
            : base(context, pTempPath, pZipFileName , pFileWhiteList, pFileBlackList, pFileBlackWordList, "" , pAllowExtensionSpecialSymbol , pDownloadStatusSave , bServerErrorMessageFlag , pAllowDownloadDirectoryPath , strResponseStringMode , pExternalFileBasicCookieSetting, null, pPhysicalPath, pVirtualPath)
        {
            this.workType = pWorkType;
            this.sDownloadList = pDownloadList;
            // Same reassignment as in the path overload, so the status target is this argument for
            // stream downloads too.
            this.downloadStatusSave = pDownloadStatusSave;
        }

        #endregion

        #region [Run]

        /// <summary>
        /// 실행
        /// </summary>
        /// <returns>[성공시 : 다운로드 경로 목록 / 실패시 : error|...|Message]</returns>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
                                 UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                  UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                                     UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                                     UploadHandlerDelegate pCompleteEvent,
                                     UploadHandlerDelegateEx pCompleteEventEx,
                                     OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                                     OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                                     ref Dext5CustomError pCustomError)
        {            //상대경로를 절대경로로 변경
            // The resolved value replaces tempPath before dispatch, so whichever flow runs sees
            // the resolved path and not the one passed to the constructor.
            this.tempPath = GetTempPath(this.tempPath, this.physicalPath, this.virtualPath);

            // The comparison is exact and case-sensitive. Of the delegates Run receives, only the
            // open-download before-initialize handler and pCustomError are forwarded, so the
            // upload-related delegates have no effect in this class.
            if(this.workType == "ProcessCustomDownload")
            {
                return ProcessCustomDownload(pOpenDownloadBeforeInitializeEventEx, ref pCustomError);
            }
            else if(this.workType == "ProcessCustomDownloadPlugin")
            {
                // The plugin flow differs mainly in its response format and in keeping no download
                // status.
                return ProcessCustomDownloadPlugin(pOpenDownloadBeforeInitializeEventEx, ref pCustomError);
            }

            // An unknown work type returns null with nothing written to the response.
            return null;

        }
        #endregion

        #region [ProcessCustomDownload (업로드폼 다운로드)]
        /// <summary>
        /// 업로드폼 파일 다운로드
        /// </summary>
        /// <returns></returns>
        public object ProcessCustomDownload(OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx
                                                          , ref Dext5CustomError pCustomError)
        {
            //Zip파일명 설정시 다운로드 하여야 할 파일들의 압축 수행
            if (!string.IsNullOrEmpty(this._entity_dextParam.zipFileName))
            {
                // When the request parameters carry a zip name the whole request goes to
                // ZipFileDownload, so none of the per-file checks or status writes below run and
                // the caller gets null.
                ZipFileDownload();
                return null;
            }

            string r_str = string.Empty;
            // Request GUID used as the status key. When it is empty, no status is written anywhere
            // in this method, though responses and return values are unaffected.
            string key = this._entity_dextParam.GUID;
            // Status writes below happen only when this is empty or anything other than "0". A
            // value of "0" turns them off, while "1" or a missing value keeps them on.
            string downloadSizeCheck = this._entity_dextParam.downloadSizeCheck;
            // For the ieplugin caller every status write in this method is skipped; the logging,
            // the response text and the return value stay the same.
            bool bIeplugin = CheckCaller("ieplugin");
            // Three literal alternatives handed to CheckFilePath, where a true result rejects the
            // path with error 031. When the semicolon setting is on, the leading ";|" is removed,
            // leaving "%00|%zz", so paths containing semicolons pass this check.
            string etcChkPathCheck = ";|%00|%zz";
            if (this._b_useFilePathSemicolon)
            {
                etcChkPathCheck = etcChkPathCheck.Replace(";|", "");
            }
            Regex pathcheeck = new Regex(etcChkPathCheck);
            // Builds a negated character class of characters not allowed in an extension, for
            // CheckFileExtensionEx. With allowExtensionSpecialSymbol "_,-" the split gives "_" and
            // "-", and the class becomes "[^0-9a-zA-Z_-]". Symbols are inserted as given, so a
            // character with meaning inside a class keeps that meaning.
            string regularExtension = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(this.allowExtensionSpecialSymbol))
            {
                string[] symbols = allowExtensionSpecialSymbol.Split(new Char[] { ',' });
                int   symbolLength = symbols.Length;
                for (int index = 0; index < symbolLength; index++)
                {		
                    regularExtension += symbols[index];
                }
            }
            regularExtension += "]";            //사용자가 다운로드시 추가로 넣은 특수문자를 허용하고 나머지는 제외
            Regex blackRegex = new Regex(regularExtension);
            string strPath = "";
            // Entry needs a stream list, even an empty one, or a path list with at least one
            // entry. Anything else falls to the final else and is rejected with error 009.
            if (sDownloadList != null || (strDownloadList != null && strDownloadList.Count > 0))
            {
                // Display names are indexed in step with the download list: entry i takes name i.
                // The array therefore needs at least as many entries as the list, or the indexing
                // in the loops below throws.
                string[] fileOrgNameAry = this._entity_dextParam.fileOrgNameAry;

                
                // When a command is set, or no name array arrived, a missing array becomes a
                // one-element array holding fileOrgName. A present array is kept even when a
                // command is set, unlike the plugin flow, which replaces it for openRequest.
                if (!string.IsNullOrEmpty(this._entity_dextParam.dext5CMD) || fileOrgNameAry == null)
                {
                    if (fileOrgNameAry == null)
                    {
                        fileOrgNameAry = new string[1];
                        fileOrgNameAry[0] = this._entity_dextParam.fileOrgName;
                    }
                }
                //DB에서 사용하기 위해 FilePath는 String, Stream 동시에 할당하자

                List<string> ReturnDownList = new List<string>();
                // Exactly one of ReturnDownList and ReturnDownStreamList is filled. fileNameList
                // and folderPathList grow with it, one entry per accepted file, so index i names
                // the same file in all of them. folderPathList starts as placeholders and becomes
                // the return value.
                List<Stream> ReturnDownStreamList = new List<Stream>();
                List<string> fileNameList = new List<string>();
                List<string> folderPathList = new List<string>();

                // Names are URL-decoded as UTF-8 only in normal mode; for example, "a%20b.txt"
                // becomes "a b.txt". Other modes use the names exactly as received.
                if (this._entity_dextParam.mode == "normal")
                {
                    for (int index = 0; index < fileOrgNameAry.Length; index++)
                    {
                        fileOrgNameAry[index] = HttpUtility.UrlDecode(fileOrgNameAry[index], System.Text.Encoding.UTF8);
                    }
                }

                // Streams have no server path, so only the display name is checked: extension
                // policy first, then blocked words. Each entry is appended before its checks run,
                // and the first failing entry ends the whole request.
                if (sDownloadList != null)
                {
                    for (int int_file_idx = 0; int_file_idx < sDownloadList.Count; int_file_idx++)
                    {
                        ReturnDownStreamList.Add(sDownloadList[int_file_idx]);
                        fileNameList.Add( fileOrgNameAry[int_file_idx]);
                        folderPathList.Add("");
                        //확장자 체크
                        //file_white_list, file_black_list 동시에 적용하기에는 어쩔 수 없이 두 개 모두 체크하자!
                        if (!base.CheckFileExtensionEx(this.fileWhiteList, this.fileBlackList, blackRegex, fileNameList[int_file_idx]))
                        {
                            // Failure status F| is recorded only for non-ieplugin callers, with
                            // status checks enabled and a non-empty key. The value "session"
                            // writes to HttpContext.Application, which is shared across all
                            // sessions, "file" writes through DownloadStatusInfoReadWrite, and any
                            // other value writes nothing. Every rejection below repeats this
                            // block.
                            if (!bIeplugin)
                            {
                                if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                {
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        if (this.downloadStatusSave == "session")
                                        {
                                            hContext.Application[key] = "F|";

                                        }
                                        else if (this.downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                        }
                                    }
                                }
                            }
                            // The log always includes the offending name. The client sees the
                            // message text only when bServerErrorMessageFlag is set; otherwise it
                            // sees just error|012|. Clear drops any buffered output first, so the
                            // wrapped [FAIL] text is the whole body.
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + fileNameList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                            // The return value is the same code and message as the response,
                            // without the [FAIL] prefix or the GetResultMessage wrapping.
                            return "error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : "");
                        }
                        // Blocked words are checked on the display name after the extension
                        // passes, with the same status, log and response pattern under code 018.
                        if (!base.CheckBlackWord(this.fileBlackWordList, fileNameList[int_file_idx]))
                        {
                            if (!bIeplugin)
                            {
                                if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                {
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        if (this.downloadStatusSave == "session")
                                        {
                                            hContext.Application[key] = "F|";

                                        }
                                        else if (this.downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                        }
                                    }
                                }
                            }
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + fileNameList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                            return "error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                        }
                    }
                }
                else if (strDownloadList != null)
                {
                    // Each path must exist on disk. The first missing path fails the whole request
                    // with error 010, and no later entry is examined.
                    for (int int_file_idx = 0; int_file_idx < strDownloadList.Count; int_file_idx++)
                    {
                        //폴더패스 및 파일명 얻기
                        strPath = "";
                        if (File.Exists(strDownloadList[int_file_idx]))
                        {
                            // The name shown to the client comes from fileOrgNameAry, not from the
                            // path. The path's own file name is used only for the blocked-word
                            // check further down.
                            ReturnDownList.Add(strDownloadList[int_file_idx]);
                            fileNameList.Add(fileOrgNameAry[int_file_idx]);
                            folderPathList.Add("");
                            strPath = strDownloadList[int_file_idx];
                        }
                        else
                        {
                            if (!bIeplugin)
                            {
                                if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                {
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        if (this.downloadStatusSave == "session")
                                        {
                                            hContext.Application[key] = "F|";

                                        }
                                        else if (this.downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                        }
                                    }
                                }
                            }
                            // The log records the full server path, while the response carries at
                            // most the generic message.
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - DownloadFilePath : " + strDownloadList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                            return "error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : "");

                        }
                        //경로 체크
                        if (strPath != "")
                        {
                            //파일 패스 체크 (널바이트 공격 체크)
                            if (CheckFilePath(pathcheeck, strPath))
                            {
                                // A true result from CheckFilePath means one of the forbidden
                                // tokens matched. The status, log and response follow the usual
                                // pattern under code 031.
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                    {
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            if (this.downloadStatusSave == "session")
                                            {
                                                hContext.Application[key] = "F|";

                                            }
                                            else if (this.downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + strPath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|031|" + (this.bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                                return "error|031|" + (this.bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");

                            }
                            //확장자 체크
                            //file_white_list, file_black_list 동시에 적용하기에는 어쩔수없이 두개 모두 체크하자!
                            if (!base.CheckFileExtensionEx(this.fileWhiteList, this.fileBlackList, blackRegex, strPath))
                            {
                                // Unlike the stream branch, the extension is checked on the full
                                // server path here, not on the display name, so a renamed display
                                // name does not change the outcome.
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                    {
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            if (this.downloadStatusSave == "session")
                                            {
                                                hContext.Application[key] = "F|";

                                            }
                                            else if (this.downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + strPath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                                return "error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }
                            // Only the final path segment is tested against the blocked words;
                            // "D:\files\report.txt", for example, is tested as "report.txt".
                            string getFileName = System.IO.Path.GetFileName(strPath);

                            if (!base.CheckBlackWord(this.fileBlackWordList, getFileName))
                            {
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                    {
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            if (this.downloadStatusSave == "session")
                                            {
                                                hContext.Application[key] = "F|";

                                            }
                                            else if (this.downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + getFileName, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                                return "error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                            //체크옵션에 따른 다운로드할수있는 경로 체크
                            if (this.allowDownloadDirectoryPath != null)
                            {
                                // Runs only when allowed directories are configured.
                                // AllowDirectoryPathCheck returns an empty string for an
                                // acceptable path; otherwise its already formatted text is written
                                // to the response as it is, while the return value uses code 028.
                                string errorMessage = Base.AllowDirectoryPathCheck(allowDownloadDirectoryPath , strPath , this._entity_dextParam.crossDomain , bServerErrorMessageFlag , "D" , true , this.strResponseStringMode);
                                if (errorMessage != "")
                                {
                                    if (!bIeplugin)
                                    {
                                        if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                        {
                                            if (!string.IsNullOrEmpty(key))
                                            {
                                                if (this.downloadStatusSave == "session")
                                                {
                                                    hContext.Application[key] = "F|";

                                                }
                                                else if (this.downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + strPath, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(errorMessage);
                                    return "error|028|" + (this.bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                }
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(r_str))
                {
                    // Sending proceeds only when at least one source was accepted. An empty stream
                    // list reaches the else below and returns null with no response written.
                    if ((ReturnDownStreamList != null && ReturnDownStreamList.Count > 0) || (ReturnDownList != null && ReturnDownList.Count > 0))
                    {
                        // Just before sending, the status becomes R|, under the same caller,
                        // size-check and key conditions as the F| writes.
                        if (!bIeplugin)
                        {
                            if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                            {
                                if (!string.IsNullOrEmpty(key))
                                {
                                    if (this.downloadStatusSave == "session")
                                    {
                                        hContext.Application[key] = "R|";

                                    }
                                    else if (this.downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("W", key, "R|", this.physicalPath, this.virtualPath);

                                    }
                                }
                            }
                        }
                        bool resumeMode = false;
                        // resumeMode "1" asks SendFileToClient for a resumable (ranged) send;
                        // any other value, or none, leaves it off.
                        if (!String.IsNullOrEmpty(this._entity_dextParam.resumeMode) && this._entity_dextParam.resumeMode == "1")
                        {
                            resumeMode = true;
                        }
                        // The command openRequest asks the browser to display the file inline;
                        // every other command, including none, gets an attachment.
                        string dext5cmd = this._entity_dextParam.dext5CMD;
                        string contentDisposition = "";
                        if (dext5cmd == "openRequest")
                        {
                            contentDisposition = "inline";
                        } else
                        {
                            contentDisposition = "attachment";
                        }
                        // Arrays for the handler are sized to whichever source list is filled.
                        // Streams contribute empty path strings and path sources their real paths;
                        // for example, two streams give paths ["",""] along with their two display
                        // names.
                        string[] returnDownFilePath = new string[ReturnDownList.Count];
                        if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                        {
                            returnDownFilePath = new string[ReturnDownStreamList.Count];
                        }
                        // The loops below fill the arrays by index, relying on fileNameList,
                        // folderPathList and the filled source list having the same length.
                        string[] returnDownFileName = new string[fileNameList.Count];
                        for (int file_idx = 0; file_idx < folderPathList.Count; file_idx++)
                        {
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                            {
                                returnDownFilePath[file_idx] = "";
                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 0)
                            {
                                returnDownFilePath[file_idx] = ReturnDownList[file_idx];
                            }
                        }

                        for (int file_idx = 0; file_idx < fileNameList.Count; file_idx++)
                        {
                            returnDownFileName[file_idx] = fileNameList[file_idx];
                        }
                        // The customValue request values are handed to the handler unchanged.
                        string[] customValue = GetRequestValue(hContext, "customValue");
                        bool useDownloadServerFileName = false;
                        // The optional handler receives the context, the paths, the names and the
                        // custom values. Rewritten names are always copied back, but rewritten
                        // paths are copied back only for path sources, so path changes are ignored
                        // for streams.
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity pUploadEventEntity = new UploadEventEntity();

                                pUploadEventEntity.Context = hContext;
                                pUploadEventEntity.DownloadFilePath = returnDownFilePath;
                                pUploadEventEntity.DownloadFileName = returnDownFileName;
                                pUploadEventEntity.DownloadCustomValue = customValue;

                                pOpenDownloadBeforeInitializeEventEx(pUploadEventEntity);
                                if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    returnDownFilePath = pUploadEventEntity.DownloadFilePath;
                                }
                                returnDownFileName = pUploadEventEntity.DownloadFileName;
                                if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    // Values are copied back by the length of the returned arrays.
                                    // A returned array longer than the list throws inside this try
                                    // and is reported as error 100.
                                    for (int file_idx = 0; file_idx < returnDownFilePath.Length; file_idx++)
                                    {
                                        ReturnDownList[file_idx] = returnDownFilePath[file_idx];
                                    }
                                }
                                for (int file_idx = 0; file_idx < returnDownFileName.Length; file_idx++)
                                {
                                    fileNameList[file_idx] = returnDownFileName[file_idx];
                                }

                                // Read only after the handler returns successfully, and used only
                                // for single-file sends, never for zip archives.
                                useDownloadServerFileName = pUploadEventEntity.UseDownloadServerFileName; 
                            }
                            catch (Exception ex)
                            {
                                // For openRequest the raw error|100| text is written, with no
                                // status write and no [FAIL] wrapper. Every other command records
                                // F| and gets the wrapped form below.
                                if(dext5cmd == "openRequest")
                                {
                                    string message = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.Message : "");
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.ToString(), this._str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(message);
                                    return message;
                                }
                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                    {
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            if (this.downloadStatusSave == "session")
                                            {
                                                hContext.Application[key] = "F|";

                                            }
                                            else if (this.downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                            }
                                        }
                                    }
                                }
                                string message1 = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.ToString(), this._str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(message1, this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                                return message1;
                            }
                        }
                        // A non-null pCustomError passed in by the caller turns the request into
                        // an error even after the handler has run, using its ErrorCode and, when
                        // the flag allows, its ErrorMessage.
                        if (pCustomError == null)
                        {
                            // 멀티 다운로드는 Zip파일 다운로드로 변경
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 1)
                            {
                                string zipFilePath = CompressionFiles(ReturnDownStreamList, fileNameList);
                                if (string.IsNullOrEmpty(this.zipFileName))
                                {
                                    this.zipFileName = System.IO.Path.GetFileName(zipFilePath);
                                }
                                // Zip sends honour resume mode but always pass false for the
                                // server-file-name choice.
                                base.SendFileToClient(contentDisposition, zipFilePath, this.zipFileName, this.zipFileName, resumeMode, false , null , this.downloadStatusSave);

                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 1)
                            {
                                string zipFilePath = CompressionFiles(ReturnDownList, fileNameList);
                                if (string.IsNullOrEmpty(this.zipFileName))
                                {
                                    this.zipFileName = System.IO.Path.GetFileName(zipFilePath);
                                }
                                base.SendFileToClient(contentDisposition, zipFilePath, this.zipFileName, this.zipFileName, resumeMode, false , null , this.downloadStatusSave);

                            }
                            else
                            {
                                // Exactly one source: the header name comes from GetHeaderFileName
                                // on the first display name, and either the stream or the path is
                                // sent, depending on which list was filled.
                                string attachedFileName = GetHeaderFileName(fileNameList[0]);
                                if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                                {
                                    base.SendFileToClient(contentDisposition, null, fileNameList[0], attachedFileName, resumeMode, useDownloadServerFileName, ReturnDownStreamList[0], this.downloadStatusSave);
                                }
                                else if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    base.SendFileToClient(contentDisposition, ReturnDownList[0], fileNameList[0], attachedFileName, resumeMode, useDownloadServerFileName , null , this.downloadStatusSave);
                                }
                            }

                            // When a viewer GUID is present, an UploadStatus with message "ok" is
                            // added to application state under that GUID once the send call
                            // returns.
                            string tempGUID = this._entity_dextParam.viewerGUID;
                            if(!string.IsNullOrEmpty(tempGUID))
                            {
                                UploadStatus pUploadStatus = new UploadStatus();
                                pUploadStatus.Message = "ok";
                                hContext.Application.Add(tempGUID, pUploadStatus);
                            }
                            r_str = "success||";
                            // Each return entry is the source path, a form feed and the display
                            // name; streams have no path. For example, "D:\f\a.txt" named "a.txt"
                            // gives "D:\f\a.txt\fa.txt", and a stream named "b.png" gives
                            // "\fb.png". The paths and names include any handler changes.
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                            {
                                for (int i = 0; i < ReturnDownStreamList.Count; i++)
                                {
                                    folderPathList[i] = "\f" + fileNameList[i];
                                }
                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 0)
                            {
                                for (int i = 0; i < ReturnDownList.Count; i++)
                                {
                                    folderPathList[i] = ReturnDownList[i] + "\f" + fileNameList[i];
                                }
                            }
                            return folderPathList;
                        }
                        else
                        {
                            // Custom errors on openRequest go out raw, with no status write and no
                            // wrapper, just as in the handler-exception case.
                            if (dext5cmd == "openRequest")
                            {
                                string message = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, this._str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(message);
                                return message;
                            }
                            else
                            {

                                if (!bIeplugin)
                                {
                                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                                    {
                                        if (!string.IsNullOrEmpty(key))
                                        {
                                            if (this.downloadStatusSave == "session")
                                            {
                                                hContext.Application[key] = "F|";

                                            }
                                            else if (this.downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                                            }
                                        }
                                    }
                                }
                                // Other commands record F| and write the wrapped [FAIL] form. The
                                // log always includes the custom message, even when the response
                                // omits it.
                                string message = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, this._str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString(message, this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                                return message;
                            }
                        }
                    }
                    else
                    {
                        // Nothing was accepted, so null is returned with no response written and
                        // no status change.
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
                // Reached when there is no stream list and the path list is null or empty. F| is
                // recorded under the usual conditions, and the request is rejected with error 009.
                if (!bIeplugin)
                {
                    if (string.IsNullOrEmpty(downloadSizeCheck) || downloadSizeCheck != "0")
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            if (this.downloadStatusSave == "session")
                            {
                                hContext.Application[key] = "F|";

                            }
                            else if (this.downloadStatusSave == "file")
                            {
                                DownloadStatusInfoReadWrite("W", key, "F|", this.physicalPath, this.virtualPath);

                            }
                        }
                    }
                }
                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);
                hContext.Response.Clear();
                hContext.Response.Write(Base.GetResultMessage("[FAIL]" + Base.GetResponseString("error|009|" + (this.bServerErrorMessageFlag ? "Invalid parameter on server" : ""), this.strResponseStringMode), (!String.IsNullOrEmpty(this._entity_dextParam.crossDomain))));

                return "error|009|" + (this.bServerErrorMessageFlag ? "Invalid parameter on server" : "");

            }

        }
        #endregion

        #region [ProcessCustomDownloadPlugin (플러그인 다운로드)]
        /// <summary>
        /// 플러그인 파일 다운로드
        /// </summary>
        /// <returns></returns>
        public object ProcessCustomDownloadPlugin(OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx , ref Dext5CustomError pCustomError)
        {
            //Zip파일명 설정시 다운로드 하여야 할 파일들의 압축 수행
            if (!string.IsNullOrEmpty(this._entity_dextParam.zipFileName))
            {
                // Same zip-name shortcut as the form flow: no checks run and null is returned.
                ZipFileDownload();
                return null;
            }

            string r_str = string.Empty;

            // Builds the same forbidden-token and extension patterns as the form flow, including
            // removal of the semicolon alternative when that setting is on.
            string etcChkPathCheck = ";|%00|%zz"; 
            if (this._b_useFilePathSemicolon)
            {
                etcChkPathCheck = etcChkPathCheck.Replace(";|", "");
            }
            Regex pathcheeck = new Regex(etcChkPathCheck);
            string regularExtension = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(this.allowExtensionSpecialSymbol))
            {
                string[] symbols = allowExtensionSpecialSymbol.Split(new Char[] { ',' });
                int symbolLength = symbols.Length;
                for (int index = 0; index < symbolLength; index++)
                {
                    regularExtension += symbols[index];
                }
            }
            regularExtension += "]";            //사용자가 다운로드시 추가로 넣은 특수문자를 허용하고 나머지는 제외
            Regex blackRegex = new Regex(regularExtension);
            string strPath = "";
            // Looser entry than the form flow: an empty path list is let in here and later
            // rejected with error 010 rather than 009.
            if (sDownloadList != null || strDownloadList != null)
            {
                string[] fileOrgNameAry = this._entity_dextParam.fileOrgNameAry;

                // Falls back to fileOrgName for openRequest, and for any command when
                // fileOrgNameAry is missing.
                if (!string.IsNullOrEmpty(this._entity_dextParam.dext5CMD) || fileOrgNameAry == null)
                {
                    if (this._entity_dextParam.dext5CMD == "openRequest" || fileOrgNameAry == null)
                    {
                        fileOrgNameAry = new string[1];
                        fileOrgNameAry[0] = this._entity_dextParam.fileOrgName;
                    }
                }
                //DB에서 사용하기 위해 FilePath는 String, Stream 동시에 할당하자

                List<string> ReturnDownList = new List<string>();
                List<Stream> ReturnDownStreamList = new List<Stream>();
                List<string> fileNameList = new List<string>();
                List<string> folderPathList = new List<string>();

                // Names are URL-decoded only in normal mode, as in the form flow.
                if (this._entity_dextParam.mode == "normal")
                {
                    for (int index = 0; index < fileOrgNameAry.Length; index++)
                    {
                        fileOrgNameAry[index] = HttpUtility.UrlDecode(fileOrgNameAry[index], System.Text.Encoding.UTF8);
                    }
                }

                // This flow writes no download status at all. Failures write "[FAIL]" plus
                // GetResponseString directly, without GetResultMessage, so the crossDomain
                // parameter has no effect on the response format here.
                if (sDownloadList != null)
                {
                    for (int int_file_idx = 0; int_file_idx < sDownloadList.Count; int_file_idx++)
                    {
                        ReturnDownStreamList.Add(sDownloadList[int_file_idx]);
                        fileNameList.Add(fileOrgNameAry[int_file_idx]);
                        folderPathList.Add("");
                        //확장자 체크
                        //file_white_list, file_black_list 동시에 적용하기에는 어쩔 수 없이 두 개 모두 체크하자!
                        if (!base.CheckFileExtensionEx(this.fileWhiteList, this.fileBlackList, blackRegex, fileNameList[int_file_idx]))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - FileOrgName : " + fileNameList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : ""), this.strResponseStringMode));

                            return "error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : "");
                        }
                        if (!base.CheckBlackWord(this.fileBlackWordList, fileNameList[int_file_idx]))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileOrgName : " + fileNameList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), this.strResponseStringMode));

                            return "error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                        }
                    }
                }
                else if (strDownloadList != null)
                {
                    // Same per-path order as the form flow: existence (010), forbidden tokens
                    // (031), extension on the full path (012), blocked words on the file name
                    // (018), then allowed directory (028). The first failure stops the request.
                    for (int int_file_idx = 0; int_file_idx < strDownloadList.Count; int_file_idx++)
                    {
                        //폴더패스 및 파일명 얻기
                        strPath = "";
                        if (File.Exists(strDownloadList[int_file_idx]))
                        {
                            ReturnDownList.Add(strDownloadList[int_file_idx]);
                            fileNameList.Add(fileOrgNameAry[int_file_idx]);
                            folderPathList.Add("");
                            strPath = strDownloadList[int_file_idx];
                        }
                        else
                        {
                            LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server - DownloadFilePath : " + strDownloadList[int_file_idx], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : ""), this.strResponseStringMode));

                            return "error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : "");

                        }
                        //경로 체크
                        if (strPath != "")
                        {
                            //파일 패스 체크 (널바이트 공격 체크)
                            if (CheckFilePath(pathcheeck, strPath))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - CheckFilePath : " + strPath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|031|" + (this.bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), this.strResponseStringMode));

                                return "error|031|" + (this.bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");

                            }
                            //확장자 체크
                            //file_white_list, file_black_list 동시에 적용하기에는 어쩔수없이 두개 모두 체크하자!
                            if (!base.CheckFileExtensionEx(this.fileWhiteList, this.fileBlackList, blackRegex, strPath))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - CheckFilePath : " + strPath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : ""), this.strResponseStringMode));

                                return "error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : "");
                            }
                            string getFileName = System.IO.Path.GetFileName(strPath);

                            if (!base.CheckBlackWord(this.fileBlackWordList, getFileName))
                            {
                                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name", _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), this.strResponseStringMode));

                                return "error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                            }
                            //체크옵션에 따른 다운로드할수있는 경로 체크
                            if (this.allowDownloadDirectoryPath != null)
                            {
                                string errorMessage = Base.AllowDirectoryPathCheck(allowDownloadDirectoryPath, strPath, this._entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, this.strResponseStringMode);
                                if (errorMessage != "")
                                {
                                    // The directory-check text is written as it is, before the log
                                    // line, and the return value uses code 028.
                                    hContext.Response.Clear();
                                    hContext.Response.Write(errorMessage);
                                    LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|028|Not a downloadable path - CheckFilePath : " + strPath, _str_DebugFilePath);
                                    return "error|028|" + (this.bServerErrorMessageFlag ? "Not a downloadable path" : "");
                                }
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(r_str))
                {
                    if ((ReturnDownStreamList != null && ReturnDownStreamList.Count > 0) || (ReturnDownList != null && ReturnDownList.Count > 0))
                    {
                        // Resume mode is enabled only by the exact value "1", as in the form flow.
                        bool resumeMode = false;
                        if (!String.IsNullOrEmpty(this._entity_dextParam.resumeMode) && this._entity_dextParam.resumeMode == "1")
                        {
                            resumeMode = true;
                        }
                        // Handler arrays are built as in the form flow: empty paths for streams
                        // and real paths for path sources.
                        string[] returnDownFilePath = new string[ReturnDownList.Count];
                        if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                        {
                            returnDownFilePath = new string[ReturnDownStreamList.Count];
                        }
                        string[] returnDownFileName = new string[fileNameList.Count];
                        for (int file_idx = 0; file_idx < folderPathList.Count; file_idx++)
                        {
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                            {
                                returnDownFilePath[file_idx] = "";
                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 0)
                            {
                                returnDownFilePath[file_idx] = ReturnDownList[file_idx];
                            }
                        }

                        for (int file_idx = 0; file_idx < fileNameList.Count; file_idx++)
                        {
                            returnDownFileName[file_idx] = fileNameList[file_idx];
                        }
                        string[] customValue = GetRequestValue(hContext, "customValue");
                        bool useDownloadServerFileName = false;
                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity pUploadEventEntity = new UploadEventEntity();

                                pUploadEventEntity.Context = hContext;
                                pUploadEventEntity.DownloadFilePath = returnDownFilePath;
                                pUploadEventEntity.DownloadFileName = returnDownFileName;
                                pUploadEventEntity.DownloadCustomValue = customValue;

                                // As in the form flow, rewritten paths are copied back only for
                                // path sources, while names are copied back in every case.
                                pOpenDownloadBeforeInitializeEventEx(pUploadEventEntity);
                                if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    returnDownFilePath = pUploadEventEntity.DownloadFilePath;
                                }
                                
                                returnDownFileName = pUploadEventEntity.DownloadFileName;
                                if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    for (int file_idx = 0; file_idx < returnDownFilePath.Length; file_idx++)
                                    {
                                        ReturnDownList[file_idx] = returnDownFilePath[file_idx];
                                    }
                                }
                                for (int file_idx = 0; file_idx < returnDownFileName.Length; file_idx++)
                                {
                                    fileNameList[file_idx] = returnDownFileName[file_idx];
                                }

                                useDownloadServerFileName = pUploadEventEntity.UseDownloadServerFileName; 
                            }
                            catch (Exception ex)
                            {
                                // A handler failure always produces the [FAIL] form in this flow,
                                // whatever the command, with code 100.
                                string message = "error|100|" + (bServerErrorMessageFlag ? "Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_OpenDownloadBeforeInitializeEventEx Exception : " + ex.ToString(), this._str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write("[FAIL]" + Base.GetResponseString(message, this.strResponseStringMode));

                                return message;
                            }
                        }
                        // The disposition is always attachment in this flow, even for openRequest.
                        // Multiple sources are zipped, and a single source is sent directly with
                        // the handler's server-file-name choice.
                        if (pCustomError == null)
                        {
                            //execute-plugin은 무조건 다운로드 요청밖에 없으니, 멀티 다운로드는 Zip으로 압축해서 다운로드하자
                            //드래그, 다이어로그에서도 멀티 다운로드는 zip으로 다운로드해야 하니, 이곳으로 통합 처리
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 1)
                            {
                                string zipFilePath = CompressionFiles(ReturnDownStreamList, fileNameList);
                                if (string.IsNullOrEmpty(this.zipFileName))
                                {
                                    this.zipFileName = System.IO.Path.GetFileName(zipFilePath);
                                }
                                base.SendFileToClient("attachment", zipFilePath, this.zipFileName, this.zipFileName, resumeMode, false , null , this.downloadStatusSave);

                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 1)
                            {
                                string zipFilePath = CompressionFiles(ReturnDownList, fileNameList);
                                if (string.IsNullOrEmpty(this.zipFileName))
                                {
                                    this.zipFileName = System.IO.Path.GetFileName(zipFilePath);
                                }
                                base.SendFileToClient("attachment", zipFilePath, this.zipFileName, this.zipFileName, resumeMode, false , null , this.downloadStatusSave);

                            }
                            else
                            {
                                string attachedFileName = GetHeaderFileName(fileNameList[0]);
                                if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                                {
                                    base.SendFileToClient("attachment", null, fileNameList[0], attachedFileName, resumeMode, useDownloadServerFileName, ReturnDownStreamList[0], this.downloadStatusSave);
                                }
                                else if (ReturnDownList != null && ReturnDownList.Count > 0)
                                {
                                    base.SendFileToClient("attachment", ReturnDownList[0], fileNameList[0], attachedFileName, resumeMode, useDownloadServerFileName , null , this.downloadStatusSave);
                                }
                            }

                            // Return entries follow the same path, form feed, name format as the
                            // form flow, but no viewer status is added here.
                            if (ReturnDownStreamList != null && ReturnDownStreamList.Count > 0)
                            {
                                for (int i = 0; i < ReturnDownStreamList.Count; i++)
                                {
                                    folderPathList[i] = "\f" + fileNameList[i];
                                }
                            }
                            else if (ReturnDownList != null && ReturnDownList.Count > 0)
                            {
                                for (int i = 0; i < ReturnDownList.Count; i++)
                                {
                                    folderPathList[i] = ReturnDownList[i] + "\f" + fileNameList[i];
                                }
                            }
                            return folderPathList;
                        }
                        else
                        {
                            // Custom errors produce the [FAIL] form regardless of the command, and
                            // no status is recorded.
                            string message = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, this._str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write("[FAIL]" + Base.GetResponseString(message, this.strResponseStringMode));

                            return message;
                        }
                    }
                    else
                    {
                        // An empty stream list or path list ends here with error 010, instead of
                        // the silent null the form flow returns.
                        LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|010|Not found file on server", _str_DebugFilePath);
                        hContext.Response.Clear();
                        hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : ""), this.strResponseStringMode));

                        return "error|010|" + (this.bServerErrorMessageFlag ? "Not found file on server" : "");
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Both lists are null: the request is rejected with error 009 in the plain [FAIL]
                // form.
                LogUtil.DextDebugEx(LoggerEvent, this._b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server", _str_DebugFilePath);
                hContext.Response.Clear();
                hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|009|" + (this.bServerErrorMessageFlag ? "Invalid parameter on server" : ""), this.strResponseStringMode));

                return "error|009|" + (this.bServerErrorMessageFlag ? "Invalid parameter on server" : "");

            }

        }
        #endregion

    }
}
