/*
 * Answers a viewer's poll for open completion. For command "vdc" with a non-empty viewerGUID, it
 * looks up an UploadStatus stored in application state under that GUID. When it finds one, it
 * writes the status message and removes the entry, so each status is delivered once. When it finds
 * none, it writes an empty body, meaning the download is still in progress. Other commands write
 * nothing, and Run returns null in every case.
 */
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Common;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Process.Html4.Entity;
using System;
using System.Web;

namespace Obtarix.Dext5.Process.Common
{
    public class ViewerDownloadComplete : Base
    {
        private String _urlAddress = String.Empty;

        public ViewerDownloadComplete(HttpContext context, Boolean bServerErrorMessageFlag, string strResponseStringMode) : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {

        }

        public override object Run(UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent,
                                   UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
                                   UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
                                   UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
                                   UploadHandlerDelegate pCompleteEvent,
                                   UploadHandlerDelegateEx pCompleteEventEx,
                                   OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
                                   OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx, ref Dext5CustomError pCustomError)
        {
            String dext5CMD = _entity_dextParam.dext5CMD;
            if(!String.IsNullOrEmpty(dext5CMD) && dext5CMD == "vdc") { //OPEN CHECK
                String viewerGUID = _entity_dextParam.viewerGUID;
                if(!String.IsNullOrEmpty(viewerGUID)) {
                    // The Application indexer gives null for a missing key, and casting null
                    // succeeds, so a missing GUID takes the else branch.
                    UploadStatus us = (UploadStatus)hContext.Application[viewerGUID];
                    if(us != null) {
                        hContext.Response.Clear();
                        hContext.Response.Write(us.Message); //열기 완료된 경우는 무조건 OK가리턴(구조상 에러 상태값이 있을 수 없음)
                        // Removal after writing means a second poll with the same GUID gets the
                        // empty in-progress reply.
                        hContext.Application.Remove(viewerGUID);
                    } else {
                        hContext.Response.Clear();
                        hContext.Response.Write(""); //OK아닌것은 모두 다운로드중으로 판단하여 처리.
                    }

                    // Logged only when a GUID was supplied; a "vdc" request without one returns
                    // without writing or logging.
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - " + dext5CMD + " OpenCheck", _str_DebugFilePath);
                }
                return null;
            }
            return null;
        }
    }
}
