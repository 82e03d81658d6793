/*
 * Serves a file from disk, or from a stream the caller passes in, as an HTTP download that a
 * client can resume by byte range. The download can optionally be encrypted with AES, can carry an
 * HMAC-SHA256 digest, and can record its progress. DownloadFile is the entry point. It stores the
 * buffer size in a thread-static field and checks that a source exists. It then has
 * GetResponseHeader validate the Range request and pack header values into an HttpResponseHeader,
 * and passes that to SendDownloadFile, which writes the headers and streams the bytes. Progress
 * per guid is kept either in application state or as empty .tmp files under a folder from
 * GetTempFileFolder, and IsPathInsideFolder keeps paths built from request values under the temp
 * folder.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Common;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// All members are static; the only per-call state is the thread-static buffer size, so the
    /// private methods depend on DownloadFile having run first on the same thread.
    /// </summary>
    public class ResumeDownload
    {
        /// <summary>
        /// Length in bytes of the AES key buffer. It matches the 128-bit KeySize set on the cipher,
        /// and shorter key text is zero-padded up to this length.
        /// </summary>
        private static int _cipherRoanKeySize = 16;

        #region [Field]

        /// <summary>
        /// Separator used when joining temp paths; IsPathInsideFolder runs Path.GetFullPath on the
        /// joined strings before comparing them.
        /// </summary>
        private static char m_PathChar = '/';

        /// <summary>
        /// Buffer size for every copy loop in this class. ThreadStatic gives each request thread
        /// its own value, so concurrent downloads don't overwrite each other's size. It is assigned
        /// only in DownloadFile, and on a thread that never called DownloadFile it stays 0.
        /// </summary>
        [ThreadStatic]
        private static int _iBufferSize;
        #endregion

        /// <summary>
        /// A non-null sFile takes precedence over filePath throughout, since every later branch
        /// tests only whether sFile is null. The method responds 404 when there is neither an
        /// existing file nor a stream. It responds 416 when GetResponseHeader returns null, and
        /// otherwise sends the download.
        /// </summary>
        public static void DownloadFile(HttpContext httpContext, string filePath, string fileName, string headerFileName, string tempPath, string uploadServerVersion, bool bUseDownloadServerFileName, int iBufferSize, string strGuid, bool isPlugin, Stream sFile, string downloadStatusSave, string strDownloadSizeCheck)
        {
            // Must be stored before the send methods run, because they size their buffers from
            // this field rather than from a parameter.
            _iBufferSize = iBufferSize;
            if (IsFileExists(filePath) == false && sFile == null)
            {
                httpContext.Response.StatusCode = 404;
                return;
            }

            // Null here covers a null request, a missing source and an unsatisfiable range alike,
            // and all three are reported as 416.
            HttpResponseHeader responseHeader = GetResponseHeader(httpContext.Request, filePath, headerFileName, sFile);
            if (responseHeader == null)
            {
                httpContext.Response.StatusCode = 416;
                return;
            }

            // SendDownloadFile swallows exceptions raised inside its main try block. Only an
            // HttpException thrown before that block, for example while clearing the response or
            // adding headers, reaches this handler and sets the status from its HTTP code.
            try
            {
                SendDownloadFile(httpContext.Request, httpContext.Response, responseHeader, filePath, fileName, tempPath, uploadServerVersion, bUseDownloadServerFileName, httpContext.Application, strGuid, isPlugin, sFile, downloadStatusSave, strDownloadSizeCheck);
            }
            catch (HttpException ex)
            {
                httpContext.Response.StatusCode = ex.GetHttpCode();
            }
        }

        /// <summary>
        /// Returns true only for a non-empty path naming an existing file; a directory path gives
        /// false, because File.Exists is false for directories.
        /// </summary>
        private static bool IsFileExists(string filePath)
        {
            bool isExists = false;
            if (string.IsNullOrEmpty(filePath) == false)
            {
                if (System.IO.File.Exists(filePath))
                {
                    isExists = true;
                }
            }

            return isExists;
        }

        /// <summary>
        /// Computes the header values and validates the Range request against the source length,
        /// returning null when the range can't be served. For a stream source the name and write
        /// time stay empty, so the ETag becomes a single space and Last-Modified is empty.
        /// </summary>
        private static HttpResponseHeader GetResponseHeader(HttpRequest httpRequest, string filePath, string headerFileName, Stream sFile)
        {
            if (httpRequest == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(filePath) && sFile == null)
            {
                return null;
            }

            string fileName = "";
            long fileSize = 0;
            string lastWriteTime = "";
            if (sFile == null)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileName = fileInfo.Name;
                fileSize = fileInfo.Length;
                // The "R" format gives the RFC 1123 GMT form HTTP uses. The same text is part of
                // the ETag, so an If-Range value from an earlier response matches only while the
                // file's name and write time are unchanged.
                lastWriteTime = fileInfo.LastWriteTimeUtc.ToString("R");
            }
            else
            {
                // Reading Length needs a seekable stream, and SendDownloadFile later also sets
                // Position on it.
                fileSize = sFile.Length;
            }

            long rangeStart = 0;
            long rangeEnd = -1;
            string contentRange = "";

            // UrlEncode turns spaces into '+', so "a b.txt" gives "a+b.txt" followed by a space
            // and the time text. The value is kept unquoted here and quoted only when the header
            // is written.
            string e_tag = HttpUtility.UrlEncode(fileName, Encoding.UTF8) + " " + lastWriteTime;
            string contentDisposition = "";
            string userAgent = httpRequest.UserAgent == null ? null : httpRequest.UserAgent.ToLower();
            // Clients whose user agent lacks "chrome" get the filename* form, and so do Mac
            // Safari, Samsung browser and agents containing "daum". Other Chrome agents get a
            // quoted filename. Chrome on macOS also reports "mac os" and "safari", so it lands in
            // the first group. headerFileName is inserted exactly as given in both forms.
            if (userAgent != null && (userAgent.IndexOf("chrome") < 0 || (userAgent.IndexOf("mac os") >= 0 && userAgent.IndexOf("safari") >= 0) || userAgent.IndexOf("samsungbrowser") >= 0 || userAgent.IndexOf("daum") >= 0))
            {
                contentDisposition = "attachment;filename*=utf-8''" + headerFileName;
            }
            else
            {
                contentDisposition = "attachment;filename=\"" + headerFileName + "\"";
            }

            if (httpRequest.Headers["Range"] != null)
            {
                // Splitting on '=' and '-' gives these results: "bytes=100-199" becomes
                // ["bytes","100","199"], "bytes=100-" becomes ["bytes","100",""] and "bytes=-300"
                // becomes ["bytes","","300"]. A header listing several ranges splits into more
                // than three parts, so the end check below is skipped and the response runs to the
                // end. Non-numeric positions make Convert.ToInt64 throw, and DownloadFile does not
                // catch that exception type.
                string[] ranges = httpRequest.Headers["Range"].Split("=-".ToCharArray());
                // The suffix form counts back from the end. With a size of 1000, "bytes=-300"
                // gives a start of 700, and "bytes=-5000" is clamped by Math.Max to 0.
                rangeStart = ranges[1] == "" ? Math.Max(0, fileSize - Convert.ToInt64(ranges[2])) : Convert.ToInt64(ranges[1]);
                // A start at or past the end, such as "bytes=1000-" on a 1000-byte file, yields
                // null and therefore 416.
                if (rangeStart < 0 || rangeStart >= fileSize)
                {
                    return null;
                }

                // An explicit end is used only when both numbers are present. An end at or beyond
                // the last byte, or an end of 0, is clamped to size minus one only when the start
                // is 0; otherwise the request is rejected. With a size of 1000, "0-5000" becomes
                // 0-999, "0-0" also becomes 0-999, and "10-5000" returns null.
                if (ranges.Length == 3 && ranges[1] != "" && string.IsNullOrEmpty(ranges[2]) == false)
                {
                    rangeEnd = Convert.ToInt64(ranges[2]);
                    if (rangeEnd <= 0 || rangeEnd >= fileSize)
                    {
                        if (rangeStart == 0)
                        {
                            rangeEnd = fileSize - 1;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            // The client value is compared with its quotes removed, because the stored ETag is
            // unquoted. On a mismatch only the start is reset to 0, while an explicit end taken
            // from the Range header stays in effect.
            if (httpRequest.Headers["If-Range"] != null && httpRequest.Headers["If-Range"].Replace("\"", "") != e_tag)
            {
                rangeStart = 0;
            }

            // Both ends are inclusive. With a size of 1000, "bytes=700-" gives 300 and
            // "bytes=100-199" gives 100.
            string contentLength = string.Empty;
            if (rangeEnd == -1)
            {
                contentLength = (fileSize - rangeStart).ToString();
            }
            else
            {
                contentLength = (rangeEnd - rangeStart + 1).ToString();
            }

            // The text starts with a space and is always filled in, even without a Range header,
            // giving " bytes 0-999/1000" for a 1000-byte file. SendDownloadFile parses the start
            // offset back out of this exact layout, so a change here must be matched there.
            if (rangeEnd == -1)
            {
                contentRange = string.Format(" bytes {0}-{1}/{2}", rangeStart, fileSize - 1, fileSize);
            }
            else
            {
                contentRange = string.Format(" bytes {0}-{1}/{2}", rangeStart, rangeEnd, fileSize);
            }

            // The content type is looked up from headerFileName, not from the file on disk.
            return new HttpResponseHeader
            {
                AcceptRanges = "bytes",
                Connection = "Keep-Alive",
                ContentDisposition = contentDisposition,
                ContentEncoding = Encoding.UTF8,
                ContentLength = contentLength,
                ContentRange = contentRange,
                ContentType = Dext5Mime.GetMimeType(headerFileName),
                Etag = e_tag,
                LastModified = lastWriteTime
            };
        }

        /// <summary>
        /// When the "X-Raon-Fde" header is "securedAes", an AES-encrypted copy is built or reused
        /// under tempPath, and its bytes are sent with the range recomputed against the copy's
        /// length. Otherwise the source is sent from the offset GetResponseHeader computed, with
        /// optional progress tracking. Any exception inside the main try is swallowed, so a failed
        /// transfer ends with whatever had already been written.
        /// </summary>
        private static void SendDownloadFile(HttpRequest httpRequest, HttpResponse httpResponse, HttpResponseHeader responseHeader, string filePath, string fileName, string tempPath, string uploadServerVersion, bool bUseDownloadServerFileName, HttpApplicationState httpApplication, string strGuid, bool isPlugin, Stream sFile, string downloadStatusSave, string strDownloadSizeCheck)
        {

            if (httpResponse == null || responseHeader == null)
            {
                return;
            }

            string getfileName = "";
            string getfileExt = "";
            long getfileSize = 0;
            // For a disk file the name, extension and size come from FileInfo. For a stream they
            // come from fileName and the stream length, and the extension keeps its dot, so
            // "report.pdf" gives ".pdf".
            if (sFile == null)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                getfileName = fileInfo.Name;
                getfileExt = fileInfo.Extension;
                getfileSize = fileInfo.Length;
            }
            else
            {
                getfileName = fileName;
                int iExtpos = getfileName.LastIndexOf(".");
                if (iExtpos > -1)
                {
                    getfileExt = getfileName.Substring(iExtpos);
                }
                getfileSize = sFile.Length;
            }

            // Clear drops output and headers added earlier. With buffering off, each write to
            // OutputStream goes out as it happens instead of the whole file being held in memory.
            httpResponse.Clear();
            httpResponse.BufferOutput = false;

            if (bUseDownloadServerFileName)
            {
                // UrlEncode writes spaces as '+', and these are replaced with "%20" so that plain
                // percent-decoding restores the spaces.
                httpResponse.AddHeader("X-Raon-FName", HttpUtility.UrlEncode(fileName).Replace("+", "%20"));
            }

            string hashType = httpRequest.Headers["X-Raon-Fdi"];
            // The digest is computed only for a disk file and only when the client asks for
            // exactly "hmc-sha256". It covers the whole file regardless of the requested range.
            if (string.IsNullOrEmpty(hashType) == false && hashType == "hmc-sha256" && sFile == null)
            {
                string hashValue = getIntegrityHashValue(filePath, uploadServerVersion);
                httpResponse.AppendHeader("X-Raon-Fdi", hashValue);
            }

            httpResponse.AppendHeader("Accept-Ranges", responseHeader.AcceptRanges);
            httpResponse.AppendHeader("Connection", responseHeader.Connection);
            httpResponse.AppendHeader("Content-Disposition", responseHeader.ContentDisposition);
            httpResponse.ContentEncoding = responseHeader.ContentEncoding;
            httpResponse.ContentType = responseHeader.ContentType;
            // Quotes are added only here, because GetResponseHeader keeps the ETag unquoted for
            // its If-Range comparison.
            httpResponse.AppendHeader("Etag", "\"" + responseHeader.Etag + "\"");
            httpResponse.AppendHeader("Last-Modified", responseHeader.LastModified);

            try
            {
                string imageEncryptDownload = httpRequest.Headers["X-Raon-Fde"];
                if (string.IsNullOrEmpty(imageEncryptDownload) == false && imageEncryptDownload == "securedAes")
                {
                    string guid = httpRequest.Headers["X-Raon-Guid"];
                    int iExtpos = getfileName.LastIndexOf(".");
                    string fileNameWithoutExt = getfileName;
                    if (iExtpos > -1)
                    {
                        fileNameWithoutExt = getfileName.Substring(0, iExtpos);
                    }

                    // With tempPath "C:\tmp", guid "g1" and file "a.txt", this yields
                    // "C:\tmp/g1/a_encrypt.txt". FileStream does not create the guid folder, so if
                    // that folder is missing the later create fails inside the swallowed try.
                    string encryptFilePath = tempPath + m_PathChar + guid + m_PathChar + fileNameWithoutExt + "_encrypt" + getfileExt;

                    // The guid comes from a request header. If its ".." segments resolve outside
                    // tempPath, the request ends with 400 and no body.
                    if (IsPathInsideFolder(tempPath, encryptFilePath) == false)
                    {
                        httpResponse.StatusCode = 400;
                        return;
                    }

                    // Once created, the copy is reused by every request with the same guid and
                    // file name, which keeps resumed ranges consistent. It is not compared with
                    // the source again.
                    if (File.Exists(encryptFilePath) == false)
                    {
                        // The first 11 characters are the key text, and a version string shorter
                        // than that makes Substring throw, which the outer catch swallows. Their
                        // UTF-8 bytes are copied into the 16-byte buffer: extra bytes are cut off,
                        // missing bytes stay zero, and the same buffer serves as both Key and IV.
                        string roanKey = uploadServerVersion.Substring(0, 11);

                        byte[] keyTempBytes = new byte[_cipherRoanKeySize];
                        byte[] keyBytes = Encoding.UTF8.GetBytes(roanKey);
                        Array.Copy(keyBytes, keyTempBytes, Math.Min(keyTempBytes.Length, keyBytes.Length));


                        RijndaelManaged rijndael = new RijndaelManaged
                        {
                            KeySize = 128,
                            BlockSize = 128,
                            Mode = CipherMode.CBC,
                            Padding = PaddingMode.PKCS7,
                            Key = keyTempBytes,
                            IV = keyTempBytes
                        };

                        ICryptoTransform encryptor = rijndael.CreateEncryptor();

                        // CBC with PKCS7 always adds 1 to 16 bytes of padding, so the copy is
                        // longer than the source: 1000 bytes become 1008 and 1024 become 1040.
                        // This is why the range is recomputed below from the copy's own length.
                        using (FileStream fileStream = new FileStream(encryptFilePath, FileMode.Create))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(fileStream, encryptor, CryptoStreamMode.Write))
                            {

                                Stream sourceStream = null;
                                if (sFile == null)
                                {
                                    sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                }
                                else
                                {
                                    sourceStream = sFile;
                                }

                                // Disposing here closes a caller-supplied sFile too, so the caller
                                // can't reuse that stream afterwards.
                                using (sourceStream)
                                {
                                    byte[] buffer = new byte[_iBufferSize];
                                    int bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
                                    while (bytesRead > 0)
                                    {
                                        cryptoStream.Write(buffer, 0, bytesRead);
                                        bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
                                    }

                                    sourceStream.Close();
                                    if (sFile != null)
                                    {
                                        sFile.Close();
                                    }
                                }
                                // FlushFinalBlock writes the final padded block before the file
                                // stream is closed by its using.
                                cryptoStream.FlushFinalBlock();
                                cryptoStream.Close();
                            }
                        }

                    }

                    // GetResponseHeader always fills ContentRange, so in practice the presence of
                    // a Range header alone decides on 206.
                    if (httpRequest.Headers["Range"] != null && string.IsNullOrEmpty(responseHeader.ContentRange) == false)
                    {
                        httpResponse.StatusCode = 206;
                    }

                    FileInfo fileInfo = new FileInfo(encryptFilePath);

                    long rangeStart = 0;
                    long rangeEnd = -1;

                    // The parsing matches GetResponseHeader, but bad values fall back instead of
                    // failing. A start past the copy's end becomes 0, and an oversized end with a
                    // non-zero start becomes open-ended. For a 1008-byte copy, "bytes=500-5000"
                    // gives a start of 500, no end and a length of 508.
                    if (httpRequest.Headers["Range"] != null)
                    {
                        string[] ranges = httpRequest.Headers["Range"].Split("=-".ToCharArray());
                        rangeStart = ranges[1] == "" ? Math.Max(0, fileInfo.Length - Convert.ToInt64(ranges[2])) : Convert.ToInt64(ranges[1]);
                        if (rangeStart < 0 || rangeStart >= fileInfo.Length)
                        {
                            rangeStart = 0;
                        }

                        if (ranges.Length == 3 && ranges[1] != "" && string.IsNullOrEmpty(ranges[2]) == false)
                        {
                            rangeEnd = Convert.ToInt64(ranges[2]);
                            if (rangeEnd <= 0 || rangeEnd >= fileInfo.Length)
                            {
                                if (rangeStart == 0)
                                {
                                    rangeEnd = fileInfo.Length - 1;
                                }
                                else
                                {
                                    rangeEnd = -1;
                                }
                            }
                        }

                        if (rangeEnd == -1)
                        {
                            httpResponse.AppendHeader("Content-Range", string.Format(" bytes {0}-{1}/{2}", rangeStart, fileInfo.Length - 1, fileInfo.Length));
                        }
                        else
                        {
                            httpResponse.AppendHeader("Content-Range", string.Format(" bytes {0}-{1}/{2}", rangeStart, rangeEnd, fileInfo.Length));
                        }

                    }

                    // "X-Raon-Cl" repeats Content-Length with the same number.
                    if (rangeEnd == -1)
                    {
                        httpResponse.AppendHeader("Content-Length", (fileInfo.Length - rangeStart).ToString());
                        httpResponse.AppendHeader("X-Raon-Cl", (fileInfo.Length - rangeStart).ToString());
                    }
                    else
                    {
                        httpResponse.AppendHeader("Content-Length", (rangeEnd - rangeStart + 1).ToString());
                        httpResponse.AppendHeader("X-Raon-Cl", (rangeEnd - rangeStart + 1).ToString());
                    }

                    using (Stream sourceStreams = new FileStream(encryptFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (rangeStart > 0)
                        {
                            sourceStreams.Position = rangeStart;
                        }

                        byte[] bufferStreams = new byte[_iBufferSize];
                        // For example, a 1008-byte copy with a start of 500 and no end leaves 508
                        // bytes to send.
                        long lengthToRead = rangeEnd == -1 ? fileInfo.Length - rangeStart : rangeEnd - rangeStart + 1;

                        // The loop stops when the count reaches zero, when a read returns 0 (which
                        // sets -1) or when the client disconnects.
                        while (lengthToRead > 0)
                        {
                            if (httpResponse.IsClientConnected)
                            {
                                int length = sourceStreams.Read(bufferStreams, 0, (int)Math.Min(bufferStreams.Length, lengthToRead));
                                httpResponse.OutputStream.Write(bufferStreams, 0, length);
                                lengthToRead = length > 0 ? lengthToRead - length : -1;
                            }
                            else
                            {
                                lengthToRead = -1;
                            }
                        }

                        sourceStreams.Close();
                    }
                    httpResponse.Flush();

                }
                else
                {
                    if (httpRequest.Headers["Range"] != null && string.IsNullOrEmpty(responseHeader.ContentRange) == false)
                    {
                        httpResponse.AppendHeader("Content-Range", responseHeader.ContentRange);
                    }

                    Stream sourceStream = null;
                    if (sFile == null)
                    {
                        sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    else
                    {
                        sourceStream = sFile;
                    }
                    
                    // Because ContentRange is always set, this always repositions the stream. "
                    // bytes 700-999/1000" split on space, '=' and '-' gives ["", "bytes", "700",
                    // "999/1000"], so index 2 holds the start. A stream source must therefore be
                    // seekable.
                    if (string.IsNullOrEmpty(responseHeader.ContentRange) == false)
                    {
                        if (httpRequest.Headers["Range"] != null)
                        {
                            httpResponse.StatusCode = 206;
                        }

                        string[] strContentRange = responseHeader.ContentRange.Split(" =-".ToCharArray());
                        sourceStream.Position = Convert.ToInt64(strContentRange[2]);
                    }

                    httpResponse.AppendHeader("Content-Length", responseHeader.ContentLength);
                    httpResponse.AppendHeader("X-Raon-Cl", responseHeader.ContentLength);

                    byte[] buffer = new byte[_iBufferSize];

                    // The byte count is the Content-Length computed earlier, which already
                    // reflects the Range and If-Range headers.
                    long lengthToRead = Convert.ToInt64(responseHeader.ContentLength);
                    bool isDownloadError = false;
                    try
                    {
                        // Tracking needs three things: the request is not from the plugin, the
                        // size check is not "0", and the guid is non-empty. The guid's old status
                        // is cleared first. "session" removes it from HttpApplicationState, which
                        // is shared by every request in the application, and "file" deletes the
                        // guid's status folder.
                        if (isPlugin == false)
                        {
                            if (string.IsNullOrEmpty(strDownloadSizeCheck) || strDownloadSizeCheck != "0")
                            {
                                if (string.IsNullOrEmpty(strGuid) == false)
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        httpApplication.Remove(strGuid);
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("D", strGuid, "", tempPath);
                                    }
                                }
                            }
                        }
                        // This counts only the bytes sent in this response, starting at 0 even
                        // when resuming, while total is the full source size. A 1000-byte file
                        // resumed at 700 reads "1000|300" after a 300-byte chunk.
                        long nDataSendSize = 0;
                        while (lengthToRead > 0)
                        {
                            if (httpResponse.IsClientConnected)
                            {
                                // A client disconnect ends the loop without an exception, so the
                                // finally block still records the completion status.
                                int length = sourceStream.Read(buffer, 0, (int)Math.Min(buffer.Length, lengthToRead));
                                httpResponse.OutputStream.Write(buffer, 0, length);
                                lengthToRead = length > 0 ? lengthToRead - length : -1;

                                if (isPlugin == false)
                                {
                                    if (string.IsNullOrEmpty(strDownloadSizeCheck) || strDownloadSizeCheck != "0")
                                    {
                                        nDataSendSize += length;
                                        if (string.IsNullOrEmpty(strGuid) == false)
                                        {
                                            if (downloadStatusSave == "session")
                                            {
                                                httpApplication[strGuid] = getfileSize.ToString() + "|" + nDataSendSize.ToString();
                                            }
                                            else if (downloadStatusSave == "file")
                                            {
                                                DownloadStatusInfoReadWrite("W", strGuid, getfileSize.ToString() + "|" + nDataSendSize.ToString(), tempPath);
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                lengthToRead = -1;
                            }

                        }
                    }
                    catch
                    {
                        // Any exception during the send loop records "C|" with the total size and
                        // stops the completion status from being written in finally.
                        isDownloadError = true;
                        if (isPlugin == false)
                        {
                            if (string.IsNullOrEmpty(strDownloadSizeCheck) || strDownloadSizeCheck != "0")
                            {
                                if (string.IsNullOrEmpty(strGuid) == false)
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        httpApplication[strGuid] = "C|" + getfileSize.ToString();
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("W", strGuid, "C|" + getfileSize.ToString(), tempPath);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // For a stream source, sourceStream and sFile are the same object, so the
                        // caller's stream is closed here.
                        if (sourceStream != null)
                        {
                            sourceStream.Close();
                        }
                        if (sFile != null)
                        {
                            sFile.Close();
                        }

                        httpResponse.Flush();
                        if (isPlugin == false)
                        {
                            if (string.IsNullOrEmpty(strDownloadSizeCheck) || strDownloadSizeCheck != "0")
                            {
                                // The "E|" status is written whenever no exception occurred,
                                // including when the client disconnected before all bytes were
                                // sent.
                                if (string.IsNullOrEmpty(strGuid) == false && isDownloadError == false)
                                {
                                    if (downloadStatusSave == "session")
                                    {
                                        httpApplication[strGuid] = "E|" + getfileSize.ToString();
                                    }
                                    else if (downloadStatusSave == "file")
                                    {
                                        DownloadStatusInfoReadWrite("W", strGuid, "E|" + getfileSize.ToString(), tempPath);
                                    }
                                }
                            }
                        }
                    }
                    
                    
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The HMAC key is the ASCII bytes of the first 11 characters of uploadServerVersion, and
        /// non-ASCII characters encode as '?'. The result is 64 lowercase hex characters for
        /// SHA-256's 32 bytes. It is called before SendDownloadFile's try block, so a short version
        /// string or an unreadable file propagates out of DownloadFile.
        /// </summary>
        private static string getIntegrityHashValue(string filePath, string uploadServerVersion)
        {
            var roanKey = uploadServerVersion.Substring(0, 11);
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteHashRoanKey = asciiEncoding.GetBytes(roanKey);

            string hashValue = string.Empty;
            using (var hmacSHA256 = new HMACSHA256(byteHashRoanKey))
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var byteHash = hmacSHA256.ComputeHash(stream);
                    foreach (byte b in byteHash)
                    {
                        hashValue += string.Format("{0:x2}", b);
                    }
                    stream.Close();
                }
            }

            return hashValue;
        }

        /// <summary>
        /// Status lives in the name of an empty .tmp file inside a per-guid folder, with '|'
        /// written as '^' because '|' is not allowed in Windows file names. Mode "R" reads the
        /// status, "W" writes it and "D" deletes the folder, and any other mode returns "". The
        /// folder is created before any mode runs, so "D" on a missing folder creates it and then
        /// deletes it.
        /// </summary>
        private static string DownloadStatusInfoReadWrite(string mode,string strGuid, string pStatus, string tempPath)
        {
            string directoryname = GetTempFileFolder(tempPath, strGuid) + m_PathChar;

            DirectoryInfo directoryInfo = new DirectoryInfo(directoryname);  
            FileInfo[] tmpfileInfo = directoryInfo.GetFiles("*.tmp");
            
            // With one file its name is returned. With two or more, only the first two GetFiles
            // entries are compared, and a "C" or "E" status wins, otherwise the larger sent count.
            // "1000^400" and "1000^800" give "1000|800". With no files the result is "".
            if (mode == "R")
            {
                if (tmpfileInfo.Length == 1)
                {
                    return tmpfileInfo[0].Name.Replace(".tmp", "").Replace("^", "|");
                }
                else if (tmpfileInfo.Length > 1)
                {
                    string fileData1 = tmpfileInfo[0].Name.Replace(".tmp", "");
                    string fileData2 = tmpfileInfo[1].Name.Replace(".tmp", "");

                    if (fileData1.Substring(0,1) == "C" || fileData1.Substring(0, 1) == "E")
                    {
                        return fileData1.Replace("^", "|");
                    }

                    if (fileData2.Substring(0, 1) == "C" || fileData2.Substring(0, 1) == "E")
                    {
                        return fileData2.Replace("^", "|");
                    }

                    long current1 = Convert.ToInt64(fileData1.Substring(fileData1.IndexOf("^") + 1));
                    long current2 = Convert.ToInt64(fileData2.Substring(fileData2.IndexOf("^") + 1));
                    if (current1 > current2)
                    {
                        return fileData1.Replace("^", "|");
                    }
                    else
                    {
                        return fileData2.Replace("^", "|");
                    }

                }
                else
                {
                    return "";
                }

            }
            else if (mode == "W")
            {
                // Before writing, two or more files are pruned by deleting the weaker of the first
                // two, using the same preference as reading. A new zero-length file named after
                // the status is then created. If that name already exists, FileMode.Create
                // truncates the existing file rather than adding another.
                if (tmpfileInfo.Length > 1)
                {
                    string fileData1 = tmpfileInfo[0].Name.Replace(".tmp", "");
                    string fileData2 = tmpfileInfo[1].Name.Replace(".tmp", "");

                    if ((fileData1.Substring(0, 1) == "C") || (fileData1.Substring(0, 1) == "E"))
                    {
                        //fileData1 사용
                        tmpfileInfo[1].Delete();
                    }
                    else if ((fileData2.Substring(0, 1) == "C") || (fileData2.Substring(0, 1) == "E"))
                    {
                        //fileData2 사용
                        tmpfileInfo[0].Delete();
                    }
                    else
                    {
                        long current1 = Convert.ToInt64(fileData1.Substring(fileData1.IndexOf("^") + 1));
                        long current2 = Convert.ToInt64(fileData2.Substring(fileData2.IndexOf("^") + 1));
                        if (current1 > current2)
                        { 
                            tmpfileInfo[1].Delete();
                        }
                        else
                        {
                            tmpfileInfo[0].Delete();
                        }
                    }

                }


                FileStream pFile = new FileStream(directoryname + pStatus.Replace("|", "^") + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None);
                pFile.SetLength(0);
                pFile.Close();

                return "";
               
            }
            else if (mode == "D")
            {
                ForceDeleteDirectory(directoryname);

                return "";
            }

            return "";
            
        }

        /// <summary>
        /// The separator is appended before the check, so a name that resolves to the base itself,
        /// such as ".", fails the strict length test. A name that climbs out of the base also
        /// throws ArgumentException. The folder is created on success.
        /// </summary>
        private static string GetTempFileFolder(string tempPath, string directoryname)
        {
            string basePath = GetTempPath(tempPath);
            string tempFolder = basePath + m_PathChar + directoryname;
            if (IsPathInsideFolder(basePath, tempFolder + m_PathChar) == false)
            {
                throw new ArgumentException("Invalid directory name.", "directoryname");
            }
            CreateFolder(tempFolder);
            return tempFolder;
        }

        /// <summary>
        /// Appending the separator to the base keeps "C:\temp2\x" from counting as inside
        /// "C:\temp". The comparison ignores case, and a path equal to the base counts as outside.
        /// "C:\temp\g\..\..\x" resolves to "C:\x" and returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder + m_PathChar);
            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 폴더 생성.
        /// </summary>
        /// <param name="directorypath">생성할 폴더.</param>
        private static void CreateFolder(string directorypath)
        {
            // CreateDirectory also creates missing parent folders.
            if (!Directory.Exists(directorypath))
            {
                Directory.CreateDirectory(directorypath);
            }
        }

        /// <summary>
        /// Temp Folder Path 
        /// </summary>
        private static string GetTempPath(string tempPath)
        {
            // An empty tempPath falls back to a "temp" folder under the application path mapped
            // from the current request. That needs HttpContext.Current, which is null outside a
            // request.
            string path = tempPath;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(HttpContext.Current.Server.MapPath("./"), "temp");
            }

            CreateFolder(path);

            return path;
        }

        /// <summary>
        /// Attributes are reset on the folder and its direct entries so that read-only flags don't
        /// block Delete. Entries inside subfolders keep their attributes before the recursive
        /// delete.
        /// </summary>
        private static void ForceDeleteDirectory(string path)
        {
            var directory = new DirectoryInfo(path) { Attributes = FileAttributes.Normal };

            foreach (var info in directory.GetFileSystemInfos())
            {
                info.Attributes = FileAttributes.Normal;
            }
            directory.Delete(true);
        }
    }

    /// <summary>
    /// Carries header values from GetResponseHeader to SendDownloadFile. ContentLength and
    /// ContentRange are preformatted strings, and SendDownloadFile parses ContentLength back to a
    /// number and reads the start offset out of ContentRange.
    /// </summary>
    internal class HttpResponseHeader
    {
        public HttpResponseHeader()
        {
        }

        public string AcceptRanges { get; set; }

        public string Connection { get; set; }

        public string ContentDisposition { get; set; }

        public Encoding ContentEncoding { get; set; }

        public string ContentLength { get; set; }

        public string ContentRange { get; set; }

        public string ContentType { get; set; }

        public string Etag { get; set; }

        public string LastModified { get; set; }
    }
}
