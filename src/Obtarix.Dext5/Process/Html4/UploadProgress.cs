/*
 * Finishes an HTML4 upload after UploadModule has streamed the body to a temp file. It looks up
 * the status stored under the g key and checks the caller, the path, the extension, blocked words
 * in the file name, the allowed directories and a per-file size limit. It then moves the temp file
 * to its final location. Outcomes are written into the status object's Message, since Run returns
 * null whenever it returns; UploadStatus later sends that message to the polling client. Naming
 * rules the module stored on the status feed GetFileLocationInfo, and user events may adjust the
 * reported values.
 */
using System;
using System.IO;
using System.Web;

using Obtarix.Dext5.Security;

using Obtarix.Dext5.Process.Html4.Entity;

namespace Obtarix.Dext5.Process.Html4
{
    public class UploadProgress : Base
    {
        public UploadProgress(HttpContext context
            , string pTempPath
            , string pPhysicalPath
            , string pVirtualPath
            , string pFileWhiteList
            , string pFileBlackList
            , string[] pFileBlackWordList
            , string pAllowExtensionSpecialSymbol
            , bool bServerErrorMessageFlag
            , string[] pAllowUploadDirectoryPath
            , string strResponseStringMode
            )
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
        /// Words that may not appear in the final file name; only the name part is checked, not
        /// folders.
        /// </summary>
        private string[] fileBlackWordList;
        /// <summary>
        /// When non-null, the final path must pass AllowDirectoryPathCheck against these
        /// directories.
        /// </summary>
        private string[] allowUploadDirectoryPath;
        private string physicalPath = string.Empty;
        private string virtualPath = string.Empty;
        private string fileWhiteList = string.Empty;
        private string fileBlackList = string.Empty;
        /// <summary>
        /// Comma-separated extra characters allowed in extensions, inserted as-is into a regex
        /// character class.
        /// </summary>
        string allowExtensionSpecialSymbol = string.Empty;

        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent
            , UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx
            , UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent
            , UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx
            , UploadHandlerDelegate pCompleteEvent
            , UploadHandlerDelegateEx pCompleteEventEx
            , OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx
            , OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx
            , ref Obtarix.Dext5.Common.Dext5CustomError pCustomError
            )
        {
            string result = string.Empty;

            string physicalFile = string.Empty;
            string webPath = string.Empty;

            string fileName = string.Empty;
            string fileSize = string.Empty;

            string g = hContext.Request.QueryString["g"];
            // The status object written by UploadModule; null means no upload ran for this key,
            // and nothing is reported.
            Entity.UploadStatus statusInfo = (Entity.UploadStatus)hContext.Application[g];

            if (statusInfo == null)
            {
                return null;
            }

            // A cancelled or failed upload is left untouched so the poller still reports the
            // original message.
            if (statusInfo.Message == "cancel" || statusInfo.Message.IndexOf("error|") > -1)
            {
                return null;
            }

            if (!CheckCaller("html4"))
            {
                result = "error|013|" + (bServerErrorMessageFlag ? "Bad Request Type" : "");
                statusInfo.Message = result;
                return null;
            }

            tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

            // Returns "physical path|file name", or an empty or "error..." string, which is passed
            // straight through as the status message.
            result = GetFileLocationInfo(tempPath, physicalPath, virtualPath, false, true, statusInfo.FileName, g, statusInfo.FolderNameRule, statusInfo.FileNameRule, statusInfo.FileNameRuleEx, statusInfo.D5_prefix, statusInfo.D5_subfix);
            if (string.IsNullOrEmpty(result) || result.IndexOf("error") == 0)
            {
                statusInfo.Message = result;
                return null;
            }

            var strTempArray = result.Split('|');
            physicalFile = strTempArray[0];
            fileName = strTempArray[1];

            // Alternation that matches a semicolon, "%00" or "%zz"; when semicolons are allowed,
            // removing ";|" leaves "%00|%zz".
            string ssCheckChars = ";|%00|%zz";

            if (_b_useFilePathSemicolon == true)
                ssCheckChars = ssCheckChars.Replace(";|", "");

            System.Text.RegularExpressions.Regex checkFilePathLimit = new System.Text.RegularExpressions.Regex(ssCheckChars);
            if (CheckFilePath(checkFilePathLimit, physicalFile))
            {
                statusInfo.Message = "error|031|" + (bServerErrorMessageFlag ? "The file path contains a null byte attack string" : "");
                return null;
            }

            // Builds a class of characters not allowed in extensions; e.g.
            // allowExtensionSpecialSymbol "_,-" gives "[^0-9a-zA-Z_-]", where the trailing "-" is
            // literal.
            string checkFileNameExtensionPattern = "[^0-9a-zA-Z";
            if (!string.IsNullOrEmpty(allowExtensionSpecialSymbol))
            {
                string[] sAllowExtensionSpecialSymbol = allowExtensionSpecialSymbol.Split(',');
                for (int i = 0; i < sAllowExtensionSpecialSymbol.Length; i++)
                {
                    checkFileNameExtensionPattern += sAllowExtensionSpecialSymbol[i];
                }
            }
            checkFileNameExtensionPattern += "]";
            System.Text.RegularExpressions.Regex checkFileNameExtensionLimit = new System.Text.RegularExpressions.Regex(checkFileNameExtensionPattern);
            if (CheckFileExtensionEx(fileWhiteList, fileBlackList, checkFileNameExtensionLimit, physicalFile) == false)
            {
                statusInfo.Message = "error|012|" + (bServerErrorMessageFlag ? "Not allowed file extension" : "");
                return null;
            }

            string checkFileName = Path.GetFileName(physicalFile);
            if (!CheckBlackWord(fileBlackWordList, checkFileName))
            {
                statusInfo.Message = "error|018|" + (bServerErrorMessageFlag ? "There does not allow the string included in file name" : "");
                return null;
            }

            if (allowUploadDirectoryPath != null)
            {
                string strResult = AllowDirectoryPathCheck(allowUploadDirectoryPath, physicalFile, "1", bServerErrorMessageFlag, "U", false, strResponseStringMode);
                if (strResult != "")
                {
                    statusInfo.Message = "error|027|" + (bServerErrorMessageFlag ? "This is not an uploadable path." : "");
                    return null;
                }
            }

            // m is a per-file byte limit, with absent or "0" meaning no limit; it is compared with
            // the temp file's size before the move.
            var maxSize = hContext.Request.QueryString["m"];
            if (!string.IsNullOrEmpty(maxSize) && maxSize != "0")
            {
                long maxOneFileSize = Convert.ToInt64(maxSize);

                FileInfo tempFileSize = new FileInfo(Path.Combine(tempPath, statusInfo.TempFileName));
                if (maxOneFileSize < tempFileSize.Length)
                {
                    statusInfo.Message = "error|014|" + (bServerErrorMessageFlag ? "File is exceeded the max one file size" : "");
                    return null;
                }
            }
            // ***최종 파일을 저장
            File.Move(Path.Combine(tempPath, statusInfo.TempFileName), physicalFile);

            // ***web경로 구하기
            if (!string.IsNullOrEmpty(physicalPath))
            {
                // With a physical base path, the physical file path itself is reported as the web
                // path.
                webPath = physicalFile;
            }
            else if (!string.IsNullOrEmpty(virtualPath))
            {
                string orgVirtualPath = virtualPath;
                string mapPhysicalPath = System.Web.Hosting.HostingEnvironment.MapPath(orgVirtualPath);
                webPath = (orgVirtualPath.EndsWith("/") ? orgVirtualPath.Substring(0, orgVirtualPath.Length - 1) : orgVirtualPath) + physicalFile.Replace(mapPhysicalPath, "");
                webPath = webPath.Replace(m_PathChar, '/');
            }

            //파일사이즈 구하기
            FileInfo getfileSize = new FileInfo(physicalFile);
            // Measured after the move, from the final file.
            fileSize = getfileSize.Length.ToString();

            //사용자 이벤트
            if (pCompleteBeforeEvent != null)
            {
                try
                {
                    // The event may change physicalFile, webPath and fileName by reference, but
                    // the file has already moved, so only the reported values change; fileSize
                    // stays as measured.
                    pCompleteBeforeEvent(hContext, ref physicalFile, ref webPath, ref fileName, ref _str_ResponseCustomValue);
                }
                catch (Exception e)
                {
                    statusInfo.Message = "error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteBeforeEvent Exception : " + e.Message : "");
                    return null;
                }
            }

            if (pCustomError != null)
            {
                // A non-null custom error is reported in place of success, and the complete event
                // is not raised.
                statusInfo.Message = "error|" + pCustomError.ErrorCode + "|" + (bServerErrorMessageFlag ? pCustomError.ErrorMessage : "");
            }
            else
            {
                if (pCompleteEvent != null)
                {
                    try
                    {
                        pCompleteEvent(hContext, physicalFile, webPath, fileName);
                    }
                    catch (Exception e)
                    {
                        statusInfo.Message = "error|100|" + (bServerErrorMessageFlag ? "Dext5_UploadCompleteEvent Exception : " + e.Message : "");
                        return null;
                    }
                }

                // E.g. "success|/upload/sub/a.txt|a.txt|2048"; fields are joined with "|".
                statusInfo.Message = "success|" + webPath + "|" + fileName + "|" + fileSize;
            }

            return null;
        }
    }
}
