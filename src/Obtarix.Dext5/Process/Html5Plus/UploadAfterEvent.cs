/*
 * Finishes a chunked HTML5 upload. It base64-decodes h5pbeInfo into six pipe-separated fields
 * naming the temp root, GUID, final location, server path and response name. It checks that the
 * chunk folder and the target lie under the handler's own roots, then joins the ".tmp" chunks from
 * temp\guid\ into one file and moves it to the target. The before-complete hooks run next, then a
 * "complete|..." line is written, and then the complete hooks run. Unlike the single-request path,
 * exceptions from hooks are ignored here. Merge failures reply 008, and malformed info or other
 * failures reply 023 from the outer catch.
 */
using System;
using System.Web;
using System.IO;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Entity;
using log4net;


namespace Obtarix.Dext5.Process.Html5Plus
{
    /// <summary>
    /// Completion of a chunked HTML5 upload
    /// </summary>
    public class UploadAfterEvent : Base
    {
        /// <summary>
        /// When useShareValue is set, a stored share value keyed by the upload GUID is read and
        /// then deleted in Run.
        /// </summary>
        private bool useShareValue;
        private String physicalPath = string.Empty;
        private String virtualPath = string.Empty;
        /// <summary>
        /// These are extra folders accepted as a final location in addition to the upload and temp
        /// roots.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        /// <summary>
        /// Only stores settings. this.tempPath is the configured value, which Run resolves when
        /// computing the allowed temp root.
        /// </summary>
        public UploadAfterEvent(HttpContext context,
            String pTempPath, 
            String pPhysicalPath,
            String pVirtualPath,
            bool bServerErrorMessageFlag,
            string strResponseStringMode,
            bool pUseShareValue,
            string[] pAllowUploadDirectoryPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            useShareValue = pUseShareValue;
            allowUploadDirectoryPath = pAllowUploadDirectoryPath;
            this.tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }

        /// <summary>
        /// Merge
        /// </summary>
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
            try
            {
                // Non-html5 callers get error 013 before the client-supplied info is decoded.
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

                // The fields are: 0 temp root, 1 GUID, 3 final location, 4 server path, 5 response
                // name; index 2 is not read. Any count other than six is thrown and becomes error
                // 023.
                string strH5pbeInfo = Dext5Utils.Base64Decoding(_entity_dextParam.h5pbeInfo);
                string[] arrayH5pbeInfo = strH5pbeInfo.Split('|');
                if (arrayH5pbeInfo.Length == 6)
                {
                    // This local shadows the field. The local is the client-supplied temp root,
                    // while this.tempPath is the configured one used for the root check.
                    string tempPath = arrayH5pbeInfo[0];
                    string sGuid = arrayH5pbeInfo[1];
                    string newFileLocation = arrayH5pbeInfo[3];
                    string responseFileServerPath = arrayH5pbeInfo[4];
                    string responseFileName = arrayH5pbeInfo[5];

                    // Chunks live in temp\guid\. For example, "D:\tmp" and "abc" give
                    // "D:\tmp\abc\".
                    string savedPath = tempPath + m_PathChar.ToString() + sGuid + m_PathChar.ToString();
                    string tempFileName = _entity_dextParam.fileName;

                    // The temp folder (deleted below) and the final location come back from the client: both must lie inside the handler's own temp and upload folders (or its allowed upload folders)
                    string rootTempPath = Path.GetFullPath(GetTempPath(this.tempPath, physicalPath, virtualPath)).TrimEnd(m_PathChar) + m_PathChar.ToString();
                    string rootUploadPath = Path.GetFullPath(!string.IsNullOrEmpty(physicalPath) ? physicalPath : (!string.IsNullOrEmpty(virtualPath) ? hContext.Request.MapPath(virtualPath) : rootTempPath)).TrimEnd(m_PathChar) + m_PathChar.ToString();
                    string fullNewFileLocation = Path.GetFullPath(newFileLocation);
                    // The chunk folder, after trimming, must lie strictly below the temp root, so
                    // an empty GUID that resolves to the root itself fails. The target must be
                    // under the upload root, the temp root, or an allowed directory (an empty
                    // AllowDirectoryPathCheck result means allowed).
                    if (!Path.GetFullPath(savedPath).TrimEnd(m_PathChar).StartsWith(rootTempPath, StringComparison.Ordinal)
                        || !(fullNewFileLocation.StartsWith(rootUploadPath, StringComparison.Ordinal) || fullNewFileLocation.StartsWith(rootTempPath, StringComparison.Ordinal)
                            || (allowUploadDirectoryPath != null && AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode) == "")))
                    {
                        throw new Exception("Error occured on the server side");
                    }

                    // chkAg is stored so the same user-agent normalisation can be applied again to
                    // the reply name later.
                    bool chkAg = CheckCaller("html5");
                    if (chkAg == true)
                    {
                        string chkAgent = hContext.Request.UserAgent;
                        if (chkAgent != null)
                        {
                            if (chkAgent.ToLower().IndexOf("mac os") > -1 || chkAgent.ToLower().IndexOf("macos") > -1)
                            {
                                tempFileName = tempFileName.Normalize(System.Text.NormalizationForm.FormC);
                            }
                        }
                    }

                    // A non-numeric chunk count throws here and is reported as error 023.
                    int chunks = Convert.ToInt32(_entity_dextParam.numberOfChunks);

                    // compare the number of stored chunks with numberOfChunks
                    DirectoryInfo diSource = new DirectoryInfo(savedPath);

                    string newFileGuid = sGuid;
                    string extName = Path.GetExtension(tempFileName);
                    string responseShareValue = string.Empty;
                    // The share value is read and deleted before the chunk count is verified, so
                    // an early count failure still consumes it.
                    if (useShareValue)
                    {
                        responseShareValue = ShareValueInfoReadWrite("R", sGuid, "", physicalPath, virtualPath);
                        ShareValueInfoReadWrite("D", sGuid, "", physicalPath, virtualPath);
                    }

                    // The number of *.tmp files in the chunk folder must equal the count exactly;
                    // any difference, not only a shortfall, gives error 005.
                    int numberofDiSourceTemp = diSource.GetFiles("*.tmp").Length;
                    if (numberofDiSourceTemp != chunks)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|005|" + (bServerErrorMessageFlag ? "Number of file chunks less than total count" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|005|Number of file chunks less than total count - numberofDiSourceTemp : " + numberofDiSourceTemp.ToString() + ", numberofChunks : " + chunks.ToString(), _str_DebugFilePath);
                        return null;
                    }

                    try
                    {
                        // A single chunk is moved straight to the target with no copy. Its
                        // expected name is the GUID followed by a 16-digit index of 1 and ".tmp".
                        if (chunks == 1)
                        {
                            string chunkPath = Path.Combine(savedPath, sGuid + ".0000000000000001.tmp");
                            File.Move(chunkPath, newFileLocation);
                            Directory.Delete(savedPath, true);
                        }
                        else
                        {
                            // The merged file is built inside the chunk folder under the GUID plus
                            // the original extension, then moved out, after which the folder is
                            // deleted.
                            string newFilePath = savedPath + newFileGuid + extName;

                            using (FileStream fsTarget = new FileStream(newFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                            {
                                // the merged file itself ends in .tmp when the uploaded file does
                                FileInfo[] tempChunks = Array.FindAll(diSource.GetFiles("*.tmp"), (FileInfo f) => f.Name != newFileGuid + extName);

                                // Sorting by name puts the chunks in upload order because the
                                // indexes are fixed-width. For example, ".0000000000000002" sorts
                                // before ".0000000000000010".
                                Array.Sort(tempChunks, (FileInfo f1, FileInfo f2) =>
                                {
                                    return f1.Name.CompareTo(f2.Name);
                                });

                                foreach (FileInfo chunk in tempChunks)
                                {
                                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"INFO", "CMD - Html5 Merge, " + chunk.FullName, _str_DebugFilePath);

                                    using (FileStream chunkStream = File.OpenRead(chunk.FullName))
                                    {
                                        // copy
                                        CopyStreamToStream(chunkStream, fsTarget);
                                    }
                                }

                                fsTarget.Flush();
                                fsTarget.Close();
                            }

                            // File.Move throws if the target already exists, and that is reported
                            // as error 008 with the merged file left in the chunk folder.
                            File.Move(newFilePath, newFileLocation);
                            Directory.Delete(savedPath, true);
                        }

                        // Exceptions from this hook are swallowed because the file is already in
                        // place. Any values the hook set by ref before throwing are kept.
                        if (pCompleteBeforeEvent != null)
                        {
                            try
                            {
                                pCompleteBeforeEvent(hContext, ref newFileLocation, ref responseFileServerPath, ref responseFileName, ref _str_ResponseCustomValue);
                            }
                            catch { }
                        }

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
                            catch { }
                        }

                        // Application of result data
                        FileInfo fi = new FileInfo(newFileLocation);
                        // The size is read from the location as left by the hooks.
                        string fileSize = fi.Length.ToString();

                        string responseFileName2 = _entity_dextParam.fileName;

                        if (chkAg == true)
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

                        string additionalString = "";
                        // Extras are appended only when free of ':', '|' and '^'. Here the group
                        // id is joined with '^', whereas the single-request path uses a backspace.
                        if (!String.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf(":") == -1 && _str_ResponseCustomValue.IndexOf("::") == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('^') == -1)
                        {
                            additionalString += "|" + _str_ResponseCustomValue;
                        }

                        if (!String.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf(":") == -1 && _str_ResponseGroupId.IndexOf("::") == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('^') == -1)
                        {
                            additionalString += "^" + _str_ResponseGroupId;
                        }

                        // The layout is "complete|originalName::serverPath|responseName|size" plus
                        // any extras. For example: "complete|a.zip::/up/a.zip|a.zip|2048|v^g1".
                        string returnString = "complete|" + responseFileName2 + "::" + responseFileServerPath + "|" + responseFileName + "|" +
                            fileSize + additionalString;


                        returnString = GetResponseString(returnString, strResponseStringMode);

                        // The reply is written before the complete hooks, and those hooks swallow
                        // their exceptions, so they cannot change what the client receives.
                        hContext.Response.Write(returnString);

                        if (pCompleteEvent != null)
                        {
                            try
                            {
                                pCompleteEvent(hContext, newFileLocation, responseFileServerPath, responseFileName);
                            }
                            catch { }
                        }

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
                            catch { }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures while moving, merging or deleting the chunks, or reading the
                        // final size, end up here as error 008.
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|008|" + (bServerErrorMessageFlag ? "Complete error occured on the server side" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|008|Complete error occured on the server side - Error : " + e.ToString(), _str_DebugFilePath);
                        return null;
                    }
                }
                else
                {
                    // A decoded value without exactly six fields is logged and thrown, then
                    // answered as error 023 by the outer catch.
                    LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "Error occured on the server side", _str_DebugFilePath);
                    throw new Exception("Error occured on the server side");
                }
            }
            catch (Exception e)
            {
                // This catch covers decoding, root checks, chunk-count parsing and folder access.
                // Because the response is cleared first, only error 023 is sent.
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|023|" + (bServerErrorMessageFlag ? "Error occured on after upload" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(
LoggerEvent,
_b_IsDebug,
_str_logType,
_str_logLevel,
"ERROR", "error|023|Error occured on after upload - Error : " + e.ToString(), _str_DebugFilePath);
            }
            // Run always returns null, so every outcome reaches the client only through
            // hContext.Response.
            return null;
        }
    }
}
