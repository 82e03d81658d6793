/*
 * Handles a single-file upload from the html4SWF caller, following the same steps as the html4
 * upload with a few differences. It resolves the target path, lets the before-initialize callbacks
 * change it, then checks the path pattern, extension, blacklisted words and allowed directory
 * before saving the first posted file. It has no zero-byte check and no per-file size limit; only
 * the optional content-based extension check can delete the saved file afterwards. The
 * before-complete callbacks adjust the reported values, and the success string reports the name,
 * server path and response name without a file size. The result is written without the postMessage
 * wrapping, and the complete callbacks run only after success.
 */
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;
using log4net;
using System;
using System.Web;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace Obtarix.Dext5.Process.Html4
{
    /// <summary>
    /// Keeps the upload settings given at construction; Run only reads them, except for the
    /// base-class tempPath, which it replaces with the resolved temp path.
    /// </summary>
    public class UploadSWF : Base
    {
        /// <summary>
        /// When non-empty, this takes precedence, and the saved file's physical path is reported as
        /// its server path.
        /// </summary>
        private string physicalPath = string.Empty;
        /// <summary>
        /// Used only when physicalPath is empty, to map the saved physical location to a path under
        /// this virtual root.
        /// </summary>
        private string virtualPath = string.Empty;
        /// <summary>
        /// The white and black lists go to CheckFileExtensionEx together with the character-class
        /// regex built in Run.
        /// </summary>
        private string fileWhiteList = string.Empty;
        private string fileBlackList = string.Empty;
        /// <summary>
        /// Compared only with the file-name part of the final target path, never with its
        /// directories.
        /// </summary>
        private string[] fileBlackWordList = null;
        /// <summary>
        /// Comma-separated characters that are added to the regex class, so each listed symbol
        /// stops counting as a disallowed character.
        /// </summary>
        private string allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// When null, the allowed-directory check is skipped.
        /// </summary>
        private string[] allowUploadDirectoryPath = null;

        /// <summary>
        /// Only stores its arguments; the error-message flag and response mode are kept by the base
        /// class for Run to read.
        /// </summary>
        public UploadSWF(HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string[] pAllowUploadDirectoryPath, string strResponseStringMode)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            allowUploadDirectoryPath = pAllowUploadDirectoryPath;
        }
        /// <summary>
        /// Handles one request and writes the outcome to hContext.Response; the returned object is
        /// always null. Early failures clear the response and return without running later steps. A
        /// pCustomError that is already set skips checking and saving, and it always replaces the
        /// final message.
        /// </summary>
        public override object Run(
                                    UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
                                    UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                    UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                                    UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                                    UploadHandlerDelegate pCompleteEvent,
                                    UploadHandlerDelegateEx pCompleteEventEx,
                                    OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                                    OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                                    ref Dext5CustomError pCustomError)
        {
            // Collects the final response; it stays empty when pCustomError skips the checks.
            string message = string.Empty;
            // Holds the raw location info or the 013 error, and the completion step tests it
            // again.
            string strResult = string.Empty;
            string newFileLocation = string.Empty;
            string responseFileName = string.Empty;
            string responseFileServerPath = string.Empty;
            // Set by the Ex before-initialize callback and passed to the later Ex callbacks of the
            // same request.
            string shareValue = string.Empty;
            {
                #region setting caller
                // Any caller other than html4SWF gets error 013 in both strResult and message, so
                // the completion callbacks are also skipped.
                if (!CheckCaller("html4SWF"))
                {
                    // The code after "error|" is always present; the readable text is added only
                    // when server error messages are enabled.
                    strResult = "error|013|";
                    if (bServerErrorMessageFlag == true)
                        strResult += "Bad Request Type";
                    else
                        strResult += "";

                    message = strResult;
                }
                else
                {
                    // The base-class tempPath is replaced with the resolved temp path before the
                    // location lookup uses it.
                    tempPath = GetTempPath(tempPath, physicalPath, virtualPath);
                    // An empty result becomes 008, a result starting with "error" is passed on
                    // unchanged, and any other result must hold "location|name".
                    strResult = GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true, null, null, null, null, null, null, null);

                    if (string.IsNullOrEmpty(strResult))
                    {
                        message = "error|008|";
                        if (bServerErrorMessageFlag == true)
                            message += "Error occured on the server side";
                        else
                            message += "";
                    }
                    else if (strResult.IndexOf("error") == 0)
                    {
                        message = strResult;
                    }
                    else
                    {
                        // Field 0 is the full target path and field 1 the response name; unlike
                        // the html4 path, no zero-byte check follows.
                        string[] strSplitResultInfo = strResult.Split('|');
                        newFileLocation = strSplitResultInfo[0];
                        responseFileName = strSplitResultInfo[1];

                        bool firstCreateFile = false;
                        // Keeps the original location so that both callbacks are compared with it,
                        // not with each other's output.
                        string backupNewFileLoaction = newFileLocation;

                        if (pBeforeInitializeEvent != null)
                        {
                            try
                            {
                                // The plain callback may change the path and the name through ref
                                // before the Ex callback sees them.
                                pBeforeInitializeEvent(hContext, ref newFileLocation, ref responseFileName);

                                // The ordinal comparison treats a change in letter case alone as a
                                // new location.
                                if (!backupNewFileLoaction.Equals(newFileLocation))
                                {
                                    firstCreateFile = true;
                                }
                            }
                            catch (Exception except)
                            {
                                // The cleared response carries only this unwrapped error, and no
                                // later callback runs.
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadBeforeInitializeEvent Exception : " + except.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + except.ToString(),
                                                                 _str_DebugFilePath);
                                return null;
                            }
                        }
			// Runs after the plain callback with its values, and the last value written wins.
			if (pBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity entity = new UploadEventEntity();
                                entity.Context = hContext;
                                entity.NewFileLocation = newFileLocation;
                                entity.ResponseFileName = responseFileName;

                                pBeforeInitializeEventEx(entity);

                                newFileLocation = entity.NewFileLocation;
                                responseFileName = entity.ResponseFileName;
                                // The share value is captured whether or not the callback set it.
                                shareValue = entity.ShareValue;

                                // This can only set the flag, so a path moved by one callback and
                                // restored by the other is still re-resolved.
                                if (!backupNewFileLoaction.Equals(newFileLocation))
                                {
                                    firstCreateFile = true;
                                }
                            }
                            catch (Exception except)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadBeforeInitializeEventEx Exception : " + except.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + except.ToString(),
                                                                 _str_DebugFilePath);
                                return null;
                            }
                        }
                        
                        if (firstCreateFile == true)
                        {
                            // Elements 0 and 1 of the returned array replace the callback-chosen
                            // path and name.
                            string[] strSplitResultInfoFileEvent = InitializeEventFileExec(newFileLocation, responseFileName, true);
                            newFileLocation = strSplitResultInfoFileEvent[0];
                            responseFileName = strSplitResultInfoFileEvent[1];
                        }

                        // A custom error that is already set skips every check and the save, and
                        // message is filled from it after this region.
                        if(pCustomError == null)
                        {
                            // The pattern rejects ';', '%00' or '%zz'. With
                            // _b_useFilePathSemicolon true, it becomes "%00|%zz" and semicolons
                            // are accepted.
                            string sFilePattern = ";|%00|%zz";
                            if (_b_useFilePathSemicolon == true) sFilePattern = sFilePattern.Replace(";|", "");
                            Regex regEx = new Regex(sFilePattern);
                            // True means a match was found and the request ends with error 031.
                            if (CheckFilePath(regEx, newFileLocation))
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|031|" + (bServerErrorMessageFlag == true ? "The file path contains a null byte attack string" : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation,
                                                                 _str_DebugFilePath);
                                return null;
                            }

                            // The default class is "[^0-9a-zA-Z]"; with symbols "_,." it becomes
                            // "[^0-9a-zA-Z_.]", and each symbol is inserted as it is.
                            string sFileExtensionPattern = @"[^0-9a-zA-Z";
                            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
                            {
                                string[] lstAllowSymbol = allowExtensionSpecialSymbol.Split(',');
                                for (int i = 0, len = lstAllowSymbol.Length; i < len; i++)
                                {
                                    sFileExtensionPattern += lstAllowSymbol[i];
                                }
                            }
                            sFileExtensionPattern += @"]";

                            Regex regEx2 = new Regex(sFileExtensionPattern);
                            // The full target path is checked; false ends the request with error
                            // 012.
                            if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, regEx2, newFileLocation))
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|012|" + (bServerErrorMessageFlag == true ? "Not allowed file extension" : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|012|Not allowed file extension - newfilelocation : " + newFileLocation,
                                                                 _str_DebugFilePath);
                                return null;
                            }

                            string fileName = Path.GetFileName(newFileLocation);
                            if (!CheckBlackWord(fileBlackWordList, fileName))
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|018|" + (bServerErrorMessageFlag == true ? "There does not allow the string included in file name" : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|018|There does not allow the string included in file name - FileName : " + fileName,
                                                                 _str_DebugFilePath);
                                return null;
                            }

                            if(allowUploadDirectoryPath != null)
                            {
                                // The third argument here is null, while the html4 upload passes
                                // "1". An empty return allows the path; anything else is a ready
                                // response written unchanged.
                                string rtnString = AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode);
                                if(rtnString != "")
                                {
                                    hContext.Response.Clear();
                                    hContext.Response.Write(rtnString);
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                     _str_logType,
                                                                     _str_logLevel,
                                                                     "ERROR",
                                                                     "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation,
                                                                     _str_DebugFilePath);
                                    return null;
                                }
                            }

                            // The directory is created first so that SaveAs can write into a path
                            // a callback may have invented.
                            string DirPath = Path.GetDirectoryName(newFileLocation);
                            if (!Directory.Exists(DirPath)) { CreateFolder(DirPath); }
                            // The file is written before the content check, and no per-file size
                            // limit is applied on this path.
                            hContext.Request.Files[0].SaveAs(newFileLocation);

                            // Only a non-empty detector setting together with a result of 0
                            // removes the saved file and gives error 019.
                            if (!string.IsNullOrEmpty(_entity_dextParam.fileExtensionDetector) && CheckFileExtensionDetector(newFileLocation) == 0)
                            {
                                File.Delete(newFileLocation);
                                message = "error|019|";
                                if (bServerErrorMessageFlag == true)
                                    message += "This file is an extension of falsification has been detected.";
                                else
                                    message += "";
                            }
                            else
                            {
                                // With neither physicalPath nor virtualPath set, the reported
                                // server path stays empty.
                                if (!string.IsNullOrEmpty(physicalPath))
                                {
                                    responseFileServerPath = newFileLocation;
                                }
                                else if (!string.IsNullOrEmpty(virtualPath))
                                {
                                    string strTmpVirtualPath = this.virtualPath;
                                    string mapPath = HostingEnvironment.MapPath(strTmpVirtualPath);
                                    responseFileServerPath = (strTmpVirtualPath.EndsWith("/") ? strTmpVirtualPath.Substring(0, (strTmpVirtualPath.Length - 1)) : strTmpVirtualPath) + newFileLocation.Replace(mapPath, "");
                                    responseFileServerPath = responseFileServerPath.Replace(m_PathChar, '/');
                                }

                                if (pCompleteBeforeEvent != null)
                                {
                                    try
                                    {
                                        // The file is already saved, so a new newFileLocation does
                                        // not move it; it changes only what is reported and where
                                        // the size is read.
                                        pCompleteBeforeEvent(hContext, ref newFileLocation, ref responseFileServerPath, ref responseFileName, ref _str_ResponseCustomValue);
                                    }
                                    catch (Exception except)
                                    {
                                        hContext.Response.Clear();
                                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadCompleteBeforeEvent Exception : " + except.Message : ""), strResponseStringMode));
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                         _str_logType,
                                                                         _str_logLevel,
                                                                         "ERROR",
                                                                         "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + except.ToString(),
                                                                         _str_DebugFilePath);
                                        return null;
                                    }
                                }
				// The current custom value is not passed in, so afterwards the custom value and
				// group id are whatever the entity returns.
				if (pCompleteBeforeEventEx != null)
                                {
                                    try
                                    {
                                        UploadEventEntity entity = new UploadEventEntity();
                                        entity.Context = hContext;
                                        entity.NewFileLocation = newFileLocation;
                                        entity.ResponseFileServerPath = responseFileServerPath;
                                        entity.ResponseFileName = responseFileName;
                                        entity.ResponseGroupId = _entity_dextParam.fileGroupID;
                                        entity.FileIndex = _entity_dextParam.fileIndex;
                                        entity.ShareValue = shareValue;
 
                                        pCompleteBeforeEventEx(entity);

                                        newFileLocation = entity.NewFileLocation;
                                        responseFileServerPath = entity.ResponseFileServerPath;
                                        responseFileName = entity.ResponseFileName;
                                        _str_ResponseCustomValue = entity.ResponseCustomValue;
                                        _str_ResponseGroupId = entity.ResponseGroupId;
                                    }
                                    catch (Exception except)
                                    {
                                        hContext.Response.Clear();
                                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadCompleteBeforeEventEx Exception : " + except.Message : ""), strResponseStringMode));
                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                         _str_logType,
                                                                         _str_logLevel,
                                                                         "ERROR",
                                                                         "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + except.ToString(),
                                                                         _str_DebugFilePath);
                                        return null;
                                    }
                                }

                                string moreResponseData = "";
                                // The custom value is appended after '|' (\x7c) only when it has
                                // no ':', '|' or backspace, because these separate fields; a value
                                // such as "a:b" is dropped without an error.
                                if (!string.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf(":") == -1 && _str_ResponseCustomValue.IndexOf("::") == -1 && _str_ResponseCustomValue.IndexOf("\x7c") == -1 && _str_ResponseCustomValue.IndexOf("\x08") == -1)
                                {
                                    moreResponseData += "\x7c" + _str_ResponseCustomValue;
                                }
                                // Under the same rule, the group id is appended after a backspace
                                // character (\x08).
                                if (!string.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf(":") == -1 && _str_ResponseGroupId.IndexOf("::") == -1 && _str_ResponseGroupId.IndexOf("\x7c") == -1 && _str_ResponseGroupId.IndexOf("\x08") == -1)
                                {
                                    moreResponseData += "\x08" + _str_ResponseGroupId;
                                }
                                
                                // The size is read from whatever file is at newFileLocation after
                                // the callbacks; it is empty when no file exists at that path.
                                FileInfo fInfo = new FileInfo(newFileLocation);
                                string filesize = fInfo.Exists ? fInfo.Length.ToString() : "";

                                // The client-supplied name from the request parameters goes before
                                // '::', and the response name follows after the server path.
                                string tempFileName = _entity_dextParam.fileName;
                                if (CheckCaller("html5") == true)
                                {
                                    string headerUserAgent = hContext.Request.UserAgent;
                                    if (headerUserAgent != null && (headerUserAgent.ToLower().IndexOf("mac os") > -1 || headerUserAgent.ToLower().IndexOf("macos") > -1))
                                    {
                                        // Mac user agents get the name in Unicode form C, so a
                                        // decomposed "e" plus combining accent becomes "é".
                                        tempFileName = tempFileName.Normalize(NormalizationForm.FormC);
                                    }
                                }

                                // Example: "success|a.txt::/upload/a/b.txt|b.txt|tag\x08grp".
                                // Unlike the html4 upload, this string has no size field.
                                message = "success|" + tempFileName + "::" + responseFileServerPath + "|" + responseFileName + moreResponseData;
                            }

                        }

                        
                    }
                }
                #endregion
                if (pCustomError != null)
                {
                    // Any custom error replaces the message built above and keeps the completion
                    // callbacks from running.
                    message = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag == true ? pCustomError.ErrorMessage : "");
                }
                
                // Only the logged level depends on the message; the response is written the same
                // way.
                if (message.IndexOf("error") == 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                            _str_logType,
                                            _str_logLevel,
                                            "ERROR",
                                            "CMD - Html4 Upload, " + message,
                                            _str_DebugFilePath);
                }
                else
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                            _str_logType,
                                            _str_logLevel,
                                            "INFO",
                                            "CMD - Html4 Upload",
                                            _str_DebugFilePath);
                }

                // The result is written without strPostMessageText1/2, unlike the html4 upload.
                hContext.Response.Write(Base.GetResponseString(message, strResponseStringMode));

                #region handle after the TransportComplete complete event 
                // The completion callbacks run only when location info was resolved without an
                // error, the message is no error (so not after an 019 outcome) and no custom error
                // is set. Any path that returned early never reaches them.
                if (!string.IsNullOrEmpty(strResult))
                {
                    if (strResult.IndexOf("error") != 0 && message.IndexOf("error") != 0 && pCustomError == null)
                    {
                        if(pCompleteEvent != null)
                        {
                            try
                            {
                                // The callback receives the final values after the before-complete
                                // callbacks, and the response has already been written.
                                pCompleteEvent(hContext, newFileLocation, responseFileServerPath, responseFileName);
                            }
                            catch (Exception except)
                            {
                                // Clear discards the success response already written, so a
                                // failing complete callback changes the client's result to error
                                // 100 while the file stays saved.
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadCompleteEvent Exception : " + except.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|100|Dext5_UploadCompleteEvent Exception : " + except.ToString(),
                                                                 _str_DebugFilePath);
                                return null;
                            }
                        }
			// This gets the same final values plus shareValue, but not the group id or file index
			// that the before-complete Ex callback received.
			if (pCompleteEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity entity = new UploadEventEntity();
                                entity.Context = hContext;
                                entity.NewFileLocation = newFileLocation;
                                entity.ResponseFileServerPath = responseFileServerPath;
                                entity.ResponseFileName = responseFileName;
				entity.ShareValue = shareValue;

                                pCompleteEventEx(entity);
                            }
                            catch (Exception except)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag == true ? "Dext5_UploadCompleteEventEx Exception : " + except.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug,
                                                                 _str_logType,
                                                                 _str_logLevel,
                                                                 "ERROR",
                                                                 "error|100|Dext5_UploadCompleteEventEx Exception : " + except.ToString(),
                                                                 _str_DebugFilePath);
                                return null;
                            }
                        }
                    }
                }
                #endregion
            }
            // Both this return and every early return give null, so the outcome reaches callers
            // only through the response.
            return null;
        }
    }
}
