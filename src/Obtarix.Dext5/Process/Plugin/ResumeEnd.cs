/*
 * Finishes a resumable upload identified by the resume GUID in the request parameters. It checks
 * the GUID, finds the per-upload temp folder and its marker file, and reads the final file
 * location stored for that GUID. It then deletes the temp folder and builds the path that is
 * reported back to the client. The two before-complete callbacks may change the location, reported
 * path, name, custom value and group id before the response is written as "[OK]" plus an encoded
 * "path*name" payload. Unless a custom error was supplied, the completion callbacks run
 * afterwards, and every exit returns null, so results reach the client only through the HTTP
 * response.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Plugin
{
    /// <summary>
    /// Resumeable Upload 종료 처리 Class
    /// </summary>
    public class ResumeEnd : Base
    {
        /// <summary>
        /// When this is non-empty, the stored file location is reported as-is; otherwise
        /// virtualPath is used to turn the stored absolute location into a URL-style path.
        /// </summary>
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;
        private string fileWhiteList = string.Empty;
        private string fileBlackList = string.Empty;
        private string[] fileBlackWordList;
        private string allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// When true, Run reads the shared value kept for the resume GUID, deletes it, and hands
        /// the value to the Ex callbacks.
        /// </summary>
        private bool useShareValue = false;

        /// <summary>
        /// Resumeable Upload 종료 처리 생성자
        /// </summary>
        /// <param name="context">HttpContext</param>
        /// <param name="pTempPath">Temp Folder Path</param>
        /// <param name="pPhysicalPath">Physical Directory Path</param>
        /// <param name="pVirtualPath">Virtual Directory Path</param>
        /// <param name="pFileWhiteList">허용 확장자 목록</param>
        /// <param name="pFileBlackList">차단 확장자 목록</param>
        /// <param name="pFileBlackWordList">차단 파일명 목록</param>
        /// <param name="pAllowExtensionSpecialSymbol">특수문자가 포함된 확장자 허용 목록</param>
        /// <param name="bServerErrorMessageFlag">client message take flag</param>
        /// <param name="strResponseStringMode">상세 Response String에 대한 처리 형태를 제어하며 B(Base64), Q(quotation)만 지원, Default값은 Q</param>
        /// <param name="pUseShareValue">공유값 사용 여부</param>
        public ResumeEnd(System.Web.HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string strResponseStringMode, bool pUseShareValue)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
            fileBlackWordList = pFileBlackWordList;
            allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            useShareValue = pUseShareValue;
        }

        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            string strResumeGuid = _entity_dextParam.RESUMEGUID;
            // Rejects an empty GUID, one containing any character invalid in a file name (path
            // separators included), or one made only of dots, e.g. ".." trims to "". This happens
            // before the GUID is joined into any folder or file path.
            if (string.IsNullOrEmpty(strResumeGuid) || strResumeGuid.IndexOfAny(Path.GetInvalidFileNameChars()) > -1 || strResumeGuid.Trim('.').Length == 0)
            {
                hContext.Response.Clear();
                // The client sees the detail text only when bServerErrorMessageFlag is true, while
                // the log line below always records the offending GUID.
                hContext.Response.Write(GetResponseString("error|033|" + ((bServerErrorMessageFlag == true) ? "Not found temp file on server" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : invalid resume guid - " + strResumeGuid, _str_DebugFilePath);
                return null;
            }
            // The marker file sits inside the GUID's temp folder and is named GUID +
            // m_strHSTempSuffix, so GUID "abc" in folder F gives F + separator + "abc" + suffix.
            string strTempFolderPath = GetTempFileFolder(tempPath, strResumeGuid, physicalPath, virtualPath);
            string strTempFileServerPath = strTempFolderPath + m_PathChar.ToString() + strResumeGuid + m_strHSTempSuffix;    // TempFilePath

            string strShareValue = string.Empty;
            if (useShareValue == true)
            {
                // The read ("R") and delete ("D") both happen before the temp-file check, so the
                // shared value is removed even if the request later fails with error 033 or 006.
                strShareValue = ShareValueInfoReadWrite("R", strResumeGuid, "", physicalPath, virtualPath);
                ShareValueInfoReadWrite("D", strResumeGuid, "", physicalPath, virtualPath);
            }

            if (System.IO.File.Exists(strTempFileServerPath) == false)
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|033|" + ((bServerErrorMessageFlag == true) ? "Not found temp file on server" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : strTempFilePath - " + strTempFileServerPath, _str_DebugFilePath);
                return null;
            }

            // "R" returns the final file location recorded for this GUID. That location must be an
            // existing file, otherwise the request ends with error 006 and the temp folder is left
            // in place.
            string newFileLocation = FileLocationInfoReadWrite("R", strResumeGuid, "", physicalPath, virtualPath);
            string strNewFileName = string.Empty;
            if (string.IsNullOrEmpty(newFileLocation) || !System.IO.File.Exists(newFileLocation))
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|006|" + ((bServerErrorMessageFlag == true) ? "Not found directory on server" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                return null;
            }
            else
            {
                strNewFileName = Path.GetFileName(newFileLocation);
            }
            
            String _strFileName = _entity_dextParam.fileName;

            if (CheckCaller("html5"))
            {
                // Mac에서의 파일명 인코딩 문제로 나누어짐 오류
                var userAgent = hContext.Request.UserAgent;
                if (userAgent != null) // null check
                {
                    // ToLower makes both user-agent substrings match case-insensitively.
                    if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                    {
                        _strFileName = _strFileName.Normalize(NormalizationForm.FormC);
                    }
                }
            }

            // Recursive delete happens only after every check has passed. Once the marker file is
            // gone, repeating the request with the same GUID stops at the temp-file check with
            // error 033.
            System.IO.Directory.Delete(strTempFolderPath, true);

            string strNewFullFilePath = string.Empty;

            // A configured physical path means the client is answered with the absolute server
            // location. If neither path is set, the reported path stays empty.
            if (!string.IsNullOrEmpty(physicalPath))
            {
                // Physical Path와 newFileLocation에 설정되어 있는 Physical Path가 다를 수 있음
                strNewFullFilePath = newFileLocation;
            }
            else if (!string.IsNullOrEmpty(virtualPath))
            {
                string tmpVirtualPath = virtualPath;
                string tmpPhysicalPath = HostingEnvironment.MapPath(tmpVirtualPath);
                strNewFullFilePath = ((tmpVirtualPath.EndsWith("/")) ? tmpVirtualPath.Substring(0, tmpVirtualPath.Length - 1) : tmpVirtualPath) + newFileLocation.Replace(tmpPhysicalPath, "");
                strNewFullFilePath = strNewFullFilePath.Replace(m_PathChar, '/');
            }

            if (pCompleteBeforeEvent != null)
            {
                try
                {
                    // The ref arguments let the handler replace the location, reported path, file
                    // name and custom value. Any exception ends the request with error 100.
                    pCompleteBeforeEvent(hContext, ref newFileLocation, ref strNewFullFilePath, ref strNewFileName, ref _str_ResponseCustomValue);
                }
                catch (Exception ex)
                {
                    ClientResponse("[FAIL]", "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEvent Exception : " + ex.Message : ""), "");
                    Obtarix.Dext5.Common.LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                    return null;
                }
            }

            if (pCompleteBeforeEventEx != null)
            {
                try
                {
                    // Unlike the ref callback, this entity also carries the group id, file index
                    // and shared value. All five outputs are copied back afterwards.
                    Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                    entity.Context = hContext;
                    // 대상 파일의 저장 위치, 이름을 변경한 후 해당 값으로 처리를 진행하기 때문에 newFullFilePath, newFileLocation의 값을 Set함
                    entity.NewFileLocation = newFileLocation;     // 서버 절대 경로
                    entity.ResponseFileServerPath = strNewFullFilePath;
                    entity.ResponseFileName = strNewFileName;
                    entity.ResponseGroupId = _entity_dextParam.fileGroupID;
                    entity.FileIndex = _entity_dextParam.fileIndex;
                    entity.ShareValue = strShareValue;
                    pCompleteBeforeEventEx(entity);
                    newFileLocation = entity.NewFileLocation;
                    strNewFullFilePath = entity.ResponseFileServerPath;
                    strNewFileName = entity.ResponseFileName;
                    // Both fields are overwritten with the entity's values, so a custom value set
                    // by the ref callback above is replaced when this callback also runs.
                    _str_ResponseCustomValue = entity.ResponseCustomValue;
                    _str_ResponseGroupId = entity.ResponseGroupId;
                }
                catch (Exception ex)
                {
                    ClientResponse("[FAIL]", "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteBeforeEventEx Exception : " + ex.Message : ""), "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                    return null;
                }
            }

            string customValue = "";
            // '*', '|' and '\b' delimit the response ("path*name|custom\bgroup"), so a value
            // containing any of them is left out rather than escaped. Example: path
            // "/upload/a.txt", name "a.txt", custom "x" and group "g1" give
            // "/upload/a.txt*a.txt|x\bg1".
            if (!string.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf('*') == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('\b') == -1)
            {
                customValue += "|" + _str_ResponseCustomValue;
            }
            if (!string.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf('*') == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('\b') == -1)
            {
                customValue += "\b" + _str_ResponseGroupId;
            }

            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", strNewFullFilePath + "*" + strNewFileName + customValue, _str_DebugFilePath);
            // Only the payload is encoded according to strResponseStringMode; the "[OK]" marker is
            // written in front of it unencoded.
            string responseValue = GetResponseString(strNewFullFilePath + "*" + strNewFileName + customValue, strResponseStringMode);

            hContext.Response.Clear();
            hContext.Response.Write("[OK]" + responseValue);

            // The custom error is checked only after the OK text has been written. The error is
            // logged and sent through ClientResponse, and the completion callbacks below are
            // skipped.
            if (pCustomError != null)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                ClientResponse("[FAIL]", "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag == true) ? pCustomError.ErrorMessage : ""), "");
            }

            if (pCustomError == null)
            {
                if (pCompleteEvent != null)
                {
                    try
                    {
                        // Completion callbacks get the values as they stand after both
                        // before-complete callbacks. They run after the OK response, and an
                        // exception from them sends error 100 through ClientResponse.
                        pCompleteEvent(hContext, newFileLocation, strNewFullFilePath, strNewFileName);
                    }
                    catch (Exception ex)
                    {
                        ClientResponse("[FAIL]", "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEvent Exception : " + ex.Message : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }

                if (pCompleteEventEx != null)
                {
                    try
                    {
                        // Values this handler writes back into the entity are not read afterwards.
                        // The entity carries no group id or file index.
                        Entity.UploadEventEntity entity = new Entity.UploadEventEntity();
                        entity.Context = hContext;
                        entity.NewFileLocation = newFileLocation;			// 서버 절대 경로
                        entity.ResponseFileServerPath = strNewFullFilePath;
                        entity.ResponseFileName = strNewFileName;
                        entity.ShareValue = strShareValue;
                        pCompleteEventEx(entity);

                    }
                    catch (Exception ex)
                    {
                        ClientResponse("[FAIL]", "error|100|" + ((bServerErrorMessageFlag == true) ? "Dext5_UploadCompleteEventEx Exception : " + ex.Message : ""), "");
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + ex.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }
            }

            // Each path returns null; the outcome is conveyed only by what was written to
            // hContext.Response.
            return null;
        }

    }
}
