/*
 * Prepares an HTML5 upload before its data arrives: it checks the caller, resolves the temp
 * folder, and asks GetFileLocationInfo for a target location and response file name. Two hook
 * delegates may then change both values, and a changed location is reprocessed by
 * InitializeEventFileExec. The final location is checked in order against forbidden path
 * sequences, the extension white and black lists, banned words and the allowed directories. Each
 * failure writes "error|code|text" and stops, with the text filled in only when
 * bServerErrorMessageFlag is true. On success the target directory is created and a pipe-separated
 * record is written back, and any exception becomes error 022.
 */
namespace Obtarix.Dext5.Process.Html5Plus
{
    using Ionic.Zip;
    using Obtarix.Dext5;
    using Obtarix.Dext5.Common;
    using Obtarix.Dext5.Process;
    using Obtarix.Dext5.Process.Entity;
    using Obtarix.Dext5.Security;
    using System;
    using System.Data.OleDb;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Hosting;
    using System.Web.Security;
	
    public class UploadBeforeEvent : Base
    {
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;
        private string whiteList = string.Empty;
        private string blackList = string.Empty;
        /// <summary>
        /// Used both by CheckBlackWord on the file name and, joined with form feeds, as a field of
        /// the success record.
        /// </summary>
        private string[] blackWordList;
        /// <summary>
        /// A comma-separated list of extra characters that Run adds to the allowed character class
        /// of the extension regex.
        /// </summary>
        private string allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// When null, the allowed-directory check is skipped entirely.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        /// <summary>
        /// Only when true is a non-empty ShareValue returned by the extended hook stored under the
        /// upload GUID.
        /// </summary>
        private bool useShareValue;

        public UploadBeforeEvent(HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pWhiteList, string pBlackList, string[] pBlackWordList, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string[] pAllowUploadDirectoryPath, string strResponseStringMode, bool pUseShareValue)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // tempPath is a base field; Run later replaces it with the result of GetTempPath.
            this.tempPath = pTempPath;
            this.physicalPath = pPhysicalPath;
            this.virtualPath = pVirtualPath;
            this.whiteList = pWhiteList;
            this.blackList = pBlackList;
            this.blackWordList = pBlackWordList;
			this.allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            this.allowUploadDirectoryPath = pAllowUploadDirectoryPath;
            this.useShareValue = pUseShareValue;
        }

        public override Object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            try
            {
                // A failed caller check writes error 013 before any path work is done.
                if (CheckCaller("html5") == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|013|" + ((bServerErrorMessageFlag == true) ? "Bad Request Type" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|013|Bad Request Type - CheckCaller('html5') : " + CheckCaller("html5").ToString() , _str_DebugFilePath);
                    return null;
                }

                tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

                string fileName = _entity_dextParam.fileName;

                if (CheckCaller("html5"))
                {
                    string userAgentVal = hContext.Request.UserAgent;
                    if (userAgentVal != null)
                    {
                        // The match is on the lowercased agent, so any casing of "mac os" or
                        // "macos" triggers it. NFC composes a base letter and a combining mark
                        // into one character, e.g. "e" plus combining acute becomes "é".
                        if (userAgentVal.ToLower().IndexOf("mac os") > -1 || userAgentVal.ToLower().IndexOf("macos") > -1)
                        {
                            fileName = fileName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }

                string GUID = _entity_dextParam.GUID;

                string path_tempFolder = GetTempFileFolder(tempPath, GUID, physicalPath, virtualPath) + m_PathChar.ToString();

                DirectoryInfo tempDir = new DirectoryInfo(path_tempFolder);

                string strGenFileName = GUID;
                string strOrgFileExtension = Path.GetExtension(fileName);
                // The temp file is named by the GUID plus the original extension: GUID "abc" and
                // "report.pdf" give the folder path followed by "abc.pdf".
                string path = path_tempFolder + strGenFileName + strOrgFileExtension;
                // The result is either "location|responseName" or a string that starts with
                // "error".
                string locationInfo = GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true, null, null, null, null, null, null, null);

                string newFileLocation = string.Empty;
                string responseFileName = string.Empty;
                string shareValue = string.Empty;
                                
                if (String.IsNullOrEmpty(locationInfo))
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error occured on the server side - locationInfo : null", _str_DebugFilePath);

                    // This exception and the one below are caught by the outer catch, so the
                    // client receives error 022 and the message appears only in the log.
                    throw new Exception("Error occured on the server side");
                }

                if (locationInfo.IndexOf("error") == 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", locationInfo, _str_DebugFilePath);
                    // For "error|027|text" the thrown message is "text".
                    throw new Exception(locationInfo.Split('|')[2]);
                }

                string[] locationInfoEx = locationInfo.Split('|');
                newFileLocation = locationInfoEx[0];
                responseFileName = locationInfoEx[1];

                bool bIsModifyNewLocaltion = false;
                // The snapshot lets both hook calls detect whether they changed the location.
                string sOldFileLocation = newFileLocation;
                try
                {
                    // A hook that throws, including a null delegate, is silently ignored, and the
                    // values it was given stay as they were.
                    pBeforeInitializeEvent.Invoke(hContext, ref newFileLocation, ref responseFileName);


                    // 기존이벤트 경로의 리턴값이 다를경우 
                    if (!sOldFileLocation.Equals(newFileLocation)) {
                        bIsModifyNewLocaltion = true;
                    }
                }
                catch
                { }

                try
                {
                    UploadEventEntity oEvent = new UploadEventEntity();
                    oEvent.Context = hContext;
                    oEvent.NewFileLocation = newFileLocation;
                    oEvent.ResponseFileName = responseFileName;

                    // The extended hook works on an entity; its fields are read back whether or
                    // not the hook changed them.
                    pBeforeInitializeEventEx.Invoke(oEvent);

                    newFileLocation = oEvent.NewFileLocation;
                    responseFileName = oEvent.ResponseFileName;
                    shareValue = oEvent.ShareValue;

                    if (useShareValue == true && string.IsNullOrEmpty(shareValue) == false)
                    {
                        // "W" writes the share value keyed by the upload GUID.
                        ShareValueInfoReadWrite("W", GUID, shareValue, physicalPath, virtualPath);
                    }

                    // 확장 이벤트 경로의 리턴값이 다를경우
                    if (!sOldFileLocation.Equals(newFileLocation)) {
                        bIsModifyNewLocaltion = true;
                    }
                }
                catch
                { }


                if (bIsModifyNewLocaltion == true)
                {
                    // InitializeEventFileExec returns [location, response name], and both replace
                    // the hook values.
                    string[] strInfo = InitializeEventFileExec(newFileLocation, responseFileName, true);

                    newFileLocation = strInfo[0];
                    responseFileName = strInfo[1];
                }

                
                // The regex matches a semicolon, the literal "%00" or the literal "%zz" anywhere
                // in the path.
                string fileNameCheckStr = ";|%00|%zz";

                if (_b_useFilePathSemicolon == true)
                {
                    // When semicolons are permitted in paths, removing ";|" leaves "%00|%zz".
                    fileNameCheckStr = fileNameCheckStr.Replace(";|", "");
                }

                Regex filePath_Denied_Regex = new Regex(fileNameCheckStr);

                // A match means the path is refused with error 031.
                if (CheckFilePath(filePath_Denied_Regex, newFileLocation) == true)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|031|" + ((bServerErrorMessageFlag == true) ? "The file path contains a null byte attack string" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                
                // The class lists the characters not allowed in an extension: "_,." gives
                // "[^0-9a-zA-Z_.]". Each symbol is inserted as written, without escaping.
                string pattern_ext = @"[^0-9a-zA-Z";
                if (string.IsNullOrEmpty(allowExtensionSpecialSymbol) == false)
                {
                    string[] extSys = allowExtensionSpecialSymbol.Split(',');
                    for (int i = 0, cnt = extSys.Length; i < cnt; i++)
                    {
                        pattern_ext = pattern_ext + @"" + extSys[i] + "";
                    }
                }
                pattern_ext = pattern_ext + @"]";

                Regex rgx_ext = new Regex(pattern_ext);

                // A false result from the list and character checks refuses the upload with error
                // 012.
                if (CheckFileExtensionEx(whiteList, blackList, rgx_ext, newFileLocation) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|012|" + ((bServerErrorMessageFlag == true) ? "Not allowed file extension" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }
                
                // Only the file name part, not the directory, is tested against the banned words.
                string _temp_fileName = Path.GetFileName(newFileLocation);
                if (CheckBlackWord(blackWordList, _temp_fileName) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|018|" + ((bServerErrorMessageFlag == true) ? "There does not allow the string included in file name" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + _temp_fileName, _str_DebugFilePath);
                    return null;
                }

                if (allowUploadDirectoryPath != null)
                {
                    // A non-empty result is already a complete error response, so it is written as
                    // is without GetResponseString, and the log records it as 027.
                    string errMsg = AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode);
                    if (!errMsg.Equals(""))
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(errMsg);
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                        return null;
                    }
                }

                string newFileDirectory = Path.GetDirectoryName(newFileLocation);

                if (!Directory.Exists(newFileDirectory))
                {
                    // The target directory is created now, so the later write of the upload data
                    // has somewhere to go.
                    CreateFolder(newFileDirectory);
                }

         
                string responseLocation = string.Empty;
                if (!string.IsNullOrEmpty(physicalPath))
                {
                    responseLocation = newFileLocation;
                }
                else if (!string.IsNullOrEmpty(virtualPath))
                {
                    string rootPath = virtualPath;
                    string mapPath = HostingEnvironment.MapPath(rootPath);
                    responseLocation = (rootPath.EndsWith("/") ? rootPath.Substring(0, rootPath.Length - 1) : rootPath) + newFileLocation.Replace(mapPath, "");

                    responseLocation = responseLocation.Replace(m_PathChar, '/');
                }
                
                // The field carries each banned word followed by a form feed: "a" and "b" give
                // "a\fb\f".
                string blackWordListStr = "";
                if (blackWordList != null)
                {
                    foreach (string sblackWord in blackWordList)
                    {
                        blackWordListStr = blackWordListStr + sblackWord + "\f";
                    }
                }
         
                // The record fields are, in order: temp path, white list, black list, banned
                // words, file location, response location, response file name, file group ID and
                // file index.
                locationInfo = tempPath + "|" + whiteList + "|" + blackList + "|" + blackWordListStr + "|" + newFileLocation + "|" + responseLocation + "|" + responseFileName ;
                locationInfo = locationInfo + "|" + _entity_dextParam.fileGroupID + "|" + _entity_dextParam.fileIndex;

                                
                locationInfo = GetResponseString(locationInfo, strResponseStringMode);

                hContext.Response.Clear();
                hContext.Response.Write(locationInfo);

                // A non-null custom error replaces the success record already written with
                // "error|code|text", where the text again depends on bServerErrorMessageFlag.
                if (pCustomError != null)
                {
                    hContext.Response.Clear();
                    locationInfo = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                    locationInfo = GetResponseString(locationInfo, strResponseStringMode);

                    hContext.Response.Clear();
                    hContext.Response.Write(locationInfo);
                }

            }
            catch (Exception e)
            {
                // Any exception in the steps above, including those thrown for a missing or error
                // location, ends here. The client gets error 022 and the log gets the full
                // exception.
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|022|" + ((bServerErrorMessageFlag == true) ? "Error occured on before upload" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|022|Error occured on before upload - Error : " + e.ToString(), _str_DebugFilePath);
            }

             // Every path returns null, and the result reaches the client only through the
             // response.
             return null;
        }

    }
}
