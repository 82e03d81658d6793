/*
 * Answers polling and cancel requests for an upload whose status object is kept in application
 * state under the GUID given in the query string. When "s" is present, the stored status message
 * is written once and the entry removed. When "s" is empty and "c" is present, the status is only
 * flagged so its connection closes. Nothing is written when no entry exists, and Run always
 * returns null.
 */
namespace Obtarix.Dext5.Process.Html4
{
    using Ionic.Zip;
    using Obtarix.Dext5;
    using Obtarix.Dext5.Common;
    using Obtarix.Dext5.Process;
    using Obtarix.Dext5.Security;
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.Drawing.Imaging;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Hosting;
    using System.Web.Security;
	
    public class FileCheck:Base
    {
        public FileCheck(HttpContext context, bool bServerErrorMessageFlag, string strResponseStringMode)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
        }

        public override Object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx, UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx, UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx, OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            // The query keys are s (status check), c (cancel), g (GUID key into application state)
            // and cd (complete type).
            string filecheckYN = hContext.Request.QueryString["s"];
            string cancelYN = hContext.Request.QueryString["c"];
            string guid = hContext.Request.QueryString["g"];
            string completetype = hContext.Request.QueryString["cd"];
                        

            if (!string.IsNullOrEmpty(filecheckYN))
            {
                if (hContext.Application[guid] != null)
                {
                    String responseValue = GetResponseString(((Obtarix.Dext5.Process.Html4.Entity.UploadStatus)hContext.Application[guid]).Message, strResponseStringMode);

                    // Only a cd value of exactly "1" passes true; a missing or any other value
                    // passes false.
                    hContext.Response.Write(GetResultMessage(responseValue, (completetype != null && completetype.Equals("1")) ? true : false));
                    // Removing the entry after writing means a second poll for the same GUID finds
                    // nothing and writes an empty response.
                    hContext.Application.Remove(guid);
                }
            }
            else if (!string.IsNullOrEmpty(cancelYN))
            {
                // Cancel does not remove the entry; it sets CloseConnection on the shared status
                // object, which stays available to any later status poll.
                if (hContext.Application[guid] != null)
                {
                    ((Obtarix.Dext5.Process.Html4.Entity.UploadStatus)hContext.Application[guid]).CloseConnection = true;
                }
            }

            return null;
        }

    }
}
