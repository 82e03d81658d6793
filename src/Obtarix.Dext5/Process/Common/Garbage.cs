/*
 * Deletes aged temporary upload data below a resolved temp folder, but only after two guards pass:
 * the folder must not equal any configured blocked path, and the upload destination (physicalPath,
 * else virtualPath) must not lie inside it. An entry counts as aged when its creation time is more
 * than cleanDay days before now. Files ending in m_strHSTempSuffix are markers whose text is a
 * Base64 encoded path, and the file at that path is deleted as well. Run returns an empty string
 * when a guard refuses, and null on every other path.
 */
namespace Obtarix.Dext5.Process.Common
{
    using Obtarix.Dext5.Common;
    using System;
    using System.IO;
    using System.Web;

    /// <summary>
    /// 임시파일 청소
    /// </summary>
    public class Garbage : Base
    {
        /// <summary>
        /// Not Allow Garbage Clean Directory Path
        /// </summary>
        private string[] arrNotAllowGarbageCleanDirectoryPath;

        /// <summary>
        /// 청소 일자
        /// </summary>
        private int cleanDay = 2;

        /// <summary>
        /// 임시파일 폴더
        /// </summary>
        private string physicalPath = string.Empty;

        /// <summary>
        /// 임시파일 폴더MapPath
        /// </summary>
        private string virtualPath = string.Empty;


        /// <summary>
        /// Only stores the settings; nothing is resolved, checked or touched on disk until Run.
        /// </summary>
        public Garbage(HttpContext context, string pTempPath, int pCleanDay, string pPhysicalPath, string pVirtualPath, bool bServerErrorMessageFlag, string strResponseStringMode, string[] pNotAllowGarbageCleanDirectoryPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            cleanDay = pCleanDay;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
            arrNotAllowGarbageCleanDirectoryPath = pNotAllowGarbageCleanDirectoryPath;
        }

        /// <summary>
        /// 실행
        /// </summary>
        public override object Run(
                            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent
                          , UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx
                          , UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent
                          , UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx
                          , UploadHandlerDelegate pCompleteEvent
                          , UploadHandlerDelegateEx pCompleteEventEx
                          , OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx
                          , OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx
			              , ref Dext5CustomError pCustomError)
        {
            // One unreadable or locked entry ends the whole pass early; the exception is logged,
            // and the caller still gets null.
            try
            {
                // The resolved folder is written back into tempPath, so both guards, the deletions
                // and every log message below use the resolved value.
                tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

                if (arrNotAllowGarbageCleanDirectoryPath != null)
                {
                    int garbageCleanDirectorPathLength = arrNotAllowGarbageCleanDirectoryPath.Length;  
                    bool bNotAllowInclude = false;

                    for (int i = 0; i < garbageCleanDirectorPathLength; i++)
                    {
                        // FullName turns a relative temp path into an absolute one, but blocked
                        // entries are only lowercased, so the match is an exact case-insensitive
                        // string comparison; a tempPath of C:\Temp is not matched by an entry
                        // written C:\Temp\.
                        if (new FileInfo(tempPath).FullName.ToLower() == arrNotAllowGarbageCleanDirectoryPath[i].ToLower())
                        {
                            bNotAllowInclude = true;
                            break;
                        }
                    }

                    if (bNotAllowInclude)
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel,  "ERROR", "Not allowed gabage clean directory path - TempPath : " + tempPath, _str_DebugFilePath);
                        // This refusal returns an empty string, unlike the other exits, which
                        // return null.
                        return "";
                    }
                }

                string strNewPreFileLocation = string.Empty;

                // physicalPath wins when both are set. When both are empty the location stays
                // empty, and the prefix test below never matches, because a non-empty string is
                // not found in an empty one.
                if (!string.IsNullOrEmpty(physicalPath))
                {
                    strNewPreFileLocation = new FileInfo(physicalPath).FullName;

                }
                else if (!string.IsNullOrEmpty(virtualPath))
                {
                    strNewPreFileLocation = hContext.Request.MapPath(virtualPath);
                }

                // A case-insensitive prefix test: with temp C:\Up\Temp, the location
                // C:\Up\Temp\Files starts at index 0 and is refused, and so is C:\Up\Temp2, since
                // it begins with the same text.
                if (strNewPreFileLocation.ToLower().IndexOf(new FileInfo(tempPath).FullName.ToLower()) == 0)
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Not allowed gabage clean directory path - Newprefilelocation : " + strNewPreFileLocation + ", TempPath : " + tempPath, _str_DebugFilePath);
                    return "";
                }

                if (Directory.Exists(tempPath))
                {
                    // This runs before the folder sweep and searches all subfolders, so targets
                    // named by markers inside subfolders are deleted before those markers go; only
                    // the targets are deleted here. Age comes from the marker's creation time:
                    // with cleanDay 2, a marker created three days ago qualifies, and one created
                    // yesterday does not.
                    foreach (string FileName in Directory.GetFiles(tempPath, ("*" + m_strHSTempSuffix), SearchOption.AllDirectories))
                    {

                        FileInfo FileInfo = new FileInfo(FileName);
                        if (FileInfo.CreationTime < DateTime.Now.AddDays(cleanDay * -1))
                        {
                            string strTargetPath = Dext5Utils.Base64Decoding(File.ReadAllText(FileName));
                            if (File.Exists(strTargetPath))
                            {
                                File.Delete(strTargetPath);
                            }
                        }
                    }
                    // Only direct subfolders are tested, each by its own creation time, and an
                    // aged one is deleted with all its contents, whatever their age.
                    foreach (string Foldername in Directory.GetDirectories(tempPath))
                    {

                        DirectoryInfo FolderInfo = new DirectoryInfo(Foldername);
                        if (FolderInfo.CreationTime < DateTime.Now.AddDays(cleanDay * -1))
                        {
                            FolderInfo.Delete(true);
                        }

                    }


                    // Top-level files only: a plain file is deleted outright, while a marker has
                    // its target deleted first and then the marker itself.
                    foreach (string FileName in Directory.GetFiles(tempPath))
                    {


                        FileInfo FileInfo = new FileInfo(FileName);
                        if (FileInfo.CreationTime < DateTime.Now.AddDays(cleanDay * -1))
                        {
                            if (FileInfo.Name.IndexOf(m_strHSTempSuffix) == -1)
                            {
                                FileInfo.Delete();
                            }
                            else
                            {
                                string strTargetPath = Dext5Utils.Base64Decoding(File.ReadAllText(FileName));
                                if (File.Exists(strTargetPath))
                                {
                                    File.Delete(strTargetPath);
                                }
                                FileInfo.Delete();
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Garbage clean error - TempPath : " + tempPath + ", " + ex.ToString(), _str_DebugFilePath);
            }

            return null;

        }
    }
}
