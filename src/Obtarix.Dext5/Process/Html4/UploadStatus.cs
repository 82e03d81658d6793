/*
 * Answers the client's progress poll: it writes the status message stored under the g key,
 * formatted by Base.GetResponseString. It removes the entry once the message shows an error or
 * success, so a final result is reported only once.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Obtarix.Dext5.Process.Html4
{
    public class UploadStatus : Base
    {
        public UploadStatus(HttpContext context, bool bServerErrorMessageFlag, string strResponseStringMode)
            : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
        }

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
            // The HttpRequest indexer also searches form, cookie and server variables, not only
            // the query string.
            string strKey = hContext.Request["g"];

            if (!string.IsNullOrEmpty(strKey) && hContext.Application[strKey] != null)
            {
                Entity.UploadStatus status = (Entity.UploadStatus)hContext.Application[strKey];
                string askStatus = Base.GetResponseString(status.Message, strResponseStringMode);

                hContext.Response.Clear();
                hContext.Response.Write(askStatus);

                // Progress, size and cancel messages stay in application state for further polls.
                if (status.Message.IndexOf("error") > -1 || status.Message.IndexOf("success") > -1)
                {
                    hContext.Application.Remove(strKey);
                }
            }

            return null;
        }
    }
}
