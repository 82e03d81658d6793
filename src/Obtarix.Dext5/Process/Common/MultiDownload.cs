/*
 * Streams several files to the client as a single zip archive written straight into the HTTP
 * response. The source of the files depends on the constructor: a list of server paths, a list of
 * caller streams, or (by default) the virtual path and name arrays sent with the request. Run
 * checks each entry's path characters, extension, forbidden words and allowed directory. It lets
 * optional handlers rewrite paths, names and the zip password, renames duplicate entry names, and
 * then writes the archive chunk by chunk while reporting progress. Progress is stored under the
 * request GUID, either in application state or through DownloadStatusInfoReadWrite, and moves from
 * ready or fail to byte counts and finally to complete or cancel. Each rejected check clears the
 * response, writes an error message and returns an error string, while a finished archive returns
 * the list of path and name pairs.
 */
using System;
using System.Web;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Obtarix.Dext5.Common;

using Ionic.Zip;
using Ionic.Zlib;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// MultiDownload Class
    /// </summary>
    public class MultiDownload : Base
    {
        /// <summary> Zip File Name </summary>
        protected string zipFileName = string.Empty;

        /// <summary> File Extension White List </summary>
        protected string fileWhiteList = string.Empty;
        /// <summary> File Extension Black List </summary>
        protected string fileBlackList = string.Empty;
        /// <summary> File Extension Black Word List </summary>
        protected string[] fileBlackWordList;

        /// <summary>
        /// Server file paths from the second constructor. When this list is non-null in a custom
        /// run, Run takes the path branch, and each entry must pair by index with the request's
        /// fileOrgNameAry.
        /// </summary>
        protected List<string> strDownloadList; // 파일Path 리스트
        /// <summary>
        /// Caller streams from the third constructor. Run reads each one from its current position
        /// into its own zip entry and adds up their Length for the size header, so every stream
        /// must report a length. Run never closes or disposes them.
        /// </summary>
        protected List<System.IO.Stream> sDownloadList; // 스트림 형태 리스트

        /// <summary> DownloadRootPath </summary>
        protected string downloadRootPath = string.Empty;
        /// <summary> Allow Extension Special Symbol </summary>
        protected string allowExtensionSpecialSymbol = string.Empty;

        /// <summary> Download Status Save </summary>
        protected string downloadStatusSave = string.Empty;
        /// <summary> Zip FilePassword </summary>
        protected string zipFilePassword = string.Empty;

        /// <summary> Allow Download Directory Path </summary>
        protected string[] allowDownloadDirectoryPath;

        /// <summary> External FileBasic Cookie Setting </summary>
        protected bool bExternalFileBasicCookieSetting = true;

        /// <summary> Zip FileFail File Allow </summary>
        protected bool bZipFailFileAllow;

        /// <summary> Physical Path </summary>
        protected string physicalPath = string.Empty;
        /// <summary> Virtual Path </summary>
        protected string virtualPath = string.Empty;

        /// <summary> Allow External DownloadUrl </summary>
        protected string[] arrAllowExternalDownloadUrl;

        /// <summary> High Compression Ratio </summary>
        protected bool useHighCompressionRatio;

        /// <summary>
        /// Set to true only by the two list constructors. When true, Run reads files from
        /// strDownloadList or sDownloadList and takes only the entry names from the request. When
        /// false, both paths and names come from the request's arrays.
        /// </summary>
        protected bool bCustom;

        /// <summary>
        /// MultiDownload Constructor - 파일 path를 통해서 다운로드
        /// </summary>
        /// <param name="context">HttpContext</param>
        /// <param name="pTempPath">Temp Path</param>
        /// <param name="pZipFileName">Zip 파일명</param>
        /// <param name="pFileWhiteList">파일 확장자 화이트리스트</param>
        /// <param name="pFileBlackList">파일 확장자 블랙리스트</param>
        /// <param name="pFileBlackWordList">금칙어 단어 배열</param>
        /// <param name="pDownloadRootPath">다운로드 rootPath</param>
        /// <param name="pAllowExtensionSpecialSymbol">허용 확장자 특수문자</param>
        /// <param name="pDownloadStatusSave">다운로드 상태값 저장 위치</param>
        /// <param name="pZipFilePassword">Zip 파일 비밀번호</param>
        /// <param name="bServerErrorMessageFlag">서버 에러메시지 표출 여부</param>
        /// <param name="pAllowDownloadDirectoryPath">다운로드 허용 경로</param>
        /// <param name="strResponseStringMode">리턴값 처리 방식</param>
        /// <param name="pExternalFileBasicCookieSetting">외부 파일인 경우 기본적으로 Cookie 정보 설정 여부</param>
        /// <param name="pZipFailFileAllow">Zip 파일 생성 실패시 그대로 표시 허용여부</param>
        /// <param name="pAllowExternalDownloadUrl">다운로드 허용 Url</param>
        /// <param name="pPhysicalPath">PhysicalPath</param>
        /// <param name="pVirtualPath">VirtualPath</param>
        public MultiDownload(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList
                            , string pDownloadRootPath, string pAllowExtensionSpecialSymbol, string pDownloadStatusSave, string pZipFilePassword, bool bServerErrorMessageFlag
                            , string[] pAllowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting, bool pZipFailFileAllow
                            , string[] pAllowExternalDownloadUrl, string pPhysicalPath, string pVirtualPath, bool pUseHighCompressionRatio)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // The path-based constructor leaves bCustom false, so Run resolves the files from
            // request parameters. Only this constructor sets downloadRootPath and
            // arrAllowExternalDownloadUrl, which are used only in that request-driven branch.
            tempPath = pTempPath;

            zipFileName = pZipFileName;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            // Run joins this root to request paths by plain string concatenation, with no
            // separator added.
            downloadRootPath = pDownloadRootPath;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            // Only "session" (application state) and "file" (DownloadStatusInfoReadWrite) store
            // status; any other value, including empty, means no status is kept.
            downloadStatusSave = pDownloadStatusSave;
            // This is used unless a handler in Run supplies a non-empty password. If it stays
            // empty, the archive is written without encryption.
            zipFilePassword = pZipFilePassword;
            // When this is null, Run skips the allowed-directory check entirely.
            allowDownloadDirectoryPath = pAllowDownloadDirectoryPath;
            // When true, Run copies the current request's cookies onto the HTTP requests it makes
            // for URL entries.
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            // When true, a file that cannot be found becomes an empty placeholder entry instead of
            // ending the run with a not-found error.
            bZipFailFileAllow = pZipFailFileAllow;
            // Run hands this to AllowExternalDownloadUrlCheck for every URL entry reached in the
            // request-driven branch.
            arrAllowExternalDownloadUrl = pAllowExternalDownloadUrl;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            useHighCompressionRatio = pUseHighCompressionRatio;
        }

        /// <summary>
        /// MultiDownload Constructor - 커스텀 파일경로 리스트를 통해서 다운로드
        /// </summary>
        /// <param name="context">HttpContext</param>
        /// <param name="pTempPath">Temp Path</param>
        /// <param name="pZipFileName">Zip 파일명</param>
        /// <param name="pFileWhiteList">파일 확장자 화이트리스트</param>
        /// <param name="pFileBlackList">파일 확장자 블랙리스트</param>
        /// <param name="pFileBlackWordList">금칙어 단어 배열</param>
        /// <param name="pDownloadList">다운로드 리스트</param>
        /// <param name="pAllowExtensionSpecialSymbol">허용 확장자 특수문자</param>
        /// <param name="pDownloadStatusSave">다운로드 상태값 저장 위치</param>
        /// <param name="pZipFilePassword">Zip 파일 비밀번호</param>
        /// <param name="bServerErrorMessageFlag">서버 에러메시지 표출 여부</param>
        /// <param name="pAllowDownloadDirectoryPath">다운로드 허용 경로</param>
        /// <param name="strResponseStringMode">리턴값 처리 방식</param>
        /// <param name="pExternalFileBasicCookieSetting">외부 파일인 경우 기본적으로 Cookie 정보 설정 여부</param>
        /// <param name="pZipFailFileAllow">Zip 파일 생성 실패시 그대로 표시 허용여부</param>
        /// <param name="pPhysicalPath">PhysicalPath</param>
        /// <param name="pVirtualPath">VirtualPath</param>
        public MultiDownload(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList
                            , List<string> pDownloadList, string pAllowExtensionSpecialSymbol, string pDownloadStatusSave, string pZipFilePassword
                            , bool bServerErrorMessageFlag, string[] pAllowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting
                            , bool pZipFailFileAllow, string pPhysicalPath, string pVirtualPath, bool pUseHighCompressionRatio)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // The given paths are used exactly as they are and only checked with File.Exists. That
            // is why this constructor takes no download root or external URL list.
            tempPath = pTempPath;

            zipFileName = pZipFileName;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            // The list is held by reference. Run only reads it and collects the accepted entries
            // in lists of its own.
            strDownloadList = pDownloadList;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            downloadStatusSave = pDownloadStatusSave;
            zipFilePassword = pZipFilePassword;
            allowDownloadDirectoryPath = pAllowDownloadDirectoryPath;
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            bZipFailFileAllow = pZipFailFileAllow;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            useHighCompressionRatio = pUseHighCompressionRatio;
            // Marks the run as custom, so Run ignores the request's virtual path array and uses
            // the list above.
            bCustom = true;
        }

        /// <summary>
        /// MultiDownload Constructor - 커스텀 파일 스트림 리스트를 통해서 다운로드
        /// </summary>
        /// <param name="context">HttpContext</param>
        /// <param name="pTempPath">Temp Path</param>
        /// <param name="pZipFileName">Zip 파일명</param>
        /// <param name="pFileWhiteList">파일 확장자 화이트리스트</param>
        /// <param name="pFileBlackList">파일 확장자 블랙리스트</param>
        /// <param name="pFileBlackWordList">금칙어 단어 배열</param>
        /// <param name="pDownloadList">다운로드 리스트</param>
        /// <param name="pAllowExtensionSpecialSymbol">허용 확장자 특수문자</param>
        /// <param name="pDownloadStatusSave">다운로드 상태값 저장 위치</param>
        /// <param name="pZipFilePassword">Zip 파일 비밀번호</param>
        /// <param name="bServerErrorMessageFlag">서버 에러메시지 표출 여부</param>
        /// <param name="pAllowDownloadDirectoryPath">다운로드 허용 경로</param>
        /// <param name="strResponseStringMode">리턴값 처리 방식</param>
        /// <param name="pExternalFileBasicCookieSetting">외부 파일인 경우 기본적으로 Cookie 정보 설정 여부</param>
        /// <param name="pZipFailFileAllow">Zip 파일 생성 실패시 그대로 표시 허용여부</param>
        /// <param name="pPhysicalPath">PhysicalPath</param>
        /// <param name="pVirtualPath">VirtualPath</param>
        public MultiDownload(HttpContext context, string pTempPath, string pZipFileName, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList
                            , List<System.IO.Stream> pDownloadList, string pAllowExtensionSpecialSymbol, string pDownloadStatusSave, string pZipFilePassword
                            , bool bServerErrorMessageFlag, string[] pAllowDownloadDirectoryPath, string strResponseStringMode, bool pExternalFileBasicCookieSetting
                            , bool pZipFailFileAllow, string pPhysicalPath, string pVirtualPath, bool pUseHighCompressionRatio)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // Takes the same settings as the path-list constructor, but the entries come from open
            // streams. Only the entry names still come from the request.
            tempPath = pTempPath;

            zipFileName = pZipFileName;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            // Run reads these streams but never adds to, removes from or closes them. Their
            // positions advance as they are copied into the archive.
            sDownloadList = pDownloadList;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            downloadStatusSave = pDownloadStatusSave;
            zipFilePassword = pZipFilePassword;
            allowDownloadDirectoryPath = pAllowDownloadDirectoryPath;
            bExternalFileBasicCookieSetting = pExternalFileBasicCookieSetting;
            bZipFailFileAllow = pZipFailFileAllow;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            useHighCompressionRatio = pUseHighCompressionRatio;
            bCustom = true;
        }

        // Range 리퀘스트 값 정리 - RangeStart값 받아서 리턴
        // bytes=100- 형태인지
        protected const string RexRangeValuePattern = @"^bytes=(d+)-$";

        /// <summary>
        /// Run 함수(Override 함수)
        /// </summary>
        /// <param name="pBeforeInitializeEvent">업로드 BeforeInitialize Delegate</param>
        /// <param name="pBeforeInitializeEventEx">업로드 BeforeInitializeEx Delegate</param>
        /// <param name="pCompleteBeforeEvent">업로드 CompleteBefore Delegate</param>
        /// <param name="pCompleteBeforeEventEx">업로드 CompleteBeforeEx Delegate</param>
        /// <param name="pCompleteEvent">업로드 Complete Delegate</param>
        /// <param name="pCompleteEventEx">업로드 CompleteEx Delegate</param>
        /// <param name="pOpenDownloadBeforeInitializeEventEx">OpenDownloadBeforeInitializeEventEx Delegate</param>
        /// <param name="pOpenDownloadPathChangeEventEx">OpenDownloadPathChangeEventEx Delegate</param>
        /// <param name="pCustomError">사용자 에러 클래스</param>
        /// <returns>pCustomError의 Value값</returns>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx
                                  , UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx
                                  , UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx
                                  , OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // Resolves tempPath from the configured temp, physical and virtual paths before any
            // file work starts.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            // The GUID is the key of the progress record. If it is empty, no status is stored
            // anywhere, but the download itself still runs.
            string GUID = _entity_dextParam.GUID;
            // A downloadSizeCheck of exactly "0" turns off every status write and the byte
            // counting. An empty value or any other value leaves them on.
            string downloadSize = _entity_dextParam.downloadSizeCheck;
            // When CheckCaller reports the plugin as the caller, every status write in this method
            // is skipped, because all of them sit behind the !bPluginCall test.
            bool bPluginCall = CheckCaller("ieplugin");

            // These fragments make a server path unacceptable: a semicolon, %00 or %zz. A true
            // result from CheckFilePath with this pattern is treated as a rejection.
            string _tmpPattern = @";|%00|%zz";

            // 특정 WAS에서 File 경로에 ;이 들어갈 경우 dext5를 사용하지 못하도록 막혀 있는 이유로 옵션처리
            if (_b_useFilePathSemicolon)
            {
                // Removing the ";|" alternative leaves "%00|%zz", so semicolons are accepted in
                // paths when this option is on.
                _tmpPattern = _tmpPattern.Replace(@";|", "");
            }

            Regex rxPattern = new Regex(_tmpPattern);


            // Builds a negated character class of everything that is not a letter, a digit or one
            // of the configured extra symbols. For allowExtensionSpecialSymbol "_,-" the result is
            // "[^0-9a-zA-Z_-]". The regex is passed to CheckFileExtensionEx together with the
            // white and black lists.
            string _tmp = "[^0-9a-zA-Z";
            Regex rx = null;
            //허용 확장자 특수문자
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                string[] tmpsAry = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0, _cnt = tmpsAry.Length; i < _cnt; i++)
                {
                    // Each symbol is appended without escaping, so it must be a character that
                    // reads literally inside a regex character class. A comma can never be one of
                    // the symbols, because it is the separator.
                    _tmp += tmpsAry[i];
                }
            }

            _tmp += "]";
            rx = new Regex(_tmp);

            // tmppath holds the resolved local path of the current entry. It stays empty for
            // placeholders, streams and URL entries, and that choice decides which validation runs
            // below.
            string tmppath = "";

            // Custom runs take the files from the constructor's list and only the names from the
            // request. The else branch takes both from the request.
            if (bCustom)
            {
                // Download할 File List of Custom

                string errmsg = string.Empty;
                // Without the name list the count check below answers invalid parameter.
                string[] arrFileOrgName = _entity_dextParam.fileOrgNameAry ?? new string[0];

                // default mode에서 url decode 제거
                if (_entity_dextParam.mode == _const.RequestValue.MODE_NORMAL)
                {
                    // In normal mode each name is URL-decoded in place as UTF-8. In other modes
                    // the names are used exactly as sent.
                    for (int j = 0; j < arrFileOrgName.Length; j++)
                    {
                        arrFileOrgName[j] = HttpUtility.UrlDecode(arrFileOrgName[j], Encoding.UTF8);
                    }
                }

                // The constructors set at most one of the two lists. If neither is set, the final
                // else of this branch reports an invalid parameter.
                if (strDownloadList != null)
                {
                    // These are parallel lists: index j in the path list and index j in the name
                    // list always describe the same entry. An empty path marks a missing file that
                    // is kept as a placeholder.
                    List<string> strAllowedFilepathList = new List<string>(); // file이 체크를 통과한 path list
                    List<string> strOrgNameList = new List<string>(); // 체크를 통과한 file path의 org name list
                    string fPath = string.Empty;

                    // Names and files pair by index, so a count mismatch is rejected before any
                    // file is touched. For three paths and two names the log line reads
                    // "FileOrgName Count : 2, DownloadList Count : 3".
                    if (arrFileOrgName.Length != strDownloadList.Count)
                    {
                        // Every status write in this method passes the same gate. The caller must
                        // not be the plugin, downloadSize must not be "0", and the GUID must not
                        // be empty. The record then goes to application state for "session" or
                        // through DownloadStatusInfoReadWrite for "file".
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        // A fail record is the fail constant followed by a bare
                                        // "|", with no byte count after it.
                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|009|Invalid parameter on server - FileOrgName Count : " + arrFileOrgName.Length + ", DownloadList Count : " + strDownloadList.Count, _str_DebugFilePath);
                        // The response is cleared first so that only the error message reaches the
                        // client. Whether crossDomain is set is passed on to GetResultMessage.
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        // The returned string repeats the error code and adds the description only
                        // when bServerErrorMessageFlag is set. With the flag off it is just the
                        // code and a trailing "|".
                        return _const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : "");
                    }

                    for (int j = 0; j < strDownloadList.Count; j++)
                    {
                        tmppath = "";
                        fPath = strDownloadList[j];

                        // Only existing files are accepted, and the path is taken as given,
                        // without a root prefix or any mapping.
                        if (File.Exists(fPath))
                        {
                            strAllowedFilepathList.Add(fPath);
                            strOrgNameList.Add(arrFileOrgName[j]);
                            // Setting tmppath marks this entry for the validation steps below.
                            tmppath = fPath;
                        }
                        else
                        {
                            // pZipFailFileAllow 값이 true 일 경우에만
                            if (!bZipFailFileAllow)
                            {
                                // Here bZipFailFileAllow is off, so a missing file ends the whole
                                // run with not-found. Files already accepted at lower indexes are
                                // dropped along with it.
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|010|Not found file on server - filePath : " + fPath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_FOUND_FILE + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_FOUND_FILE_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return _const.Error.NOT_FOUND_FILE + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_FOUND_FILE_DESC : "");
                            }
                            else
                            {
                                // With bZipFailFileAllow on, the placeholder keeps the name list
                                // aligned with the path list. tmppath stays empty, so this entry
                                // skips validation. The zip later gets an empty entry whose name
                                // ends with the DELETED suffix.
                                strAllowedFilepathList.Add("");
                                strOrgNameList.Add(arrFileOrgName[j]);
                            }
                        }

                        // Validation runs only for entries that resolved to a real file. The order
                        // is path characters, extension, forbidden words, then allowed directory,
                        // and the first failure stops the run.
                        if (tmppath != "")
                        {
                            // 파일 경로 확인. ";|%00|%zz" 지정된 값들은 이 경로 문자열에 들어 있을 수 없음.(파일 경로 변조 가능성 높음)
                            if (CheckFilePath(rxPattern, tmppath))
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|031|The file path contains a null byte attack string - CheckFilePath : " + tmppath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NULL_BYTE_ATTACK_STRING + "|" + (bServerErrorMessageFlag ? _const.Error.NULL_BYTE_ATTACK_STRING_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return _const.Error.NULL_BYTE_ATTACK_STRING + "|" + (bServerErrorMessageFlag ? _const.Error.NULL_BYTE_ATTACK_STRING_DESC : "");
                            }

                            //허용확장자 & Black List 체크
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rx, tmppath))
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                // The extension check was given the full server path, so it judges
                                // the stored file rather than the display name that the zip entry
                                // will carry.
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|012|Not allowed file extension - CheckFilePath : " + tmppath, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return _const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : "");
                            }

                            // Forbidden words are matched against the server file name without its
                            // directory, not against the name the zip entry will get.
                            string tmpFileName = Path.GetFileName(tmppath);

                            // 금칙어 체크 - Zip파일을 서버에서 만들기 때문에 Zip 파일명 Check
                            if (!CheckBlackWord(fileBlackWordList, tmpFileName))
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|018|There does not allow the string included in file name - FileName : " + tmpFileName, _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return _const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : "");
                            }

                            // With no allowed directories configured, this check is skipped. Kind
                            // "D" and the true flag go to AllowDirectoryPathCheck, and a non-empty
                            // return from it is a ready-made error response.
                            if (allowDownloadDirectoryPath != null)
                            {
                                string returnvalue = AllowDirectoryPathCheck(allowDownloadDirectoryPath, tmppath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                if (returnvalue != string.Empty)
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    hContext.Response.Clear();
                                    // The message from AllowDirectoryPathCheck is written as it
                                    // is, without going through GetResultMessage.
                                    hContext.Response.Write(returnvalue);
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|028|Not a downloadable path - CheckFilePath : " + tmppath, _str_DebugFilePath);

                                    return _const.Error.NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH_DESC : "");
                                }

                            }
                        }
                    }

                    // Continues when at least one entry, placeholders included, was collected.
                    // With an empty list and an empty name array the branch is skipped, and Run
                    // ends with null without writing anything.
                    if (string.IsNullOrEmpty(errmsg) && strAllowedFilepathList.Count > 0)
                    {
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        // The ready record is written before the handler runs and
                                        // before zipping starts. Once zipping begins, the record
                                        // is removed and byte counts take its place.
                                        hContext.Application[GUID] = _const.LogType.STATUS_READY + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_READY + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }
                        // Array copies of the two lists are handed to the handler, which may
                        // replace them.
                        string[] tmpFilePath = new string[strAllowedFilepathList.Count];
                        string[] tmpOrgName = new string[strOrgNameList.Count];
                        for (int j = 0; j < strAllowedFilepathList.Count; j++)
                        {
                            tmpFilePath[j] = strAllowedFilepathList[j];
                        }
                        for (int j = 0; j < strOrgNameList.Count; j++)
                        {
                            tmpOrgName[j] = strOrgNameList[j];
                        }
                        // The custom values sent with the request are read here and handed to the
                        // handler along with the file arrays.
                        string[] tmpCustomValue = GetRequestValue(hContext, _const.DextField.CUSTOM_VALUE);

                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                                entity.Context = hContext;
                                entity.DownloadFilePath = tmpFilePath;
                                entity.DownloadFileName = tmpOrgName;
                                entity.DownloadCustomValue = tmpCustomValue;

                                // The handler may change paths, names and the zip password.
                                // Results are copied back by index over the length of each
                                // returned array. A shorter array leaves the later entries
                                // unchanged. A longer or null array throws inside this try and is
                                // reported as a server exception.
                                pOpenDownloadBeforeInitializeEventEx(entity);
                                tmpFilePath = entity.DownloadFilePath;
                                tmpOrgName = entity.DownloadFileName;

                                for (int i = 0; i < tmpFilePath.Length; i++)
                                {
                                    strAllowedFilepathList[i] = tmpFilePath[i];
                                }
                                for (int i = 0; i < tmpOrgName.Length; i++)
                                {
                                    strOrgNameList[i] = tmpOrgName[i];
                                }
                                if (!string.IsNullOrEmpty(entity.ZipFilePassword))
                                {
                                    // A non-empty password from the handler replaces the
                                    // configured one. An empty one keeps the configured password.
                                    zipFilePassword = entity.ZipFilePassword;
                                }

                            }
                            catch (Exception _ex)
                            {
                                // Any exception from the handler fails the run. The reply includes
                                // the exception message only when bServerErrorMessageFlag is set,
                                // while the log always gets the full exception text.
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                string exRetVal = _const.Error.SERVER_EXCEPTION + "|" + (bServerErrorMessageFlag ? _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.SERVER_EXCEPTION + "|" + _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.ToString(), _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(exRetVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return exRetVal;
                            }
                        }

                        // pCustomError is only read in this method. If it is null the archive is
                        // built; otherwise the run ends with its code and message in the block
                        // after this one.
                        if (pCustomError == null)
                        {
                            //===========================================================================================================
                            // 파일 이름 중복을 처리.
                            //===========================================================================================================
                            int i_cnt = strOrgNameList.Count;
                            // fileNameRuleEx selects how duplicate names are renamed. Empty
                            // prefixes a unique key, exactly "i" appends " (n)", a value
                            // containing i replaces each i with n, and anything else is appended
                            // again and again until the name is free.
                            string strDuplicatedFilterChar = _entity_dextParam.fileNameRuleEx;

                            // Walks backwards and compares each name against all the others as
                            // they currently stand. Later duplicates are renamed and the first
                            // occurrence keeps its name. With rule "i" and names a.txt, a.txt,
                            // a.txt: index 2 becomes "a (1).txt"; index 1 finds "a (1).txt" taken
                            // and becomes "a (2).txt"; index 0 stays "a.txt".
                            for (int i_Cnt = i_cnt - 1; i_Cnt >= 0; i_Cnt--)
                            {
                                string strDupSuffix = "";
                                // A new copy of the current list without this entry is built on
                                // every pass. Names already renamed at higher indexes are
                                // therefore part of the comparison.
                                List<string> strOrgName_temp = strOrgNameList.GetRange(0, i_cnt);
                                strOrgName_temp.RemoveAt(i_Cnt);
                                string strOrgName_ori = strOrgNameList[i_Cnt];

                                // The match uses default string equality, so it is exact and
                                // case-sensitive: "A.txt" and "a.txt" are not duplicates.
                                if (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                {
                                    if (string.IsNullOrEmpty(strDuplicatedFilterChar))
                                    {
                                        // With no rule, the unique key goes in front of the file
                                        // part only and any folder prefix is kept. "docs\a.txt"
                                        // becomes "docs\" + key + "_a.txt". Without a backslash
                                        // the key goes at the very front.
                                        if (strOrgName_ori.IndexOf('\\') > -1) // 폴더구조인지 체크
                                        {
                                            strOrgNameList[i_Cnt] = strOrgName_ori.Substring(0, strOrgName_ori.LastIndexOf('\\') + 1) + GenerateUniqueKey() + "_" + strOrgName_ori.Substring(strOrgName_ori.LastIndexOf('\\') + 1);
                                        }
                                        else
                                        {
                                            strOrgNameList[i_Cnt] = GenerateUniqueKey() + "_" + strOrgName_ori;
                                        }
                                    }
                                    else
                                    {
                                        // 파일명 중복처리.
                                        int fixedLength = strOrgName_ori.LastIndexOf(".");
                                        // The name is split at its last dot so that suffixes land
                                        // before the extension. A name without a dot gets the
                                        // suffix at the end, so "readme" becomes "readme (1)".
                                        string fixedOrgName_ori = strOrgName_ori;
                                        string fixedExt = string.Empty;
                                        if (fixedLength > -1)
                                        {
                                            fixedOrgName_ori = strOrgName_ori.Substring(0, fixedLength);
                                            fixedExt = strOrgName_ori.Substring(fixedLength);
                                        }

                                        if (strDuplicatedFilterChar.Equals("i"))
                                        {
                                            int count = 0;
                                            // The counter keeps rising until the candidate is not
                                            // in the comparison list. The loop always begins from
                                            // the bare name, so the first free " (n)" is used.
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                strDupSuffix = " (" + count + ")";
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }
                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                        else if (strDuplicatedFilterChar.IndexOf("i") > -1)
                                        {
                                            // Every i in the rule is replaced by the counter. Rule
                                            // "_i" turns "a.txt" into "a_1.txt", then "a_2.txt" if
                                            // that name is taken too.
                                            int count = 0;
                                            string _tmp2 = string.Empty;

                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                _tmp2 = strDuplicatedFilterChar.Replace("i", count.ToString());
                                                strOrgName_ori = fixedOrgName_ori + _tmp2 + fixedExt;
                                            }

                                            strOrgNameList[i_Cnt] = strOrgName_ori;

                                        }
                                        else
                                        {
                                            // A rule without an i is stacked. Rule "_" turns
                                            // "a.txt" into "a_.txt", then "a__.txt" if that name
                                            // is also taken.
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                strDupSuffix += strDuplicatedFilterChar;
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }
                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                    }
                                }
                            }

                            //===========================================================================================================

                            hContext.Response.Clear();

                            // This HttpResponse option is for DotNetZip (Ionic.Zip)
                            //  If the value is set true, save page compilation directory memory exception is called.
                            hContext.Response.BufferOutput = false;


                            //==============================================================================================================

                            string tmpZipName = string.Empty;

                            // 실시간 설정함 값이 있는지 체크
                            string entityZipname = _entity_dextParam.downloadZipFileName;
                            // A zip name sent with the request overrides the configured
                            // zipFileName. Otherwise the configured name is used.
                            if (!string.IsNullOrEmpty(entityZipname))
                            {
                                tmpZipName = entityZipname;
                            }
                            else
                            {
                                tmpZipName = zipFileName;
                            }

                            // GetHeaderFileName prepares the zip name that goes into the
                            // Content-Disposition header below.
                            string sHeaderFileName = GetHeaderFileName(tmpZipName);

                            // Response Header Content-Disposition 설정 - File명-Mime Type 지정-파일포맷 맵핑확인
                            string UserAgent_ = hContext.Request.UserAgent != null ? hContext.Request.UserAgent.ToLower() : null;
                            // The user-agent test picks the header form. A missing agent, or one
                            // containing "chrome" and none of the other listed substrings, gets
                            // the plain quoted filename. Every other agent gets the filename* form
                            // with a utf-8 prefix. An agent without "chrome" always takes the
                            // utf-8 form.
                            if (UserAgent_ != null &&
                                 (UserAgent_.IndexOf("chrome") < 0 ||
                                 (UserAgent_.IndexOf("mac os") >= 0 && UserAgent_.IndexOf("safari") >= 0) ||
                                 UserAgent_.IndexOf("samsungbrowser") >= 0 ||
                                 UserAgent_.IndexOf("daum") >= 0))
                            {
                                // 크롬을 제외한 브라우저에서 utf-8로 filename을 전송하도록 shortcut으로 변경
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename*=utf-8''" + sHeaderFileName);
                            }
                            else
                            {
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sHeaderFileName + "\"");
                            }

                            hContext.Response.ContentType = "application/octet-stream"; // 파일MimeType별 다운로드시 200번 발생문제로, *로 통일처리


                            // The total is the on-disk size of the real entries, and placeholders
                            // add nothing. For files of 1,000 and 2,500 bytes plus one
                            // placeholder, cn is 3,500. That value goes into the size header and
                            // serves as the total in progress records.
                            long cn = 0;
                            for (int i = 0; i < strAllowedFilepathList.Count; i++)
                            {
                                if (strAllowedFilepathList[i] != "")
                                {
                                    FileInfo finfo = new FileInfo(strAllowedFilepathList[i]);
                                    cn += finfo.Length;
                                }
                            }
                            // 2017-04-05 : 다중 다운로드시 응답 헤더에 전체 파일 용량을 전송하는 Header 추가 (X-Raon-Cl)
                            hContext.Response.AddHeader("X-Raon-Cl", cn.ToString());

                            //===============================================================================================================
                            // Zip다운로드

                            long readCnt = 0;

                            // Status writes during zipping pass the same gate as before. The
                            // try/finally guarantees the flush and the final complete or cancel
                            // record even when writing throws. The exception itself is not caught
                            // and leaves Run.
                            try
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                // The ready record is dropped before the archive is
                                                // opened. The first chunk written then starts the
                                                // byte-count records.
                                                hContext.Application.Remove(GUID);
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_DELETE, GUID, "", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                // Zip File Create
                                using (ZipOutputStream zipStream = new ZipOutputStream(hContext.Response.OutputStream))
                                {
                                    // Entries are stored without compression
                                    // (CompressionLevel.None) unless useHighCompressionRatio
                                    // selects BestCompression.
                                    CompressionLevel tmpCompressionLevel = CompressionLevel.None;
                                    if (useHighCompressionRatio)
                                    {
                                        tmpCompressionLevel = CompressionLevel.BestCompression;
                                    }

                                    zipStream.CompressionLevel = tmpCompressionLevel;
                                    // Entry names are always written with the alternate encoding,
                                    // which is code page 949, rather than the library default.
                                    zipStream.AlternateEncodingUsage = ZipOption.Always;
                                    zipStream.AlternateEncoding = Encoding.GetEncoding(949);
                                    zipStream.Comment = "This zip was created from DEXT5 Upload.";
                                    // Zip64 support follows the inherited _enableZip64 setting.
                                    zipStream.EnableZip64 = _enableZip64;

                                    // A password, whether configured or supplied by the handler,
                                    // switches on WinZip AES-256 encryption for the entries
                                    // written after it.
                                    if (!string.IsNullOrEmpty(zipFilePassword))
                                    {
                                        zipStream.Password = zipFilePassword;
                                        zipStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                                    }

                                    // Entries are written in list order and carry their final,
                                    // de-duplicated names.
                                    for (int i = 0; i < strAllowedFilepathList.Count; i++)
                                    {
                                        if (strAllowedFilepathList[i] != "")
                                        {
                                            // Backslashes in a name are changed to forward
                                            // slashes, so "docs\a.txt" is stored as a.txt inside
                                            // the folder docs.
                                            if (strOrgNameList[i].IndexOf('\\') > -1) // 폴더구조인지 체크
                                            {
                                                zipStream.PutNextEntry(strOrgNameList[i].Replace('\\', '/'));
                                            }
                                            else
                                            {
                                                zipStream.PutNextEntry(strOrgNameList[i]);
                                            }
                                            // The source file is opened for reading while other
                                            // readers and writers are still allowed, and it is
                                            // closed after its entry is written.
                                            using (System.IO.FileStream fs = System.IO.File.Open(strAllowedFilepathList[i], System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            {
                                                byte[] buffer = new byte[iBufferSize]; // BUFFER
                                                int length; //파일 스트림 길이
                                                // Copying stops early when the client disconnects.
                                                // The remaining entries are still opened in the zip
                                                // but get no data, because the same test ends their
                                                // loops at once.
                                                while (hContext.Response.IsClientConnected && (length = fs.Read(buffer, 0, buffer.Length)) > 0)  //버퍼 사이즈로 Read(이동)  한이유 : 임시 버퍼
                                                {
                                                    zipStream.Write(buffer, 0, length); //버퍼 Length로 Write(출력)
                                                    if (!bPluginCall)
                                                    {
                                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                        {
                                                            // readCnt counts uncompressed source bytes across
                                                            // all entries. A record of "3500|1000" therefore
                                                            // means 1,000 of 3,500 bytes have been read. A
                                                            // status write happens for every chunk.
                                                            readCnt += length;
                                                            if (!string.IsNullOrEmpty(GUID))
                                                            {
                                                                if (downloadStatusSave == "session")
                                                                {
                                                                    hContext.Application[GUID] = cn.ToString() + "|" + readCnt.ToString();
                                                                }
                                                                else if (downloadStatusSave == "file")
                                                                {
                                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, cn.ToString() + "|" + readCnt.ToString(), physicalPath, virtualPath);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }//End of while
                                            }
                                        }
                                        else
                                        {
                                            // 업로드 파일이 실패했을경우 Entry 추가 후
                                            zipStream.PutNextEntry(strOrgNameList[i] + _const.DownloadInfo.DELETED);
                                        }
                                    } // End of for ==================
                                }// End of using
                            }
                            finally
                            {
                                // The flush runs whether zipping finished or threw. By this point
                                // the using block has already disposed the zip stream, which
                                // completes the archive's closing records.
                                hContext.Response.Flush();


                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            // The outcome depends only on whether the client is
                                            // still connected: connected means complete, otherwise
                                            // cancel. Both records carry the total cn after the
                                            // separator.
                                            if (hContext.Response.IsClientConnected)
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_COMPLETE + "|" + cn.ToString();
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_COMPLETE + "|" + cn.ToString(), physicalPath, virtualPath);
                                                }
                                            }
                                            else
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_CANCEL + "|" + cn.ToString();
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_CANCEL + "|" + cn.ToString(), physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            //==============================================================================================================

                            // step에서 파일 이동시 변경된 filepath 정보를 worklog에 쓰기 위해 사용.
                            for (int i = 0; i < strAllowedFilepathList.Count; i++)
                            {
                                // Each returned item is the path, then TEMP_FILE_SEPERATOR, then
                                // the final entry name. A placeholder gives an empty path part, so
                                // the item starts with the separator.
                                strAllowedFilepathList[i] = strAllowedFilepathList[i] + _const.TEMP_FILE_SEPERATOR + strOrgNameList[i];
                            }

                            // Success returns this list while every failure in Run returns a
                            // string, so callers tell the two outcomes apart by type.
                            return strAllowedFilepathList;
                        }

                        // Reached only when pCustomError was set. The run is marked failed before
                        // the custom error is reported.
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }

                        // The custom code is always sent, and the custom message only when
                        // bServerErrorMessageFlag is set. The log records both.
                        string retVal = _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return retVal;
                    }
                }
                else if (sDownloadList != null)
                {
                    /* 2024-02-21 다운로드 파일 스트림 추가 */

                    List<System.IO.Stream> strAllowedFileStreamList = new List<System.IO.Stream>(); // file이 체크를 통과한 Stream list
                    // Names pair with streams by index. The path list holds only empty strings,
                    // which lets the handler call and the returned value keep the same shape as in
                    // the path branch.
                    List<string> strOrgNameList = new List<string>(); // 체크를 통과한 stream의 org name list

                    List<string> strAllowedFilepathList = new List<string>(); // file이 체크를 통과한 path list

                    // The stream count must equal the name count, just as in the path branch.
                    if (arrFileOrgName.Length != sDownloadList.Count)
                    {
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|009|Invalid parameter on server - FileOrgName Count : " + arrFileOrgName.Length + ", DownloadList Count : " + sDownloadList.Count, _str_DebugFilePath);
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return _const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : "");
                    }

                    for (int j = 0; j < sDownloadList.Count; j++)
                    {
                        // Streams get no existence, path-character or directory check. The
                        // extension and forbidden-word checks below judge the request name alone.
                        strAllowedFileStreamList.Add(sDownloadList[j]);
                        strOrgNameList.Add(arrFileOrgName[j]);

                        // One empty path per stream keeps the index alignment the handler and the
                        // final return rely on.
                        strAllowedFilepathList.Add(""); // 파일명 중복 처리등의 로직을 그대로 사용하기 위한 경로 배열 추가

                        //허용확장자 & Black List 체크
                        if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rx, arrFileOrgName[j]))
                        {
                            if (!bPluginCall)
                            {
                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                {
                                    if (!string.IsNullOrEmpty(GUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|012|Not allowed file extension - FileOrgName : " + arrFileOrgName[j], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return _const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : "");
                        }

                        // 금칙어 체크 - Zip파일을 서버에서 만들기 때문에 Zip 파일명 Check
                        if (!CheckBlackWord(fileBlackWordList, arrFileOrgName[j]))
                        {
                            if (!bPluginCall)
                            {
                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                {
                                    if (!string.IsNullOrEmpty(GUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|018|There does not allow the string included in file name - FileOrgName : " + arrFileOrgName[j], _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return _const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : "");
                        }
                    }

                    // If any stream had failed a check, the method would already have returned, so
                    // this test only guards against an empty stream list.
                    if (string.IsNullOrEmpty(errmsg) && strAllowedFileStreamList.Count > 0)
                    {
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[GUID] = _const.LogType.STATUS_READY + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_READY + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }

                        string[] tmpFilePath = new string[strAllowedFilepathList.Count];
                        string[] tmpOrgName = new string[strOrgNameList.Count];

                        for (int j = 0; j < strAllowedFilepathList.Count; j++)
                        {
                            // The handler sees an empty path for every stream.
                            tmpFilePath[j] = "";
                        }
                        for (int j = 0; j < strOrgNameList.Count; j++)
                        {
                            tmpOrgName[j] = strOrgNameList[j];
                        }
                        string[] tmpCustomValue = GetRequestValue(hContext, _const.DextField.CUSTOM_VALUE);

                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                                entity.Context = hContext;
                                entity.DownloadFilePath = tmpFilePath;
                                entity.DownloadFileName = tmpOrgName;
                                entity.DownloadCustomValue = tmpCustomValue;

                                // Only names and the password are read back from the handler.
                                // Paths it sets are ignored in this branch.
                                pOpenDownloadBeforeInitializeEventEx(entity);

                                // 본 핸들러에서는 Path 지원 안함
                                tmpOrgName = entity.DownloadFileName;

                                // Names are copied back by index. A longer or null returned array
                                // throws and ends the run as a server exception.
                                for (int i = 0; i < tmpOrgName.Length; i++)
                                    strOrgNameList[i] = tmpOrgName[i];

                                if (!string.IsNullOrEmpty(entity.ZipFilePassword))
                                {
                                    zipFilePassword = entity.ZipFilePassword;
                                }
                            }
                            catch (Exception _ex)
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                string exRetVal = _const.Error.SERVER_EXCEPTION + "|" + (bServerErrorMessageFlag ? _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.SERVER_EXCEPTION + "|" + _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.ToString(), _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(exRetVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return exRetVal;
                            }
                        }

                        // A set pCustomError ends the run in the block after this one. Otherwise
                        // the stream names go through the same duplicate renaming as in the path
                        // branch.
                        if (pCustomError == null)
                        {
                            //===========================================================================================================
                            // 파일 이름 중복을 처리.
                            //===========================================================================================================
                            int i_cnt = strOrgNameList.Count;
                            string strDuplicatedFilterChar = _entity_dextParam.fileNameRuleEx;

                            // The same backward duplicate renaming as in the path branch, applied
                            // to the stream names. For example, two streams named "a.txt" with
                            // rule "i" end up as "a.txt" and "a (1).txt".
                            for (int i_Cnt = i_cnt - 1; i_Cnt >= 0; i_Cnt--)
                            {
                                string strDupSuffix = "";
                                List<string> strOrgName_temp = strOrgNameList.GetRange(0, i_cnt);
                                strOrgName_temp.RemoveAt(i_Cnt);
                                string strOrgName_ori = strOrgNameList[i_Cnt];

                                if (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                {
                                    if (string.IsNullOrEmpty(strDuplicatedFilterChar))
                                    {
                                        if (strOrgName_ori.IndexOf('\\') > -1) // 폴더구조인지 체크
                                        {
                                            strOrgNameList[i_Cnt] = strOrgName_ori.Substring(0, strOrgName_ori.LastIndexOf('\\') + 1) + GenerateUniqueKey() + "_" + strOrgName_ori.Substring(strOrgName_ori.LastIndexOf('\\') + 1);
                                        }
                                        else
                                        {
                                            strOrgNameList[i_Cnt] = GenerateUniqueKey() + "_" + strOrgName_ori;
                                        }
                                    }
                                    else
                                    {
                                        // 파일명 중복처리.
                                        int fixedLength = strOrgName_ori.LastIndexOf(".");
                                        string fixedOrgName_ori = strOrgName_ori;
                                        string fixedExt = string.Empty;
                                        if (fixedLength > -1)
                                        {
                                            fixedOrgName_ori = strOrgName_ori.Substring(0, fixedLength);
                                            fixedExt = strOrgName_ori.Substring(fixedLength);
                                        }

                                        if (strDuplicatedFilterChar.Equals("i"))
                                        {
                                            int count = 0;
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                strDupSuffix = " (" + count + ")";
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }

                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                        else if (strDuplicatedFilterChar.IndexOf("i") > -1)
                                        {
                                            int count = 0;
                                            string _tmp2 = string.Empty;

                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                _tmp2 = strDuplicatedFilterChar.Replace("i", count.ToString());
                                                strOrgName_ori = fixedOrgName_ori + _tmp2 + fixedExt;
                                            }

                                            strOrgNameList[i_Cnt] = strOrgName_ori;

                                        }
                                        else
                                        {
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                strDupSuffix += strDuplicatedFilterChar;
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }
                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                    }
                                }
                            }

                            //===========================================================================================================

                            hContext.Response.Clear();

                            // This HttpResponse option is for DotNetZip (Ionic.Zip)
                            //  If the value is set true, save page compilation directory memory exception is called.
                            hContext.Response.BufferOutput = false;


                            //==============================================================================================================

                            string tmpZipName = string.Empty;

                            // 실시간 설정함 값이 있는지 체크
                            string entityZipname = _entity_dextParam.downloadZipFileName;
                            if (!string.IsNullOrEmpty(entityZipname))
                            {
                                tmpZipName = entityZipname;
                            }
                            else
                            {
                                tmpZipName = zipFileName;
                            }

                            string sHeaderFileName = GetHeaderFileName(tmpZipName);

                            // Response Header Content-Disposition 설정 - File명-Mime Type 지정-파일포맷 맵핑확인
                            string UserAgent_ = hContext.Request.UserAgent != null ? hContext.Request.UserAgent.ToLower() : null;
                            if (UserAgent_ != null &&
                                 (UserAgent_.IndexOf("chrome") < 0 ||
                                 (UserAgent_.IndexOf("mac os") >= 0 && UserAgent_.IndexOf("safari") >= 0) ||
                                 UserAgent_.IndexOf("samsungbrowser") >= 0 ||
                                 UserAgent_.IndexOf("daum") >= 0))
                            {
                                // 크롬을 제외한 브라우저에서 utf-8로 filename을 전송하도록 shortcut으로 변경
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename*=utf-8''" + sHeaderFileName);
                            }
                            else
                            {
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sHeaderFileName + "\"");
                            }

                            hContext.Response.ContentType = "application/octet-stream"; // 파일MimeType별 다운로드시 200번 발생문제로, *로 통일처리


                            long cn = 0;
                            // The total is the sum of Stream.Length, which requires streams that
                            // support seeking. It counts each whole stream even though reading
                            // starts at the stream's current position.
                            for (int i = 0; i < strAllowedFileStreamList.Count; i++) cn += strAllowedFileStreamList[i].Length;

                            // 2017-04-05 : 다중 다운로드시 응답 헤더에 전체 파일 용량을 전송하는 Header 추가 (X-Raon-Cl)
                            hContext.Response.AddHeader("X-Raon-Cl", cn.ToString());

                            //===============================================================================================================
                            // Zip다운로드

                            long readCnt = 0;

                            try
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application.Remove(GUID);
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_DELETE, GUID, "", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                // Zip File Create
                                using (ZipOutputStream zipStream = new ZipOutputStream(hContext.Response.OutputStream))
                                {
                                    CompressionLevel tmpCompressionLevel = CompressionLevel.None;
                                    if (useHighCompressionRatio)
                                    {
                                        tmpCompressionLevel = CompressionLevel.BestCompression;
                                    }

                                    zipStream.CompressionLevel = tmpCompressionLevel;
                                    zipStream.AlternateEncodingUsage = ZipOption.Always;
                                    zipStream.AlternateEncoding = Encoding.GetEncoding(949);
                                    zipStream.Comment = "This zip was created from DEXT5 Upload.";
                                    zipStream.EnableZip64 = _enableZip64;

                                    if (!string.IsNullOrEmpty(zipFilePassword))
                                    {
                                        zipStream.Password = zipFilePassword;
                                        zipStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                                    }

                                    // Every stream becomes an entry; this branch has no
                                    // placeholder case.
                                    for (int i = 0; i < strAllowedFileStreamList.Count; i++)
                                    {
                                        if (strOrgNameList[i].IndexOf('\\') > -1) // 폴더구조인지 체크
                                        {
                                            zipStream.PutNextEntry(strOrgNameList[i].Replace('\\', '/'));
                                        }
                                        else
                                        {
                                            zipStream.PutNextEntry(strOrgNameList[i]);
                                        }

                                        byte[] buffer = new byte[iBufferSize]; // BUFFER
                                        int length; //파일 스트림 길이
                                        // Each stream is read from its current position until Read
                                        // returns 0 or the client leaves, and it is left open
                                        // afterwards.
                                        while (hContext.Response.IsClientConnected && (length = strAllowedFileStreamList[i].Read(buffer, 0, buffer.Length)) > 0)  //버퍼 사이즈로 Read(이동)  한이유 : 임시 버퍼
                                        {
                                            zipStream.Write(buffer, 0, length); //버퍼 Length로 Write(출력)
                                            if (!bPluginCall)
                                            {
                                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                {
                                                    readCnt += length;
                                                    if (!string.IsNullOrEmpty(GUID))
                                                    {
                                                        if (downloadStatusSave == "session")
                                                        {
                                                            hContext.Application[GUID] = cn.ToString() + "|" + readCnt.ToString();
                                                        }
                                                        else if (downloadStatusSave == "file")
                                                        {
                                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, cn.ToString() + "|" + readCnt.ToString(), physicalPath, virtualPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }//End of while
                                    } // End of for
                                }// using
                            }
                            finally
                            {
                                hContext.Response.Flush();


                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (hContext.Response.IsClientConnected)
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_COMPLETE + "|" + cn.ToString();
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_COMPLETE + "|" + cn.ToString(), physicalPath, virtualPath);
                                                }
                                            }
                                            else
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_CANCEL + "|" + cn.ToString();
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_CANCEL + "|" + cn.ToString(), physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                            //==============================================================================================================

                            // step에서 파일 이동시 변경된 filepath 정보를 worklog에 쓰기 위해 사용.
                            for (int i = 0; i < strAllowedFileStreamList.Count; i++)
                            {
                                // Without server paths, each returned item is the separator
                                // followed by the entry name.
                                strAllowedFilepathList[i] = _const.TEMP_FILE_SEPERATOR + strOrgNameList[i];
                            }

                            return strAllowedFilepathList;
                        }

                        // Reached only when pCustomError was set.
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }

                        string retVal = _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return retVal;
                    }
                }
                else
                {
                    // Neither list was given to a custom constructor. The fail record is written
                    // and the run ends as an invalid parameter.
                    if (!bPluginCall)
                    {
                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                        {
                            if (!string.IsNullOrEmpty(GUID))
                            {
                                if (downloadStatusSave == "session")
                                {
                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                }
                                else if (downloadStatusSave == "file")
                                {
                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                }
                            }
                        }
                    }
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|009|Invalid parameter on server", _str_DebugFilePath);
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                    return _const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : "");
                }

            }
            else
            {
                // 다운로드 할 File List of PostParam

                string errmsg = string.Empty;

                // The request-driven branch needs at least one virtual path. A missing or empty
                // array falls to the final else and is reported as an invalid parameter.
                if (_entity_dextParam.fileVirtualPathAry != null && _entity_dextParam.fileVirtualPathAry.Length>0)
                {
                    // The ready record is written here, before any validation. A later failure
                    // overwrites it with fail.
                    if ( !bPluginCall ) if ( string.IsNullOrEmpty( downloadSize ) || downloadSize != "0" ) if ( !string.IsNullOrEmpty( GUID ) ) if ( downloadStatusSave == "session" ) hContext.Application[GUID] = _const.LogType.STATUS_READY + "|"; else if ( downloadStatusSave == "file" ) DownloadStatusInfoReadWrite( _const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_READY + "|", physicalPath, virtualPath );

                    string[] arrFileVirtualPath = _entity_dextParam.fileVirtualPathAry;
                    // Names are read with the same index as paths, so fileOrgNameAry must be at
                    // least as long as fileVirtualPathAry.
                    string[] arrFileOrgName = _entity_dextParam.fileOrgNameAry;

                    // default mode에서 url decode 제거
                    if (_entity_dextParam.mode == _const.RequestValue.MODE_NORMAL)
                    {
                        // In normal mode, paths and names are URL-decoded in place as UTF-8. The
                        // loop follows the path count.
                        for (int j = 0; j < arrFileVirtualPath.Length; j++)
                        {
                            arrFileVirtualPath[j] = HttpUtility.UrlDecode(arrFileVirtualPath[j], Encoding.UTF8);
                            arrFileOrgName[j] = HttpUtility.UrlDecode(arrFileOrgName[j], Encoding.UTF8);
                        }
                    }

                    string[] tmpCustomValue = GetRequestValue(hContext, _const.DextField.CUSTOM_VALUE);
                    // Extra request headers and replacement streams can come only from the
                    // path-change handler, and both stay null without it.
                    Hashtable ht_AddHttpHeader = null;
                    Stream[] fs_Stream = null;
                    if (pOpenDownloadPathChangeEventEx != null)
                    {
                        try
                        {
                            Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                            entity.Context = hContext;
                            entity.DownloadFilePath = arrFileVirtualPath;
                            entity.DownloadFileName = arrFileOrgName;
                            entity.DownloadCustomValue = tmpCustomValue;

                            // The path-change handler may replace the path array, add headers for
                            // URL requests, or supply streams. Names are not read back from the
                            // entity here.
                            pOpenDownloadPathChangeEventEx(entity);
                            arrFileVirtualPath = entity.DownloadFilePath;

                            ht_AddHttpHeader = entity.HmAddHttpHeader;

                            // A non-null stream array puts every entry into stream mode and needs
                            // one stream for each virtual path index.
                            fs_Stream = entity.DownloadFileStream;
                        }
                        catch (Exception _ex)
                        {
                            if (!bPluginCall)
                            {
                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                {
                                    if (!string.IsNullOrEmpty(GUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }
                            // Handler failures here use the after-open description, unlike
                            // failures of the before-init handler later on.
                            string retVal = _const.Error.SERVER_EXCEPTION + "|" + (bServerErrorMessageFlag ? _const.Error.OPEN_AFTER_CUSTOM_EXCEPTION_DESC + _ex.Message : "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.SERVER_EXCEPTION + "|" + _const.Error.OPEN_AFTER_CUSTOM_EXCEPTION_DESC + _ex.ToString(), _str_DebugFilePath);
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return retVal;
                        }
                    }

                    // 업로드 파일 리스트를 가져오는 방식에서, 다운로드 가능 파일 리스트 확인로직에 실패했을시 실패처리하도록 처리
                    if (pCustomError != null)
                    {
                        // pCustomError is checked before any path is resolved, so a set error
                        // stops the run without touching any file.
                        if (!bPluginCall)
                        {
                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                            {
                                if (!string.IsNullOrEmpty(GUID))
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                    }
                                }
                            }
                        }

                        string retVal = _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                        return retVal;
                    }


                    // Stream mode fills only the stream list, and path mode fills only the path
                    // list. The name list follows whichever of the two is filled.
                    List<string> strAllowedFilepathList = new List<string>(); // file이 체크를 통과한 path list
                    List<System.IO.Stream> strAllowedFileStreamList = new List<System.IO.Stream>(); // file이 체크를 통과한 Stream list

                    List<string> strOrgNameList = new List<string>(); // 체크를 통과한 file path의 org name list

                    string fPath = string.Empty;

                    string currentDomainurl = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Authority;

                    // A non-empty directDownload skips every local lookup, so each entry takes the
                    // URL route.
                    string directDownload = _entity_dextParam.directDownload;

                    for (int j = 0; j < arrFileVirtualPath.Length; j++)
                    {
                        // tmppath is reset for each entry but fPath is not. In stream mode fPath
                        // is never assigned and stays empty for every entry.
                        tmppath = "";

                        if (fs_Stream != null)
                        {
                            // In stream mode the stream at the same index is used with its request
                            // name, and the virtual path itself is ignored.
                            strAllowedFileStreamList.Add(fs_Stream[j]);
                            strOrgNameList.Add(arrFileOrgName[j]);
                        }
                        else
                        {
                            fPath = arrFileVirtualPath[j];

                            // The first lookup joins the download root and the path as plain
                            // strings. For root "D:\files\" and path "a.pdf" the file is
                            // "D:\files\a.pdf"; a root without a trailing separator joins straight
                            // onto the name.
                            if (string.IsNullOrEmpty(directDownload) &&
                                !fPath.StartsWith("http") && !string.IsNullOrEmpty(downloadRootPath) &&
                                File.Exists(downloadRootPath + fPath))
                            {
                                strAllowedFilepathList.Add(downloadRootPath + fPath);
                                strOrgNameList.Add(arrFileOrgName[j]);
                                tmppath = downloadRootPath + fPath;
                            }
                            else if (string.IsNullOrEmpty(directDownload) &&
                                      !fPath.StartsWith("http") && File.Exists(fPath))
                            {
                                // The second lookup uses the path as sent. It applies when there
                                // is no root or the rooted file does not exist.
                                strAllowedFilepathList.Add(fPath);
                                strOrgNameList.Add(arrFileOrgName[j]);
                                tmppath = fPath;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(directDownload) &&
                                     !string.IsNullOrEmpty(fPath))
                                {
                                    //파일 URL이 현재 Domain이 아닐 경우에도 현재 Domain으로 치환하여 서버 파일이 존재하면  다운로드 허용
                                    string checkFilepah = string.Empty;
                                    // Replace removes the scheme text wherever it appears, not
                                    // only at the start of the string.
                                    checkFilepah = fPath.Replace("http://", "");
                                    checkFilepah = checkFilepah.Replace("https://", "");
                                    // Without a slash, the remaining text, such as "a.pdf", is
                                    // passed to MapPath unchanged.
                                    if (checkFilepah.IndexOf("/") >= 0)
                                    {
                                        checkFilepah = checkFilepah.Substring(checkFilepah.IndexOf("/"));
                                    }
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(checkFilepah))
                                        {
                                            if (!string.IsNullOrEmpty(downloadRootPath))
                                            {
                                                checkFilepah = hContext.Request.MapPath(downloadRootPath + checkFilepah);
                                            }
                                            else
                                            {
                                                checkFilepah = hContext.Request.MapPath(checkFilepah);
                                            }

                                            if (File.Exists(checkFilepah))
                                            {
                                                // The mapped file becomes both the entry path and
                                                // tmppath for the checks below.
                                                strAllowedFilepathList.Add(checkFilepah);
                                                strOrgNameList.Add(arrFileOrgName[j]);
                                                tmppath = checkFilepah;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // Any MapPath error is swallowed, so the entry falls
                                        // through to the URL route.
                                        checkFilepah = "";
                                    }
                                }

                                // Only entries that are still unresolved reach the URL route.
                                if (string.IsNullOrEmpty(tmppath))
                                {
                                    // 외부 Web URL 다운로드 여부. & URL 확인
                                    // 추가 Header 배열에 따른 처리
                                    if (_b_useExternalDownload)
                                    {
                                        // protocol 체크
                                        if (fPath.IndexOf("http://") == -1 && fPath.IndexOf("https://") == -1 && fPath.IndexOf("/") != -1)
                                        {
                                            // A path without a scheme but with a slash is rebuilt
                                            // on the current site: "x/docs/a.pdf" becomes
                                            // currentDomainurl + "/docs/a.pdf".
                                            fPath = currentDomainurl + fPath.Substring(fPath.IndexOf("/"));
                                        }

                                        // Only http and https URLs are fetched; anything else is
                                        // unresolved.
                                        if (fPath.IndexOf("http://") > -1 || fPath.IndexOf("https://") > -1)
                                        {
                                            // AllowExternalDownloadUrlCheck compares the URL with
                                            // arrAllowExternalDownloadUrl and the current site. A
                                            // non-empty return is a ready error response and ends
                                            // the run.
                                            string returnvalue = AllowExternalDownloadUrlCheck(arrAllowExternalDownloadUrl, fPath, currentDomainurl, _entity_dextParam.crossDomain, bServerErrorMessageFlag, true, strResponseStringMode, directDownload);
                                            if (returnvalue != string.Empty)
                                            {
                                                if (!bPluginCall)
                                                {
                                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                    {
                                                        if (!string.IsNullOrEmpty(GUID))
                                                        {
                                                            if (downloadStatusSave == "session")
                                                            {
                                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                            }
                                                            else if (downloadStatusSave == "file")
                                                            {
                                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                            }
                                                        }
                                                    }
                                                }
                                                hContext.Response.Clear();
                                                hContext.Response.Write(returnvalue);
                                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.INACCESSIBLE_URL + "|" + "It is not a downloadable / openable url. - filePath : " + fPath, _str_DebugFilePath);

                                                return _const.Error.INACCESSIBLE_URL + "|" + (bServerErrorMessageFlag ? _const.Error.INACCESSIBLE_URL_DESC : "");
                                            }

                                            // CheckExternalWebFile receives the extra headers and
                                            // the cookie setting, and its result becomes the
                                            // entry's path. An empty result is treated as not
                                            // found.
                                            fPath = CheckExternalWebFile(fPath, ht_AddHttpHeader, bExternalFileBasicCookieSetting);
                                        }
                                        else
                                        {
                                            // Even after rebuilding, the path has no http or https
                                            // scheme, so the entry is unresolved.
                                            fPath = "";
                                        }
                                    }
                                    else
                                    {
                                        // External download is off, so an entry that failed every
                                        // local lookup is unresolved.
                                        fPath = "";
                                    }

                                    // An unresolved entry fails the run unless bZipFailFileAllow
                                    // turns it into a placeholder.
                                    if (string.IsNullOrEmpty(fPath))
                                    {
                                        // pZipFailFileAllow 값이 true 일 경우에만
                                        if (!bZipFailFileAllow)
                                        {
                                            if (!bPluginCall)
                                            {
                                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                {
                                                    if (!string.IsNullOrEmpty(GUID))
                                                    {
                                                        if (downloadStatusSave == "session")
                                                        {
                                                            hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                        }
                                                        else if (downloadStatusSave == "file")
                                                        {
                                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                        }
                                                    }
                                                }
                                            }
                                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|010|Not found file on server - filePath : " + fPath, _str_DebugFilePath);
                                            hContext.Response.Clear();
                                            hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_FOUND_FILE + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_FOUND_FILE_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                            return _const.Error.NOT_FOUND_FILE + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_FOUND_FILE_DESC : "");
                                        }
                                        else
                                        {
                                            // A placeholder works as in the custom branch: the
                                            // path is empty, the name is kept, and the zip later
                                            // gets an empty entry ending in DELETED.
                                            strAllowedFilepathList.Add("");
                                            strOrgNameList.Add(arrFileOrgName[j]);
                                        }
                                    }
                                    else
                                    {
                                        // The result of the URL route is stored as the entry path.
                                        // If it starts with http it is fetched while zipping;
                                        // otherwise it is opened as a file.
                                        strAllowedFilepathList.Add(fPath);
                                        strOrgNameList.Add(arrFileOrgName[j]);
                                    }
                                }
                            }
                        }

                        // The checks run only for requests without directDownload and only when
                        // fPath, the path as sent or rebuilt, does not start with "http". A
                        // resolved local file gets the path checks, and anything else is judged by
                        // its request name.
                        if (string.IsNullOrEmpty(directDownload) && !fPath.StartsWith("http"))
                        {
                            // A non-empty tmppath means a local file was found by one of the three
                            // lookups.
                            if (tmppath != "")
                            {
                                // 파일 경로 확인. ";|%00|%zz" 지정된 값들은 이 경로 문자열에 들어 있을 수 없음.(파일 경로 변조 가능성 높음)
                                if (CheckFilePath(rxPattern, tmppath))
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|031|The file path contains a null byte attack string - CheckFilePath : " + tmppath, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NULL_BYTE_ATTACK_STRING + "|" + (bServerErrorMessageFlag ? _const.Error.NULL_BYTE_ATTACK_STRING_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                    return _const.Error.NULL_BYTE_ATTACK_STRING + "|" + (bServerErrorMessageFlag ? _const.Error.NULL_BYTE_ATTACK_STRING_DESC : "");
                                }

                                //허용확장자 & Black List 체크
                                if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rx, tmppath))
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|012|Not allowed file extension - CheckFilePath : " + tmppath, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                    return _const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : "");
                                }

                                // Forbidden words are matched against the resolved file's name,
                                // which can differ from the entry name sent in fileOrgNameAry.
                                string tmpFileName = Path.GetFileName(tmppath);

                                // 금칙어 체크 - Zip파일을 서버에서 만들기 때문에 Zip 파일명 Check
                                if (!CheckBlackWord(fileBlackWordList, tmpFileName))
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|018|There does not allow the string included in file name - FileName : " + tmpFileName, _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                    return _const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : "");
                                }

                                // AllowDirectoryPathCheck sees the resolved local path, for
                                // instance the MapPath result of the third lookup.
                                if (allowDownloadDirectoryPath != null)
                                {
                                    string returnvalue = AllowDirectoryPathCheck(allowDownloadDirectoryPath, tmppath, _entity_dextParam.crossDomain, bServerErrorMessageFlag, "D", true, strResponseStringMode);
                                    if (returnvalue != string.Empty)
                                    {
                                        if (!bPluginCall)
                                        {
                                            if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                            {
                                                if (!string.IsNullOrEmpty(GUID))
                                                {
                                                    if (downloadStatusSave == "session")
                                                    {
                                                        hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                    }
                                                    else if (downloadStatusSave == "file")
                                                    {
                                                        DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                    }
                                                }
                                            }
                                        }
                                        hContext.Response.Clear();
                                        hContext.Response.Write(returnvalue);
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|028|Not a downloadable path - CheckFilePath : " + tmppath, _str_DebugFilePath);

                                        return _const.Error.NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_DOWNLOAD_DIRECTORY_PATH_DESC : "");
                                    }
                                }
                            }
                            else
                            {
                                // 파일없어도 허용된 확장자가 아닌 경우 return 처리
                                if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rx, arrFileOrgName[j]))
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    // Placeholders and streams have no resolved path, so the
                                    // extension and forbidden-word checks use the request name,
                                    // and the log reports it.
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|012|Not allowed file extension - FileOrgName : " + arrFileOrgName[j], _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                    return _const.Error.NOT_ALLOWED_FILE_EXTENSION + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOWED_FILE_EXTENSION_DESC : "");
                                }

                                // 금칙어 체크 - Zip파일을 서버에서 만들기 때문에 Zip 파일명 Check
                                if (!CheckBlackWord(fileBlackWordList, arrFileOrgName[j]))
                                {
                                    if (!bPluginCall)
                                    {
                                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                        {
                                            if (!string.IsNullOrEmpty(GUID))
                                            {
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                                }
                                            }
                                        }
                                    }
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|018|There does not allow the string included in file name - FileOrgName : " + arrFileOrgName[j], _str_DebugFilePath);
                                    hContext.Response.Clear();
                                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                    return _const.Error.NOT_ALLOW_STRING_IN_FILENAME + "|" + (bServerErrorMessageFlag ? _const.Error.NOT_ALLOW_STRING_IN_FILENAME_DESC : "");
                                }
                            }
                        }

                    }

                    // Continues when at least one path, placeholder or stream was collected. If
                    // none was, Run ends with null and nothing is written to the response.
                    if (string.IsNullOrEmpty(errmsg) && (strAllowedFilepathList.Count > 0 || strAllowedFileStreamList.Count > 0))
                    {
                        string[] tmpFilePath = null;
                        // In path mode the handler gets the resolved paths or URLs. In stream mode
                        // it gets one empty string per stream.
                        if(strAllowedFilepathList != null && strAllowedFilepathList.Count>0)
                        {
                            tmpFilePath = new string[strAllowedFilepathList.Count];
                            for (int j = 0; j < strAllowedFilepathList.Count; j++)
                            {
                                tmpFilePath[j] = strAllowedFilepathList[j];
                            }
                        }
                        else if(strAllowedFileStreamList != null && strAllowedFileStreamList.Count>0)
                        {
                            tmpFilePath = new string[strAllowedFileStreamList.Count];
                            for ( int j = 0; j < strAllowedFileStreamList.Count; j++ )
                            {
                                tmpFilePath[j] = "";
                            }
                        }

                        string[] tmpOrgName = new string[strOrgNameList.Count];

                        for (int j = 0; j < strOrgNameList.Count; j++)
                        {
                            tmpOrgName[j] = strOrgNameList[j];
                        }

                        if (pOpenDownloadBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                                entity.Context = hContext;
                                entity.DownloadFilePath = tmpFilePath;
                                entity.DownloadFileName = tmpOrgName;
                                entity.DownloadCustomValue = tmpCustomValue;

                                // Paths are copied back only in path mode, names always, both by
                                // index. A non-empty password from the handler replaces the
                                // configured one.
                                pOpenDownloadBeforeInitializeEventEx(entity);
                                tmpFilePath = entity.DownloadFilePath;
                                tmpOrgName = entity.DownloadFileName;
                                if (strAllowedFilepathList != null && strAllowedFilepathList.Count > 0)
                                {
                                    for (int j = 0; j < tmpFilePath.Length; j++)
                                    {
                                        strAllowedFilepathList[j] = tmpFilePath[j];

                                    }
                                }
                                for (int i = 0; i < tmpOrgName.Length; i++)
                                    strOrgNameList[i] = tmpOrgName[i];

                                if (!string.IsNullOrEmpty(entity.ZipFilePassword))
                                {
                                    zipFilePassword = entity.ZipFilePassword;
                                }
                            }
                            catch (Exception _ex)
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                string retVal = _const.Error.SERVER_EXCEPTION + "|" + (bServerErrorMessageFlag ? _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.Message : "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.SERVER_EXCEPTION + "|" + _const.Error.OPEN_BEFORE_CUSTOM_EXCEPTION_DESC + _ex.ToString(), _str_DebugFilePath);
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                                return retVal;
                            }
                        }

                        // As in the custom branches, a set pCustomError ends the run in the else
                        // below.
                        if (pCustomError == null)
                        {
                            //===========================================================================================================
                            // 파일 이름 중복을 처리.
                            //===========================================================================================================
                            int i_cnt = strOrgNameList.Count;
                            string strDuplicatedFilterChar = _entity_dextParam.fileNameRuleEx;

                            // Duplicate names are renamed here with the same rules and the same
                            // backward walk as in the custom branches.
                            for (int i_Cnt = i_cnt - 1; i_Cnt >= 0; i_Cnt--)
                            {
                                string strDupSuffix = "";
                                List<string> strOrgName_temp = strOrgNameList.GetRange(0, i_cnt);
                                strOrgName_temp.RemoveAt(i_Cnt);
                                string strOrgName_ori = strOrgNameList[i_Cnt];

                                if (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                {
                                    if (string.IsNullOrEmpty(strDuplicatedFilterChar))
                                    {
                                        if (strOrgName_ori.IndexOf('\\') > -1) // 폴더구조인지 체크
                                        {
                                            strOrgNameList[i_Cnt] = strOrgName_ori.Substring(0, strOrgName_ori.LastIndexOf('\\') + 1) + GenerateUniqueKey() + "_" + strOrgName_ori.Substring(strOrgName_ori.LastIndexOf('\\') + 1);
                                        }
                                        else
                                        {
                                            strOrgNameList[i_Cnt] = GenerateUniqueKey() + "_" + strOrgName_ori;
                                        }
                                    }
                                    else
                                    {
                                        // 파일명 중복처리.
                                        int fixedLength = strOrgName_ori.LastIndexOf(".");
                                        string fixedOrgName_ori = strOrgName_ori;
                                        string fixedExt = string.Empty;
                                        if (fixedLength > -1)
                                        {
                                            fixedOrgName_ori = strOrgName_ori.Substring(0, fixedLength);
                                            fixedExt = strOrgName_ori.Substring(fixedLength);
                                        }

                                        if (strDuplicatedFilterChar.Equals("i"))
                                        {
                                            int count = 0;
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                strDupSuffix = " (" + count + ")";
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }
                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                        else if (strDuplicatedFilterChar.IndexOf("i") > -1)
                                        {
                                            int count = 0;
                                            string _tmp2 = string.Empty;

                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                ++count;
                                                _tmp2 = strDuplicatedFilterChar.Replace("i", count.ToString());
                                                strOrgName_ori = fixedOrgName_ori + _tmp2 + fixedExt;
                                            }

                                            strOrgNameList[i_Cnt] = strOrgName_ori;

                                        }
                                        else
                                        {
                                            while (strOrgName_temp.IndexOf(strOrgName_ori) > -1)
                                            {
                                                strDupSuffix += strDuplicatedFilterChar;
                                                strOrgName_ori = fixedOrgName_ori + strDupSuffix + fixedExt;
                                            }
                                            strOrgNameList[i_Cnt] = strOrgName_ori;
                                        }
                                    }
                                }
                            }

                            //===========================================================================================================

                            hContext.Response.Clear();

                            // This HttpResponse option is for DotNetZip (Ionic.Zip)
                            //  If the value is set true, save page compilation directory memory exception is called.
                            hContext.Response.BufferOutput = false;


                            //==============================================================================================================

                            string tmpZipName = string.Empty;

                            // 실시간 설정함 값이 있는지 체크
                            string entityZipname = _entity_dextParam.downloadZipFileName;
                            if (!string.IsNullOrEmpty(entityZipname))
                            {
                                tmpZipName = entityZipname;
                            }
                            else
                            {
                                tmpZipName = zipFileName;
                            }

                            string sHeaderFileName = GetHeaderFileName(tmpZipName);

                            // Response Header Content-Disposition 설정 - File명-Mime Type 지정-파일포맷 맵핑확인
                            string UserAgent_ = hContext.Request.UserAgent != null ? hContext.Request.UserAgent.ToLower() : null;
                            if (UserAgent_ != null &&
                                 (UserAgent_.IndexOf("chrome") < 0 ||
                                 (UserAgent_.IndexOf("mac os") >= 0 && UserAgent_.IndexOf("safari") >= 0) ||
                                 UserAgent_.IndexOf("samsungbrowser") >= 0 ||
                                 UserAgent_.IndexOf("daum") >= 0))
                            {
                                // 크롬을 제외한 브라우저에서 utf-8로 filename을 전송하도록 shortcut으로 변경
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename*=utf-8''" + sHeaderFileName);
                            }
                            else
                            {
                                hContext.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sHeaderFileName + "\"");
                            }

                            hContext.Response.ContentType = "application/octet-stream"; // 파일MimeType별 다운로드시 200번 발생문제로, *로 통일처리


                            // 다운로드 URL 파일 용량 판단  Request 이용
                            long cn = 0;
                            // In path mode the total is summed entry by entry. Files count their
                            // FileInfo.Length, and http entries count the ContentLength of a
                            // separate request. The header is sent only when the total is
                            // positive.
                            if (strAllowedFilepathList.Count > 0)
                            {
                                for (int i = 0; i < strAllowedFilepathList.Count; i++)
                                {
                                    if (strAllowedFilepathList[i] != "")
                                    {
                                        // Entries starting with "http" in any letter case are
                                        // treated as URLs, and all others as local files.
                                        if (strAllowedFilepathList[i].ToLower().StartsWith("http"))
                                        {

                                            HttpWebRequest req = null;
                                            HttpWebResponse rep = null;

                                            // This request only reads the size. The content is
                                            // fetched again by a second request while zipping.
                                            req = (HttpWebRequest)WebRequest.Create(strAllowedFilepathList[i]);

                                            // Download URL에 대한 cookie 셋팅
                                            if (bExternalFileBasicCookieSetting)
                                            {
                                                // The current request's cookies, taken from
                                                // GetCookieValue, are forwarded as one Cookie
                                                // header.
                                                string sessionCookie = Base.GetCookieValue(hContext);
                                                req.Headers.Add("Cookie", sessionCookie);
                                            }

                                            if (ht_AddHttpHeader != null)
                                            {
                                                // Each handler-supplied header is added under its
                                                // key. Values are cast to string, so a non-string
                                                // value throws outside any catch.
                                                foreach (string _keyName in ht_AddHttpHeader.Keys)
                                                {
                                                    string headerName = _keyName;
                                                    string headerValue = (string)ht_AddHttpHeader[_keyName];
                                                    req.Headers.Add(headerName, headerValue);
                                                }
                                            }

                                            // Each request uses a fixed prefix followed by a new
                                            // GUID as its user agent.
                                            req.UserAgent = "DEXT5" + Guid.NewGuid().ToString();
                                            // HttpWebRequest.Timeout is in milliseconds, so
                                            // GetResponse waits up to one minute.
                                            req.Timeout = 60000; // Download Timeout 1분

                                            rep = (HttpWebResponse)req.GetResponse();

                                            cn += rep.ContentLength;
                                            rep.Close();
                                        }
                                        else
                                        {
                                            FileInfo finfo = new FileInfo(strAllowedFilepathList[i]);
                                            cn += finfo.Length;
                                        }
                                    }
                                }
                                // Without a positive total, no size header is sent, and progress
                                // and the final record show NA instead of a total.
                                if (cn > 0)
                                {
                                    hContext.Response.AddHeader("X-Raon-Cl", cn.ToString());
                                }
                            }
                            else if (strAllowedFileStreamList.Count > 0)
                            {
                                // Stream mode sends the header even when the total is 0.
                                for (int i = 0; i < strAllowedFileStreamList.Count; i++)
                                {
                                    cn += strAllowedFileStreamList[i].Length;
                                }
                                hContext.Response.AddHeader("X-Raon-Cl", cn.ToString());
                            }

                            //===============================================================================================================
                            // Zip다운로드

                            long readCnt = 0;

                            try
                            {
                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application.Remove(GUID);
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_DELETE, GUID, "", physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                                // Zip File Create
                                using (ZipOutputStream zipStream = new ZipOutputStream(hContext.Response.OutputStream))
                                {
                                    CompressionLevel tmpCompressionLevel = CompressionLevel.None;
                                    if (useHighCompressionRatio)
                                    {
                                        tmpCompressionLevel = CompressionLevel.BestCompression;
                                    }

                                    zipStream.CompressionLevel = tmpCompressionLevel;
                                    zipStream.AlternateEncodingUsage = ZipOption.Always;
                                    zipStream.AlternateEncoding = Encoding.GetEncoding(949);
                                    zipStream.Comment = "This zip was created from DEXT5 Upload.";
                                    zipStream.EnableZip64 = _enableZip64;

                                    if (!string.IsNullOrEmpty(zipFilePassword))
                                    {
                                        zipStream.Password = zipFilePassword;
                                        zipStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                                    }

                                    // Path mode and stream mode are written by separate loops, and
                                    // only one of the two lists is filled.
                                    if (strAllowedFilepathList.Count > 0)
                                    {
                                        for (int i = 0; i < strAllowedFilepathList.Count; i++)
                                        {
                                            if (strAllowedFilepathList[i] != "")
                                            {
                                                if (strOrgNameList[i].IndexOf('\\') > -1) // 폴더구조인지 체크
                                                {
                                                    zipStream.PutNextEntry(strOrgNameList[i].Replace('\\', '/'));
                                                }
                                                else
                                                {
                                                    zipStream.PutNextEntry(strOrgNameList[i]);
                                                }

                                                // URL entries are downloaded during zipping and
                                                // piped into the entry chunk by chunk. The cookie,
                                                // header, timeout and user-agent rules match those
                                                // of the size request.
                                                if (strAllowedFilepathList[i].ToLower().StartsWith("http"))
                                                {
                                                    HttpWebRequest req = null;
                                                    HttpWebResponse rep = null;
                                                    req = (HttpWebRequest)WebRequest.Create(strAllowedFilepathList[i]);

                                                    // Download URL에 대한 cookie 셋팅
                                                    if (bExternalFileBasicCookieSetting)
                                                    {
                                                        string sessionCookie = Base.GetCookieValue(hContext);
                                                        req.Headers.Add("Cookie", sessionCookie);
                                                    }

                                                    if (ht_AddHttpHeader != null)
                                                    {
                                                        foreach (string _keyName in ht_AddHttpHeader.Keys)
                                                        {
                                                            string headerName = _keyName;
                                                            string headerValue = (string)ht_AddHttpHeader[_keyName];
                                                            req.Headers.Add(headerName, headerValue);
                                                        }
                                                    }

                                                    req.Timeout = 60000; // Download Timeout 1분

                                                    req.UserAgent = "DEXT5" + Guid.NewGuid().ToString();

                                                    // The response and its stream are disposed after the
                                                    // entry. A disconnected client stops the copy, but
                                                    // the response is still closed.
                                                    using (rep = (HttpWebResponse)req.GetResponse())
                                                    {
                                                        using (System.IO.Stream sdownstream = rep.GetResponseStream())
                                                        {
                                                            byte[] buffer = new byte[iBufferSize]; // BUFFER
                                                            int length = 0;
                                                            while (hContext.Response.IsClientConnected && (length = sdownstream.Read(buffer, 0, buffer.Length)) > 0)  //버퍼 사이즈로 Read(이동)  한이유 : 임시 버퍼
                                                            {
                                                                zipStream.Write(buffer, 0, length); //버퍼 Length로 Write(출력)
                                                                if (!bPluginCall)
                                                                {
                                                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                                    {
                                                                        readCnt += length;
                                                                        if (!string.IsNullOrEmpty(GUID))
                                                                        {
                                                                            // Progress for URL chunks uses "N/A" as the total
                                                                            // when no positive size is known, followed by "|"
                                                                            // and the bytes read so far.
                                                                            string per = "";
                                                                            if (cn > 0)
                                                                            {
                                                                                per = cn.ToString() + "|" + readCnt.ToString();
                                                                            }
                                                                            else
                                                                            {
                                                                                per = "N/A" + "|" + readCnt.ToString();
                                                                            }

                                                                            if (downloadStatusSave == "session")
                                                                            {
                                                                                hContext.Application[GUID] = per;
                                                                            }
                                                                            else if (downloadStatusSave == "file")
                                                                            {
                                                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, per, physicalPath, virtualPath);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }//End of while

                                                        }
                                                    }

                                                    // 중간에 Response stream이 끊어진 경우 Close 처리
                                                    rep.Close();
                                                }
                                                else
                                                {
                                                    // Local entries are read and counted the same way as
                                                    // in the custom path branch.
                                                    using (System.IO.FileStream fs = System.IO.File.Open(strAllowedFilepathList[i], System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                    {
                                                        byte[] buffer = new byte[iBufferSize]; // BUFFER
                                                        int length; //파일 스트림 길이
                                                        while (hContext.Response.IsClientConnected && (length = fs.Read(buffer, 0, buffer.Length)) > 0)  //버퍼 사이즈로 Read(이동)  한이유 : 임시 버퍼
                                                        {
                                                            zipStream.Write(buffer, 0, length); //버퍼 Length로 Write(출력)
                                                            if (!bPluginCall)
                                                            {
                                                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                                {
                                                                    readCnt += length;
                                                                    if (!string.IsNullOrEmpty(GUID))
                                                                    {
                                                                        if (downloadStatusSave == "session")
                                                                        {
                                                                            hContext.Application[GUID] = cn.ToString() + "|" + readCnt.ToString();
                                                                        }
                                                                        else if (downloadStatusSave == "file")
                                                                        {
                                                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, cn.ToString() + "|" + readCnt.ToString(), physicalPath, virtualPath);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }//End of while
                                                    }//End of using FileStream
                                                }
                                            }
                                            else
                                            {
                                                // 업로드 파일이 실패했을경우 Entry 추가 후
                                                zipStream.PutNextEntry(strOrgNameList[i] + _const.DownloadInfo.DELETED);
                                            }
                                        } // End of for ==================
                                    }
                                    else if (strAllowedFileStreamList.Count > 0)
                                    {
                                        // Stream entries are read from their current position and
                                        // left open; this branch has no placeholders.
                                        for (int i = 0; i < strAllowedFileStreamList.Count; i++)
                                        {
                                            if (strOrgNameList[i].IndexOf('\\') > -1) // 폴더구조인지 체크
                                            {
                                                zipStream.PutNextEntry(strOrgNameList[i].Replace('\\', '/'));
                                            }
                                            else
                                            {
                                                zipStream.PutNextEntry(strOrgNameList[i]);
                                            }

                                            byte[] buffer = new byte[iBufferSize]; // BUFFER
                                            int length; //파일 스트림 길이
                                            while (hContext.Response.IsClientConnected && (length = strAllowedFileStreamList[i].Read(buffer, 0, buffer.Length)) > 0)  //버퍼 사이즈로 Read(이동)  한이유 : 임시 버퍼
                                            {
                                                zipStream.Write(buffer, 0, length); //버퍼 Length로 Write(출력)
                                                if (!bPluginCall)
                                                {
                                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                                    {
                                                        readCnt += length;
                                                        if (!string.IsNullOrEmpty(GUID))
                                                        {
                                                            if (downloadStatusSave == "session")
                                                            {
                                                                hContext.Application[GUID] = cn.ToString() + "|" + readCnt.ToString();
                                                            }
                                                            else if (downloadStatusSave == "file")
                                                            {
                                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, cn.ToString() + "|" + readCnt.ToString(), physicalPath, virtualPath);
                                                            }
                                                        }
                                                    }
                                                }
                                            }//End of while
                                        } // End of for
                                    }
                                }// End of using

                            }
                            finally
                            {
                                hContext.Response.Flush();


                                if (!bPluginCall)
                                {
                                    if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                    {
                                        if (!string.IsNullOrEmpty(GUID))
                                        {
                                            // The final record is complete or cancel, followed by
                                            // cn, or by NA when no positive total was known.
                                            string per = "";
                                            if (hContext.Response.IsClientConnected)
                                            {
                                                if (cn > 0)
                                                {
                                                    per = _const.LogType.STATUS_COMPLETE + "|" + cn.ToString();
                                                }
                                                else
                                                {
                                                    per = _const.LogType.STATUS_COMPLETE + "|" + _const.LogType.NA;
                                                }
                                            }
                                            else
                                            {
                                                if (cn > 0)
                                                {
                                                    per = _const.LogType.STATUS_CANCEL + "|" + cn.ToString();
                                                }
                                                else
                                                {
                                                    per = _const.LogType.STATUS_CANCEL + "|" + _const.LogType.NA;
                                                }
                                            }

                                            if (downloadStatusSave == "session")
                                            {
                                                hContext.Application[GUID] = per;
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, per, physicalPath, virtualPath);
                                            }
                                        }
                                    }
                                }
                            }


                            //==============================================================================================================

                            // step에서 파일 이동시 변경된 filepath 정보를 worklog에 쓰기 위해 사용.
                            if (strAllowedFilepathList.Count > 0)
                            {
                                // Path mode returns path, separator and entry name for each entry,
                                // URL entries included.
                                for (int i = 0; i < strAllowedFilepathList.Count; i++)
                                {
                                    strAllowedFilepathList[i] = strAllowedFilepathList[i] + _const.TEMP_FILE_SEPERATOR + strOrgNameList[i];
                                }

                                return strAllowedFilepathList;
                            }
                            else if (strAllowedFileStreamList.Count > 0)
                            {
                                // step에서 파일 이동시 변경된 filepath 정보를 worklog에 쓰기 위해 사용.
                                for (int i = 0; i < strAllowedFileStreamList.Count; i++)
                                {
                                    // Stream mode returns the name list itself, with each name
                                    // prefixed by the separator, such as the separator followed by
                                    // "a.txt".
                                    strOrgNameList[i] = _const.TEMP_FILE_SEPERATOR + strOrgNameList[i];
                                }

                                return strOrgNameList;
                            }
                            

                        }
                        else
                        {
                            // Reached when pCustomError was set. The fail record is written and
                            // the custom error is reported.
                            if (!bPluginCall)
                            {
                                if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                                {
                                    if (!string.IsNullOrEmpty(GUID))
                                    {
                                        if (downloadStatusSave == "session")
                                        {
                                            hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                        }
                                        else if (downloadStatusSave == "file")
                                        {
                                            DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                        }
                                    }
                                }
                            }

                            string retVal = _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, _const.Error.CUSTOM_EXCEPTION + "|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                            hContext.Response.Clear();
                            hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(retVal, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                            return retVal;
                        }
                    }
                }
                else
                {
                    // The request carried no virtual paths. The fail record is written first and
                    // the run ends as an invalid parameter.
                    if (!bPluginCall)
                    {
                        if (string.IsNullOrEmpty(downloadSize) || downloadSize != "0")
                        {
                            if (!string.IsNullOrEmpty(GUID))
                            {
                                if (downloadStatusSave == "session")
                                {
                                    hContext.Application[GUID] = _const.LogType.STATUS_FAIL + "|";
                                }
                                else if (downloadStatusSave == "file")
                                {
                                    DownloadStatusInfoReadWrite(_const.DownloadInfo.TYPE_WRITE, GUID, _const.LogType.STATUS_FAIL + "|", physicalPath, virtualPath);
                                }
                            }
                        }
                    }
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, LogUtil.LOG_ERROR, "error|009|Invalid parameter on server", _str_DebugFilePath);
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResultMessage(_const.Reason.FAIL + GetResponseString(_const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));

                    return _const.Error.INVALID_PARAMETER + "|" + (bServerErrorMessageFlag ? _const.Error.INVALID_PARAMETER_DESC : "");
                }
            }

            // Reached only when the checks passed but no entry was collected, for example an empty
            // custom list with an empty name array. Nothing has been written to the response.
            return null;
        }
    }
}
