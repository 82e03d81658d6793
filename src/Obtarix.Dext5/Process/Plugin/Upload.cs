/*
 * Handles upload requests from the "ieplugin" caller. Run checks the caller, resolves the temp
 * path and then dispatches on the kcmd parameter. With no command, the posted file is either saved
 * whole or, when RESUMEUP is set, written as one part of a resumable upload at the offset given in
 * the X-Raon-Ps header. The commands kc01, kc02 and kc03 form a three-step stream: kc01 allocates
 * a file of the announced size and records its location under the GUID, kc02 writes each chunk at
 * its offset into that recorded file, and kc03 reads the location back, removes the GUID's temp
 * folder and runs the complete hooks. Every step except kc03 runs the same checks (bad path
 * strings, extension, banned words, allowed folders) before it writes, and the before-initialize
 * share value is kept under the GUID between steps when useShareValue is set.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Text.RegularExpressions;

using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;


namespace Obtarix.Dext5.Process.Plugin
{
    /// <summary>
    /// Upload
    /// </summary>
    public class Upload : Base
    {
        /// <summary>
        /// When this is non-empty, the reply path is the full server location. It is tested before
        /// virtualPath, so it wins when both are set. Both values are also handed to the
        /// temp-folder and location helpers.
        /// </summary>
        private string physicalPath = string.Empty;
        /// <summary>
        /// This is used for the reply path only when physicalPath is empty. In that case the
        /// MapPath result of this root is cut from the server location and the root itself is put
        /// in front.
        /// </summary>
        private string virtualPath = string.Empty;
        /// <summary>
        /// The white and black lists go unchanged to CheckFileExtensionEx, together with the
        /// character regex built from allowExtensionSpecialSymbol, and they are checked against the
        /// final location after the hooks.
        /// </summary>
        private string fileWhiteList = string.Empty;
        private string fileBlackList = string.Empty;
        /// <summary>
        /// Banned words are passed to CheckBlackWord with the file name alone, taken by
        /// Path.GetFileName, so folder names along the location never reach that check.
        /// </summary>
        private string[] fileBlackWordList;
        /// <summary>
        /// These are comma-separated symbols that are appended unescaped inside a regex character
        /// class. Each one must therefore be valid there, or the Regex constructor throws.
        /// </summary>
        private string allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// When this is null, the allowed-folder check is skipped entirely. When it is set, any
        /// non-empty message from AllowDirectoryPathCheck ends the request with that message.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        /// <summary>
        /// When this is set, the before-initialize share value is stored under the GUID by the
        /// resume and kc01 steps. kc03 then reads it and deletes it. The whole-file save passes the
        /// value straight to its complete hooks instead.
        /// </summary>
        private bool useShareValue = false;

        public Upload(HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string[] pAllowUploadDirectoryPath, string strResponseStringMode, bool pUseShareValue)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // tempPath is a base field. Run replaces it with the result of GetTempPath before any
            // handler uses it, so the constructor value is only its input.
            tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            allowUploadDirectoryPath = pAllowUploadDirectoryPath;
            useShareValue = pUseShareValue;
        }

        /// <summary>
        /// Upload request dispatch
        /// </summary>
        /// <param name="pBeforeInitializeEvent"></param>
        /// <param name="pBeforeInitializeEventEx"></param>
        /// <param name="pCompleteBeforeEvent"></param>
        /// <param name="pCompleteBeforeEventEx"></param>
        /// <param name="pCompleteEvent"></param>
        /// <param name="pCompleteEventEx"></param>
        /// <param name="pOpenDownloadBeforeInitializeEventEx"></param>
        /// <param name="pOpenDownloadPathChangeEventEx"></param>
        /// <param name="pCustomError"></param>
        /// <returns></returns>
        public override Object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // A non-empty RESUMEUP selects the resumable save. It also changes the missing-stream
            // error code from 027 to 727.
            string iResume = _entity_dextParam.RESUMEUP;
            // An empty kcmd means a whole or resumable post. The values kc01, kc02 and kc03 choose
            // a stream step. Any other value matches no branch, so nothing is written and Run
            // returns null.
            string kMode = _entity_dextParam.kcmd;

            // A caller that CheckCaller does not accept as "ieplugin" gets error 001, and none of
            // the handlers run.
            if (!CheckCaller("ieplugin"))
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Bad Request Type - CheckCaller('ieplugin') : " + CheckCaller("ieplugin"), _str_DebugFilePath);

                ClientResponse("[FAIL]", "error|001|" + ((bServerErrorMessageFlag == true) ? "Bad Request Type" : ""), "");
                return null;
            }

            // Every handler builds its temp folder from tempPath, so the path is resolved once
            // here, before dispatch.
            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            if (string.IsNullOrEmpty(kMode) == true)
            {
                // A posted file is required here only in the no-command mode. kc02 checks for one
                // itself, and kc01 and kc03 read no file.
                if (hContext.Request.Files.Count == 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + ((string.IsNullOrEmpty(iResume)) ? "027" : "727") + "|Not exists File Stream", _str_DebugFilePath);

                    // For example, RESUMEUP "1" with no posted file gives "error|727|", plus the
                    // text when bServerErrorMessageFlag is set.
                    ClientResponse("[FAIL]", "error|" + ((string.IsNullOrEmpty(iResume)) ? "027" : "727") + "|" + ((bServerErrorMessageFlag == true) ? "Not exists File Stream" : ""), "");
                    return null;
                }
                if (string.IsNullOrEmpty(iResume) == true)
                {
                    PluginFileSave(pBeforeInitializeEvent, pBeforeInitializeEventEx, pCompleteBeforeEvent, pCompleteBeforeEventEx, pCompleteEvent, pCompleteEventEx, ref pCustomError);
                }
                else
                {
                    // Resume
                    PluginFileResumeSave(pBeforeInitializeEvent, pBeforeInitializeEventEx, ref pCustomError);
                }
            }
            else if (kMode == "kc01") // Create Dummy File
            {
                // kc01 is the first stream step. The location chosen here, including any change
                // made by a hook, is the one that kc02 and kc03 read back.
                HS_CreateDummyFile(pBeforeInitializeEvent, pBeforeInitializeEventEx, ref pCustomError);
            }
            else if (kMode == "kc02") // Write Chucked File
            {
                // kc02 takes no hooks. It writes into the location that kc01 recorded under the
                // same GUID.
                HS_WriteChunkedFile();
            }
            else if (kMode == "kc03") // Finished
            {
                // kc03 closes the stream and is the only step that runs the complete-before and
                // complete hooks for a streamed file.
                HS_Fininshed(pCompleteBeforeEvent, pCompleteBeforeEventEx, pCompleteEvent, pCompleteEventEx, ref pCustomError);
            }

            // Run always returns null. Every outcome is reported through the response or
            // ClientResponse.
            return null;
        }



        #region ::  Plugin                    ::

        /// <summary>
        /// Save a whole file
        /// </summary>
        /// <param name="pBeforeInitializeEvent"></param>
        /// <param name="pBeforeInitializeEventEx"></param>
        /// <param name="pCompleteBeforeEvent"></param>
        /// <param name="pCompleteBeforeEventEx"></param>
        /// <param name="pCompleteEvent"></param>
        /// <param name="pCompleteEventEx"></param>
        /// <param name="pCustomError"></param>
        private void PluginFileSave(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, ref Dext5CustomError pCustomError)
        {
            string serverSideFullFileLocation = string.Empty;
            string responseFileName = string.Empty;
            string sharedValue = string.Empty;

            // The result is expected to be "location|name", or a string that starts with "error".
            string locationInfo = GetFileLocationInfo(tempPath, physicalPath, virtualPath, true, true, null, null, null, null, null, null, null);
            
            // On an empty or error result, this method only logs and returns. It writes no reply
            // body of its own.
            if (string.IsNullOrEmpty(locationInfo) || locationInfo.IndexOf("error") == 0)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", locationInfo, _str_DebugFilePath);
                return;
            }

            // With fewer than two '|' fields, indexing throws. This method does not catch that
            // exception, and neither does Run.
            string[] arrLocalInfo = locationInfo.Split('|');
            serverSideFullFileLocation = arrLocalInfo[0];
            responseFileName  = arrLocalInfo[1];

            // Custom Function
            bool isChanged = false;
            // Both hooks are compared with this original location, not with each other. So a
            // change made by the first hook keeps isChanged set even if the extended hook puts the
            // original value back.
            string org_loc = serverSideFullFileLocation;
            #region Event Handler                
            if (pBeforeInitializeEvent != null)
            {
                try
                {
                    // If this hook throws, the upload ends with error 100. The exception message
                    // is sent only when bServerErrorMessageFlag is set, while the full exception
                    // is always logged.
                    pBeforeInitializeEvent(hContext, ref serverSideFullFileLocation, ref responseFileName);
                    if (false == org_loc.Equals(serverSideFullFileLocation))
                    {
                        isChanged = true;
                    }
                }
                catch (Exception e)
                {
                    string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                    ClientResponse("[FAIL]", strError, "");
                    return;
                }
            }

            if (pBeforeInitializeEventEx != null)
            {
                try
                {
                    // The extended hook sees the values left by the first hook. Its ShareValue is
                    // kept only in a local variable for the complete hooks and is not stored under
                    // any GUID in this method.
                    UploadEventEntity eventEntity = new UploadEventEntity();
                    eventEntity.Context = hContext;
                    eventEntity.NewFileLocation = serverSideFullFileLocation;
                    eventEntity.ResponseFileName = responseFileName;
                    pBeforeInitializeEventEx(eventEntity);

                    serverSideFullFileLocation = eventEntity.NewFileLocation;
                    responseFileName = eventEntity.ResponseFileName;

                    sharedValue = eventEntity.ShareValue;

                    if (false == org_loc.Equals(serverSideFullFileLocation))
                    {
                        isChanged = true;
                    }
                }
                catch (Exception e)
                {
                    string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                    ClientResponse("[FAIL]", strError, "");
                    return;
                }
            }
            #endregion Event

            // Only a location changed by a hook goes through InitializeEventFileExec again, and
            // its name is replaced along with it. The default location is used as it came from
            // GetFileLocationInfo.
            if (isChanged == true)
            {
                string[] arrFilePath = InitializeEventFileExec(serverSideFullFileLocation, responseFileName, true);

                serverSideFullFileLocation = arrFilePath[0];
                responseFileName = arrFilePath[1];

                
            }

            string responseFileServerPath = string.Empty;

            #region :: Upload Security Check        ::

            // The checks, the save and the success reply all sit inside this block. When a custom
            // error is already set on entry, no file is written and only the custom error further
            // down is sent.
            if (pCustomError == null)
            {
                // The alternation matches ";", "%00" or "%zz". When _b_useFilePathSemicolon is
                // set, ";|" is removed, which leaves "%00|%zz", so semicolons are then accepted in
                // the path.
                string posBadChar = ";|%00|%zz";
                if (_b_useFilePathSemicolon)
                {
                    posBadChar = posBadChar.Replace(";|", "");
                }

                Regex sanitizer = new Regex(posBadChar);
                if (CheckFilePath(sanitizer, serverSideFullFileLocation))
                {
                    ClientResponse("[FAIL]", "error|031|" + ((bServerErrorMessageFlag == true) ? "The file path contains a null byte attack string" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                // This builds a class of every character other than ASCII letters, digits and the
                // configured symbols. For example, the symbols "_,-" give "[^0-9a-zA-Z_-]".
                string _str_allowExtensionSpecialSymbol = "[^0-9a-zA-Z";
                if (string.IsNullOrEmpty(allowExtensionSpecialSymbol) == false)
                {
                    string[] _arr_allowSplChar = allowExtensionSpecialSymbol.Split(',');

                    foreach (string strSymbol in _arr_allowSplChar)
                    {
                        _str_allowExtensionSpecialSymbol += strSymbol;
                    }
                }
                _str_allowExtensionSpecialSymbol += "]";
                Regex regEx = new Regex(_str_allowExtensionSpecialSymbol);

                // The check runs on the final location, after the hooks and
                // InitializeEventFileExec, so a location chosen by a hook is checked as well.
                if (CheckFileExtensionEx(fileWhiteList, fileBlackList, regEx, serverSideFullFileLocation) == false)
                {
                    ClientResponse("[FAIL]", "error|012|" + ((bServerErrorMessageFlag == true) ? "Not allowed file extension" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                // Only the last path segment is matched against the banned words, so a banned word
                // that appears only in a folder name is not detected.
                string fileName = Path.GetFileName(serverSideFullFileLocation);

                if (CheckBlackWord(fileBlackWordList, fileName) == false)
                {
                    ClientResponse("[FAIL]", "error|018|" + ((bServerErrorMessageFlag == true) ? "There does not allow the string included in file name" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                    return;
                }

                //InitializeEvent 사용자 정의 경로 
                if (null != allowUploadDirectoryPath)
                {
                    // A non-empty message is sent unchanged through ClientResponse, so its format
                    // is whatever AllowDirectoryPathCheck returns.
                    string rtn = AllowDirectoryPathCheck(allowUploadDirectoryPath, serverSideFullFileLocation, null, bServerErrorMessageFlag, "U", true, strResponseStringMode);
                    if (rtn != "")
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        ClientResponse("[FAIL]", rtn, "");
                        return;
                    }
                }
            #endregion
            
            // directory
            string strDirectoryName = Path.GetDirectoryName(serverSideFullFileLocation);
            // The target folder is created only when it is missing, and this happens only after
            // all the checks have passed.
            if (Directory.Exists(strDirectoryName) == false)
            {
                CreateFolder(strDirectoryName);
            }

            // The flag stays true when the client sends no hash, so an upload without a hash is
            // always accepted here.
            bool bDataIntegrity = true;

            #region ::    파일 저장 체크    ::
            // Only the value "1" routes the stream through decryptFile with FileMode.Create. Any
            // other value saves the raw bytes with SaveAs. In both cases only Files[0] is used.
            if (!string.IsNullOrEmpty(_entity_dextParam.fileDataEncrypt) && _entity_dextParam.fileDataEncrypt == "1")
            {
                decryptFile(serverSideFullFileLocation, hContext.Request.Files[0].InputStream, FileMode.Create, null);
            }
            else
            {
                hContext.Request.Files[0].SaveAs(serverSideFullFileLocation);
            }

            #region :: File Data Digest Process
            string client_hashValue = _entity_dextParam.fileDataIntegrity;
            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileSave :: sFormDataIntegrity => " + !string.IsNullOrEmpty(client_hashValue), _str_DebugFilePath);
            // The server hash is computed over the file as it was saved, after decryption. The two
            // strings are then compared exactly, so case and formatting must match.
            if (!string.IsNullOrEmpty(client_hashValue))
			{
                string server_hashValue = getIntegrityHashValue(serverSideFullFileLocation);

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileSave :: newfilelocation => " + serverSideFullFileLocation, _str_DebugFilePath);
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileSave :: hashString => " + server_hashValue, _str_DebugFilePath);
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileSave :: sFormDataIntegrity => " + client_hashValue, _str_DebugFilePath);

                if (server_hashValue != client_hashValue)
                {
                    bDataIntegrity = false;
                }
            }
            #endregion

            if (!bDataIntegrity)
            {
                // On a mismatch, the saved file is deleted before error 024 is sent, so no partial
                // result is left at the target location.
                File.Delete(serverSideFullFileLocation);

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|024|After the completion of file data transfer and file data before transmitting do not match - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|024|" + ((bServerErrorMessageFlag == true) ? "After the completion of file data transfer and file data before transmitting do not match" : ""), "");
                return;
            }
            #endregion

			#region :: Custom virtualPath encoding			

			if (!string.IsNullOrEmpty(physicalPath))
			{
				responseFileServerPath = serverSideFullFileLocation;
			}
			else if (!string.IsNullOrEmpty(virtualPath))
			{
				string _virtualPath = virtualPath;
                string mapPath = HostingEnvironment.MapPath(_virtualPath);
				string responseValue = (_virtualPath.EndsWith("/") ? _virtualPath.Substring(0, _virtualPath.Length - 1) : _virtualPath) + serverSideFullFileLocation.Replace(mapPath, "");
				responseValue = responseValue.Replace(m_PathChar, '/');
				responseFileServerPath = responseValue;
			}

			// Custom Function
			if (pCompleteBeforeEvent != null)
			{
				try
				{
					// The file is already on disk at this point. Changing the location through
					// this ref only changes what later hooks and the reply see; the saved file
					// stays where it was written.
					pCompleteBeforeEvent(hContext, ref serverSideFullFileLocation, ref responseFileServerPath, ref responseFileName, ref _str_ResponseCustomValue);
				}
				catch (Exception e)
				{
                    string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                    ClientResponse("[FAIL]", strError, "");
                    return;
                }
			}
			if (pCompleteBeforeEventEx != null)
			{
                try
                {
                    // The extended hook also receives the group id and file index from the request
                    // and the share value. Its ResponseCustomValue and ResponseGroupId overwrite
                    // the fields unconditionally, even when they are null.
                    UploadEventEntity eventEntity = new UploadEventEntity();
                    eventEntity.Context = hContext;
                    eventEntity.NewFileLocation = serverSideFullFileLocation;
                    eventEntity.ResponseFileServerPath = responseFileServerPath;
                    eventEntity.ResponseFileName = responseFileName;
                    eventEntity.ResponseGroupId = _entity_dextParam.fileGroupID;
                    eventEntity.FileIndex = _entity_dextParam.fileIndex;
                    eventEntity.ShareValue = sharedValue;
                    pCompleteBeforeEventEx(eventEntity);

                    serverSideFullFileLocation = eventEntity.NewFileLocation;
                    responseFileServerPath = eventEntity.ResponseFileServerPath;
                    responseFileName = eventEntity.ResponseFileName;
                    _str_ResponseCustomValue = eventEntity.ResponseCustomValue;
                    _str_ResponseGroupId = eventEntity.ResponseGroupId;
                }
                catch (Exception e)
                {
                    string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEventEx Exception : " + e.Message : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                    ClientResponse("[FAIL]", strError, "");
                    return;
                }
            }

			// The reply is path*name, then "|custom" and "\bgroup" when present. For example,
			// "/up/a.txt", "a.txt", "x" and "g" give "/up/a.txt*a.txt|x\bg". A value that contains
			// '*', '|' or '\b' is dropped whole.
			string additionalChar = "";
			if (!string.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf('*') == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('\b') == -1)
			{
				additionalChar += "|" + _str_ResponseCustomValue;
			}
			if (!string.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf('*') == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('\b') == -1)
			{
				additionalChar += "\b" + _str_ResponseGroupId;
			}

			LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", responseFileServerPath + "*" + responseFileName + additionalChar, _str_DebugFilePath);

			string encResponse = GetResponseString(responseFileServerPath + "*" + responseFileName + additionalChar, strResponseStringMode);
            #endregion

            #region :: Response                    ::

            // The reply is written without Response.Clear, so it follows anything the response
            // already holds.
            hContext.Response.Write(encResponse);

			#endregion
            }

			#region :: Custom Auto Extract         ::

			// A custom error here sends "error|code|" with the message only when
			// bServerErrorMessageFlag is set, always logs the full message, and skips both
			// complete hooks.
			if (pCustomError != null)
			{
				string strResponseCustomError = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : "");

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                ClientResponse("[FAIL]", strResponseCustomError, "");
                return;
            }

            if (pCustomError == null)
            {
                if (pCompleteEvent != null)
                {
                    try
                    {
                        // The complete hooks run after the success reply has been written. A
                        // failure in the first hook still sends error 100 and skips the extended
                        // hook.
                        pCompleteEvent(hContext, serverSideFullFileLocation, responseFileServerPath, responseFileName);
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEvent Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }

                if (pCompleteEventEx != null)
                {
                    try
                    {
                        // The extended complete hook receives the share value but neither the
                        // custom value nor the group id. Its failure is reported but causes no
                        // early return, since nothing follows it.
                        UploadEventEntity eventEntity = new UploadEventEntity();
                        eventEntity.Context = hContext;
                        eventEntity.NewFileLocation = serverSideFullFileLocation;
                        eventEntity.ResponseFileServerPath = responseFileServerPath;
                        eventEntity.ResponseFileName = responseFileName;
                        eventEntity.ShareValue = sharedValue;
                        pCompleteEventEx(eventEntity);
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEventEx Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Resume File
        /// </summary>
        /// <param name="pBeforeInitializeEvent"></param>
        /// <param name="pBeforeInitializeEventEx"></param>
        /// <param name="pCustomError"></param>
        private void PluginFileResumeSave(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, ref Dext5CustomError pCustomError)
        {
            string serverSideFullFileLocation = string.Empty;
            string locationInfo = string.Empty;
            string strFileName = string.Empty;
			string sharedValue = string.Empty;

			// RESUMEGUID names both the temp folder and the recorded location. It must pass
			// IsSingleFileName, or the request gets error 009.
			string strResumeGUID = _entity_dextParam.RESUMEGUID;

            if (IsSingleFileName(strResumeGUID) == false)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - RESUMEGUID : " + strResumeGUID, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            string strTempDirectory = GetTempFileFolder(tempPath, strResumeGUID, physicalPath, virtualPath);
            // An existing temp file marks a continuing upload. Without one, the request is treated
            // as the first part.
            string strTempFilePath = strTempDirectory + m_PathChar.ToString() + strResumeGUID + m_strHSTempSuffix;
            bool isNewFile = false;

            if (File.Exists(strTempFilePath) == true)
            {
                // A continuing part reuses the location recorded for the first part and does not
                // run the hooks again. It gets error 006 if no location was recorded or the file
                // has since disappeared.
                serverSideFullFileLocation = FileLocationInfoReadWrite("R", strResumeGUID, "", physicalPath, virtualPath);
                if (string.IsNullOrEmpty(serverSideFullFileLocation) || !File.Exists(serverSideFullFileLocation))
                {
                    ClientResponse("[FAIL]", "error|006|" + ((bServerErrorMessageFlag == true) ? "Not found directory on server" : ""), "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }
                strFileName = Path.GetFileName(serverSideFullFileLocation);
            }
            else
            {
                isNewFile = true;

                // The first part resolves its location the same way as a whole save, and then runs
                // the before-initialize hooks on it.
                locationInfo = GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true, null, null, null, null, null, null, null);

                if (string.IsNullOrEmpty(locationInfo))
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error occured on the server side - locationInfo : null", _str_DebugFilePath);
                    // A null or empty result throws out of this method, and Run does not catch it.
                    throw new Exception("Error occured on the server side");
                }

                // Unlike the whole save, an error result here is sent to the client after
                // Response.Clear, in the configured response mode.
                if (locationInfo.IndexOf("error") == 0)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString(locationInfo, strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", locationInfo, _str_DebugFilePath);
                    return;
                }

                string[] fileInfo = locationInfo.Split('|');
                serverSideFullFileLocation = fileInfo[0];
                strFileName = fileInfo[1];

                bool isChanged = false;
				string org_loc = serverSideFullFileLocation;
                if (pBeforeInitializeEvent != null)
                {
                    try
                    {
                        pBeforeInitializeEvent(hContext, ref serverSideFullFileLocation, ref strFileName);
                        if (false == org_loc.Equals(serverSideFullFileLocation))
						{
							isChanged = true;
						}
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }

                if (pBeforeInitializeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity eventEntity = new UploadEventEntity();
                        eventEntity.Context = hContext;
                        eventEntity.NewFileLocation = serverSideFullFileLocation;
                        eventEntity.ResponseFileName = strFileName;
                        pBeforeInitializeEventEx(eventEntity);
                        serverSideFullFileLocation = eventEntity.NewFileLocation;
                        strFileName = eventEntity.ResponseFileName;

						sharedValue = eventEntity.ShareValue;
                        // The share value is stored under RESUMEGUID only when useShareValue is
                        // set and the value is not empty.
                        if (useShareValue == true && string.IsNullOrEmpty(sharedValue) == false)
                        {
                            ShareValueInfoReadWrite("W", strResumeGUID, sharedValue, physicalPath, virtualPath);
                        }

                        if (false == org_loc.Equals(serverSideFullFileLocation))
                        {
                            isChanged = true;
                        }
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }

                if (isChanged == true)
                {
                    string[] arrFilePath = InitializeEventFileExec(serverSideFullFileLocation, strFileName, true);

                    serverSideFullFileLocation = arrFilePath[0];
                    strFileName = arrFilePath[1];
                }

                // The location is recorded before the checks below run. Every later part reads
                // this value back and passes through the same checks again.
                FileLocationInfoReadWrite("W", strResumeGUID, serverSideFullFileLocation, physicalPath, virtualPath);
            }

            #region :: Upload Security Check       ::

            // The checks run for every part, whether it is new or continuing. A custom error that
            // is set on entry skips them along with the write.
            if (pCustomError == null)
            {
                string posBadChar = ";|%00|%zz";
                if (_b_useFilePathSemicolon)
                {
                    posBadChar = posBadChar.Replace(";|", "");
                }

                Regex sanitizer = new Regex(posBadChar);
                if (CheckFilePath(sanitizer, serverSideFullFileLocation))
                {
                    ClientResponse("[FAIL]", "error|031|" + ((bServerErrorMessageFlag == true) ? "The file path contains a null byte attack string" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                string _str_allowExtensionSpecialSymbol = "[^0-9a-zA-Z";
                if (string.IsNullOrEmpty(allowExtensionSpecialSymbol) == false)
                {
                    string[] _arr_allowSplChar = allowExtensionSpecialSymbol.Split(',');

                    foreach (string strSymbol in _arr_allowSplChar)
                    {
                        _str_allowExtensionSpecialSymbol += strSymbol;
                    }
                }
                _str_allowExtensionSpecialSymbol += "]";
                Regex regEx = new Regex(_str_allowExtensionSpecialSymbol);

                if (CheckFileExtensionEx(fileWhiteList, fileBlackList, regEx, serverSideFullFileLocation) == false)
                {
                    ClientResponse("[FAIL]", "error|012|" + ((bServerErrorMessageFlag == true) ? "Not allowed file extension" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                string fileName = Path.GetFileName(serverSideFullFileLocation);

                if (CheckBlackWord(fileBlackWordList, fileName) == false)
                {
                    ClientResponse("[FAIL]", "error|018|" + ((bServerErrorMessageFlag == true) ? "There does not allow the string included in file name" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                    return;
                }

                //InitializeEvent 사용자 정의 경로 
                if (null != allowUploadDirectoryPath)
                {
                    string rtn = AllowDirectoryPathCheck(allowUploadDirectoryPath, serverSideFullFileLocation, null, bServerErrorMessageFlag, "U", true, strResponseStringMode);
                    if (rtn != "")
                    {
                        ClientResponse("[FAIL]", rtn, "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        return;
                    }
                }

                // Only the first part may need its folder created. A continuing part already found
                // its file on disk earlier.
                if (isNewFile)
                {
                    // directory
                    string strDirectoryName = Path.GetDirectoryName(serverSideFullFileLocation);
                    if (Directory.Exists(strDirectoryName) == false)
                    {
                        CreateFolder(strDirectoryName);
                    }
                }
			#endregion

			#region ::    Resume Save                   ::
			try
            {

				#region :: 암호화 체크 복호화실행
				// The X-Raon-Ps header gives the byte offset for this part. When it is absent, the
				// part is written from the start of the file.
				string strFileStartPos = hContext.Request.Headers["X-Raon-Ps"];
                // Any value above zero selects decryption. Convert.ToInt32 throws on text that is
                // not a number, and the catch below then rethrows that exception.
                if (!string.IsNullOrEmpty(_entity_dextParam.fileDataEncrypt) && Convert.ToInt32(_entity_dextParam.fileDataEncrypt) > 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: 암호화 => " + serverSideFullFileLocation, _str_DebugFilePath);
                    // An existing file is opened without truncation and written at the header's
                    // offset. A missing file is created, and no offset is passed to decryptFile in
                    // that case.
                    if (File.Exists(serverSideFullFileLocation))
					{
						decryptFile(serverSideFullFileLocation, hContext.Request.Files[0].InputStream, FileMode.OpenOrCreate, strFileStartPos);
					}
					else
					{
						decryptFile(serverSideFullFileLocation, hContext.Request.Files[0].InputStream, FileMode.Create, null);
					}
                }
                else
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: 비 암호화 => " + serverSideFullFileLocation, _str_DebugFilePath);
                    // A part larger than iResumeCheckSize is streamed in 64 KiB pieces. A smaller
                    // part is read whole into memory and written in one call.
                    if (hContext.Request.Files[0].ContentLength > iResumeCheckSize)
                    {
                        // Resume Write ( big file size )
                        using (Stream sourceStream = hContext.Request.Files[0].InputStream)
                        {
                            byte[] bytes = new byte[65536];
                            int bytesTotal = 0;

                            int FileMode_opt = 0;
                            if (File.Exists(serverSideFullFileLocation))
                            {
                                FileMode_opt = 1; // OpenOrCreate
                            }
                            else
                            {
                                FileMode_opt = 0; // Create
                            }

                            // OpenOrCreate keeps the existing bytes, and Seek then overwrites from
                            // the offset. For example, offset 1048576 with a 65536-byte part
                            // replaces bytes 1048576 to 1114111 and grows the file if it is
                            // shorter.
                            using (FileStream fs = new FileStream(serverSideFullFileLocation, FileMode_opt == 0 ? FileMode.Create : FileMode.OpenOrCreate))
                            {
                                if (!string.IsNullOrEmpty(strFileStartPos))
                                {
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: X-Raon-Ps => " + strFileStartPos, _str_DebugFilePath);
                                    fs.Seek(Convert.ToInt64(strFileStartPos), SeekOrigin.Begin);
                                }
                                while ((bytesTotal = sourceStream.Read(bytes, 0, bytes.Length)) > 0)
                                {
                                    fs.Write(bytes, 0, bytesTotal);
                                }
                                fs.Close();
                            }

                            sourceStream.Close();
                        }
                    }
                    else
                    {
                        // Resume Write
                        using (var readerInput = new BinaryReader(hContext.Request.Files[0].InputStream))
                        {
                            // The whole part is read into one array that is as long as the posted
                            // ContentLength.
                            byte[] buffer = readerInput.ReadBytes(hContext.Request.Files[0].ContentLength);
                            readerInput.Close();

                            int FileMode_opt = 0;
                            if (File.Exists(serverSideFullFileLocation))
                            {
                                FileMode_opt = 1; // OpenOrCreate
                            }
                            else
                            {
                                FileMode_opt = 0; // Create
                            }

                            using (var fs = new FileStream(serverSideFullFileLocation, FileMode_opt == 0 ? FileMode.Create : FileMode.OpenOrCreate))
                            {
                                if (!string.IsNullOrEmpty(strFileStartPos))
                                {
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: X-Raon-Ps => " + strFileStartPos, _str_DebugFilePath);
                                    fs.Seek(Convert.ToInt64(strFileStartPos), SeekOrigin.Begin);
                                }
                                using (var Writer = new BinaryWriter(fs))
                                {
                                    Writer.Write(buffer);
                                    Writer.Close();
                                    fs.Close();
                                }
                            }
                        }
                    }
                }
				#endregion

				#region :: Data Integrity Check

				// The hash is taken over the whole file on disk after this part is written. It
				// therefore matches only when the client's value covers exactly those bytes.
				string client_hashValue = _entity_dextParam.fileDataIntegrity;
				if (!string.IsNullOrEmpty(client_hashValue))
				{
					LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: Data Integrity Check => True", _str_DebugFilePath);
                    bool bDataIntegrity = true;
                    string server_hashValue = getIntegrityHashValue(serverSideFullFileLocation);

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: newfilelocation => " + serverSideFullFileLocation, _str_DebugFilePath);
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: Client Hash => " + client_hashValue, _str_DebugFilePath);
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave :: Server Hash => " + server_hashValue, _str_DebugFilePath);

                    if (server_hashValue != client_hashValue)
                    {
                        bDataIntegrity = false;
                    }

                    if (!bDataIntegrity)
                    {
                        // The folder name is taken before the delete. On a mismatch, the file and
                        // then its folder are removed before error 024 is sent.
                        FileInfo fi = new FileInfo(serverSideFullFileLocation);
                        File.Delete(serverSideFullFileLocation);
                        Directory.Delete(fi.DirectoryName);

                        ClientResponse("[FAIL]", "error|024|" + ((bServerErrorMessageFlag == true) ? "After the completion of file data transfer and file data before transmitting do not match" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|024|After the completion of file data transfer and file data before transmitting do not match - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        return;
                    }
                    else
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "[OK]PluginFileResumeSave file integrity check", _str_DebugFilePath);
                        // With a matching hash the part is accepted with "[OK]". Without a hash,
                        // the else branch below sends the same reply.
                        ClientResponse("[OK]", "", "");
                    }
                }
                else
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "[OK]PluginFileResumeSave", _str_DebugFilePath);
                    ClientResponse("[OK]", "", "");
                }

                #endregion
            }
            catch (Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Upload PluginFileResumeSave Error => " + ex.ToString(), _str_DebugFilePath);

                // Only the message is rethrown, so the original stack trace survives only in the
                // log. The exception leaves Run uncaught.
                throw new Exception(ex.Message);
            }

            #endregion
            }

            #region :: Custom Auto Extract - Error ::

            else
            {
                // With a custom error set, the part is neither checked nor written, and only the
                // custom error is sent.
                string strResponseCustomError = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : "");

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                ClientResponse("[FAIL]", strResponseCustomError, "");
            }

            #endregion
        }

        #endregion ::  Plugin                  ::

        #region ::  HTTP Stream Start        ::
        /// <summary>
        /// Create Dummy File
        /// </summary>
        /// <param name="pBeforeInitializeEvent"></param>
        /// <param name="pBeforeInitializeEventEx"></param>
        /// <param name="pCustomError"></param>
        private void HS_CreateDummyFile(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, ref Dext5CustomError pCustomError)
        {
            string guid = _entity_dextParam.GUID;
            string fileName = _entity_dextParam.fileName;
            // Convert.ToInt64 gives 0 for a null value and throws on text that is not a number.
            // This happens before the GUID check and outside the try.
            long fileSize = Convert.ToInt64(_entity_dextParam.fileSize);

            // The GUID is later joined into temp paths, so it must be a single file name.
            // Otherwise the request gets error 009.
            if (IsSingleFileName(guid) == false)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - GUID : " + guid, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            if (string.IsNullOrEmpty(fileName) == true)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - strFileName : " + fileName, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            try
            {
                string serverSideFullFileLocation = string.Empty;
                string strFileName = string.Empty;
				string sharedValue = string.Empty;

				#region ::	평탄화	::
				// The location is resolved the same way as in the whole save, and an error result
				// is only logged, with no reply body.
				string locationInfo = GetFileLocationInfo(tempPath, physicalPath, virtualPath, true, true, null, null, null, null, null, null, null);
                if (string.IsNullOrEmpty(locationInfo) || locationInfo.IndexOf("error") == 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", locationInfo, _str_DebugFilePath);
                    return;
                }

                string[] arrLocalInfo = locationInfo.Split('|');
                serverSideFullFileLocation = arrLocalInfo[0];
                strFileName = arrLocalInfo[1];
				#endregion

				#region ::	Event	::
				bool isChanged = false;
                // As in the other handlers, each hook is compared with this original location to
                // decide whether InitializeEventFileExec runs again.
                string org_loc = serverSideFullFileLocation;
                #region ::*Event_01
                if (pBeforeInitializeEvent != null)
                {
                    try
                    {
                        pBeforeInitializeEvent(hContext, ref serverSideFullFileLocation, ref strFileName);
                        if (false == org_loc.Equals(serverSideFullFileLocation))
                        {
                            isChanged = true;
                        }
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }
                #endregion
                #region ::*Event_02
                if (pBeforeInitializeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity eventEntity = new UploadEventEntity();
                        eventEntity.Context = hContext;
                        eventEntity.NewFileLocation = serverSideFullFileLocation;
                        eventEntity.ResponseFileName = strFileName;
                        pBeforeInitializeEventEx(eventEntity);
                        serverSideFullFileLocation = eventEntity.NewFileLocation;
                        strFileName = eventEntity.ResponseFileName;

						sharedValue = eventEntity.ShareValue;
                        // The share value is stored under the GUID, so that kc03, which runs no
                        // before-initialize hook, can read it back and pass it to the complete
                        // hooks.
                        if (useShareValue == true && string.IsNullOrEmpty(sharedValue) == false)
                        {
                            ShareValueInfoReadWrite("W", guid, sharedValue, physicalPath, virtualPath);
                        }

                        if (false == org_loc.Equals(serverSideFullFileLocation))
                        {
                            isChanged = true;
                        }
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }
                #endregion
                if (isChanged == true)
                {
                    string[] arrFilePath = InitializeEventFileExec(serverSideFullFileLocation, strFileName, true);

                    serverSideFullFileLocation = arrFilePath[0];
                    strFileName = arrFilePath[1];
                }
                #endregion

                #region :: Upload Security Check       ::

                // The file is created only when no custom error is set. Otherwise the custom error
                // is sent and nothing is allocated or recorded.
                if (pCustomError == null)
                {
                    string posBadChar = ";|%00|%zz";
                    if (_b_useFilePathSemicolon)
                    {
                        posBadChar = posBadChar.Replace(";|", "");
                    }

                    Regex sanitizer = new Regex(posBadChar);
                    if (CheckFilePath(sanitizer, serverSideFullFileLocation))
                    {
                        ClientResponse("[FAIL]", "error|031|" + ((bServerErrorMessageFlag == true) ? "The file path contains a null byte attack string" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        return;
                    }

                    string _str_allowExtensionSpecialSymbol = "[^0-9a-zA-Z";
                    if (string.IsNullOrEmpty(allowExtensionSpecialSymbol) == false)
                    {
                        string[] _arr_allowSplChar = allowExtensionSpecialSymbol.Split(',');

                        foreach (string strSymbol in _arr_allowSplChar)
                        {
                            _str_allowExtensionSpecialSymbol += strSymbol;
                        }
                    }
                    _str_allowExtensionSpecialSymbol += "]";
                    Regex regEx = new Regex(_str_allowExtensionSpecialSymbol);

                    if (CheckFileExtensionEx(fileWhiteList, fileBlackList, regEx, serverSideFullFileLocation) == false)
                    {
                        ClientResponse("[FAIL]", "error|012|" + ((bServerErrorMessageFlag == true) ? "Not allowed file extension" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        return;
                    }

                    string fullName = Path.GetFileName(serverSideFullFileLocation);

                    if (CheckBlackWord(fileBlackWordList, fullName) == false)
                    {
                        ClientResponse("[FAIL]", "error|018|" + ((bServerErrorMessageFlag == true) ? "There does not allow the string included in file name" : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                        return;
                    }

                    //InitializeEvent 사용자 정의 경로 
                    if (null != allowUploadDirectoryPath)
                    {
                        string rtn = AllowDirectoryPathCheck(allowUploadDirectoryPath, serverSideFullFileLocation, null, bServerErrorMessageFlag, "U", true, strResponseStringMode);
                        if (rtn != "")
                        {
                            ClientResponse("[FAIL]", rtn, "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                            return;
                        }
                    }

                    // Directory Check
                    string strDirectoryName = Path.GetDirectoryName(serverSideFullFileLocation);
                    if (Directory.Exists(strDirectoryName) == false)
                    {
                        CreateFolder(strDirectoryName);
                    }

                    // FileMode.Create truncates any existing file, and SetLength then allocates
                    // the full size up front. For example, a fileSize of 10485760 gives a 10 MiB
                    // file that kc02 chunks fill in place.
                    using (FileStream fileStream = new FileStream(serverSideFullFileLocation, FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
                    {
                        fileStream.SetLength(fileSize);
                        fileStream.Close();
                    }


                    if (File.Exists(serverSideFullFileLocation))
                    {
                        FileInfo fiNewFile = new FileInfo(serverSideFullFileLocation);

                        // The length on disk must equal the announced size. A mismatch gives error
                        // 777 with "(size)", and no location is recorded.
                        if (fiNewFile.Length == fileSize)
                        {
                            // The location is recorded only after the length has been verified.
                            // kc02 and kc03 depend on this record.
                            FileLocationInfoReadWrite("W", guid, serverSideFullFileLocation, physicalPath, virtualPath);

                            // The temp file is looked for after the location is written. If it is
                            // absent, the request gets error 777 with "(temp)", even though the
                            // data file already exists.
                            string strTempFilePath = GetTempFileFolder(tempPath, guid, physicalPath, virtualPath) + m_PathChar.ToString() + guid + m_strHSTempSuffix;

                            if (File.Exists(strTempFilePath) == true)
                            {
                                ClientResponse("[OK]", "", "");
                            }
                            else
                            {
                                ClientResponse("[FAIL]", "error|777|" + ((bServerErrorMessageFlag == true) ? "Can't create a file(temp)." : ""), "");
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|777|Can't create a file(temp). - TempFilePath : " + strTempFilePath, _str_DebugFilePath);
                            }
                        }
                        else
                        {
                            ClientResponse("[FAIL]", "error|777|" + ((bServerErrorMessageFlag == true) ? "Can't create a file(size)." : ""), "");
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|777|Can't create a file(size). - fiNewFile.Length : " + fiNewFile.Length + ", FileSize : " + fileSize, _str_DebugFilePath);
                        }
                    }
                    else
                    {
                        ClientResponse("[FAIL]", "error|777|" + ((bServerErrorMessageFlag == true) ? "Can't create a file." : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|777|Can't create a file. - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    }
                }
                else
                {
                    string strResponseCustomError = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);

                    ClientResponse("[FAIL]", strResponseCustomError, "");
                }
                #endregion
            }
            catch (Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Upload HS Error => " + ex.ToString(), _str_DebugFilePath);
                // Only the message is rethrown, and the full exception stays in the log. Run does
                // not catch it.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Write Chunk file
        /// </summary>
        private void HS_WriteChunkedFile()
        {
            string guid = _entity_dextParam.GUID;
            string fileName = _entity_dextParam.fileName;
            // kFileStartPos is the byte offset for this chunk. It is converted before any check,
            // so text that is not a number throws out of the method.
            long fileStartPos = Convert.ToInt64(_entity_dextParam.kFileStartPos);

            if (IsSingleFileName(guid) == false)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - GUID : " + guid, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            if (string.IsNullOrEmpty(fileName) == true)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - FileName : " + fileName, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            #region :: Upload Security Check       ::

            try
            {
                string serverSideFullFileLocation = string.Empty;
                
                string strTempFolderPath = GetTempFileFolder(tempPath, guid, physicalPath, virtualPath);
                string strTempFilePath = strTempFolderPath + m_PathChar.ToString() + guid + m_strHSTempSuffix;

                // Without the GUID's temp file the chunk is refused with error 033, which is
                // written directly to the response after Response.Clear.
                if (File.Exists(strTempFilePath) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|033|" + ((bServerErrorMessageFlag == true) ? "Not found temp file on server" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                    return;
                }

                // The location comes from the kc01 record, not from the request. Each chunk still
                // runs the path, extension, banned-word and folder checks on it.
                serverSideFullFileLocation = FileLocationInfoReadWrite("R", guid, "", physicalPath, virtualPath);

                string posBadChar = ";|%00|%zz";
                if (_b_useFilePathSemicolon)
                {
                    posBadChar = posBadChar.Replace(";|", "");
                }

                Regex sanitizer = new Regex(posBadChar);
                if (CheckFilePath(sanitizer, serverSideFullFileLocation))
                {
                    ClientResponse("[FAIL]", "error|031|" + ((bServerErrorMessageFlag == true) ? "The file path contains a null byte attack string" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                string _str_allowExtensionSpecialSymbol = "[^0-9a-zA-Z";
                if (string.IsNullOrEmpty(allowExtensionSpecialSymbol) == false)
                {
                    string[] _arr_allowSplChar = allowExtensionSpecialSymbol.Split(',');

                    foreach (string strSymbol in _arr_allowSplChar)
                    {
                        _str_allowExtensionSpecialSymbol += strSymbol;
                    }
                }
                _str_allowExtensionSpecialSymbol += "]";
                Regex regEx = new Regex(_str_allowExtensionSpecialSymbol);

                if (CheckFileExtensionEx(fileWhiteList, fileBlackList, regEx, serverSideFullFileLocation) == false)
                {
                    ClientResponse("[FAIL]", "error|012|" + ((bServerErrorMessageFlag == true) ? "Not allowed file extension" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                string fullName = Path.GetFileName(serverSideFullFileLocation);

                if (CheckBlackWord(fileBlackWordList, fullName) == false)
                {
                    ClientResponse("[FAIL]", "error|018|" + ((bServerErrorMessageFlag == true) ? "There does not allow the string included in file name" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                    return;
                }

                //InitializeEvent 사용자 정의 경로 
                if (null != allowUploadDirectoryPath)
                {
                    string rtn = AllowDirectoryPathCheck(allowUploadDirectoryPath, serverSideFullFileLocation, null, bServerErrorMessageFlag, "U", true, strResponseStringMode);
                    if (rtn != "")
                    {
                        ClientResponse("[FAIL]", rtn, "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                        return;
                    }
                }

                // The target must already exist, because it is opened with FileMode.Open below and
                // is never created by this step.
                if (string.IsNullOrEmpty(serverSideFullFileLocation) || !File.Exists(serverSideFullFileLocation))
                {
                    ClientResponse("[FAIL]", "error|006|" + ((bServerErrorMessageFlag == true) ? "Not found directory on server" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                #region :: Upload File OR File Data Check    ::
                // A request with no posted file gets error 027 only after all the location checks
                // have passed.
                if (hContext.Request.Files.Count == 0)
                {
                    ClientResponse("[FAIL]", "error|027|" + ((bServerErrorMessageFlag == true) ? "Not exists File Stream" : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|Not exists File Stream", _str_DebugFilePath);
                    return;
                }
                #endregion
                #endregion

                // Resume Write

                using (FileStream fs = System.IO.File.Open(serverSideFullFileLocation, FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite))
                {
                    // The chunk overwrites bytes starting at the offset. For example, offset
                    // 262144 with a 131072-byte chunk fills bytes 262144 to 393215. Because the
                    // file is opened with FileShare.ReadWrite, another handle on the same file is
                    // not refused.
                    fs.Seek(fileStartPos, SeekOrigin.Begin);

                    // The chunk is copied in 128 KiB reads until the posted stream returns 0.
                    byte[] buffer = new byte[128 * 1024];
                    int count = 0;

                    while ((count = hContext.Request.Files[0].InputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, count);
                    }

                    // A successful chunk writes no reply body; only the failure paths answer the
                    // client.
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Upload HS Error => " + ex.ToString(), _str_DebugFilePath);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Finished
        /// </summary>
        /// <param name="pCompleteBeforeEvent"></param>
        /// <param name="pCompleteBeforeEventEx"></param>
        /// <param name="pCompleteEvent"></param>
        /// <param name="pCompleteEventEx"></param>
        /// <param name="pCustomError"></param>
        private void HS_Fininshed(UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, ref Dext5CustomError pCustomError)
        {
            string guid = _entity_dextParam.GUID;
            string fileName = _entity_dextParam.fileName;

            if (IsSingleFileName(guid) == false)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - GUID : " + guid, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            if (string.IsNullOrEmpty(fileName) == true)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter - FileName : " + fileName, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|009|" + ((bServerErrorMessageFlag == true) ? "Invalid parameter" : ""), "");
                return;
            }

            #region :: Upload Security Check       ::

            try
            {
                string serverSideFullFileLocation = string.Empty;
				string strFileName = string.Empty;
				string sharedValue = string.Empty;

				// The share value is read and then deleted before any other check. It is therefore
				// gone even if this step fails further down.
				if (useShareValue == true)
                {
                    sharedValue = ShareValueInfoReadWrite("R", guid, "", physicalPath, virtualPath);
                    ShareValueInfoReadWrite("D", guid, "", physicalPath, virtualPath);
                }

                string strTempFolderPath = GetTempFileFolder(tempPath, guid, physicalPath, virtualPath);
                string strTempFilePath = strTempFolderPath + m_PathChar.ToString() + guid + m_strHSTempSuffix;

                // The temp file must still exist. After a successful kc03 its folder is removed,
                // so a repeated kc03 for the same GUID gets error 033.
                if (File.Exists(strTempFilePath) == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|033|" + ((bServerErrorMessageFlag == true) ? "Not found temp file on server" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                    return;
                }

                // The stored location must be present and its file must exist, or the request gets
                // error 006, which is written directly to the response.
                serverSideFullFileLocation = FileLocationInfoReadWrite("R", guid, "", physicalPath, virtualPath);
                if (string.IsNullOrEmpty(serverSideFullFileLocation) || !File.Exists(serverSideFullFileLocation))
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|006|" + ((bServerErrorMessageFlag == true) ? "Not found directory on server" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + serverSideFullFileLocation, _str_DebugFilePath);
                    return;
                }

                // The name is taken from the stored location, not from the name that the kc01
                // hooks returned. A name changed only through ResponseFileName therefore does not
                // reach this reply.
                strFileName = Path.GetFileName(serverSideFullFileLocation);


                ///////////////////////////////////////
                // File Resume Dir Remove
                ///////////////////////////////////////
                Directory.Delete(strTempFolderPath, true);

                

                #region Custom virtualPath encoding
                // Directory.Delete above has already removed the temp folder recursively, temp
                // file included. Every step after this point runs without it.
                string responseFileName = string.Empty;

                // In this method, responseFileName holds the reply path and strFileName holds the
                // name. The hooks below receive them in the same order as the whole save passes
                // them.
                if (!string.IsNullOrEmpty(physicalPath))
				{
					responseFileName = serverSideFullFileLocation;
				}
				else if (!string.IsNullOrEmpty(virtualPath))
				{
					string _virtualPath = virtualPath;
                    string mapPath = HostingEnvironment.MapPath(_virtualPath);
					string responseValue = (_virtualPath.EndsWith("/") ? _virtualPath.Substring(0, _virtualPath.Length - 1) : _virtualPath) + serverSideFullFileLocation.Replace(mapPath, "");
					responseValue = responseValue.Replace(m_PathChar, '/');
					responseFileName = responseValue;
                }

				// Custom Function
				if (pCompleteBeforeEvent != null)
				{
					try
					{
						// Changes made through these refs only affect what the later hooks and the
						// reply see. The stored file is not moved.
						pCompleteBeforeEvent(hContext, ref serverSideFullFileLocation, ref responseFileName, ref strFileName, ref _str_ResponseCustomValue);
					}
					catch (Exception e)
					{
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }

				if (pCompleteBeforeEventEx != null)
				{
                    try
                    {
                        // The extended hook receives the group id and file index from the request
                        // and the share value read from storage. Its ResponseCustomValue and
                        // ResponseGroupId overwrite the fields even when they are null.
                        UploadEventEntity eventEntity = new UploadEventEntity();
                        eventEntity.Context = hContext;
                        eventEntity.NewFileLocation = serverSideFullFileLocation;
                        eventEntity.ResponseFileServerPath = responseFileName;
                        eventEntity.ResponseFileName = strFileName;
                        eventEntity.ResponseGroupId = _entity_dextParam.fileGroupID;
                        eventEntity.FileIndex = _entity_dextParam.fileIndex;
                        eventEntity.ShareValue = sharedValue;
                        pCompleteBeforeEventEx(eventEntity);

                        serverSideFullFileLocation = eventEntity.NewFileLocation;
                        responseFileName = eventEntity.ResponseFileServerPath;
                        strFileName = eventEntity.ResponseFileName;
                        _str_ResponseCustomValue = eventEntity.ResponseCustomValue;
                        _str_ResponseGroupId = eventEntity.ResponseGroupId;
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEventEx Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
                    }
                }

				// The reply has the same shape as in the whole save. A custom value or group id
				// that contains '*', '|' or '\b' is left out whole.
				string additionalChar = "";
				if (!string.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf('*') == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('\b') == -1)
				{
					additionalChar += "|" + _str_ResponseCustomValue;
				}
				if (!string.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf('*') == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('\b') == -1)
				{
					additionalChar += "\b" + _str_ResponseGroupId;
				}

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", responseFileName + "*" + strFileName + additionalChar, _str_DebugFilePath);

                string encResponse = GetResponseString(responseFileName + "*" + strFileName + additionalChar, strResponseStringMode);
                #endregion

                #region :: Response                   ::

                // As in the whole save, the reply is written without clearing the response.
                hContext.Response.Write(encResponse);

                #endregion

                #region :: Custom Auto Extract        ::

				// A custom error here follows the success reply already written. It logs the full
				// message and skips both complete hooks.
				if (pCustomError != null)
				{
					string strResponseCustomError = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : "");

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                    ClientResponse("[FAIL]", strResponseCustomError, "");
                    return;
                }
                #endregion

                #region :: Complete Event               ::

                if (pCustomError == null)
                {
				if (pCompleteEvent != null)
				{
					try
					{
						// This runs after the reply has been written and after the temp folder is
						// gone. Error 100 from this hook also skips the extended hook.
						pCompleteEvent(hContext, serverSideFullFileLocation, responseFileName, strFileName);
					}
					catch (Exception e)
					{
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEvent Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                        return;
					}
				}
				
				if (pCompleteEventEx != null)
				{
					try
					{
                        // The extended complete hook receives the share value read at the start of
                        // this step. A failure is reported, but there is no early return, since
                        // nothing follows.
                        UploadEventEntity eventEntity = new UploadEventEntity();
                        eventEntity.Context = hContext;
                        eventEntity.NewFileLocation = serverSideFullFileLocation;
                        eventEntity.ResponseFileServerPath = responseFileName;
                        eventEntity.ResponseFileName = strFileName;
						eventEntity.ShareValue = sharedValue;
                        pCompleteEventEx(eventEntity);
                    }
                    catch (Exception e)
                    {
                        string strError = "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEventEx Exception : " + e.Message : "");

                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        ClientResponse("[FAIL]", strError, "");
                    }
                }
                }

                #endregion

            }
            catch (Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Upload HS Error => " + ex.ToString(), _str_DebugFilePath);
                // Only the message is rethrown, so the stack trace is kept only in the log.
                throw new Exception(ex.Message);
            }

            #endregion
        }

        /// <summary>
        /// Checks that a value names a single entry inside a folder
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsSingleFileName(string value)
        {
            // This rejects null, empty, "." and "..", and any character from
            // Path.GetInvalidFileNameChars, which include the directory separators. For example,
            // "abc" passes, while ".." and "a\b" fail, so the value stays a single entry when it
            // is joined into a folder path.
            return !string.IsNullOrEmpty(value) && value != "." && value != ".." && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        #endregion ::  HTTP Stream Start       ::

    }
}
