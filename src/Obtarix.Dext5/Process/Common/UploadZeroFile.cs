using System;
using System.Web;

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Handles a zero-byte file sent by the client ("uzr"): the same path, name rules, checks and
    /// events as its twin UploadEmptyFolder, but the file itself is created.
    /// </summary>
    public class UploadZeroFile : UploadEmptyFolder
    {
        public UploadZeroFile(HttpContext context, String pTempPath, String pPhysicalPath, String pVirtualPath,
           String pFileWhiteList, String pFileBlackList, String[] pFileBlackWordList, String pAllowExtensionSpecialSymbol,
           Boolean bServerErrorMessageFlag, String[] pAllowUploadDirectoryPath, string strResponseStringMode)
            : base(context, pTempPath, pPhysicalPath, pVirtualPath, pFileWhiteList, pFileBlackList, pFileBlackWordList, pAllowExtensionSpecialSymbol,
                   bServerErrorMessageFlag, pAllowUploadDirectoryPath, strResponseStringMode)
        {
            b_zeroFile = true;
        }
    }
}
