/*
 * Handles resumable HTML5 chunked uploads: Run dispatches on the request's dext5CMD to append a
 * chunk, finish an upload, report the bytes already stored, or discard a partial upload. Every
 * request is keyed by the upload GUID. The target path chosen on the first chunk is saved through
 * FileLocationInfoReadWrite, so later chunks, the finishing call and the size and delete calls all
 * read the same file back. Chunks are appended to that file in arrival order, and may be
 * base64-decoded and Rijndael-decrypted on the way in. The finishing call removes the GUID's temp
 * folder, runs the completion hooks and writes a pipe-delimited result, while each failure path
 * writes an "error|code|message" response and returns early.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process;
using log4net;
using log4net.Config;
using System.Security.Cryptography;

namespace Obtarix.Dext5.Process.Html5
{
    /// <summary>
    /// Handler for the "h5rur", "h5rer", "h5ps" and "h5pdf" commands. The constructor fixes the
    /// configuration below for each instance; per-request values come from the inherited
    /// _entity_dextParam and hContext.
    /// </summary>
    public class ResumeUpload : Base
    {

        /// <summary>
        /// Absolute storage root; when non-empty, the finishing call reports the full disk path of
        /// the saved file instead of a virtual URL.
        /// </summary>
        string physicalPath = string.Empty;
        /// <summary>
        /// Virtual storage root, used for the reported server path only when physicalPath is empty.
        /// </summary>
        string virtualPath = string.Empty;
        string fileWhiteList = string.Empty;
        string fileBlackList = string.Empty;
        /// <summary>
        /// Comma-separated extra characters added to the allowed set of the character-class regex
        /// built for the extension check.
        /// </summary>
        string allowExtensionSpecialSymbol = string.Empty;
        string[] fileBlackWordList;
        /// <summary>
        /// Directories that uploads may be written under; null skips this check entirely.
        /// </summary>
        string[] allowUploadDirectoryPath;
        /// <summary>
        /// When true, a share value returned by the Ex initialize hook on the first chunk is stored
        /// per GUID. The finishing call reads it, deletes it and hands it to the completion hooks.
        /// </summary>
        bool useShareValue;

        /// <summary>
        /// Only copies configuration into fields; tempPath is a base-class field that GetTempPath
        /// resolves later in the chunk and delete handlers.
        /// </summary>
        public ResumeUpload(HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pFileWhiteList, string pFileBlackList, string[] pFileBlackWordList, string pAllowExtensionSpecialSymbol, bool bServerErrorMessageFlag, string[] pAllowUploadDirectoryPath, string strResponseStringMode, bool pUseShareValue)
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
            useShareValue = pUseShareValue;
        }

        /// <summary>
        /// Called once per request; the command selects exactly one handler, with the initialize
        /// hooks forwarded to h5rur and the complete hooks to h5rer.
        /// </summary>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // Unknown commands fall through with no response written, and the method returns null
            // in every case.
            switch (_entity_dextParam.dext5CMD)
            {
                case "h5rur": ResumeUploadRequest(pBeforeInitializeEvent, pBeforeInitializeEventEx, ref pCustomError);      break;
                case "h5rer": ResumeEndRequest(pCompleteBeforeEvent, pCompleteBeforeEventEx, pCompleteEvent, pCompleteEventEx, ref pCustomError);         break;
                case "h5ps": PartialSize(); break;
                case "h5pdf": PartialDeleteFile(); break;
            }
            return null;
        }


        #region ResumeUpload()
        /// <summary>
        /// Stores one chunk: it validates the caller, picks or reloads the target path, runs the
        /// path and name checks, then appends the chunk body to the target file. The first chunk
        /// (number 1 or less) decides the location and runs the initialize hooks; later chunks
        /// require the temp marker file and the location saved by the first one.
        /// </summary>
        private void ResumeUploadRequest(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, ref Dext5CustomError pCustomError)
        {
            try
            {

                // Rejects requests not coming from the HTML5 client with error 013; CheckCaller is
                // called a second time only to put its result in the log line.
                if (this.CheckCaller("html5") == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|013|Bad Request Type - CheckCaller('html5') : " + CheckCaller("html5").ToString(),_str_DebugFilePath);

                    return;
                }

                // Resolves the base temp directory from the configured temp, physical and virtual
                // paths before any per-GUID temp folder is derived from it.
                tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

                // file data encrypt 사용하는 경우 초기화 정의 
                RijndaelManaged cipher = null;
                ICryptoTransform decryptTransform = null;

                // fileDataEncrypt "1" selects iCipherKeySize128 and "2" selects iCipherKeySize256.
                // Any other value leaves cipher null, and the chunk is written as received.
                if (!string.IsNullOrEmpty(_entity_dextParam.fileDataEncrypt))
                {
                    if (_entity_dextParam.fileDataEncrypt == "1" || _entity_dextParam.fileDataEncrypt == "2")
                    {
                        // Key and IV material both come from the first 11 characters of the server
                        // version string; a shorter string throws here and ends in the generic
                        // error 004 from the outer catch.
                        string version = _UploadServerVersion.Substring(0, 11);
                        int keySize = 0;
                        if (_entity_dextParam.fileDataEncrypt == "1") { keySize = iCipherKeySize128; }
                        else if (_entity_dextParam.fileDataEncrypt == "2") { keySize = iCipherKeySize256; }
                        int blockSize = iCipherBlockSize;

                        byte[] keyBytes = new byte[keySize];
                        byte[] ivBytes = new byte[blockSize];
                        byte[] buff = System.Text.Encoding.UTF8.GetBytes(version);
                        // Array.Copy fills only the first min(length) bytes and the rest stays
                        // zero. For example, an 11-byte source copied into a 16-byte key leaves
                        // the last 5 key bytes zero; the same source is also copied into the IV.
                        Array.Copy(buff, keyBytes, Math.Min(keyBytes.Length, buff.Length));
                        Array.Copy(buff, ivBytes, Math.Min(ivBytes.Length, buff.Length));

                        cipher = new RijndaelManaged();
                        // The size constants are byte counts, so they are multiplied by 8 for the
                        // bit sizes the cipher expects. Because of CBC with PKCS7 padding, each
                        // chunk must end on a padded block.
                        cipher.KeySize = keySize * 8;
                        cipher.BlockSize = blockSize * 8;
                        cipher.Mode = CipherMode.CBC;
                        cipher.Padding = PaddingMode.PKCS7;
                        cipher.Key = keyBytes;
                        cipher.IV = ivBytes;

                        // A fresh decryptor is created per request, so each chunk is decrypted as
                        // its own CBC stream starting from the same IV instead of continuing the
                        // previous chunk's state.
                        decryptTransform = cipher.CreateDecryptor(cipher.Key, cipher.IV);
                    }
                }

                byte[] bytes = null;
                // The chunk body must be posted as the multipart field "Slice"; if it is absent,
                // the null dereference is caught below and answered with error 004.
                System.IO.Stream stream = hContext.Request.Files["Slice"].InputStream;
                long dataLength = stream.Length;

                // The Dext5-Encoded header marks a base64 body. Large or encrypted bodies are
                // wrapped in a FromBase64Transform CryptoStream so that decoding streams block by
                // block, while small unencrypted bodies are decoded whole into bytes.
                if (hContext.Request.Headers["Dext5-Encoded"] != null)
                {                    
                    // fileDataEncrypt 사용하거나 1M thresholds 넘어서는 easy 진행
                    if (dataLength > iResumeCheckSize || cipher != null)
                    {
                        // Replacing stream here means every later Read, including the decrypt
                        // loop, sees decoded bytes; bytes stays null, which selects a streaming
                        // write path below.
                        stream = new CryptoStream(stream, new FromBase64Transform(), CryptoStreamMode.Read);
                    }
                    else
                    {
                        // fileDataEncrypt 사용하지 않고 1M thresholds 값 보다 작은 size 일 경우에는 일반 Buffer 할당 받아 처리
                        byte[] buff = new byte[stream.Length];
                        // This branch runs only when the body is at most iResumeCheckSize bytes
                        // and no cipher is set, so the whole base64 text is loaded and decoded in
                        // memory.
                        stream.Read(buff, 0, Convert.ToInt32(stream.Length));
                        bytes = System.Convert.FromBase64String(Encoding.UTF8.GetString(buff));
                        stream.Close();
                    }
                }
                else
                {
                    // fileDataEncrypt 사용하지 않고 1M thresholds 값 보다 작은 size 일 경우에는 일반 Buffer 할당 받아 처리
                    if (dataLength <= iResumeCheckSize && cipher == null)
                    {
                        // Small plain bodies are copied into bytes; larger or encrypted plain
                        // bodies keep the raw request stream for the chunked copy below.
                        bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, Convert.ToInt32(stream.Length));
                        stream.Close();
                    }
                }

                // Reached with bytes set (small body) or stream set (streaming paths); error 003
                // is written only when neither holds.
                if (bytes == null && stream == null)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|003|" + (bServerErrorMessageFlag ? "No file chunk uploaded" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|003|No file chunk uploaded - filedata : null", _str_DebugFilePath);
                      return;
                }

                string newFileLocation = string.Empty;
                string responseFileName = string.Empty;
                string responseShareValue = string.Empty;

                // The GUID keys the temp folder, the saved location and the share value for this
                // upload, so all four commands must send the same value.
                string uploadGUID = _entity_dextParam.GUID;
                long resumeFileCurrentChunk = Convert.ToInt64(_entity_dextParam.chunkNumber);
                // Path of the per-GUID temp marker file; later chunks proceed only if it exists,
                // and the finishing call deletes its folder.
                string strTempFilePath = GetTempFileFolder(tempPath, uploadGUID, physicalPath, virtualPath) + m_PathChar + uploadGUID + m_strHSTempSuffix;


                #region get file location from temp or from /CustomUpload.aspx
                // Later chunks trust the location saved by the first chunk and skip the initialize
                // hooks, so a target renamed by those hooks stays in effect for the whole upload.
                if (resumeFileCurrentChunk > 1)
                {
                    if (!File.Exists(strTempFilePath))
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|033|" + (bServerErrorMessageFlag ? "Not found temp file on server" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                          return;
                    }

                    // "R" reads the path saved with "W" on the first chunk; the target file itself
                    // must already exist, since the first chunk created it.
                    newFileLocation = FileLocationInfoReadWrite("R", uploadGUID, "", physicalPath, virtualPath);

                    if (String.IsNullOrEmpty(newFileLocation) || !File.Exists(newFileLocation))
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                        return;
                    }

                    responseFileName = System.IO.Path.GetFileName(newFileLocation);
                }
                else
                {

                    // Returns either "location|responseName" or a string starting with "error",
                    // which is passed to the client unchanged; an empty result becomes error 004
                    // through the thrown exception.
                    string FileLocationInfo = this.GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true);
                    if (String.IsNullOrEmpty(FileLocationInfo))
                    {
                        throw new Exception("Error occured on the server side");
                    }
                    else if (FileLocationInfo.IndexOf("error") == 0)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString(FileLocationInfo, strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", FileLocationInfo, _str_DebugFilePath);
                        return;
                    }
                    else
                    {
                        // Index 0 is the full target path and index 1 is the file name reported to
                        // the client.
                        string[] strLocationInfo = FileLocationInfo.Split(Convert.ToChar("|"));

                        //첫 번째 청크에서 파일명을 획득하는 경우 BeforeInitializeEvent 가 2번 호출 되기 때문에 1과 N 값 체크 추가
                        newFileLocation = strLocationInfo[0];
                        responseFileName = strLocationInfo[1];
                        // Set when either hook changes the target path, so InitializeEventFileExec
                        // runs once even if both hooks are present.
                        bool filenameReplaceFlag = false;
                        string oldFileLocation = newFileLocation;

                        if (pBeforeInitializeEvent != null)
                        {
                            try
                            {
                                // The simple hook may rewrite the target path and the reported
                                // name by ref; an exception from it is reported as error 100 and
                                // stops the chunk.
                                pBeforeInitializeEvent.Invoke(hContext, ref newFileLocation, ref responseFileName);
                                if (!oldFileLocation.Equals(newFileLocation))
                                {
                                    filenameReplaceFlag = true;
                                }
                            }
                            catch (Exception e)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEvent Exception : " + e.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + e.ToString(), _str_DebugFilePath);
                                  return;
                            }
                        }

                        if (pBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                // The Ex hook works on an entity; after the call, its
                                // NewFileLocation, ResponseFileName and ShareValue replace the
                                // local values, including any value the hook set to null.
                                Dext5.Process.Entity.UploadEventEntity oResult = new Entity.UploadEventEntity();
                                oResult.Context = hContext;
                                oResult.NewFileLocation = newFileLocation;
                                oResult.ResponseFileName = responseFileName;
                                pBeforeInitializeEventEx.Invoke(oResult);
                                newFileLocation = oResult.NewFileLocation;
                                responseFileName = oResult.ResponseFileName;
                                responseShareValue = oResult.ShareValue;
                                // The share value is saved under the GUID only when the feature is
                                // on and the hook returned something, so that the finishing call
                                // can pass it to the completion hooks.
                                if (useShareValue && !String.IsNullOrEmpty(responseShareValue))
                                {
                                    ShareValueInfoReadWrite("W", uploadGUID, responseShareValue, physicalPath, virtualPath);
                                }
                                // Compared against the path from GetFileLocationInfo, not the one
                                // after the simple hook, so a change made by either hook counts.
                                if (!oldFileLocation.Equals(newFileLocation))
                                {
                                    filenameReplaceFlag = true;
                                }
                            }
                            catch (Exception e)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEventEx Exception : " + e.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + e.ToString(), _str_DebugFilePath);
                                  return;
                            }
                        }

                        if (filenameReplaceFlag == true)
                        {
                            // Called with the hook-chosen path and name; its first two results
                            // become the final path and the reported name.
                            string[] result = InitializeEventFileExec(newFileLocation, responseFileName,true);
                            newFileLocation = result[0];
                            responseFileName = result[1];
                        }
                        // Saves the final target path for this GUID; later chunks, h5rer, h5ps and
                        // h5pdf all read it back with "R".
                        FileLocationInfoReadWrite("W", uploadGUID, newFileLocation, physicalPath, virtualPath);
                    }
                }
                #endregion


                // All checks and the write run only when no custom error is set; otherwise the
                // custom error code and message are sent instead.
                if (pCustomError == null)
                {
                    // The path check pattern matches a semicolon, "%00" or "%zz". With
                    // _b_useFilePathSemicolon on, the ";|" alternative is removed, leaving
                    // "%00|%zz". CheckFilePath returning true means a match, which is answered
                    // with error 031.
                    String sPattern = ";|%00|%zz";
                    if (_b_useFilePathSemicolon) { sPattern = sPattern.Replace(";|", ""); }
                    Regex oRegex = new Regex(sPattern);
                    if (this.CheckFilePath(oRegex, newFileLocation) == true)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                          return;
                    }


                    // Builds a negated character class of letters, digits and the configured
                    // symbols; for example, allowExtensionSpecialSymbol "_,-" gives
                    // "[^0-9a-zA-Z_-]". The symbols are inserted as written, so each is read with
                    // character-class syntax.
                    String sPattern2 = "[^0-9a-zA-Z";
                    Regex oRegex2 = null;
                    if (!String.IsNullOrEmpty(allowExtensionSpecialSymbol))
                    {
                        String[] arrAllowExtensionSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                        for (int i = 0, length = arrAllowExtensionSpecialSymbol.Length; i < length; i++)
                        {
                            sPattern2 = sPattern2 + arrAllowExtensionSpecialSymbol[i];
                        }
                    }
                    sPattern2 = sPattern2 + "]";
                    oRegex2 = new Regex(sPattern2);
                    // CheckFileExtensionEx applies the white list, the black list and this class
                    // to the target path; false means error 012.
                    if (this.CheckFileExtensionEx(fileWhiteList, fileBlackList, oRegex2, newFileLocation) == false)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|012|Not allowed file extension - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                          return;
                    }

                    // Only the file name part, not the directory, is matched against the
                    // black-word list.
                    string fileName = Path.GetFileName(newFileLocation);
                    // filename blackword list check
                    if (this.CheckBlackWord(fileBlackWordList, fileName) == false)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|018|There does not allow the string included in file name - FileName : " + fileName, _str_DebugFilePath);
                          return;
                    }

                    //파일 저장 디렉토리 기준으로 업로드 허용된 경로에 해당하는지 체크
                    if (allowUploadDirectoryPath != null)
                    {
                        // Returns an empty string when the target lies under an allowed directory,
                        // otherwise a complete response string that is written as is.
                        String _str_check = Base.AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode);
                        if (_str_check != "")
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(_str_check);
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                            return;
                        }
                    }

                    #region create folder if required
                    // Folders are created only on the first chunk, because later chunks already
                    // required the target file to exist.
                    if (resumeFileCurrentChunk <= 1)
                    {
                        string folder = Path.GetDirectoryName(newFileLocation);
                        if (!Directory.Exists(folder))
                        {
                            CreateFolder(folder);
                        }
                    }
                    #endregion

                    // An existing target is opened with Append and a missing one with Create, so
                    // every chunk lands at the current end of the file and chunks must arrive in
                    // order.
                    int fileMode = 0;
                    if (File.Exists(newFileLocation))
                    {
                        fileMode = 1;
                    }
                    else
                    {
                        fileMode = 0;
                    }

                    // _transformBytes is one block larger than the read buffer because a CBC
                    // decryptor can emit a held-back block along with the current input.
                    byte[] _bytes = new byte[iBufferSize];
                    int iBytesRead = 0;
                    byte[] _transformBytes = new byte[iBufferSize + iCipherBlockSize];
                    int b = 0;

                    using (System.IO.FileStream output = new System.IO.FileStream(newFileLocation, fileMode == 0 ? System.IO.FileMode.Create : System.IO.FileMode.Append))
                    {
                        if (cipher != null)
                        {
                            // Each read buffer goes through TransformBlock, and only the b bytes
                            // it produced are written; the decryptor may keep the last block back
                            // until the final call.
                            while ((iBytesRead = stream.Read(_bytes, 0, iBufferSize)) > 0)
                            {
                                b = decryptTransform.TransformBlock(_bytes, 0, iBytesRead, _transformBytes, 0);
                                output.Write(_transformBytes, 0, b);
                            }
                            // The loop leaves iBytesRead at 0, so this final call takes no new
                            // input and only flushes the held-back block with its PKCS7 padding
                            // removed.
                            byte[] _transformFinalBytes = decryptTransform.TransformFinalBlock(_bytes, 0, iBytesRead);
                            int _transformFinalBytesLength = _transformFinalBytes.Length;
                            output.Write(_transformFinalBytes, 0, _transformFinalBytesLength);
                            output.Close();
                            stream.Close();
                        }
                        // 1M 이상인 경우에는 1M 단위로 읽어서 파일에 할당
                        else if (dataLength > iResumeCheckSize)
                        {
                            // Streams the body in iBufferSize pieces for large bodies, whether
                            // stream is the raw request or the base64-decoding wrapper.
                            while ((iBytesRead = stream.Read(_bytes, 0, iBufferSize)) > 0)
                            {
                                output.Write(_bytes, 0, iBytesRead);
                            }
                            output.Close();
                            stream.Close();
                        }
                        else
                        {
                            // fileDataEncrypt 사용하지 않고 1M thresholds 값 보다 작은 size 일 경우에는 일반 Buffer 할당 받아 처리
                            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(output))
                            {
                                // Writes the fully decoded small body in one call; closing the
                                // BinaryWriter also closes the underlying file stream.
                                writer.Write(bytes);
                                writer.Close();
                                output.Close();
                            }
                        }
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO" , "CMD - Html5 Upload, " + newFileLocation, _str_DebugFilePath);

                }
                else
                {
                    hContext.Response.Clear();
                    // Custom errors use the same "error|code|message" shape as built-in ones, with
                    // the message left empty unless bServerErrorMessageFlag is set.
                    string strMessage = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "CMD - Html5 Upload, " + strMessage, _str_DebugFilePath);
                    strMessage = GetResponseString(strMessage, strResponseStringMode);
                    hContext.Response.Clear();
                    hContext.Response.Write(strMessage);
                }
            }
            catch (Exception e)
            {
                // Any uncaught failure, including a missing "Slice" field or a short version
                // string, is answered with the generic error 004, and only the exception message
                // is logged.
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|004|" + (bServerErrorMessageFlag ? "ProcessUpload error occured on the server side" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "CMD - Html5 Upload, " + e.Message, _str_DebugFilePath);
            }

            return;
        }
        #endregion

        #region ResumeEnd()
        /// <summary>
        /// Finishes an upload: it checks that the temp marker and the saved target exist, removes
        /// the GUID's temp folder, computes the reported server path and runs the before-complete
        /// hooks. It then writes the result and runs the complete hooks unless a custom error is
        /// set. Unlike the chunk handler it has no outer try, so failures outside the hook calls
        /// propagate to the caller.
        /// </summary>
        private void ResumeEndRequest(UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, ref Dext5CustomError pCustomError)
        {
            string returnString = string.Empty;
            string uploadGUID = _entity_dextParam.GUID;

            string tempFileFolder = GetTempFileFolder(tempPath, uploadGUID, physicalPath, virtualPath);
            string strTempFilePath = tempFileFolder + m_PathChar + uploadGUID + m_strHSTempSuffix;
            string responseShareValue = string.Empty;
            // The share value is read and deleted up front, so it is consumed even when a later
            // check fails and the request returns early.
            if (useShareValue)
            {
                responseShareValue = ShareValueInfoReadWrite("R", uploadGUID, "", physicalPath, virtualPath);
                ShareValueInfoReadWrite("D", uploadGUID, "", physicalPath, virtualPath);
            }


            #region check temporary file
            // A missing marker means the upload was never started or was already finished, since
            // this method deletes the marker's folder below; the answer is error 033.
            if (!File.Exists(strTempFilePath))
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|033|" + (bServerErrorMessageFlag ? "Not found temp file on server" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                  return;
            }
            #endregion
            #region file location

            string newFileLocation = FileLocationInfoReadWrite("R", uploadGUID, "", physicalPath, virtualPath);
            string responseFileName = string.Empty;
            if (String.IsNullOrEmpty(newFileLocation) || !File.Exists(newFileLocation))
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                return;
            }

            responseFileName = System.IO.Path.GetFileName(newFileLocation);
            #endregion

            #region retrieve file name
            // The original name as sent by the client, used as the first field of the result.
            string realFileName = _entity_dextParam.fileName;
            if (this.CheckCaller("html5") == true)
            {
                string strUserAgent1 = hContext.Request.UserAgent;
                if (strUserAgent1 != null)
                {
                    // Mac user agents get NFC normalization, so a name sent in decomposed form, as
                    // macOS file names often are, is returned in composed form.
                    if (strUserAgent1.ToLower().IndexOf("mac os") > -1 || strUserAgent1.ToLower().IndexOf("macos") > -1)
                    {
                        realFileName = realFileName.Normalize(NormalizationForm.FormC);
                    }
                }
            }
            #endregion

            #region delete tempfolder
            // Deletes the whole per-GUID temp folder, including the marker file, so any later
            // h5rur chunk for this GUID fails the marker check with error 033.
            System.IO.Directory.Delete(tempFileFolder, true);
            #endregion

            #region responseFileServerPath
            string responseFileServerPath = string.Empty;

            // With a physical root, the reported path is the full disk path.
            if (!string.IsNullOrEmpty(physicalPath))
            { // http / https or local disk path
                responseFileServerPath = newFileLocation;
            }
            else if (!string.IsNullOrEmpty(virtualPath))
            { // virtualpath
                String _str_virtualPath = virtualPath;
                String _str_mapPath = System.Web.Hosting.HostingEnvironment.MapPath(_str_virtualPath);
                responseFileServerPath = (_str_virtualPath.EndsWith("/") ? _str_virtualPath.Substring(0, _str_virtualPath.Length - 1) : _str_virtualPath) + newFileLocation.Replace(_str_mapPath, "");
                responseFileServerPath = responseFileServerPath.Replace(m_PathChar, '/');
            }
            #endregion

            // The simple hook may change the path, the reported path, the name and the custom
            // response value by ref. An exception from it stops the request with error 100 after
            // the temp folder is already gone.
            if (pCompleteBeforeEvent != null)
            {
                try
                {
                    pCompleteBeforeEvent.Invoke(hContext, ref newFileLocation, ref responseFileServerPath, ref responseFileName, ref _str_ResponseCustomValue);
                }
                catch (Exception e)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadCompleteBeforeEvent Exception : " + e.ToString(), _str_DebugFilePath);

                    return;
                }
            }

            if (pCompleteBeforeEventEx != null)
            {
                try
                {
                    // The Ex hook also receives the group ID, file index and share value; its
                    // custom value and group ID replace the inherited response fields used below.
                    Dext5.Process.Entity.UploadEventEntity oResult = new Entity.UploadEventEntity();
                    oResult.Context = hContext;
                    oResult.NewFileLocation = newFileLocation;
                    oResult.ResponseFileServerPath = responseFileServerPath;
                    oResult.ResponseFileName = responseFileName;
                    oResult.ResponseGroupId = _entity_dextParam.fileGroupID;
                    oResult.FileIndex = _entity_dextParam.fileIndex;
                    oResult.ShareValue = responseShareValue;

                    pCompleteBeforeEventEx.Invoke(oResult);
                    newFileLocation = oResult.NewFileLocation;
                    responseFileServerPath = oResult.ResponseFileServerPath;
                    responseFileName = oResult.ResponseFileName;
                    _str_ResponseCustomValue = oResult.ResponseCustomValue;
                    _str_ResponseGroupId = oResult.ResponseGroupId;
                }
                catch (Exception e)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEventEx Exception : " + e.Message : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadCompleteBeforeEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                    return;
                }
            }

            string _custom_result_data = "";
            // The custom value and the group ID are appended only if they contain no ':', '|' or
            // '\b', since those characters delimit fields in the result string.
            if (!String.IsNullOrEmpty(_str_ResponseCustomValue) && _str_ResponseCustomValue.IndexOf(":") == -1 && _str_ResponseCustomValue.IndexOf("::") == -1 && _str_ResponseCustomValue.IndexOf('|') == -1 && _str_ResponseCustomValue.IndexOf('\b') == -1)
            {
                _custom_result_data += '|' + _str_ResponseCustomValue;
            }
            if (!String.IsNullOrEmpty(_str_ResponseGroupId) && _str_ResponseGroupId.IndexOf(":") == -1 && _str_ResponseGroupId.IndexOf("::") == -1 && _str_ResponseGroupId.IndexOf('|') == -1 && _str_ResponseGroupId.IndexOf('\b') == -1)
            {
                _custom_result_data += '\b' + _str_ResponseGroupId;
            }
            // The result layout is realName::serverPath|responseName, followed by "|custom" and
            // "\bgroupId" when present. For example, "a.txt", "/upload/docs/a.txt", "a.txt" and
            // custom "x" give "a.txt::/upload/docs/a.txt|a.txt|x".
            returnString = realFileName + "::" + responseFileServerPath + "|" + responseFileName + _custom_result_data;

            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO" , "CMD - Html5 Upload, " + returnString, _str_DebugFilePath);
            returnString = GetResponseString(returnString, strResponseStringMode);

            hContext.Response.Clear();
            hContext.Response.Write(returnString);


            #region custom Error process
            // With a custom error set, the saved file is deleted and the success response already
            // written is replaced by the error response.
            if (pCustomError != null)
            {
                System.IO.File.Delete(newFileLocation);
                hContext.Response.Clear();
                returnString = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "CMD - Html5 Upload, " + returnString, _str_DebugFilePath);
                returnString = GetResponseString(returnString, strResponseStringMode);
                hContext.Response.Clear();
                hContext.Response.Write(returnString);
            }
            #endregion

            // The complete hooks run only after a successful result. An exception in either one
            // clears the success response and sends error 100 instead, leaving the file in place.
            if (pCustomError == null)
            {
                if (pCompleteEvent != null)
                {
                    try
                    {
                        pCompleteEvent.Invoke(hContext, newFileLocation, responseFileServerPath, responseFileName);
                    }
                    catch (Exception e)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEvent Exception : " + e.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadCompleteEvent Exception : " + e.ToString(), _str_DebugFilePath);

                        return;
                    }
                }

                if (pCompleteEventEx != null)
                {
                    try
                    {
                        Dext5.Process.Entity.UploadEventEntity oResult = new Entity.UploadEventEntity();
                        oResult.Context = hContext;
                        oResult.NewFileLocation = newFileLocation;
                        oResult.ResponseFileServerPath = responseFileServerPath;
                        oResult.ResponseFileName = responseFileName;
                        oResult.ShareValue = responseShareValue;
                        pCompleteEventEx.Invoke(oResult);
                    }
                    catch (Exception e)
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEventEx Exception : " + e.Message : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|100|Dext5_UploadCompleteEventEx Exception : " + e.ToString(), _str_DebugFilePath);

                        return;
                    }
                }
            }

            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO" , "CMD - Html5 Merge", _str_DebugFilePath);

            return;
        }
        #endregion


        #region PartialSize()
        /// <summary>
        /// Reports the current byte length of the saved target file for the GUID, prefixed with
        /// "[SKIP]" and wrapped by GetResultMessage, which also receives the crossDomain flag.
        /// </summary>
        private void PartialSize()
        {
            bool crossDomain = false;
            // crossDomain is true only for the exact value "1".
            if (_entity_dextParam.crossDomain != null && _entity_dextParam.crossDomain.Equals("1")) { crossDomain = true; }

            string strDextGUID = _entity_dextParam.GUID;
            string newFileLocation = FileLocationInfoReadWrite("R", strDextGUID, "", physicalPath, virtualPath);

            string tempFileFolder = GetTempFileFolder(tempPath, strDextGUID, physicalPath, virtualPath);

            // When no target is recorded or the target is missing, the GUID's temp folder is
            // removed before error 006 is sent, so the upload cannot be continued.
            if (String.IsNullOrEmpty(newFileLocation) || !File.Exists(newFileLocation))
            {
                System.IO.Directory.Delete(tempFileFolder, true);
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[SKIP]" + GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode), crossDomain));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                return;
            }

            #region check temporary file
            if (File.Exists(newFileLocation))
            {
                hContext.Response.Clear();
                // The length is formatted through GetResponseString, like other responses, before
                // the "[SKIP]" prefix is added.
                hContext.Response.Write(GetResultMessage("[SKIP]" + GetResponseString(new System.IO.FileInfo(newFileLocation).Length.ToString(), strResponseStringMode), crossDomain));
                return;
            }
            else
            {
                System.IO.Directory.Delete(tempFileFolder, true);
                hContext.Response.Clear();
                hContext.Response.Write(Base.GetResultMessage("[SKIP]" + Base.GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), crossDomain));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|010|Not found file on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                return;
            }
            #endregion
        }
        #endregion

        #region PartialDeleteFile()
        /// <summary>
        /// Abandons an upload by removing the GUID's temp folder and the partially written target
        /// file.
        /// </summary>
        private void PartialDeleteFile()
        {
            bool crossDomain = false;
            if (_entity_dextParam.crossDomain != null && _entity_dextParam.crossDomain.Equals("1")) { crossDomain = true; }

            string strDextGUID = _entity_dextParam.GUID;
            string newFileLocation = FileLocationInfoReadWrite("R", strDextGUID, "", physicalPath, virtualPath);

            string tempFileFolder = GetTempFileFolder(tempPath, strDextGUID, physicalPath, virtualPath);

            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            // A missing recorded target still removes the temp folder, and the request is answered
            // with error 006.
            if (String.IsNullOrEmpty(newFileLocation) || !File.Exists(newFileLocation))
            {
                System.IO.Directory.Delete(tempFileFolder, true);
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[SKIP]" + GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode), crossDomain));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                return;
            }

            #region check temporary file
            // On success both the temp folder and the target file are deleted, and no response
            // body is written.
            if (File.Exists(newFileLocation))
            {
                System.IO.Directory.Delete(tempFileFolder, true);
                File.Delete(newFileLocation);
                return;
            }
            else
            {
                System.IO.Directory.Delete(tempFileFolder, true);
                hContext.Response.Clear();
                hContext.Response.Write(Base.GetResultMessage("[SKIP]" + Base.GetResponseString("error|010|" + (bServerErrorMessageFlag ? "Not found file on server" : ""), strResponseStringMode), crossDomain));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR" , "error|010|Not found file on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);

                return;
            }
            #endregion
        }
        #endregion
    }
}
