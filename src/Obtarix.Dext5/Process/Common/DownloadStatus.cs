/*
 * Answers a client's poll for the state of one download, keyed by the request's GUID parameter.
 * The constructor records where statuses are kept: the downloadStatusSave mode, plus the physical
 * and virtual paths used by file storage. Run reads the stored entry and deletes it once it begins
 * with C, E or F. It then writes the entry back behind an [OKDS] marker. A request with no GUID
 * gets a [FAIL] reply with error 009.
 */
#region Using Namespace

using System.Collections.Generic;
using System.Web;
using Obtarix.Dext5.Common;

#endregion

namespace Obtarix.Dext5.Process.Common
{
    public class DownloadStatus : Base
    {
        /// <summary>
        /// Selects the store. "session" reads application state, "file" goes through
        /// DownloadStatusInfoReadWrite, and any other value leaves the status empty but still
        /// answers [OKDS].
        /// </summary>
        protected string downloadStatusSave = string.Empty;
        protected string physicalPath = string.Empty;
        protected string virtualPath = string.Empty;

        #region Constructors
        public DownloadStatus(HttpContext context, string pTempPath, string pDownloadStatusSave, bool bServerErrorMessageFlag, string strResponseStringMode, string pPhysicalPath, string pVirtualPath)
            : base(context, bServerErrorMessageFlag, strResponseStringMode) // use an appropriate constructor for the base class
        {
            tempPath = pTempPath;
            downloadStatusSave = pDownloadStatusSave;
            physicalPath = pPhysicalPath;
            virtualPath = pVirtualPath;
        }
        #endregion

        #region Methods
        // it can be overridden in the subclasses
        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, // if necessary, plus more for specific downloader routines
                                UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                               UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                               UploadHandlerDelegate pCompleteEvent,
                               UploadHandlerDelegateEx pCompleteEventEx,
			       OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                               OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
                               ref Dext5CustomError pCustomError)
        {
            string GUID = _entity_dextParam.GUID;
            if (!string.IsNullOrEmpty(GUID))
            {
                string returnData = string.Empty;
                if (downloadStatusSave == "session")
                {
                    // hContext.Application is shared by every request of the application, not kept
                    // per user. A key that was never stored yields an empty status rather than a
                    // failure.
                    returnData = (string)hContext.Application[GUID];
                    if (returnData == null)
                    {
                        returnData = "";
                    }
                    else if (returnData != null && !string.IsNullOrEmpty(returnData) && (returnData.Substring(0, 1) == "C" || returnData.Substring(0, 1) == "E" || returnData.Substring(0, 1) == "F"))
                    {
                        // An entry whose first character is C, E or F is removed after this read.
                        // The next poll for the same GUID therefore gets an empty status.
                        hContext.Application.Remove(GUID);
                    }
                }
                else if (downloadStatusSave == "file")
                {
                    // Mode "R" reads the stored status and "D" below deletes it. Deletion follows
                    // the same first-character rule as the application-state branch.
                    returnData = DownloadStatusInfoReadWrite("R", GUID, "", physicalPath, virtualPath);
                    if (returnData == null)
                    {
                        returnData = "";
                    }
                    else if (returnData != null && !string.IsNullOrEmpty(returnData))
                    {
                        if (returnData.Substring(0, 1) == "C" || returnData.Substring(0, 1) == "E" || returnData.Substring(0, 1) == "F")
                        {
                            DownloadStatusInfoReadWrite("D", GUID, "", physicalPath, virtualPath);
                        }
                    }
                }

                hContext.Response.Clear();
                // The status is sent even when empty, as "[OKDS]" followed by the encoded empty
                // string. The cross-domain flag is true whenever the crossDomain parameter is
                // non-empty.
                hContext.Response.Write(GetResultMessage("[OKDS]" + GetResponseString(returnData, strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
            }
            else
            {
                hContext.Response.Clear();
                // The message text goes out only when bServerErrorMessageFlag is set; otherwise
                // the client sees "error|009|" alone.
                hContext.Response.Write(GetResultMessage("[FAIL]" + GetResponseString("error|009|" + (bServerErrorMessageFlag ? "Invalid parameter on server" : ""), strResponseStringMode), !string.IsNullOrEmpty(_entity_dextParam.crossDomain)));
            }
            // Always null; the answer travels only through the response.
            return null;
        }
        #endregion
    }
}
