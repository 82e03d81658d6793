/*
 * Saves one photo sent by the DEXT5 Photo control and answers with its public URL. Run first
 * settles where the file goes: either back over an existing original whose URL the client names,
 * or under the configured folder, using sub-folders built from folderNameRule and a file name
 * built from fileNameRule and fileNameRuleEx. IsAllowedExtension and IsInsideFolder must accept
 * the name and path before anything is written. The image bytes, sent as base64 text or as a
 * posted blob, are re-encoded with System.Drawing in the format the extension names and written to
 * disk. The complete-before event and then the complete event run next, and the result message is
 * written last. Path errors answer error|001, save errors error|002 and event errors error|100.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using Obtarix.Dext5.Common;
using log4net;

using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;

using Ionic.Zip;
using CustomError = Obtarix.Dext5.Common.Dext5CustomError;

namespace Obtarix.Dext5.Process.Base64
{
    public class Upload : Obtarix.Dext5.Process.Base
    {
        /// <summary>
        /// Physical folder for new photos; when set, it takes the place of the folder mapped from
        /// virtualPath, although the URL is still built from virtualPath.
        /// </summary>
        string physicalPath = string.Empty;
        string virtualPath = string.Empty;
        /// <summary>
        /// Semicolon-, comma- or pipe-separated extension lists; both are read only by
        /// IsAllowedExtension.
        /// </summary>
        string fileWhiteList = string.Empty;
        string fileBlackList = string.Empty;
        /// <summary>
        /// tempPath is a base-class field; this class only stores it.
        /// </summary>
        public Upload(HttpContext context, string pTempPath, string pPhysicalPath, string pVirtualPath, string pFileWhiteList, string pFileBlackList, string strResponseStringMode) : base(context, true, strResponseStringMode)
        {
            tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            fileWhiteList = pFileWhiteList;
            fileBlackList = pFileBlackList;
        }

        /// <summary>
        /// Of the delegates passed in, only pCompleteBeforeEvent and pCompleteEvent are invoked
        /// here. Always returns null, and the outcome goes to the response.
        /// </summary>
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref CustomError pCustomError)
        {

            string tmpFilePath = string.Empty, serverDomain = string.Empty, saveFileName1 = string.Empty, saveFilePath = string.Empty, saveUrl = string.Empty, tmpFilePahtOrgName = string.Empty, targetDir = string.Empty, fileExtension = string.Empty, responseFileUrl, errorMessage = string.Empty;
            // Backslash on Windows; it joins the folder-rule segments and the physical path parts.
            char chPath;

            chPath = Path.DirectorySeparatorChar;

            // Parameter Setting
            string domain = hContext.Request["serverdomain"];
            string cd = hContext.Request["cd"];
            string fileName = hContext.Request["fileName"];
            string guid = hContext.Request["GUID"];
            string folderNameRule = hContext.Request["folderNameRule"];
            string fileNameRule = hContext.Request["fileNameRule"];
            string fileNameRuleEx = hContext.Request["fileNameRuleEx"];
            string imgdata = hContext.Request["imagedata"];

            string uOriginal = hContext.Request["uo"];
            string uOriginalUrl = hContext.Request["oUrl"];

            // The value is URL-decoded with UTF-8 here, so "photo%20one.jpg" becomes "photo
            // one.jpg".
            if (fileName != null)
            {
                fileName = HttpUtility.UrlDecode(fileName, Encoding.UTF8);
            }

            if (uOriginalUrl != null)
            {
                uOriginalUrl = HttpUtility.UrlDecode(uOriginalUrl, Encoding.UTF8);
            }

            // The exceptions thrown below for a bad path or extension are caught by the outer
            // handler and answered as error|001.
            try
            {
                // 기본 경로
                if (uOriginal != null && uOriginal.Equals("1"))
                {
                    // Splits the original's URL, for example "/app/photos/a.jpg?v=2" into base
                    // "/app/photos", name "a.jpg" and query "?v=2". The query is kept only for the
                    // returned URL.
                    int lastIndex = uOriginalUrl.LastIndexOf('/');
                    string baseVirtualPath = uOriginalUrl.Substring(0, lastIndex);
                    string uploadPath = uOriginalUrl.Substring(lastIndex + 1);

                    string query = "";
                    if (uploadPath.IndexOf('?') > -1)
                    {
                        query = uploadPath.Substring(uploadPath.IndexOf('?'));
                        uploadPath = uploadPath.Substring(0, uploadPath.IndexOf('?'));
                    }
                    
                    string baseFolder = hContext.Request.MapPath(baseVirtualPath);
                    saveFilePath = baseFolder + chPath + uploadPath;
                    // the original must lie inside the handler's own folder, not just inside the folder the client names
                    string photoFolder = !string.IsNullOrEmpty(physicalPath) ? physicalPath : (string.IsNullOrEmpty(virtualPath) ? "" : hContext.Request.MapPath(virtualPath.StartsWith("/") ? virtualPath : hContext.Request.ApplicationPath.TrimEnd('/') + "/" + virtualPath));
                    if (!IsInsideFolder(photoFolder, saveFilePath))
                    {
                        throw new Exception("Invalid file path");
                    }
                    // The URL always uses the request's own scheme and host here; the serverdomain
                    // parameter plays no part for originals.
                    serverDomain = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Host;

                    if (!hContext.Request.Url.Scheme.Equals("http") || hContext.Request.Url.Port != 80)
                    {
                        if (!hContext.Request.Url.Scheme.Equals("https") || hContext.Request.Url.Port != 443)
                        {
                            serverDomain += ":" + hContext.Request.Url.Port;
                        }
                    }

                    saveUrl = serverDomain + baseVirtualPath + "/" + uploadPath + query;

                    // In this branch the original is overwritten under its own name, with no
                    // renaming rule and no delete beforehand.
                    fileName = uploadPath;
                    fileExtension = Path.GetExtension(uploadPath);
                    if (!IsAllowedExtension(fileExtension))
                    {
                        throw new Exception("Invalid file extension");
                    }
                }
                else
                {
                    string appPath = hContext.Request.ApplicationPath;
                    appPath = appPath.TrimEnd('/');
                    string userPath = string.Empty;

                    // Turns virtualPath into an application-rooted URL folder ending in '/'. With
                    // application path "/app", "upload" becomes "/app/upload/" and "/" becomes
                    // "/app/"; at the site root, "/" stays "/".
                    if (!string.IsNullOrEmpty(virtualPath))
                    {
                        tmpFilePath = virtualPath;

                        if (tmpFilePath.Equals("/"))
                        {
                            tmpFilePath = "";
                        }

                        if (!tmpFilePath.StartsWith("/") || tmpFilePath.Equals(""))
                        {
                            tmpFilePath = appPath + "/" + tmpFilePath;
                        }

                        if (!tmpFilePath.EndsWith("/"))
                        {
                            tmpFilePath += "/";
                        }

                        targetDir = hContext.Request.MapPath(tmpFilePath);
                    }

                    // physicalPath wins over the mapped folder, yet tmpFilePath from virtualPath
                    // still drives the URL, so the two settings must point at the same place.
                    if (!string.IsNullOrEmpty(physicalPath))
                    {
                        targetDir = physicalPath;
                    }                    

                    // A rule holding any of : * ? " < > | is ignored as a whole, and the photo
                    // then goes straight into targetDir. Segments such as ".." are not filtered
                    // here; the IsInsideFolder check further down rejects them.
                    if (!string.IsNullOrEmpty(folderNameRule) && userPath.IndexOf(chPath) < 0 && folderNameRule.IndexOf(':') < 0 && folderNameRule.IndexOf('*') < 0 && folderNameRule.IndexOf('?') < 0 && folderNameRule.IndexOf('"') < 0 && folderNameRule.IndexOf('<') < 0 && folderNameRule.IndexOf('>') < 0 && folderNameRule.IndexOf('|') < 0)
                    {
                        if (folderNameRule.IndexOf("/") > -1)
                        {
                            string tmpRule = string.Empty;
                            foreach (string folderRule in folderNameRule.Split('/'))
                            {
                                if (!string.IsNullOrEmpty(folderRule))
                                {
                                    string tmpFolderRule = folderRule.ToLower();
                                    // Date tokens are matched case-insensitively and replaced with
                                    // the current local time; "mm" is the month and "mi" the
                                    // minutes. "YYYY/mm/album" gives a four-digit year, a
                                    // two-digit month and "album", each followed by the separator.
                                    if (tmpFolderRule.Equals("yyyy") || tmpFolderRule.Equals("mm") || tmpFolderRule.Equals("dd") || tmpFolderRule.Equals("hh") || tmpFolderRule.Equals("mi") || tmpFolderRule.Equals("yyyymm") || tmpFolderRule.Equals("yyyymmdd") || tmpFolderRule.Equals("yyyymmddhh") || tmpFolderRule.Equals("yyyymmddhhmi"))
                                    {
                                        switch (tmpFolderRule)
                                        {
                                            case "yyyy":
                                                tmpRule += DateTime.Now.ToString("yyyy") + chPath;
                                                break;
                                            case "mm":
                                                tmpRule += DateTime.Now.ToString("MM") + chPath;
                                                break;
                                            case "dd":
                                                tmpRule += DateTime.Now.ToString("dd") + chPath;
                                                break;
                                            case "hh":
                                                tmpRule += DateTime.Now.ToString("HH") + chPath;
                                                break;
                                            case "mi":
                                                tmpRule += DateTime.Now.ToString("mm") + chPath;
                                                break;
                                            case "yyyymm":
                                                tmpRule += DateTime.Now.ToString("yyyyMM") + chPath;
                                                break;
                                            case "yyyymmdd":
                                                tmpRule += DateTime.Now.ToString("yyyyMMdd") + chPath;
                                                break;
                                            case "yyyymmddhh":
                                                tmpRule += DateTime.Now.ToString("yyyyMMddHH") + chPath;
                                                break;
                                            case "yyyymmddhhmi":
                                                tmpRule += DateTime.Now.ToString("yyyyMMddHHmm") + chPath;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // Any other segment is kept with its original case. Empty
                                        // segments from "//" or a leading '/' are skipped.
                                        tmpRule += folderRule + chPath;
                                    }
                                }
                            }
                            userPath = tmpRule;
                        }
                        else
                        {
                            // A rule without '/' is one folder name: "album" becomes "album" plus
                            // the separator.
                            userPath = folderNameRule + chPath;
                        }
                    }

                    if (!string.IsNullOrEmpty(virtualPath))
                    {
                        // The URL path gets the same sub-folders with '/' in place of the
                        // separator.
                        tmpFilePath = tmpFilePath + userPath.Replace(chPath, '/');
                    }
                    // baseDir keeps the configured folder before the rule's sub-folders are added,
                    // so containment is judged against it and not against a client-chosen folder.
                    string baseDir = targetDir;
                    targetDir = targetDir + userPath;

                    serverDomain = domain;
                    if (serverDomain.Equals(""))
                    {
                        serverDomain = hContext.Request.Url.Scheme + "://" + hContext.Request.Url.Host;
                        // The same port rule as for originals: the port is dropped only for
                        // http:80 and https:443.
                        if ((!hContext.Request.Url.Scheme.Equals("http") || hContext.Request.Url.Port != 80) && (!hContext.Request.Url.Scheme.Equals("https") || hContext.Request.Url.Port != 443))
                        {
                            serverDomain += ":" + hContext.Request.Url.Port;
                        }
                    }
                    else if (serverDomain.Equals("/"))
                    {
                        serverDomain = "";
                    }

                    // When CheckCaller reports html5 and the browser is on macOS, the name is
                    // composed to Unicode form C, so decomposed characters in the name become
                    // single characters before the name is used.
                    if (CheckCaller("html5"))
                    {
                        string userAgent = hContext.Request.UserAgent;
                        if (userAgent != null)
                        {
                            if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                            {
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    fileName = fileName.Normalize(NormalizationForm.FormC);
                                }
                            }
                        }
                    }

                    tmpFilePahtOrgName = Path.GetFileNameWithoutExtension(fileName); // 확장자 제외한 원본 파일명
                    // With the "GUID" rule, the client's GUID parameter replaces the base name;
                    // the extension still comes from fileName.
                    if (fileNameRule.Equals("GUID"))
                    {
                        tmpFilePahtOrgName = guid;
                    }
                    fileExtension = Path.GetExtension(fileName); // 파일 확장자명

                    if (!IsAllowedExtension(fileExtension))
                    {
                        throw new Exception("Invalid file extension");
                    }

                    // Checked before CreateFolder, so no folder is created for a rejected path.
                    if (!IsInsideFolder(baseDir, targetDir + tmpFilePahtOrgName + fileExtension))
                    {
                        throw new Exception("Invalid file path");
                    }

                    // 폴더 없을시 생성 요청
                    if (!Directory.Exists(targetDir))
                    {
                        CreateFolder(targetDir);
                    }

                    saveFilePath = targetDir + tmpFilePahtOrgName + fileExtension;

                    // An existing file is kept and a new name is searched only when fileNameRuleEx
                    // is given; otherwise the old file is deleted and replaced.
                    if (System.IO.File.Exists(saveFilePath))
                    {
                        if (!string.IsNullOrEmpty(fileNameRuleEx))
                        {
                            string ruleEx = fileNameRuleEx;
                            // Rule "i" numbers in parentheses: with photo.jpg taken, the
                            // candidates are "photo (1).jpg", "photo (2).jpg" and so on, until a
                            // free one is found. The loop runs at least once, because the first
                            // name is known to exist.
                            if (ruleEx.Equals("i"))
                            {
                                saveFileName1 = targetDir + tmpFilePahtOrgName + fileExtension;
                                int i = 0;
                                while (System.IO.File.Exists(saveFileName1))
                                {
                                    i++;
                                    ruleEx = " (" + i + ")";
                                    saveFileName1 = targetDir + tmpFilePahtOrgName + ruleEx + fileExtension;
                                }
                            } 
                            else if (ruleEx.IndexOf("i") > -1)
                            {
                                saveFileName1 = targetDir + tmpFilePahtOrgName + fileExtension;
                                int i = 0;
                                string tmpRuleEx = string.Empty;
                                while (System.IO.File.Exists(saveFileName1))
                                {
                                    i++;
                                    tmpRuleEx = ruleEx.Replace("i", i.ToString());
                                    saveFileName1 = targetDir + tmpFilePahtOrgName + tmpRuleEx + fileExtension;
                                }
                                ruleEx = tmpRuleEx;
                            }
                            else
                            {
                                // A rule without "i" is repeated until a free name appears: for
                                // "_", the candidates are "photo_.jpg", then "photo__.jpg".
                                saveFileName1 = targetDir + tmpFilePahtOrgName + ruleEx + fileExtension;
                                while (System.IO.File.Exists(saveFileName1))
                                {
                                    ruleEx += fileNameRuleEx;
                                    saveFileName1 = targetDir + tmpFilePahtOrgName + ruleEx + fileExtension;
                                }
                            }
                            // The chosen suffix is folded into the base name so the later URL and
                            // fileName carry it. The path is checked again because the client's
                            // suffix is part of it.
                            fileName = tmpFilePahtOrgName + ruleEx + fileExtension;
                            saveFilePath = targetDir + fileName;
                            tmpFilePahtOrgName += ruleEx; // 파일명
                            if (!IsInsideFolder(baseDir, saveFilePath))
                            {
                                throw new Exception("Invalid file path");
                            }
                        }
                        else
                        {
                            System.IO.File.Delete(saveFilePath);
                        }
                    }

                    // Empty only when virtualPath is empty; the URL is then serverDomain, '/' and
                    // the file name.
                    if (tmpFilePath.Equals(""))
                    {
                        tmpFilePath = "/";
                    }

                    saveUrl = serverDomain + tmpFilePath + tmpFilePahtOrgName + fileExtension;
                    fileName = tmpFilePahtOrgName + fileExtension;
                }

                byte[] buffer = null;

                try
                {                                

                    // imagedata holds base64 text; without it, the bytes come from the multipart
                    // file "blobdata".
                    if (imgdata != null && imgdata.Length > 0)
                    {
                        buffer = Convert.FromBase64String(imgdata);
                    }
                    else
                    {
                        // The buffer is sized to the stream length and filled with one Read call.
                        Stream bufferinStream = hContext.Request.Files["blobdata"].InputStream;
                        buffer = new Byte[bufferinStream.Length];
                        bufferinStream.Read(buffer, 0, Convert.ToInt32(bufferinStream.Length));
                    }
                    
                    // With an empty body nothing is written, yet the events still run and the
                    // success response is still sent.
                    if (buffer.Length != 0)
                    {
                        MemoryStream ms = new MemoryStream(buffer);
                        MemoryStream outms = new MemoryStream();
                        try
                        {
                            // The format saved follows the file extension, not the incoming data:
                            // PNG data named ".jpg" is stored as JPEG, and an extension with no
                            // case here, such as ".webp", gets PNG bytes.
                            using (Image img = Image.FromStream(ms))
                            switch (fileExtension.ToLower())
                            {
                                case ".bmp":
                                case ".rle":
                                    img.Save(outms, System.Drawing.Imaging.ImageFormat.Bmp);
                                    break;
                                case ".jpg":
                                case ".jpeg":
                                    try
                                    {
                                        int width = img.Width;
                                        int height = img.Height;
                                        



                                        // A JPEG is redrawn onto a new bitmap of the same pixel
                                        // size before saving. The new bitmap starts without the
                                        // source's property items, so EXIF data is not carried
                                        // over. Drawing into the rectangle keeps the pixel size
                                        // whatever the source's resolution.
                                        using (Bitmap ModifiedPicture = new Bitmap(width, height))
                                        using (Graphics g = Graphics.FromImage(ModifiedPicture))
                                        {
                                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;



                                            Rectangle rect = new Rectangle(0, 0, width, height);
                                            g.DrawImage(img, rect);
                                            ModifiedPicture.Save(outms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                        }
                                    }

                                    catch
                                    {
                                        img.Save(outms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                    }

                                    break;
                                case ".gif":
                                    img.Save(outms, System.Drawing.Imaging.ImageFormat.Gif);
                                    break;
                                case ".ttif":
                                case ".tif":
                                    img.Save(outms, System.Drawing.Imaging.ImageFormat.Tiff);
                                    break;
                                default:
                                    img.Save(outms, System.Drawing.Imaging.ImageFormat.Png);
                                    break;
                            }
                            // Only a successful re-encode replaces buffer. If decoding or saving
                            // throws, the empty catch below leaves the received bytes, and these
                            // are written unchanged.
                            buffer = outms.ToArray();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ms.Close();
                            outms.Close();
                        }

                        // Written without the using blocks above, so the file exists before either
                        // event runs.
                        File.WriteAllBytes(saveFilePath, buffer);
                    }
   
                    responseFileUrl = saveUrl;

                    if (pCompleteBeforeEvent != null)
                    {
                        try
                        {
                            // The handler may change the path, URL, name and custom value by
                            // reference. The file is already saved by then, so the changes only
                            // reach the complete event and the response.
                            pCompleteBeforeEvent(hContext, ref saveFilePath, ref responseFileUrl, ref fileName, ref _str_ResponseCustomValue);
                        }
                        catch (Exception ex)
                        {
                            hContext.Response.Clear();
                            // The detail text is sent only when bServerErrorMessageFlag is set;
                            // the log always gets the full exception.
                            hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEvent Exception : " + ex.Message : ""), strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|" + "Dext5_UploadCompleteBeforeEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                            errorMessage = ex.Message;
                        }
                    }
                    // The complete event is skipped once the complete-before event has failed, so
                    // a client gets at most one error|100 answer.
                    if (pCompleteEvent != null && errorMessage == "")
                    {
                        try
                        {
                            pCompleteEvent(hContext, saveFilePath, responseFileUrl, fileName);
                        }
                        catch (Exception ex)
                        {
                            hContext.Response.Clear();
                            hContext.Response.Write(GetResponseString("error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEvent Exception : " + ex.Message : ""), strResponseStringMode));
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|100|" + "Dext5_UploadCompleteEvent Exception : " + ex.ToString(), _str_DebugFilePath);
                            errorMessage = ex.Message;
                        }
                    }
                    // The success message carries responseFileUrl, which the event may have
                    // changed; cd "1" is passed to GetResultMessage as true.
                    if (errorMessage == "")
                    {
                        hContext.Response.Clear();
                        hContext.Response.Write(GetResultMessage(responseFileUrl, cd != null && cd.Equals("1")));
                    }

                }
                catch (Exception e)
                {
                    hContext.Response.Clear();
                    hContext.Response.Write(GetResponseString("error|002|" + (bServerErrorMessageFlag ? "Error occured on the server side during save image" : ""), strResponseStringMode));
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|002|" + "Error occured on the server side during save file : " + e.ToString(), _str_DebugFilePath);
                    errorMessage = e.Message;
                }
            }
            catch (Exception e)
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResponseString("error|001|" + (bServerErrorMessageFlag ? "Complete error occured on the server side" : ""), strResponseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|" + "Complete error occured on the server side : " + e.ToString(), _str_DebugFilePath);
                errorMessage = e.Message;
            }

            // One summary log line per call: INFO on success, or ERROR with the message of
            // whichever stage failed.
            if (string.IsNullOrEmpty(errorMessage))
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DEXT5 Photo Image Upload", _str_DebugFilePath);
            }
            else
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "DEXT5 Photo Image Upload" + ", " + errorMessage, _str_DebugFilePath);
            }

            return null;
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the extension without dot, spaces or case, so ".JPG" matches "jpg" or ".jpg" in
        /// a list. A non-empty white list must contain the extension, and the black list then
        /// rejects any match. With both lists empty, every extension passes.
        /// </summary>
        private bool IsAllowedExtension(string extension)
        {
            string ext = (extension ?? string.Empty).Trim().TrimStart('.').ToLower();
            char[] separators = new char[] { ',', ';', '|' };

            if (!string.IsNullOrEmpty(fileWhiteList))
            {
                bool found = false;
                foreach (string item in fileWhiteList.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item.Trim().TrimStart('.').ToLower().Equals(ext))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(fileBlackList))
            {
                foreach (string item in fileBlackList.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item.Trim().TrimStart('.').ToLower().Equals(ext))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first installed GDI+ encoder whose MIME type equals mimeType exactly, such
        /// as "image/jpeg", or null when none matches.
        /// </summary>
        private ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
