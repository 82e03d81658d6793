/*
 * Handles an upload request that creates a target location without a file body. It resolves a
 * path, lets host callbacks rewrite that path and the response name, and checks the path against
 * null-byte strings, extension lists, banned words and allowed directories. It then creates the
 * parent directory, writes a zero-byte file when b_zeroFile is set, and writes a delimited result
 * string to the response. Control runs through the before-initialize callbacks, the checks, the
 * before-complete callbacks, the final response write and, only after a successful result, the
 * complete callbacks. A failure in most checks or callbacks clears the response, writes an
 * "error|code|message" string, logs it and returns at once. Run returns null on every path; its
 * real output is what it writes to hContext.Response.
 */
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;
using System;
using System.Web;
using System.Web.Hosting;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Configured once through the constructor; Run reads these fields and the shared state
    /// inherited from Base, such as hContext, _entity_dextParam and the logging settings.
    /// </summary>
    public class UploadEmptyFolder : Base
    {
        /// <summary>
        /// Checked by CheckBlackWord against the file-name part of the resolved location only, so
        /// directory names are not matched against it.
        /// </summary>
        private String[] fileBlackWordList = null;                       // 금지된 문자열 체크
        /// <summary>
        /// When null the allowed-directory check in Run is skipped entirely; otherwise
        /// AllowDirectoryPathCheck must return an empty string for the upload to proceed.
        /// </summary>
        private String[] allowUploadDirectoryPath = null;                // DEXT5Upload 허용된 까지 까지만 업로드를 허용한다.
        /// <summary>
        /// When non-empty it wins over virtualPath: the response path becomes the full server
        /// location unchanged.
        /// </summary>
        private String physicalPath = String.Empty;                      // 물리적 경로
        /// <summary>
        /// Used for the response path only when physicalPath is empty; its mapped physical root is
        /// stripped from the location and the virtual path is put in its place.
        /// </summary>
        private String virtualPath = String.Empty;                       // 가상 경로
        private String fileWhiteList = String.Empty;                     // 파일명 허용 확장명
        private String fileBlackList = String.Empty;                     // 파일명 금지 확장명
        /// <summary>
        /// Split on ',' and each piece is inserted as-is into a regex character class, so "_,."
        /// yields the pattern "[^0-9a-zA-Z_.]".
        /// </summary>
        private String allowExtensionSpecialSymbol = String.Empty;      // 파일 확장자 화이트/블랙리스트 사용시 허용된 특수문자
        /// <summary>
        /// When true, Run writes an empty file at the resolved location after creating its
        /// directory; the flag is also passed to GetFileLocationInfo and InitializeEventFileExec so
        /// they can resolve the location for that case.
        /// </summary>
        protected Boolean b_zeroFile = false;                            // UploadZeroFile: a zero-byte file instead of a folder

        /// <summary>
        /// Only stores settings; tempPath here is the configured value, and Run replaces it with
        /// the result of GetTempPath before any path is resolved.
        /// </summary>
        public UploadEmptyFolder(HttpContext context, String pTempPath, String pPhysicalPath, String pVirtualPath,
           String pFileWhiteList, String pFileBlackList, String[] pFileBlackWordList, String pAllowExtensionSpecialSymbol,
           Boolean bServerErrorMessageFlag, String[] pAllowUploadDirectoryPath, string strResponseStringMode) : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            this.tempPath = pTempPath;
            this.physicalPath = pPhysicalPath;
            this.virtualPath = pVirtualPath;
            this.fileWhiteList = pFileWhiteList;
            this.fileBlackList = pFileBlackList;
            this.fileBlackWordList = pFileBlackWordList;
            this.allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            this.allowUploadDirectoryPath = pAllowUploadDirectoryPath;
        }

        /// <summary>
        /// strErrorInfo carries either an error string starting with "error" or the success
        /// payload, and the first five characters decide both the "[OK]"/"[FAIL]" prefix and
        /// whether the complete callbacks run.
        /// </summary>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            String strErrorInfo = String.Empty;

            Boolean b_isIePlugin = false;
            String new_fileLocation = String.Empty;
            String responseFileName = String.Empty;
            String responseFileServerPath = String.Empty;
            // Set only by the Ex before-initialize callback and handed on unchanged to the Ex
            // before-complete and complete callbacks, so one request's Ex handlers can pass a
            // value among themselves.
            String shareValue = String.Empty;

            // Only ieplugin, html5 and html4 callers get past this point; any other caller gets
            // error 013 and falls through to the common response write with b_isIePlugin still
            // false.
            if ( !CheckCaller("ieplugin") && !CheckCaller("html5") && !CheckCaller("html4") ) { //웹하드IE(ocx,exe) 일때 TRUE, html5 true
                strErrorInfo = "error|013|" + (this.bServerErrorMessageFlag ? "Bad Request Type" : "");
            } else {
                //IE모드여부 검사.
                b_isIePlugin = CheckCaller("ieplugin");

                //Temp Path를 구한다.
                this.tempPath = GetTempPath(this.tempPath, this.physicalPath, this.virtualPath);

                //파일업로드 파라메타 생성.
                String fileName                     = _entity_dextParam.fileName;                       //원본파일 이름
                // Browsers on macOS can send names in decomposed Unicode form, and FormC
                // recomposes them, so 'e' plus a combining acute accent becomes the single
                // character 'é'; fileName is used only as the leading part of the non-plugin
                // response.
                if(CheckCaller("html5")) {
                    String userAgent = hContext.Request.UserAgent;

                    if(userAgent != null) {
                        if(userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1) {
                            fileName = fileName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }

                // Any exception not caught by the inner handlers below, including file-system
                // errors while creating the folder or file, becomes error 008 instead of escaping
                // Run.
                try
                {
                    //파일위치, 이름
                    String newFileLocationResult = null;
                    // The result is read in one of three forms: empty, a string starting with
                    // "error" that is passed through as is, or "location|name", which is split
                    // below.
                    newFileLocationResult = GetFileLocationInfo(this.tempPath, this.physicalPath, this.virtualPath, true, b_zeroFile, null, null, null, null, null, null, null);

                    new_fileLocation = String.Empty;
                    responseFileName = String.Empty;
                    // An empty result has no error text of its own, so the generic server-side
                    // error 008 stands in for it.
                    if(String.IsNullOrEmpty(newFileLocationResult))
                    {
                        strErrorInfo = "error|008|" + (this.bServerErrorMessageFlag ? "Error occured on the server side" : "");
                    }
                    else if(newFileLocationResult.IndexOf("error") == 0)   // 응답형식이 에러 일경우
                    {
                        strErrorInfo = newFileLocationResult;
                    }
                    else
                    {
                        String[] newFileLocationAry = newFileLocationResult.Split(new Char[] { '|' });
                        new_fileLocation = newFileLocationAry[0];
                        responseFileName = newFileLocationAry[1];

                        //--UploadHandlerBeforeInitializeEvent - START ------------------------------------------------------------------------------------------
                        Boolean _changeNewFileLocFlag = false;
                        // Kept so that a change made by either before-initialize callback can be
                        // detected; both comparisons are made against this original value.
                        String temp_new_fileLocation = new_fileLocation;
                        if(pBeforeInitializeEvent != null) {
                            try {
                                // The callback can replace the location and the response name
                                // through its ref parameters.
                                pBeforeInitializeEvent(this.hContext, ref new_fileLocation , ref responseFileName);
                                if(!temp_new_fileLocation.Equals(new_fileLocation)) {
                                    _changeNewFileLocFlag = true;    //임시경로가 변경된경우 파일정보를 재 수집한다.
                                }
                            }
                            catch(Exception e) {
                                // Returning here skips the final response block, so this error
                                // text is the whole response and no later callback runs.
                                this.hContext.Response.Clear();
                                this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                                return null;
                            }
                        }
                        // Runs after the plain callback, so it receives values that callback may
                        // already have changed.
                        if(pBeforeInitializeEventEx != null) {
                            try {
                                UploadEventEntity entity     = new UploadEventEntity();
                                entity.Context                    = hContext;
                                entity.NewFileLocation            = new_fileLocation;
                                entity.ResponseFileName           = responseFileName;
                                pBeforeInitializeEventEx(entity);
                                new_fileLocation              = entity.NewFileLocation;
                                responseFileName              = entity.ResponseFileName;
                                shareValue                    = entity.ShareValue;
                                if(!temp_new_fileLocation.Equals(new_fileLocation)) {
                                    _changeNewFileLocFlag = true;    //임시경로가 변경된경우 파일정보를 재 수집한다.
                                }
                            }
                            catch(Exception e) {
                                this.hContext.Response.Clear();
                                this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                                return null;
                            }
                        }
                        // A changed location is passed back through InitializeEventFileExec so
                        // that the location and name are derived again from the callback's choice,
                        // rather than used as given.
                        if(_changeNewFileLocFlag)
                        {
                            String[] new_file_info = this.InitializeEventFileExec(new_fileLocation, responseFileName, b_zeroFile);
                            new_fileLocation = new_file_info[0];
                            responseFileName = new_file_info[1];
                        }
                        //--UploadHandlerBeforeInitializeEvent - END ------------------------------------------------------------------------------------------

                        if(pCustomError == null) {
                            //널바이트 공격에 이용되는 문자 체크
                            string nullZeroHackString = ";|%00|%zz";
                            // The pattern ";|%00|%zz" is an alternation matching ';', "%00" or
                            // "%zz"; with _b_useFilePathSemicolon set it is reduced to "%00|%zz"
                            // so semicolons are allowed in paths.
                            if (_b_useFilePathSemicolon)
                            {
                                nullZeroHackString = nullZeroHackString.Replace(";|", "");
                            }
                            Regex hackReg = new Regex(nullZeroHackString);
                            // A match found by CheckFilePath in the resolved location rejects the
                            // request with error 031.
                            if (CheckFilePath(hackReg, new_fileLocation))
                            {
                                this.hContext.Response.Clear();
                                this.hContext.Response.Write(GetResponseString("error|031|" + (this.bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), this.strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|" + "The file path contains a null byte attack string - newfilelocation : " + new_fileLocation, _str_DebugFilePath);
                                return null;
                            }

                            //허용된 확장자 체크
                            string sRegex = "[^0-9a-zA-Z";
                            // Without configured symbols the class stays "[^0-9a-zA-Z]", matching
                            // any character that is not an ASCII letter or digit.
                            if (!String.IsNullOrEmpty(this.allowExtensionSpecialSymbol))
                            {
                                String[] allowedSymbolAry = this.allowExtensionSpecialSymbol.Split(new Char[] { ',' });
                                Int32 symbolAryLength = allowedSymbolAry.Length;
                                for (Int32 i = 0; i < symbolAryLength; i ++)
                                {
                                    sRegex += allowedSymbolAry[i];
                                }
                            }
                            sRegex += "]";

                            Regex fileNameReg = new Regex(sRegex);
                            // CheckFileExtensionEx returning false rejects the location with error
                            // 012; the white list, black list and symbol regex are all passed to
                            // it together.
                            if (!CheckFileExtensionEx(this.fileWhiteList, this.fileBlackList, fileNameReg, new_fileLocation))
                            {
                                this.hContext.Response.Clear();
                                this.hContext.Response.Write(GetResponseString("error|012|" + (this.bServerErrorMessageFlag ? "Not allowed file extension" : ""), this.strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|" + "Not allowed file extension - newfilelocation : " + new_fileLocation, _str_DebugFilePath);
                                return null;
                            }

                            //파일명에 허용되지 않는 문자열 체크
                            string orgFileName = Path.GetFileName(new_fileLocation);
                            // Only the last path segment is checked, so a banned word in a parent
                            // directory name does not cause error 018.
                            if (!CheckBlackWord(this.fileBlackWordList, orgFileName))
                            {
                                this.hContext.Response.Clear();
                                this.hContext.Response.Write(GetResponseString("error|018|" + (this.bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), this.strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|" + "There does not allow the string included in file name - FileName : " + orgFileName, _str_DebugFilePath);
                                return null;
                            }

                            //DEXT5Upload 허용된 까지 까지만 업로드를 허용한다.
                            if(allowUploadDirectoryPath != null) {
                                // A non-empty result is already a complete response string, so it
                                // is written directly without passing through GetResponseString
                                // again; the log records it as error 027.
                                String check_allowDirectoryResult = Base.AllowDirectoryPathCheck(this.allowUploadDirectoryPath, new_fileLocation, null, this.bServerErrorMessageFlag, "U", b_isIePlugin, this.strResponseStringMode);
                                if(check_allowDirectoryResult != "") {
                                    this.hContext.Response.Clear();
                                    this.hContext.Response.Write(check_allowDirectoryResult);
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + new_fileLocation, _str_DebugFilePath);
                                    return null;
                                }
                            }

                            //폴더 없으면 신규생성
                            string dextFolderPath = Path.GetDirectoryName(new_fileLocation);
                            // The parent directory of the resolved location is created if it is
                            // missing, which is what makes an upload with no file body produce a
                            // folder on disk.
                            if(!Directory.Exists(dextFolderPath)) {
                                CreateFolder(dextFolderPath);
                            }

                            if(b_zeroFile) {
                                // WriteAllBytes creates the file or truncates an existing one, so
                                // a file already at this location ends up empty.
                                File.WriteAllBytes(new_fileLocation, new byte[0]);
                            }

                            responseFileServerPath = String.Empty;
                            if(!String.IsNullOrEmpty(this.physicalPath)) {
                                responseFileServerPath = new_fileLocation;
                            } else if(!String.IsNullOrEmpty(this.virtualPath)) {
                                String vpath = this.virtualPath;
                                String mappath = HostingEnvironment.MapPath(vpath);
                                responseFileServerPath = (vpath.EndsWith("/") ? vpath.Substring(0, vpath.Length - 1) : vpath) + new_fileLocation.Replace(mappath, "");
                                // Each m_PathChar is turned into '/', giving the client a
                                // URL-style path.
                                responseFileServerPath = responseFileServerPath.Replace(m_PathChar, '/');
                            }

                            //--UploadHandlerBeforeCompleteEvent - START ------------------------------------------------------------------------------------------
                            if(pCompleteBeforeEvent != null) {
                                try {
                                    // The custom value is passed as a ref to the shared field, so
                                    // whatever the callback leaves there feeds the extra response
                                    // built below.
                                    pCompleteBeforeEvent(this.hContext, ref new_fileLocation, ref responseFileServerPath, ref responseFileName, ref this._str_ResponseCustomValue);
                                }
                                catch(Exception e) {
                                    this.hContext.Response.Clear();
                                    this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                                    return null;
                                }
                            }
                            // This callback can also set the group ID sent back to the client; it
                            // starts from _entity_dextParam.fileGroupID and its result is stored
                            // in _str_ResponseGroupId.
                            if(pCompleteBeforeEventEx != null) {
                                try {
                                    UploadEventEntity entity     = new UploadEventEntity();
                                    entity.Context                    = hContext;
                                    entity.NewFileLocation            = new_fileLocation;
                                    entity.ResponseFileServerPath     = responseFileServerPath;
                                    entity.ResponseFileName           = responseFileName;
                                    entity.ResponseGroupId            = _entity_dextParam.fileGroupID;
                                    entity.FileIndex                  = _entity_dextParam.fileIndex;
                                    entity.ShareValue                 = shareValue;
                                    pCompleteBeforeEventEx(entity);
                                    new_fileLocation              = entity.NewFileLocation;
                                    responseFileServerPath        = entity.ResponseFileServerPath;
                                    responseFileName              = entity.ResponseFileName;
                                    this._str_ResponseCustomValue = entity.ResponseCustomValue;
                                    this._str_ResponseGroupId     = entity.ResponseGroupId;
                                } catch(Exception e) {
                                    this.hContext.Response.Clear();
                                    this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                                    return null;
                                }
                            }
                            //--UploadHandlerBeforeCompleteEvent - END ------------------------------------------------------------------------------------------

                            String extraResponse = String.Empty;
                            // ':', '|' and char 8 act as separators in the response string, so a
                            // value containing any of them is left out rather than allowed to
                            // corrupt the format; with custom value "abc" and group "g1",
                            // extraResponse becomes "|abc" followed by char 8 and "g1".
                            if(!String.IsNullOrEmpty(this._str_ResponseCustomValue) && this._str_ResponseCustomValue.IndexOf(":")        == -1
                                    && this._str_ResponseCustomValue.IndexOf("::")       == -1 && this._str_ResponseCustomValue.IndexOf('|')      == -1
                                    && this._str_ResponseCustomValue.IndexOf((char)(8))  == -1) {
                                extraResponse += "|" + this._str_ResponseCustomValue;
                            }

                            if(!String.IsNullOrEmpty(this._str_ResponseGroupId) && this._str_ResponseGroupId.IndexOf(":")        == -1
                                    && this._str_ResponseGroupId.IndexOf("::")       == -1 && this._str_ResponseGroupId.IndexOf('|')      == -1
                                    && this._str_ResponseGroupId.IndexOf((char)(8))  == -1) {
                                extraResponse += ((char)(8)) + this._str_ResponseGroupId;
                            }

                            //클라이언트인터페이스에 전달할 데이터를 구합니다.
                            String deliverResultFormat = String.Empty;
                            // b_isIePlugin is true only for ieplugin callers, which get "path*name";
                            // html5 and html4 callers get "original::path|name".
                            if(b_isIePlugin) {
                                // With path "/upload/docs/a" and name "a" this gives
                                // "/upload/docs/a*a" plus any extra response.
                                deliverResultFormat = responseFileServerPath + "*" + responseFileName + extraResponse;
                            } else {
                                // With original name "a", path "/upload/docs/a" and name "a" this
                                // gives "a::/upload/docs/a|a" plus any extra response.
                                deliverResultFormat = fileName + "::" + responseFileServerPath + "|" + responseFileName + extraResponse;
                            }
                            strErrorInfo = deliverResultFormat;
                        }

                        if (pCustomError != null)
                        {
                            // A pCustomError passed in non-null skips the checks, the folder
                            // creation and the before-complete callbacks, and its code and message
                            // replace the result.
                            strErrorInfo = "error|" + pCustomError.ErrorCode + "|" + (this.bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                        }

                    }
                }
                catch(Exception)
                {
                    // The message differs from the earlier 008 text, which tells an exception
                    // apart from an empty location result.
                    strErrorInfo = "error|008|" + (this.bServerErrorMessageFlag ? "Complete error occured on the server side" : "");
                }
            }

            hContext.Response.Clear();

            String failedbackInfo = "";
            if(b_isIePlugin) {
                // Only plugin callers get the "[OK]" or "[FAIL]" marker, chosen by whether the
                // result starts with "error"; html5 and html4 callers get the bare response
                // string.
                if(strErrorInfo.Substring(0, 5) == "error") {
                    failedbackInfo = "[FAIL]";
                } else {
                    failedbackInfo = "[OK]";
                }
            }
            // GetResponseString formats the result according to strResponseStringMode before it is
            // written.
            failedbackInfo += GetResponseString(strErrorInfo, this.strResponseStringMode);

            this.hContext.Response.Clear();
            this.hContext.Response.Write(failedbackInfo);

            // The complete callbacks run only after a successful result has been written and only
            // when no custom error was given.
            if(pCustomError == null && strErrorInfo.Substring(0, 5) != "error") {
                //-- UploadHandlerCompleteEvent - START ------------------------------------------------------------------------------------------
                if(pCompleteEvent != null) {
                    try {
                        // Values are passed by value here, so nothing this callback changes feeds
                        // back into the response.
                        pCompleteEvent(this.hContext, new_fileLocation, responseFileServerPath, responseFileName);
                    }
                    catch(Exception e) {
                        // Response.Clear drops any buffered success text, so a failing callback
                        // turns the reply into error 100.
                        this.hContext.Response.Clear();
                        this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadCompleteEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }
                // The entity is built fresh and not read back after the call; only ShareValue
                // carries state from the earlier Ex callbacks.
                if(pCompleteEventEx != null) {
                    try {
                        UploadEventEntity entity     = new UploadEventEntity();
                        entity.Context                    = hContext;
                        entity.NewFileLocation            = new_fileLocation;
                        entity.ResponseFileServerPath     = responseFileServerPath;
                        entity.ResponseFileName           = responseFileName;
                        entity.ShareValue                = shareValue;
                        pCompleteEventEx(entity);
                    } catch(Exception e) {
                        this.hContext.Response.Clear();
                        this.hContext.Response.Write(GetResponseString("error|100|" + (this.bServerErrorMessageFlag ? "Dext5_UploadCompleteEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }
                //-- UploadHandlerCompleteEvent - END ------------------------------------------------------------------------------------------
            }

            // The result always travels through the response, so callers get null whether the
            // upload succeeded or failed.
            return null;
        }
    }
}
