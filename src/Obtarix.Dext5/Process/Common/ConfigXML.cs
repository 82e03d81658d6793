/*
 * Returns the text of a configuration file from a server folder to the HTTP client. The
 * constructor stores the folder, and Run takes the requested file name from _entity_dextParam,
 * strips path and wildcard characters from it, and reads that file from the folder. Errors and
 * success alike are written to hContext.Response with a prefix chosen by strResponseStringMode.
 * Each return in Run gives null, so the response body is the only result.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;

namespace Obtarix.Dext5.Process.Common
{
	public class ConfigXML : Base
	{
		/// <summary>
		/// Folder that requested config files are looked up in; if it is empty, Run rejects every
		/// request.
		/// </summary>
		private string _configPhysicalPath	= string.Empty;
        private string _configFIleName = string.Empty;

        public ConfigXML(HttpContext context, string configPhysicalPath, bool bServerErrorMessageFlag, string strResponseStringMode) : base(context, bServerErrorMessageFlag, strResponseStringMode)
        {
            this._configPhysicalPath = configPhysicalPath;
        }

        public override object Run(
            UploadHandlerBeforeInitializeDelegate pBeforeInitializeEvent, UploadHandlerBeforeInitializeDelegateEx pBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent, UploadHandlerBeforeCompleteDelegateEx pCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent, UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
            ref Obtarix.Dext5.Common.Dext5CustomError pCustomError
        )
        {
            var fileName = _entity_dextParam.configFileName;

            // Both the folder and the requested name must be non-empty, or error 009 is logged and
            // sent. Only modes "1" and "2" write a body, so any other mode leaves the cleared
            // response empty.
            if (string.IsNullOrEmpty(_configPhysicalPath) || string.IsNullOrEmpty(fileName))
            {
                Obtarix.Dext5.Common.LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server - configPhysicalPath : " + _configPhysicalPath, _str_DebugFilePath);

                hContext.Response.Clear();
                if (strResponseStringMode == "1")
                {
                    hContext.Response.Write("[FAIL-NE]" + Base.GetResponseString("error|009|" + (bServerErrorMessageFlag == true ? "Invalid parameter on server" : ""), strResponseStringMode));
                }
                else if (strResponseStringMode == "2")
                {
                    hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|009|" + (bServerErrorMessageFlag == true ? "Invalid parameter on server" : ""), strResponseStringMode));
                }
                return null;
            }

            // Regex alternation matching backslash, slash, colon, asterisk, question mark, double
            // quote, the angle brackets and pipe.
            var pattern = 
                "\\\\" + "|" + "/" + "|" + ":" + "|" +
                "\\*" + "|" + "\\?" + "|" + "\"" + "|" +
                "<" + "|" + ">" + "|" + "\\|";

            // Removing these keeps the name from reaching another directory or drive. For example,
            // "..\app.config" becomes "..app.config" and "C:\x" becomes "Cx", so Path.Combine
            // stays inside _configPhysicalPath.
            fileName = Regex.Replace(fileName, pattern, "");
            var configXmlFullPath = Path.Combine(_configPhysicalPath, fileName);

            // A missing file gets the same 009 reply as a missing parameter. The full path appears
            // only in the log.
            if (!File.Exists(configXmlFullPath))
            {
                Obtarix.Dext5.Common.LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|009|Invalid parameter on server - configXmlFullPath : " + configXmlFullPath, _str_DebugFilePath);

                hContext.Response.Clear();
                if (strResponseStringMode == "1")
                {
                    hContext.Response.Write("[FAIL-NE]" + Base.GetResponseString("error|009|" + (bServerErrorMessageFlag == true ? "Invalid parameter on server" : ""), strResponseStringMode));
                }
                else if (strResponseStringMode == "2")
                {
                    hContext.Response.Write("[FAIL]" + Base.GetResponseString("error|009|" + (bServerErrorMessageFlag == true ? "Invalid parameter on server" : ""), strResponseStringMode));
                }
                return null;
            }

            // The encoding given to ReadAllText comes from GetTextFileEncoding for this file.
            string result = File.ReadAllText(configXmlFullPath, GetTextFileEncoding(configXmlFullPath));

            if (strResponseStringMode == "1")
            {
                // Mode "1" encodes with response mode "3" rather than "1" and uses the [OK-NE2]
                // prefix. Mode "2" encodes with its own mode and uses [OK].
                result = Base.GetResponseString(result, "3");

                hContext.Response.Clear();
                hContext.Response.Write("[OK-NE2]" + result);
            }
            else if (strResponseStringMode == "2")
            {
                result = Base.GetResponseString(result, strResponseStringMode);

                hContext.Response.Clear();
                hContext.Response.Write("[OK]" + result);
            }

            return null;
        }
	}
}
