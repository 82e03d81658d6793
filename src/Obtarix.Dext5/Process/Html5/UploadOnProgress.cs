/*
 * Handles a single-request HTML5 upload. It checks the caller type and asks the base class for a
 * target path. Optional hooks may rewrite that path, and then the path, extension, file-name words
 * and directory are checked before the first posted file is saved. After saving, it can compare an
 * integrity hash, builds the server path from the physical or virtual root, runs the
 * before-complete hooks and builds a pipe-delimited "success|..." line. Each early failure clears
 * the response, writes "error|code|..." (with text only when bServerErrorMessageFlag is set), logs
 * and returns null. The complete hooks run after the reply string is built but before it is
 * written.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Entity;
using System.Text.RegularExpressions;


namespace Obtarix.Dext5.Process.Html5
{
    /// <summary>
    /// HTML5 upload
    /// </summary>
    public class UploadOnProgress : Base
    {
        /// <summary>
        /// physicalPath and virtualPath are the upload roots. When both are set, physicalPath wins
        /// when responseFileServerPath is built near the end of Run.
        /// </summary>
        private String physicalPath = string.Empty;
        private String virtualPath = string.Empty;
        /// <summary>
        /// Both lists are handed unchanged to CheckFileExtensionEx together with the file-name
        /// regex built in Run.
        /// </summary>
        private String fileWhiteList = string.Empty;
        private String fileBlackList = string.Empty;
        /// <summary>
        /// Comma-separated characters added to the allowed file-name character class. For example,
        /// "_,." widens the class to "[^0-9a-zA-Z_.]".
        /// </summary>
        private String allowExtensionSpecialSymbol = string.Empty;
        private string[] fileBlackWordList;
        /// <summary>
        /// When this is null, the allowed-directory check in Run is skipped entirely.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        /// <summary>
        /// Only stores settings. The base-class tempPath is replaced with a resolved value at the
        /// start of Run, so the constructor does no path work.
        /// </summary>
        public UploadOnProgress(HttpContext context,
            String pTempPath,
            String pPhysicalPath,
            String pVirtualPath,
            String pFileWhiteList,
            String pFileBlackList,
            String[] pFileBlackWordList,
            String pAllowExtensionSpecialSymbol,
            bool bServerErrorMessageFlag,
            String[] pAllowUploadDirectoryPath,
            string strResponseStringMode)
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
        /// Run
        /// </summary>
        /// <param name="pBeforeInitializeEvent"></param>
        /// <param name="pCompleteBeforeEvent"></param>
        /// <param name="pCompleteEvent"></param>
        /// <returns></returns>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
            UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
            UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent,
            UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
            OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
            ref Obtarix.Dext5.Common.Dext5CustomError pCustomError)
        {
            string returnString = string.Empty;
            string newFileLocation = String.Empty;
            string locationInfo = String.Empty;
            string responseFileName = String.Empty;
            string responseFileServerPath = String.Empty;
            string responseShareValue = string.Empty;


            // Requests not identified as html5 are turned away with error 013 before any path is
            // computed or any file is touched.
            if (CheckCaller("html5") == false)
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|013|Bad Request Type - CheckCaller('html5') : " + CheckCaller("html5").ToString(), _str_DebugFilePath);
                return null;
            }

            // The configured tempPath is overwritten with the resolved one, so later base-class
            // calls on this instance see the resolved value.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            // On success the result has the form "fullTargetPath|responseName"; on failure it
            // starts with "error".
            locationInfo = GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true, null, null, null, null, null, null, null);

            // An empty result is not written to the client as an error line; it is thrown, so the
            // caller of Run decides the reply.
            if (String.IsNullOrEmpty(locationInfo))
            {
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "Error occured on the server side - locationInfo : null", _str_DebugFilePath);
                throw new Exception("Error occured on the server side");
            }
            // IndexOf("error") == 0 means the string starts with "error". That string is already
            // in response format and is passed through unchanged.
            if (locationInfo.IndexOf("error") == 0)
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString(locationInfo, strResponseStringMode));
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", locationInfo, _str_DebugFilePath);
                return null;
            }

            // Index 0 is the full disk path to write, and index 1 is the name reported back to the
            // client.
            string[] locationInfoSplit = locationInfo.Split('|');
            newFileLocation = locationInfoSplit[0];
            responseFileName = locationInfoSplit[1];

            // oldFileLocation is the location before any hook ran. Both hooks compare against it,
            // so a change made by either hook sets bChangedValue.
            bool bChangedValue = false;
            string oldFileLocation = newFileLocation;


            if (pBeforeInitializeEvent != null)
            {
                try
                {
                    // The hook may rewrite both values by ref. Only a change to the location marks
                    // the values for re-processing below.
                    pBeforeInitializeEvent(hContext, ref newFileLocation, ref responseFileName);

                    if (oldFileLocation.Equals(newFileLocation) == false)
                    {
                        bChangedValue = true;
                    }
                }
                catch (Exception ex)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEvent Exception : " + ex.Message : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                    return null;
                }
            }

            // The Ex hook sees the values as left by the plain hook. Its ShareValue is kept and
            // passed to the later Ex hooks.
            if (pBeforeInitializeEventEx != null)
            {
                try
                {
                    UploadEventEntity pEntity = new UploadEventEntity();
                    pEntity.Context = hContext;
                    pEntity.NewFileLocation = newFileLocation;
                    pEntity.ResponseFileName = responseFileName;
                    pBeforeInitializeEventEx(pEntity);

                    newFileLocation = pEntity.NewFileLocation;
                    responseFileName = pEntity.ResponseFileName;
                    responseShareValue = pEntity.ShareValue;

                    if (oldFileLocation.Equals(newFileLocation) == false)
                    {
                        bChangedValue = true;
                    }
                }
                catch (Exception ex)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEventEx Exception : " + ex.Message : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                    return null;
                }
            }


            // A rewritten location is run through InitializeEventFileExec, which returns the final
            // path and name in the same two-slot layout. A change to the name alone does not
            // trigger this.
            if (bChangedValue == true)
            {
                string[] locationInfo2 = InitializeEventFileExec(newFileLocation, responseFileName, true);

                newFileLocation = locationInfo2[0];
                responseFileName = locationInfo2[1];
            }


            // pCustomError arrives by ref, and this method never assigns it. A non-null value from
            // the caller skips saving and goes straight to the error reply below.
            if (pCustomError == null)
            {
                // This is an alternation of three literal patterns: ";", "%00" and "%zz". With
                // _b_useFilePathSemicolon set, the ";|" part is removed, so only "%00|%zz" is
                // matched. A match rejects the path with error 031.
                string unsalfedChar = @";|%00|%zz";

                if (_b_useFilePathSemicolon == true)
                {
                    unsalfedChar = unsalfedChar.Replace(";|", "");
                }

                Regex pathRex = new Regex(unsalfedChar);
                if (CheckFilePath(pathRex, newFileLocation))
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                // File name check
                string allowedChar = @"[^0-9a-zA-Z";

                // Each comma-separated symbol is appended raw inside the negated character class
                // that starts with "[^0-9a-zA-Z". A character outside the class is what
                // fileNameRex matches.
                if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
                {
                    string[] symbols = allowExtensionSpecialSymbol.Split(',');
                    foreach (var symbol in symbols)
                        allowedChar += symbol;
                }

                allowedChar += "]";

                Regex fileNameRex = new Regex(allowedChar);
                // A false result from CheckFileExtensionEx rejects the upload with error 012
                // before anything is written to disk.
                if (CheckFileExtensionEx(fileWhiteList, fileBlackList, fileNameRex, newFileLocation) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|012|Not allowed file extension - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                // Black word check
                string bChkFileName = Path.GetFileName(newFileLocation);
                // Only the last path segment is checked against the black words, so directory
                // names in the location are not tested.
                if (CheckBlackWord(fileBlackWordList, bChkFileName) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|018|There does not allow the string included in file name - FileName : " + bChkFileName, _str_DebugFilePath);
                    return null;
                }

                // A non-empty string from AllowDirectoryPathCheck is already a formatted reply, so
                // it is written directly without GetResponseString.
                if (allowUploadDirectoryPath != null)
                {
                    string returnDirPathString = AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode);
                    if (returnDirPathString != "")
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(returnDirPathString);
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                        return null;
                    }
                }

                // Upload the file to disk completely
                String newLocationFolder = Path.GetDirectoryName(newFileLocation);
                // The target folder is created first so that SaveAs has an existing directory to
                // write into.
                if (Directory.Exists(newLocationFolder) == false)
                {
                    CreateFolder(newLocationFolder);
                }

                // Only the first posted file is saved, under the possibly hook-rewritten location.
                hContext.Request.Files[0].SaveAs(newFileLocation);

                bool isFileIntegrity = true;
                // The expected hash comes from the request parameters. When it is empty the check
                // is skipped and the file is accepted as saved.
                String integrityHashValue = _entity_dextParam.fileDataIntegrity;
                if (!String.IsNullOrEmpty(integrityHashValue))
                {
                    if (getIntegrityHashValue(newFileLocation) != integrityHashValue)
                    {
                        isFileIntegrity = false;
                    }
                }
                if (isFileIntegrity == false)
                {
                    // The saved file is removed before error 024 is written, so a mismatched
                    // upload leaves nothing on disk.
                    File.Delete(newFileLocation);
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|024|" + (bServerErrorMessageFlag ? "After the completion of file data transfer and file data before transmitting do not match" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|024|After the completion of file data transfer and file data before transmitting do not match - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                // Transfer via server path
                if (String.IsNullOrEmpty(physicalPath) == false)
                {
                    // With a physical root, the reported server path is simply the full disk path.
                    responseFileServerPath = newFileLocation;
                }
                else if (String.IsNullOrEmpty(virtualPath) == false)
                {
                    string strVirtualPath = virtualPath;
                    string serverPath = HostingEnvironment.MapPath(strVirtualPath);

                    responseFileServerPath = (strVirtualPath.EndsWith("/") ? strVirtualPath.Substring(0, strVirtualPath.Length - 1) : strVirtualPath) + newFileLocation.Replace(serverPath, "");

                    responseFileServerPath = responseFileServerPath.Replace(m_PathChar, '/');
                }

                // This hook can rewrite the location, server path, name and
                // _str_ResponseCustomValue by ref. A throw replies 100 with the file already
                // saved.
                if (pCompleteBeforeEvent != null)
                {
                    try
                    {
                        pCompleteBeforeEvent(hContext, ref newFileLocation, ref responseFileServerPath, ref responseFileName, ref _str_ResponseCustomValue);
                    }
                    catch (Exception ex)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEvent Exception : " + ex.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }

                // The Ex hook also supplies _str_ResponseGroupId. Its ResponseCustomValue replaces
                // the value even when the hook leaves it empty.
                if (pCompleteBeforeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity pEntity = new UploadEventEntity();
                        pEntity.Context = hContext;
                        pEntity.NewFileLocation = newFileLocation;
                        pEntity.ResponseFileServerPath = responseFileServerPath;
                        pEntity.ResponseFileName = responseFileName;
                        pEntity.ResponseGroupId = _entity_dextParam.fileGroupID;
                        pEntity.FileIndex = _entity_dextParam.fileIndex;
                        pEntity.ShareValue = responseShareValue;

                        pCompleteBeforeEventEx(pEntity);

                        newFileLocation = pEntity.NewFileLocation;
                        responseFileServerPath = pEntity.ResponseFileServerPath;
                        responseFileName = pEntity.ResponseFileName;
                        _str_ResponseCustomValue = pEntity.ResponseCustomValue;
                        _str_ResponseGroupId = pEntity.ResponseGroupId;
                    }
                    catch (Exception ex)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEventEx Exception : " + ex.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }


                // Each extra value is appended only if it holds no ':', '|' or backspace, since
                // those are the reply's separators. For example, custom "abc" and group "g1" give
                // "|abc\bg1", and custom "a:b" is dropped.
                string additionalString = "";
                if (!String.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf(":") == -1 && _str_ResponseCustomValue.IndexOf("::") == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('\b') == -1)
                {
                    additionalString += "|" + _str_ResponseCustomValue;
                }

                if (!String.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf(":") == -1 && _str_ResponseGroupId.IndexOf("::") == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('\b') == -1)
                {
                    additionalString += "\b" + _str_ResponseGroupId;
                }

                // Application of result data
                FileInfo fi = new FileInfo(newFileLocation);
                // The size is read from whatever location the hooks left, not necessarily the path
                // SaveAs wrote.
                string fileSize = fi.Length.ToString();
                // responseFileName2 is the client's original name. For macOS user agents it is
                // converted to Unicode form C, which composes decomposed characters.
                String responseFileName2 = _entity_dextParam.fileName;

                if (CheckCaller("html5") == true)
                {
                    string chkAgent = hContext.Request.UserAgent;
                    if (chkAgent != null)
                    {
                        if (chkAgent.ToLower().IndexOf("mac os") > -1 || chkAgent.ToLower().IndexOf("macos") > -1)
                        {
                            responseFileName2 = responseFileName2.Normalize(System.Text.NormalizationForm.FormC);
                        }
                    }
                }

                // The reply layout is "success|originalName::serverPath|responseName|size" plus
                // any extras. For example: "success|a.txt::/up/a.txt|a.txt|120|abc".
                returnString = "success|" + responseFileName2 + "::" + responseFileServerPath + "|" + responseFileName + "|" +
                    fileSize + additionalString;
            }
            // A caller-supplied error replaces the reply with its code. The client gets the
            // message only when the flag is set, while the log always has it.
            if (pCustomError != null)
            {
                returnString = "error|" + pCustomError.ErrorCode + "|" +
                    (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
            }
            else
            {
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"INFO", "CMD - Html5 UploadOnProgress, " + returnString, _str_DebugFilePath);
            }


            // The first two conditions already hold here because earlier branches returned or
            // threw, so in effect only pCustomError gates the complete hooks.
            if (!String.IsNullOrEmpty(locationInfo) && locationInfo.IndexOf("error") != 0 && pCustomError == null)
            {
                if (pCompleteEvent != null)
                {
                    try
                    {
                        // returnString has not been written yet, so if this hook throws, the
                        // client receives only error 100.
                        pCompleteEvent(hContext, newFileLocation, responseFileServerPath, responseFileName);
                    }
                    catch (Exception ex)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEvent Exception : " + ex.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }

                // The Ex complete hook receives the ShareValue set by the before-initialize Ex
                // hook.
                if (pCompleteEventEx != null)
                {
                    try
                    {
                        UploadEventEntity pEntity = new UploadEventEntity();
                        pEntity.Context = hContext;
                        pEntity.NewFileLocation = newFileLocation;
                        pEntity.ResponseFileServerPath = responseFileServerPath;
                        pEntity.ResponseFileName = responseFileName;
                        pEntity.ShareValue = responseShareValue;

                        pCompleteEventEx(pEntity);
                    }
                    catch (Exception ex)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEventEx Exception : " + ex.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }
            }

            // This is the only write on the normal path. GetResponseString formats the string
            // according to strResponseStringMode, and Run always returns null.
            string returnStringEnc = string.Empty;
            returnStringEnc += GetResponseString(returnString, strResponseStringMode);
            hContext.Response.Write(returnStringEnc);
            return null;
        }
    }
}
