/*
 * Reports whether the requested zip exists in the temp folder. With a zipFileName it answers
 * "[OKDS]" followed by "E|" and the size, or by nothing while the file is absent; without a
 * zipFileName it answers error 009. Both answers go through GetResultMessage, which is told
 * whether the request named a cross domain.
 */
#region Using Namespace

using System.IO;
using System.Web;
using Obtarix.Dext5.Common;

#endregion

namespace Obtarix.Dext5.Process.Common
{
    /// <summary>
    /// Answers a poll for the zip that "mzf" (MakeZip) saves as tempPath\zipFileName.zip: "E|size" once it is there,
    /// "" while it is not.
    /// </summary>
    public class ZipStatus : Base
    {
        /// <summary>
        /// Configured physical and virtual paths, handed with tempPath to GetTempPath to work out
        /// the temp folder at run time.
        /// </summary>
        protected string physicalPath = string.Empty;
        protected string virtualPath = string.Empty;

        #region Constructors
        public ZipStatus(HttpContext context, string pTempPath, bool bServerErrorMessageFlag, string strResponseStringMode, string pPhysicalPath, string pVirtualPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            tempPath = pTempPath;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }
        #endregion

        #region Methods
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
                                UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                               UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                               UploadHandlerDelegate pCompleteEvent,
                               UploadHandlerDelegateEx pCompleteEventEx,
                               OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                               OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                               ref Dext5CustomError pCustomError)
        {
            string zipFileName = _entity_dextParam.zipFileName;
            if (!string.IsNullOrEmpty(zipFileName))
            {
                // tempPath is overwritten with the worked-out folder, so a second Run on the same
                // object starts from that result.
                tempPath = GetTempPath(tempPath, physicalPath, virtualPath);

                // MakeZip saves through DotNetZip, which writes a temporary file and renames it at the end,
                // so the zip's name exists only once the zip is complete.
                string returnData = string.Empty;
                // Example: with a path character of '\', temp folder C:\t and name "abc" give
                // C:\t\abc.zip, and a 1024-byte file answers "E|1024".
                string zipFilePath = tempPath + m_PathChar + zipFileName + ".zip";
                if (File.Exists(zipFilePath))
                {
                    returnData = "E|" + new FileInfo(zipFilePath).Length.ToString();
                }

                hContext.Response.Clear();
                // The crossDomain parameter only needs to be non-empty to switch GetResultMessage
                // to its cross-domain form.
                hContext.Response.Write(GetResultMessage("[OKDS]" + GetResponseString(returnData, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
            }
            else
            {
                hContext.Response.Clear();
                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
            }
            return null;
        }
        #endregion
    }
}
