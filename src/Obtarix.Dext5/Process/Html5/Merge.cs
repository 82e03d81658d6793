/*
 * Finishes a chunked HTML5 upload and tells the client where the finished file ended up. In
 * slice-append mode the target file already exists at a location recorded under the upload GUID,
 * and any leftover chunks are appended to it. In the other mode, Run first checks that every chunk
 * is present. It then resolves the target path, lets the before-initialize events change it,
 * validates the path and name, and concatenates the sorted .tmp chunks into the target. Both modes
 * then check data integrity, derive the client-facing path, run the complete-before events, write
 * a "name::path|file" response and run the complete events. Every outcome, success or error, is
 * reported only through hContext.Response, and Run always returns null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Html5
{
    /// <summary>
    /// Built around the request's HttpContext. All work happens in Run, and a failure at any step
    /// clears the response and writes one "error|code|message" string, where the message text
    /// appears only when bServerErrorMessageFlag is set.
    /// </summary>
    public class Merge : Base
    {
        /// <summary>
        /// Each entry is tested against the merged file's name through CheckBlackWord. When that
        /// call returns false, Run answers with error 018.
        /// </summary>
        private string[] fileBlackWordList;
        /// <summary>
        /// A null list skips the allowed-directory check entirely. When the list is non-null,
        /// AllowDirectoryPathCheck decides whether the target location is allowed.
        /// </summary>
        private string[] allowUploadDirectoryPath;

        /// <summary>
        /// When this is non-empty, the response path is the full server file location. It is tested
        /// before virtualPath, so it wins when both are set.
        /// </summary>
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;

        /// <summary>
        /// Read only in slice-append mode. In the other mode, shareValue can be set only by the
        /// BeforeInitializeEventEx handler.
        /// </summary>
        private bool useShareValue;

        public Merge(HttpContext context,
                     string pTempPath,
                     string pPhysicalPath,
                     string pVirtualPath,
                     bool bServerErrorMessageFlag,
                     string[] pFileBlackWordList,
                     string[] pAllowUploadDirectoryPath,
                     string strResponseStringMode,
                     bool pUseShareValue)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            // tempPath is a base-class field. In the non-append mode Run replaces it with the
            // GetTempPath result before using it, while slice-append mode passes the raw value to
            // GetTempFileFolder.
            this.tempPath = pTempPath;
            this.fileBlackWordList = pFileBlackWordList;
            this.allowUploadDirectoryPath = pAllowUploadDirectoryPath;

            this.physicalPath = pPhysicalPath;
            this.virtualPath = pVirtualPath;

            this.useShareValue = pUseShareValue;
        }

        public override object Run(
            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
            UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
            UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent,
            UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
            OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx
            , ref Dext5CustomError pCustomError
            )
        {

            // This GUID keys the temp chunk folder, the marker temp file, the stored file-location
            // record and the share-value record.
            String strGuid = _entity_dextParam.GUID;

            string newFileLocation = string.Empty;
            string newFileName = string.Empty;
            string fName = string.Empty;
            string strTempFoter = string.Empty;
            DirectoryInfo fTempDirInfo = null;

            string strPhysicalTempFilePath = GetTempFileFolder(tempPath, strGuid, this.physicalPath, this.virtualPath);
            // Builds the marker file path as GUID plus m_strHSTempSuffix inside the GUID's temp
            // folder. Only slice-append mode checks that this file exists, and a missing file ends
            // the request with error 033.
            String strTempFilePath = strPhysicalTempFilePath + m_PathChar + strGuid + m_strHSTempSuffix;

            string shareValue = string.Empty;

            // Slice-append mode: the target file was created earlier and its path was stored under
            // the GUID, so the path is read back here instead of being resolved again.
            if (_b_html5SliceAppend)
            {
                if (this.useShareValue)
                {
                    // The value read with "R" is kept for the Ex events. The "D" call runs
                    // straight after it, before the marker-file check can return.
                    shareValue = ShareValueInfoReadWrite("R", strGuid, "", this.physicalPath, this.virtualPath);
                    ShareValueInfoReadWrite("D", strGuid, "", this.physicalPath, this.virtualPath);
                }

                if (!System.IO.File.Exists(strTempFilePath))
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|033|" + ((bServerErrorMessageFlag) ? "Not found temp file on server" : ""), this.strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                    return null;
                }

                // An empty record or a recorded path whose file no longer exists both end with
                // error 006.
                newFileLocation = FileLocationInfoReadWrite("R", strGuid, "", this.physicalPath, this.virtualPath);
                newFileName = string.Empty;
                if (string.IsNullOrEmpty(newFileLocation) || !System.IO.File.Exists(newFileLocation))
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|006|" + ((bServerErrorMessageFlag) ? "Not found directory on server" : ""), this.strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                newFileName = Path.GetFileName(newFileLocation);
                fName = _entity_dextParam.fileName;

                // macOS browsers can send file names in decomposed Unicode form. FormC recombines
                // them, so "e" followed by a combining acute accent becomes the single character
                // "é", which keeps the echoed name consistent with names from other platforms.
                if (CheckCaller("html5"))//간혹 크롬에서 HFS로 올릴때 가 있기 때문에 체크
                {
                    string userAgent = hContext.Request.UserAgent;
                    if (userAgent != null)
                    {
                        if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                        {
                            fName = fName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }

                // Gives the same folder as strPhysicalTempFilePath with a trailing separator. The
                // merge step lists the .tmp chunks from this DirectoryInfo.
                strTempFoter = GetTempFileFolder(tempPath, strGuid, this.physicalPath, this.virtualPath) + m_PathChar;
                fTempDirInfo = new DirectoryInfo(strTempFoter);
            }
            else
            {
                //경로 설정 확인
                tempPath = GetTempPath(tempPath, this.physicalPath, this.virtualPath);
                // From this point this.tempPath holds the resolved folder from GetTempPath, and
                // GetFileLocationInfo receives that resolved value later.
                fName = _entity_dextParam.fileName;

                if (CheckCaller("html5"))  //간혹 크롬에서 HFS로 올릴때 가 있기 때문에 체크
                {
                    string userAgent = hContext.Request.UserAgent;
                    if (userAgent != null)
                    {
                        if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                        {
                            fName = fName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }

                // This is the chunk count the client says it sent. It is compared with the number
                // of .tmp files actually found in the temp folder.
                int numberOfChunks = Convert.ToInt32(_entity_dextParam.numberOfChunks);

                strTempFoter = GetTempFileFolder(tempPath, strGuid, this.physicalPath, this.virtualPath) + m_PathChar;
                fTempDirInfo = new DirectoryInfo(strTempFoter);
                string newFileExtension = Path.GetExtension(fName);
                // Only files ending in .tmp are counted, so other files in the folder do not
                // affect the check.
                int numberofTempChunks = fTempDirInfo.GetFiles("*.tmp").Length;

                //조각 파일 수 체크
                if (!_b_html5SliceAppend && numberofTempChunks != numberOfChunks)
                {
                    // On a mismatch, for example 5 chunks announced but 4 .tmp files found, the
                    // whole temp folder is deleted, so the client has to send every chunk again.
                    // Run then answers with error 005.
                    Directory.Delete(strTempFoter, true);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|005|" + ((bServerErrorMessageFlag) ? "Number of file chunks less than total count" : ""), this.strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent,  _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|005|Number of file chunks less than total count - numberofDiSourceTemp : "+numberofTempChunks.ToString()+", numberofChunks : "+numberOfChunks.ToString(), _str_DebugFilePath);
                    return null;
                }
            }

            // Any exception thrown from here on reaches the catch at the end. That catch deletes
            // the temp folder and any target file, then answers with error 008.
            try
            {
                //Merge Step
                /////////////////////////////////////////
                if (_b_html5SliceAppend)
                {
                    System.IO.FileInfo[] files = fTempDirInfo.GetFiles("*.tmp");

                    if (files.Length > 1)
                    {
                        for (int i = 0; i < files.Length - 1; i++)
                        {
                            MergeChunkFile(files[i].FullName, newFileLocation);
                        }
                    }

                    // Removes the GUID's temp folder, including the marker file checked at the
                    // start.
                    Directory.Delete(strPhysicalTempFilePath, true);
                }
                else
                {
                    //str[0] = 결과 파일전체 경로 : newFileLocation
                    //str[1] = 파일명 : newFileName

                    string pathData = GetFileLocationInfo(
                        this.tempPath,
                        this.physicalPath,
                        this.virtualPath,
                        false,
                        true,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null
                        );

                    // GetFileLocationInfo returns either "location|name" or a string that starts
                    // with "error". An empty result deletes the chunks and throws. The catch then
                    // finds neither the folder nor a target location to clean up and reports error
                    // 008.
                    if (string.IsNullOrEmpty(pathData))
                    {
                        Directory.Delete(strTempFoter, true);
                        throw new Exception("Error occured on the server side");
                    }
                    else if (pathData.IndexOf("error") == 0)
                    {
                        Directory.Delete(strTempFoter, true);

                        // The error string from GetFileLocationInfo is passed on to the client
                        // unchanged, apart from GetResponseString formatting.
                        pathData = GetResponseString(pathData, this.strResponseStringMode);

                        hContext.Response.Clear();
                        hContext.Response.Write(pathData);
                        return null;
                    }

                    string[] arrPathData = pathData.Split('|');

                    newFileLocation = arrPathData[0];
                    newFileName = arrPathData[1];

                    #region Event Attach
                    // The flag is raised only when a before-initialize event changes the location.
                    // A changed name with the same location leaves it false, so
                    // InitializeEventFileExec is skipped.
                    bool blnInitalizeEventCallFlagPre = false;
                    string newfileLocationInitalize_pre = newFileLocation;

                    if (pBeforeInitializeEvent != null)
                    {
                        try
                        {
                            // The delegate receives the location and name by ref. Any value it
                            // assigns replaces the one GetFileLocationInfo produced.
                            pBeforeInitializeEvent(hContext, ref newFileLocation, ref newFileName);
                            if (!newfileLocationInitalize_pre.Equals(newFileLocation))
                                blnInitalizeEventCallFlagPre = true;
                        }
                        catch (Exception e)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                            return null;
                        }
                    }

                    if (pBeforeInitializeEventEx != null)
                    {
                        try
                        {
                            UploadEventEntity uploadEventEntity = new UploadEventEntity();
                            uploadEventEntity.Context = hContext;
                            uploadEventEntity.NewFileLocation = newFileLocation;
                            uploadEventEntity.ResponseFileName = newFileName;
                            pBeforeInitializeEventEx(uploadEventEntity);
                            newFileLocation = uploadEventEntity.NewFileLocation;
                            newFileName = uploadEventEntity.ResponseFileName;

                            // ShareValue is taken from the entity even if the handler left it
                            // unset. That replaces whatever shareValue held before.
                            shareValue = uploadEventEntity.ShareValue;

                            if (!newfileLocationInitalize_pre.Equals(newFileLocation))
                                blnInitalizeEventCallFlagPre = true;
                        }
                        catch (Exception e)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                            return null;
                        }
                    }

                    if (blnInitalizeEventCallFlagPre)
                    {
                        // InitializeEventFileExec returns a two-element array. Element 0 replaces
                        // the location and element 1 replaces the name.
                        string[] arrFileTemp = InitializeEventFileExec(newFileLocation, newFileName, true);
                        newFileLocation = arrFileTemp[0];
                        newFileName = arrFileTemp[1];
                    }

                    #endregion

                    // With no custom error, Run validates and merges. With one, it answers with
                    // that error's code and message, and the chunk folder stays in place.
                    if (pCustomError == null)
                    {
                        ///경로 널바이트 체크
                        string upFilePath = ";|%00|%zz";
                        // The pattern is a regex alternation of ";", "%00" and "%zz". With
                        // _b_useFilePathSemicolon set, ";|" is removed, leaving "%00|%zz", so
                        // semicolons are accepted in the path.
                        if (_b_useFilePathSemicolon)
                            upFilePath = upFilePath.Replace(";|", "");

                        Regex reNew = new Regex(upFilePath);
                        if (CheckFilePath(reNew, newFileLocation))
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|031|" + ((bServerErrorMessageFlag) ? "The file path contains a null byte attack string" : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                            return null;
                        }

                        // The word check looks only at the file-name part of the final location,
                        // not at its directory names.
                        string strMergeFileName = Path.GetFileName(newFileLocation);

                        //블랙 워드 체크
                        if (!CheckBlackWord(fileBlackWordList, strMergeFileName))
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|018|" + ((bServerErrorMessageFlag) ? "There does not allow the string included in file name" : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + strMergeFileName, _str_DebugFilePath);
                            return null;
                        }

                        #region 업로드 가능 경로 설정 체크
                        if (allowUploadDirectoryPath != null)
                        {
                            // A non-empty return is already a formatted response, so it is written
                            // as is. The log entry uses code 027.
                            string strDirPathMsg = AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, this.bServerErrorMessageFlag, "U", false, this.strResponseStringMode);

                            if (strDirPathMsg != "")
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(strDirPathMsg);
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                                return null;
                            }
                        }
                        #endregion

                        string targetDir = Path.GetDirectoryName(newFileLocation);

                        //폴더 생성
                        if (!Directory.Exists(targetDir))
                        {
                            // The target directory is created only when it is absent. This happens
                            // after every path check has passed.
                            CreateFolder(targetDir);
                        }

                        //Merge
                        System.IO.FileInfo[] files = fTempDirInfo.GetFiles("*.tmp");
                        // Directory.GetFiles returns files in no guaranteed order, so the chunks
                        // are sorted by name text before concatenation. With this comparison,
                        // "0002.tmp" comes before "0010.tmp".
                        Array.Sort(files, (f1, f2) => f1.Name.CompareTo(f2.Name));  //Add Sort

                        using (FileStream outStream = new FileStream(newFileLocation, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            foreach (System.IO.FileInfo f in files)
                            {
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - Html5 Merge, " + f.FullName, _str_DebugFilePath);
                                using (FileStream inStream = File.OpenRead(f.FullName))  //temp file
                                {
                                    // Each chunk's bytes go to outStream right after the previous
                                    // chunk's bytes, so the file's content follows the sorted
                                    // order.
                                    CopyStreamToStream(inStream, outStream);
                                }
                            }

                            outStream.Flush();
                            outStream.Close();
                        }

                        // The temp folder is deleted only after the output stream is disposed, so
                        // every chunk has been read before it disappears.
                        Directory.Delete(strTempFoter, true);  //temporary file delete
                    }
                    else
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag) ? pCustomError.ErrorMessage : ""), this.strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
                        return null;
                    }
                }

                // Both modes continue from here with newFileLocation pointing at the finished
                // file.
                string strPath = string.Empty;
                bool bDataIntegrity = true;

                //File 데이터 무결성 Value Check
                string fileDataIntegrity = _entity_dextParam.fileDataIntegrity;
                // The integrity check runs only when the client sent a value. An empty value
                // counts as a pass.
                if (!string.IsNullOrEmpty(fileDataIntegrity))
                {
                    // The hash of the merged file is compared as an exact string. On a mismatch
                    // the file is deleted and Run answers with error 024.
                    if (getIntegrityHashValue(newFileLocation) != fileDataIntegrity)
                        bDataIntegrity = false;
                }

                if (!bDataIntegrity)
                {
                    File.Delete(newFileLocation);

                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|024|" + ((bServerErrorMessageFlag) ? "After the completion of file data transfer and file data before transmitting do not match" : ""), this.strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|024|After the completion of file data transfer and file data before transmitting do not match - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                    return null;
                }

                //기본형과 가상경로 차등 작업
                if (!string.IsNullOrEmpty(physicalPath))
                {
                    // With physicalPath set, the client receives the full server location
                    // unchanged.
                    strPath = newFileLocation;
                }
                else if (!string.IsNullOrEmpty(virtualPath))
                {
                    String strVirtualPath = virtualPath;
                    String strMapPath = HostingEnvironment.MapPath(strVirtualPath);

                    strPath = (strVirtualPath.EndsWith("/") ? strVirtualPath.Substring(0, strVirtualPath.Length - 1) : strVirtualPath) + newFileLocation.Replace(strMapPath, "");
                    strPath = strPath.Replace(m_PathChar, '/');
                }

                //Dext5_UploadCompleteBeforeEvent Call
                if (pCompleteBeforeEvent != null)
                {
                    try
                    {
                        // The handler may rewrite the location, the response path, the name and
                        // the custom value by ref. Whatever it leaves is what the response and the
                        // complete events use.
                        pCompleteBeforeEvent(hContext, ref newFileLocation, ref strPath, ref newFileName, ref _str_ResponseCustomValue);
                    }
                    catch (Exception e)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }

                //Dext5_UploadCompleteBeforeEventEx Call
                if (pCompleteBeforeEventEx != null)
                {
                    try
                    {
                        UploadEventEntity uploadEventEntityTemp = new UploadEventEntity();

                        uploadEventEntityTemp.Context = hContext;
                        uploadEventEntityTemp.NewFileLocation = newFileLocation;
                        uploadEventEntityTemp.ResponseFileServerPath = strPath;
                        uploadEventEntityTemp.ResponseFileName = newFileName;
                        // The group id and file index from the request go to the handler.
                        // Afterwards, the handler's ResponseCustomValue and ResponseGroupId
                        // replace the base fields, even when it left them null.
                        uploadEventEntityTemp.ResponseGroupId = _entity_dextParam.fileGroupID;
                        uploadEventEntityTemp.FileIndex = _entity_dextParam.fileIndex;
                        uploadEventEntityTemp.ShareValue = shareValue;

                        pCompleteBeforeEventEx(uploadEventEntityTemp);

                        newFileLocation = uploadEventEntityTemp.NewFileLocation;
                        strPath = uploadEventEntityTemp.ResponseFileServerPath;
                        newFileName = uploadEventEntityTemp.ResponseFileName;
                        _str_ResponseCustomValue = uploadEventEntityTemp.ResponseCustomValue;
                        _str_ResponseGroupId = uploadEventEntityTemp.ResponseGroupId;
                    }
                    catch (Exception e)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadCompleteBeforeEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }

                string strMergeData = string.Empty;

                string strResponseCustomValue = "";

                if (!string.IsNullOrEmpty(_str_ResponseCustomValue))
                {
                    // ':', '|' and '\b' act as separators in the response string. A custom value
                    // that contains any of them is left out of the response entirely rather than
                    // escaped.
                    if (_str_ResponseCustomValue.IndexOf(':') == -1 &&
                        _str_ResponseCustomValue.IndexOf("::") == -1 &&
                        _str_ResponseCustomValue.IndexOf("|") == -1 &&
                        _str_ResponseCustomValue.IndexOf('\b') == -1
                        )
                        strResponseCustomValue += "|" + _str_ResponseCustomValue;
                }

                if (!string.IsNullOrEmpty(_str_ResponseGroupId))
                {
                    // The group id follows the custom value after a '\b' separator. The same
                    // character rule decides whether it is included.
                    if (_str_ResponseGroupId.IndexOf(':') == -1 &&
                        _str_ResponseGroupId.IndexOf("::") == -1 &&
                        _str_ResponseGroupId.IndexOf("|") == -1 &&
                        _str_ResponseGroupId.IndexOf('\b') == -1
                        )
                        strResponseCustomValue += "\b" + _str_ResponseGroupId;
                }

                // For example, with fName "a.txt", strPath "/upload/sub/a.txt", newFileName
                // "a_1.txt", custom value "x" and group "g", this builds
                // "a.txt::/upload/sub/a.txt|a_1.txt|x\bg".
                strMergeData = fName + "::" + strPath + "|" + newFileName + strResponseCustomValue;
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - Html5 Merge, " + strMergeData, _str_DebugFilePath);
                strMergeData = GetResponseString(strMergeData, this.strResponseStringMode);

                hContext.Response.Clear();
                hContext.Response.Write(strMergeData);

                // When pCustomError is set at this point, the finished file is deleted and the
                // success text just written is replaced with the custom error. In the non-append
                // mode, a non-null value already returned before merging.
                if (pCustomError != null)
                {
                    File.Delete(newFileLocation);

                    hContext.Response.Clear();

                    strMergeData = "error|" + pCustomError.ErrorCode + "|" + ((bServerErrorMessageFlag) ? pCustomError.ErrorMessage : "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "CMD - Html5 Merge, " + strMergeData, _str_DebugFilePath);
                    strMergeData = GetResponseString(strMergeData, this.strResponseStringMode);

                    hContext.Response.Clear();
                    hContext.Response.Write(strMergeData);
                }

                // The complete events run only with no custom error. If they throw, the response
                // becomes error 100, but the finished file stays on disk.
                if (pCustomError == null)
                {
                    //Dext5_UploadCompleteEvent Call
                    if (pCompleteEvent != null)
                    {
                        try
                        {
                            pCompleteEvent(hContext, newFileLocation, strPath, newFileName);
                        }
                        catch (Exception e)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadCompleteEvent Exception : " + e.Message : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEvent Exception : " + e.ToString(), _str_DebugFilePath);
                            return null;
                        }
                    }

                    if (pCompleteEventEx != null)
                    {
                        try
                        {
                            UploadEventEntity uploadEventEntity = new UploadEventEntity();
                            uploadEventEntity.Context = hContext;
                            uploadEventEntity.NewFileLocation = newFileLocation;
                            uploadEventEntity.ResponseFileServerPath = strPath;
                            uploadEventEntity.ResponseFileName = newFileName;
                            uploadEventEntity.ShareValue = shareValue;

                            pCompleteEventEx(uploadEventEntity);
                        }
                        catch (Exception e)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|100|" + ((bServerErrorMessageFlag) ? "Dext5_UploadCompleteEventEx Exception : " + e.Message : ""), this.strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadCompleteEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                            return null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The cleanup guards with Directory.Exists and File.Exists, because the failing
                // step may have already removed the folder, or may have run before a target
                // location existed.
                if (Directory.Exists(strTempFoter))
                    Directory.Delete(strTempFoter, true);
                if (!string.IsNullOrEmpty(newFileLocation))
                {
                    if (File.Exists(newFileLocation))
                        File.Delete(newFileLocation);
                }

                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|008|" + ((bServerErrorMessageFlag) ? "Complete error occured on the server side" : ""), this.strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "CMD - Html5 Merge, " + e.Message, _str_DebugFilePath);
            }

            return null;
        }
    }
}
