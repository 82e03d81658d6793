/*
 * Handles one HTTP request that carries a single slice of a file uploaded in chunks by an HTML5
 * client, and writes that slice either into the final file or into a per-chunk temporary file. Run
 * checks the caller and the GUID and chunk size values first. In append mode it then settles the
 * target path: the first chunk computes it, lets the before-initialize callbacks change it and
 * records it under the GUID, and later chunks read that record back. The slice body may be
 * Base64-decoded and AES-decrypted, and is held in memory when small or streamed otherwise. Each
 * failure writes an "error|code|message" string to the response, and Run returns null on every
 * path.
 */
using System;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Process.Html5
{
	/// <summary>
    /// HTML5 업로드 프로세스 관리 객체
    /// </summary>
    public class Upload : Base
    {
        /// <summary>
        /// Copies the upload settings into fields. The base receives the context, the flag that
        /// decides whether error responses carry message text after the code, and the response
        /// string mode.
        /// </summary>
        public Upload(HttpContext context, 
					  string pTempPath,
					  string pPhysicalPath, 
					  string pVirtualPath, 
					  string pFileWhiteList, 
					  string pFileBlackList,
                      string[] pFileBlackWordList,
					  string pAllowExtensionSpecialSymbol,
					  bool   bServerErrorMessageFlag,
                      string[] pAllowUploadDirectoryPath,
					  string strResponseStringMode,
                      bool   pUseShareValue) : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            this.tempPath = pTempPath;
            this.physicalPath = pPhysicalPath;
            this.virtualPath = pVirtualPath;

            this.fileWhiteList = pFileWhiteList;
            this.fileBlackList = pFileBlackList;
            this.fileBlackWordList = pFileBlackWordList;

			this.allowExtensionSpecialSymbol = pAllowExtensionSpecialSymbol;
            this.allowUploadDirectoryPath = pAllowUploadDirectoryPath;
            this.useShareValue = pUseShareValue;
        }


        private static object lockObject = new object();
        /// <summary>
        /// Words that the file name must not contain; checked through CheckBlackWord for the first
        /// chunk in append mode only.
        /// </summary>
        private string[] fileBlackWordList;
        /// <summary>
        /// When null, the directory check before writing is skipped entirely.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        /// <summary>
        /// Gates whether a ShareValue returned by the extended before-initialize callback is
        /// persisted under the GUID.
        /// </summary>
        private bool    useShareValue;
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;
        private string fileWhiteList = string.Empty;
        private string fileBlackList = string.Empty;
        /// <summary>
        /// Comma-separated symbols that are joined, with no separator, into the regex character
        /// class used for the extension check.
        /// </summary>
        private string allowExtensionSpecialSymbol = string.Empty;

        /// <summary>
        /// GUID and chunk size are later concatenated into temp file paths, so both must be bare
        /// names: "." and ".." are rejected, and so is any value containing an invalid file name
        /// character, which includes the path separator. For example, "a/../b" fails.
        /// </summary>
        private static bool IsPlainFileName(string value)
        {
            return value != "." && value != ".." && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        #region Virtual Method Overriding
        /// <summary>
        /// HTML5 Upload 프로세스를 수행한다.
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
            try
            {
                // Error responses keep the shape "error|code|message", with the message part left
                // empty unless the server error message flag is set.
                if (CheckCaller("html5") == false)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|013|Bad Request Type - CheckCaller('html5') : " + CheckCaller("html5").ToString(), _str_DebugFilePath);
                    return null;
                }

                string locationInfo = string.Empty, newFileLocation = string.Empty, strResponseFileName = string.Empty, strShareValue = string.Empty;
                // The client's GUID serves as the key for temp files, the stored location record
                // and the stored share value.
                string strFileName = _entity_dextParam.GUID;
                string strChunkSize = _entity_dextParam.chunkSize;
                // Empty values skip the name check here; only non-empty values must pass
                // IsPlainFileName.
                if ((!String.IsNullOrEmpty(strFileName) && !IsPlainFileName(strFileName)) || (!String.IsNullOrEmpty(strChunkSize) && !IsPlainFileName(strChunkSize)))
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|013|Bad Request Type - GUID : " + strFileName + ", chunkSize : " + strChunkSize, _str_DebugFilePath);
                    return null;
                }

                // A null chunk number converts to 0 and is handled like the first chunk. A
                // non-numeric value throws and ends in the generic error 004.
                long longChunkNumber = Convert.ToInt64(_entity_dextParam.chunkNumber);

                #region FileLocation 및 FileName 정보

                // Append mode writes every slice straight into the final file at its offset.
                // Otherwise each slice becomes its own temp file, and newFileLocation stays empty.
                if (_b_html5SliceAppend)
                {
                    // This temp file must already exist for any chunk after the first; a missing
                    // one means the upload cannot be continued and yields error 033.
                    string strTempFilePath = GetTempFileFolder(tempPath, strFileName, this.physicalPath, this.virtualPath) + m_PathChar.ToString() + strFileName + m_strHSTempSuffix;

                    // Chunks after the first reuse the location the first chunk stored at the end
                    // of the else branch. Chunk 1 therefore has to be handled before any later
                    // chunk of the same GUID.
                    if (longChunkNumber > 1)
                    {
                        if (!File.Exists(strTempFilePath))
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|033|" + (bServerErrorMessageFlag ? "Not found temp file on server" : ""), strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|033|Not found temp file on server : strTempFilePath - " + strTempFilePath, _str_DebugFilePath);
                            return null;
                        }

                        // Reads the path recorded under this GUID. The target file must also
                        // exist, since the first chunk creates and pre-sizes it.
                        newFileLocation = FileLocationInfoReadWrite("R", strFileName, "", this.physicalPath, this.virtualPath);

                        if (String.IsNullOrEmpty(newFileLocation) || !File.Exists(newFileLocation))
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                            return null;
                        }

                        // The response name is taken from the stored path, so later chunks never
                        // run the before-initialize callbacks again.
                        strResponseFileName = Path.GetFileName(newFileLocation);
                    }
                    else
                    {
                        // A successful result is "location|responseName". A result starting with
                        // "error" is sent to the client unchanged.
                        locationInfo = GetFileLocationInfo(tempPath, this.physicalPath, this.virtualPath, false, true, null, null, null, null, null, null, null);

                        #region 위치 정보가 없거나 오류일 경우 처리
                        // A null or empty result throws, and the outer catch turns that into error
                        // 004.
                        if (locationInfo == null || String.IsNullOrEmpty(locationInfo))
                        {
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error occured on the server side - locationInfo : null", _str_DebugFilePath);
                            throw new Exception("Error occured on the server side");
                        }
                        else if (locationInfo.IndexOf("error") == 0)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString(locationInfo, strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", locationInfo, _str_DebugFilePath);
                            return null;
                        }
                        #endregion

                        // Index 1 exists only if the result contains a '|'; otherwise the access
                        // throws and ends in error 004.
                        string[] aryReturnLocationInfo = locationInfo.Split('|');
                        newFileLocation = aryReturnLocationInfo[0];
                        strResponseFileName = aryReturnLocationInfo[1];

                        // FileUploadHandlerEx.BeforeInitialize 이벤트 수행 - 파일 처리
                        bool bEventRetry = false;
                        // The original path is kept so that a change made by either callback can
                        // be detected. The extended callback sees the path as the first callback
                        // left it.
                        string strOldFileLocation = newFileLocation;
                        if (pBeforeInitializeEvent != null)
                        {
                            try
                            {
                                pBeforeInitializeEvent(hContext, ref newFileLocation, ref strResponseFileName);
                                if (!strOldFileLocation.Equals(newFileLocation))
                                {
                                    bEventRetry = true;
                                }
                            }
                            catch (Exception pException)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEvent Exception : " + pException.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEvent Exception : " + pException.ToString(), _str_DebugFilePath);
                                return null;
                            }
                        }

                        // The extended callback exchanges values through an UploadEventEntity. Its
                        // NewFileLocation, ResponseFileName and ShareValue replace the local
                        // values.
                        if (pBeforeInitializeEventEx != null)
                        {
                            try
                            {
                                UploadEventEntity ueParam = new UploadEventEntity();
                                ueParam.Context = hContext;
                                ueParam.NewFileLocation = newFileLocation;
                                ueParam.ResponseFileName = strResponseFileName;

                                pBeforeInitializeEventEx(ueParam);

                                newFileLocation = ueParam.NewFileLocation;
                                strResponseFileName = ueParam.ResponseFileName;
                                strShareValue = ueParam.ShareValue;

                                // The share value is stored under the GUID only when the feature
                                // is on and the callback returned a non-empty value.
                                if (useShareValue && !String.IsNullOrEmpty(strShareValue))
                                {
                                    ShareValueInfoReadWrite("W", strFileName, strShareValue, this.physicalPath, this.virtualPath);
                                }

                                if (!strOldFileLocation.Equals(newFileLocation))
                                {
                                    bEventRetry = true;
                                }
                            }
                            catch (Exception pException)
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadBeforeInitializeEventEx Exception : " + pException.Message : ""), strResponseStringMode));
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|Dext5_UploadBeforeInitializeEventEx Exception : " + pException.ToString(), _str_DebugFilePath);
                                return null;
                            }
                        }

                        // When a callback moved the target, InitializeEventFileExec recomputes the
                        // path and name for the new location. Its result is used as [path,
                        // response name].
                        if (bEventRetry)
                        {
                            string[] aryEventRetry = InitializeEventFileExec(newFileLocation, strResponseFileName, true);
                            newFileLocation = aryEventRetry[0];
                            strResponseFileName = aryEventRetry[1];
                        }


                        // Records the final path under the GUID. Later chunks read it back with
                        // "R".
                        FileLocationInfoReadWrite("W", strFileName, newFileLocation, this.physicalPath, this.virtualPath);
                    }
            	}
                #endregion

				#region 파일 청크 데이터 생성 및 재생성 처리

				// 임시 파일 데이터를 저장할 폴더 위치
				tempPath = GetTempPath(tempPath, this.physicalPath, this.virtualPath);

                #region 파일 데이터 암호화를 사용중일 경우 복호화 처리 준비 작업
                RijndaelManaged cipher = null;
                ICryptoTransform decryptor = null;

                if (!String.IsNullOrEmpty(_entity_dextParam.fileDataEncrypt))
                {
                    // Only "1" (AES-128) and "2" (AES-256) set up a decryptor. Any other non-empty
                    // value leaves cipher null, and the data is written as received.
                    if (_entity_dextParam.fileDataEncrypt == "1" || _entity_dextParam.fileDataEncrypt == "2") // AES 128, 256
                    {
                        // The server version string must be at least 11 characters long, or
                        // Substring throws and the request ends in error 004.
                        string strSymmetricCipherKeyPrefix = _UploadServerVersion.Substring(0, 11);

                        int iKeySize = 0;
                        if (_entity_dextParam.fileDataEncrypt == "1") // AES 128
                            iKeySize = iCipherKeySize128;
                        else if (_entity_dextParam.fileDataEncrypt == "2") // AES 256
                            iKeySize = iCipherKeySize256;
                        int iBlockSize = iCipherBlockSize;

                        byte[] key = new byte[iKeySize];
                        byte[] iv = new byte[iBlockSize];

                        byte[] keypre = ASCIIEncoding.UTF8.GetBytes(strSymmetricCipherKeyPrefix);

                        // Key and IV both start with the same prefix bytes, and any bytes beyond
                        // the prefix stay zero. Math.Min keeps each copy within the shorter of the
                        // two arrays.
                        Array.Copy(keypre, key, Math.Min(key.Length, keypre.Length));
                        Array.Copy(keypre, iv, Math.Min(iv.Length, keypre.Length));

                        cipher = new RijndaelManaged();
                        // iKeySize and iBlockSize count bytes, while KeySize and BlockSize expect
                        // bits, hence the factor 8. For example, 16 bytes give 128 bits.
                        cipher.KeySize = iKeySize * 8; //128-256
                        cipher.BlockSize = iBlockSize * 8; //128
                        cipher.Mode = CipherMode.CBC;
                        cipher.Padding = PaddingMode.PKCS7;
                        cipher.Key = key;
                        cipher.IV = iv;
                        decryptor = cipher.CreateDecryptor(cipher.Key, cipher.IV);
                    }
                }
                #endregion

				Stream uploadStream = null;
				byte[] f = null;
				
				// Reads the multipart part named "Slice". If that part is missing, the null access
				// throws and ends in error 004.
				Stream sInputStream = hContext.Request.Files["Slice"].InputStream;
				long len = sInputStream.Length;
				uploadStream = sInputStream;

				// With the Dext5-Encoded header the body is Base64 text, and len is the encoded
				// length. Large or encrypted bodies are decoded as a stream through
				// FromBase64Transform. Small unencrypted ones are read whole and decoded into f.
				// As a result, f is set exactly when cipher is null and len is at most
				// iResumeCheckSize, and the write branches below test that same condition.
				if (hContext.Request.Headers["Dext5-Encoded"] != null)
				{
                    // 암호화되는 경우 스트림 저장
                    if (len > iResumeCheckSize || cipher != null)
                        uploadStream = new CryptoStream(sInputStream, new FromBase64Transform(), CryptoStreamMode.Read);
                    else
                    {
                        // 암호화되지 않고 이어올리기에 체크되는 사이즈일 경우 바이트 배열 저장
                        byte[] sr = new byte[sInputStream.Length];
                        sInputStream.Read(sr, 0, Convert.ToInt32(sInputStream.Length));
                        f = Convert.FromBase64String(Encoding.UTF8.GetString(sr));
                        sInputStream.Close(); // 저장했으면 닫는다
                    }
				}
				else
				{
                    // 암호화되지 않고 이어올리기에 체크되는 사이즈일 경우 바이트 배열 저장
                    if (len <= iResumeCheckSize && cipher == null)
                    {
                        f = new byte[sInputStream.Length];
                        sInputStream.Read(f, 0, Convert.ToInt32(sInputStream.Length));
                        sInputStream.Close(); // 저장했으면 닫는다
                    }
                }

				int li_bytesRead;
				
				// Copy buffer for the streamed paths; each Read fills at most iBufferSize bytes.
				byte[] lb_bytes = new byte[iBufferSize];

                if (f == null && uploadStream == null)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|003|" + (bServerErrorMessageFlag ? "No file chunk uploaded" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|003|No file chunk uploaded - filedata : null and inputStream : null ", _str_DebugFilePath);
                    return null;
                }

                int blockSize;
                // A decryptor's TransformBlock can emit a block held back from the previous call
                // together with the current input. The output buffer is therefore one cipher block
                // larger than the read buffer.
                byte[] cipherBytes = new byte[iBufferSize + iCipherBlockSize];
                
                #endregion

                if (_b_html5SliceAppend)
                {
					#region 파일 청크 데이터 합치기 처리

					// 최초 청크 파일 요청시 업로드할 디렉토리 생성 기능추가
					FileStream fs = null;
					// Only append mode looks at pCustomError. A non-null value supplied by the
					// caller aborts with that error code and its message.
					if (pCustomError == null)
					{
						/* [NULL BYTE CHECKING] */
						string strRegexFilePathException = ";|%00|%zz";
						// When semicolons are allowed in paths, the pattern shrinks to "%00|%zz",
						// so only those two sequences are checked.
						if (_b_useFilePathSemicolon)
							strRegexFilePathException = strRegexFilePathException.Replace(";|", "");
						Regex rxFilePathException = new Regex(strRegexFilePathException);

						if (CheckFilePath(rxFilePathException, newFileLocation))
						{
							hContext.Response.Clear();
							hContext.Response.Write(GetResponseString("error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : ""), strResponseStringMode));
							LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|031|The file path contains a null byte attack string - newfilelocation : " + newFileLocation, _str_DebugFilePath);
							return null;
						}

						/* [CHECK FILE EXTENSION] */

						// 확장자 체크에 사용할 정규식 1- \ : / * ? | ( | ) 값을 제외한 허용된 특수문자만 추가
						string strRegexAllowExtensionSpecialSymbol1 = "[^0-9a-zA-Z";
						if (!String.IsNullOrEmpty(allowExtensionSpecialSymbol))
						{
							string[] s1 = allowExtensionSpecialSymbol.Split(',');
							for (int i = 0, ni = s1.Length; i < ni; i++)
							{
								strRegexAllowExtensionSpecialSymbol1 += s1[i];
							}
						}
						// Closes a negated class, so the regex matches any character that is
						// neither alphanumeric nor a configured symbol. For example, symbols "_,-"
						// produce "[^0-9a-zA-Z_-]".
						strRegexAllowExtensionSpecialSymbol1 += "]";
                        Regex rxExtensionException = new Regex(strRegexAllowExtensionSpecialSymbol1);

                        // This check, the black word check and the directory check run on every
                        // chunk, against the resolved target path.
                        if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rxExtensionException, newFileLocation))
						{
							hContext.Response.Clear();
							hContext.Response.Write(GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode));
							LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + newFileLocation, _str_DebugFilePath);
							return null;
						}

						/* [CHECK FILE BLACK WORD] */
						string strFileName1 = Path.GetFileName(newFileLocation);

						// Only the final file name component is tested, not the directory part.
						if (!CheckBlackWord(fileBlackWordList, strFileName1))
						{
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : ""), strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|018|There does not allow the string included in file name - FileName : " + strFileName1, _str_DebugFilePath);
                            return null;
						}

                        // A non-empty result from AllowDirectoryPathCheck is an already formatted
                        // response and is written as is.
                        if (allowUploadDirectoryPath != null)
                        {
                            string strReturnResult = AllowDirectoryPathCheck(allowUploadDirectoryPath, newFileLocation, null, bServerErrorMessageFlag, "U", false, strResponseStringMode);
                            if (strReturnResult != "")
                            {
                                hContext.Response.Clear();
                                hContext.Response.Write(strReturnResult);
                                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|027|This is not an uploadable path. - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                                return null;
                            }
                        }

                        // The target directory is created only on the first chunk. Later chunks
                        // assume it already exists.
                        if (longChunkNumber <= 1)
                        {
                            // 업로드 대상 폴더가 없기 때문에 폴더를 생성하는 작업이 필요한 경우
                            string strUploadLocation = Path.GetDirectoryName(newFileLocation);
                            if (!Directory.Exists(strUploadLocation))
                                CreateFolder(strUploadLocation);
                        }

                        if (!File.Exists(newFileLocation))
                        {
                            // 최초 파일 생성
                            try
                            {
                                // Pre-sizes the file to the declared total size, so chunks can be
                                // written at their offsets in any order; a negative size is
                                // clamped to 0. Any exception here is swallowed, and the open
                                // below uses OpenOrCreate.
                                using (fs = new FileStream(newFileLocation, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    // 최초 파일 사이즈 생성
                                    fs.SetLength(Math.Max(Convert.ToInt64(_entity_dextParam.fileSize), 0));
                                    fs.Close();
                                }
                            }
                            catch
                            {;}
                        }

                        // FileShare.ReadWrite lets parallel chunk requests open the same file and
                        // write their own byte ranges. Any exception in this block falls through
                        // to the catch, which saves the slice as a separate temp file.
                        try
						{
							// 동시 업로드를 하는 경우 같은 파일에 공유하여 접근해야함.
							// 동시 업로드 처리
							using (fs = new FileStream(newFileLocation, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
							{
								// 업로드된 현재 blob 'slice' 파일을 합치기 시작 지점
								long startPos = (Convert.ToInt64(_entity_dextParam.chunkSize) * (Convert.ToInt64(_entity_dextParam.chunkNumber) - 1));
								// The offset equals chunk size times (chunk number minus 1). For
								// example, chunk 3 with a chunk size of 1048576 starts at byte
								// 2097152, and chunk 1 starts at 0.
								fs.Seek(startPos, SeekOrigin.Begin);

                                // Without a cipher, large slices are copied from the stream and
                                // small ones are written from f. With a cipher, the data is always
                                // streamed through the decryptor.
                                if (cipher == null)
                            {
                                    if (len > iResumeCheckSize)
                                    {
									while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
									{
										fs.Write(lb_bytes, 0, li_bytesRead);
                                        }
                                        fs.Close();
                                        uploadStream.Close(); // 저장했으면 닫는다
                                    }
                                    else
                                    {
                                        fs.Write(f, 0, f.Length);
                                        fs.Close();
                                    }
                                }
                                else {
                                    while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
                                    {
                                        blockSize = decryptor.TransformBlock(lb_bytes, 0, li_bytesRead, cipherBytes, 0);
                                        fs.Write(cipherBytes, 0, blockSize);
                                    }

                                    // The loop only ends on a read of 0 bytes, so li_bytesRead is
                                    // 0 here. The final call adds no input; it lets the decryptor
                                    // emit its held-back block and strip the PKCS7 padding.
                                    byte[] lastBytes = decryptor.TransformFinalBlock(lb_bytes, 0, li_bytesRead);
                                    int lastBlockSize = lastBytes.Length;
                                    fs.Write(lastBytes, 0, lastBlockSize);

                                    fs.Close();
                                    uploadStream.Close();
                                }
                            }
                        }
						catch
						{
							// 병렬 처리
							using (FileStream fStream = new FileStream(GetTempFileFolder(tempPath, strFileName, this.physicalPath, this.virtualPath) + m_PathChar.ToString() + strFileName + "." + longChunkNumber.ToString().PadLeft(16, Convert.ToChar("0")) + "." + _entity_dextParam.chunkSize + ".tmp", FileMode.Create))
							{
                                // The fallback file name holds the GUID, the chunk number
                                // zero-padded to 16 digits and the chunk size. For example, chunk
                                // 7 becomes "0000000000000007", so a string sort of the names
                                // follows chunk order.
                                if (cipher == null)
                                {
                                    if (len > iResumeCheckSize)
                                    {
                                    while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
                                    {
                                        fStream.Write(lb_bytes, 0, li_bytesRead);
                                    }
                                    fStream.Close();
                                    uploadStream.Close(); // 저장했으면 닫는다
                                    }
                                    else
                                    {
                                        BinaryWriter writer = new BinaryWriter(fStream);
                                        writer.Write(f);
                                        writer.Close();
                                        fStream.Close();
                                    }
                                }
                                else
                                {
                                    while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
                                    {
                                        blockSize = decryptor.TransformBlock(lb_bytes, 0, li_bytesRead, cipherBytes, 0);
                                        fStream.Write(cipherBytes, 0, blockSize);
                                    }

                                    // As in append mode, li_bytesRead is 0 here, and the final
                                    // call only flushes the decryptor's remaining block.
                                    byte[] lastBytes = decryptor.TransformFinalBlock(lb_bytes, 0, li_bytesRead);
                                    int lastBlockSize = lastBytes.Length;
                                    fStream.Write(lastBytes, 0, lastBlockSize);

                                    fStream.Close();
                                    uploadStream.Close();
                                }
							}
						}
						LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - Html5 Upload, " + newFileLocation + "(" + _entity_dextParam.chunkNumber + ")", _str_DebugFilePath);
					}
					else
					{
						hContext.Response.Clear();
						// The custom error code and message are placed in the usual
						// "error|code|message" shape, with the message shown only if the server
						// error message flag is set.
						hContext.Response.Write(GetResponseString("error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : ""), strResponseStringMode));
						LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|" + pCustomError.ErrorCode + "|" + pCustomError.ErrorMessage, _str_DebugFilePath);
						return null;
					}
					#endregion
				}
                else
				{
                    // Non-append mode builds the same extension regex but passes a null path to
                    // CheckFileExtensionEx, since no target path exists in this mode.
                    string strRegexAllowExtensionSpecialSymbol1 = "[^0-9a-zA-Z";
                    if (!String.IsNullOrEmpty(allowExtensionSpecialSymbol))
                    {
                        string[] s1 = allowExtensionSpecialSymbol.Split(',');
                        for (int i = 0, ni = s1.Length; i < ni; i++)
                        {
                            strRegexAllowExtensionSpecialSymbol1 += s1[i];
                        }
                    }
                    strRegexAllowExtensionSpecialSymbol1 += "]";
                    Regex rxExtensionException = new Regex(strRegexAllowExtensionSpecialSymbol1);

                    if (!CheckFileExtensionEx(fileWhiteList, fileBlackList, rxExtensionException, null))
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResponseString("error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : ""), strResponseStringMode));
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|012|Not allowed file extension - newfilelocation : " + newFileLocation, _str_DebugFilePath);
                        return null;
                    }

                    #region 파일 청크 데이터 임시 폴더 생성
                    // Same naming as the append fallback but without the chunk size. For example,
                    // GUID "g" and chunk 12 give "g.0000000000000012.tmp" inside that GUID's temp
                    // folder.
                    string strNewFileName = GetTempFileFolder(tempPath, strFileName, this.physicalPath, this.virtualPath) + m_PathChar.ToString() + strFileName + "." + longChunkNumber.ToString().PadLeft(16, Convert.ToChar("0")) + ".tmp";
                    using (FileStream fStream = new FileStream(strNewFileName, FileMode.Create))
                    {
                        if (cipher == null)
                        {
                            if (len > iResumeCheckSize)
                            {
                                while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
                                {
                                    fStream.Write(lb_bytes, 0, li_bytesRead);
                                }
                                fStream.Close();
                                uploadStream.Close(); // 저장했으면 닫는다
                            }
                            else
                            {
                                // Small unencrypted slices were read fully into f earlier, so the
                                // whole chunk is written in one call.
                                BinaryWriter writer = new BinaryWriter(fStream);
                                writer.Write(f);
                                writer.Close();
                                fStream.Close();
                            }
                        }
                        else
                        {
                            while ((li_bytesRead = uploadStream.Read(lb_bytes, 0, iBufferSize)) > 0)
                            {
                                blockSize = decryptor.TransformBlock(lb_bytes, 0, li_bytesRead, cipherBytes, 0);
                                fStream.Write(cipherBytes, 0, blockSize);
                            }

                            // li_bytesRead is 0 after the loop, so this call only finishes
                            // decryption and removes the padding.
                            byte[] lastBytes = decryptor.TransformFinalBlock(lb_bytes, 0, li_bytesRead);
                            int lastBlockSize = lastBytes.Length;
                            fStream.Write(lastBytes, 0, lastBlockSize);

                            fStream.Close();
                            uploadStream.Close();
                        }
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - Html5 Upload, " + strNewFileName, _str_DebugFilePath);
					#endregion
				}
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including conversion failures and a missing
                // Slice part, becomes error 004. Only the exception message is logged.
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|004|" + (bServerErrorMessageFlag ? "ProcessUpload error occured on the server side" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "CMD - Html5 Upload, " + ex.Message, _str_DebugFilePath);
            }
            // Results reach the client through the response, so Run returns null in every case.
            return null;
        }
        #endregion
    }
}
