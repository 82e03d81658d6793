using Ionic.Zip;
using log4net.Util;
using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using static Obtarix.Dext5.Common.Dext5Impersonator;

namespace Obtarix.Dext5.Process
{
    public abstract class Base
    {
        public static string sUploadServerString = "YOUR_UPLOAD_SERVER_STRING";
        public static int iCipherKeySize128 = 16;
        public static int iCipherKeySize256 = 32;
        public static int iCipherBlockSize = 16;
        public static string charSetBody = "AHIJDBCEFLMNUVGKRSTOWXPQYZ";

        /// <summary>
        /// Opening half of the HTML page that GetResultMessage wraps around a cross-domain reply.
        /// Its script answers each message event by posting document.body.innerHTML back to the
        /// sending window at the sender's origin, so a page on another origin can read the reply
        /// text in the body. strPostMessageText2 closes the body and page, and the reply is placed
        /// between the two as-is.
        /// </summary>
        public static string strPostMessageText1 = @"<html><head><script type=""text/javascript"">if (window.postMessage) {if (window.addEventListener) {window.addEventListener('message', function (e) {var sendUrl = e.origin;var data = document.body.innerHTML;e.source.postMessage(data, sendUrl);}, false);}else if (window.attachEvent) {window.attachEvent('onmessage', function (e) {var sendUrl = e.origin;var data = document.body.innerHTML;e.source.postMessage(data, sendUrl);});}}</script></head><body>";
        public static string strPostMessageText2 = @"</body></html>";

        protected string _EditorServerVersion = "3.5." + 1057868 + ".1425.02";
        /// <summary>
        /// The first 11 characters of this string are the key material for the HMAC in
        /// getIntegrityHashValue and getIntegrityHashValueToUrl, and for the AES key and IV in
        /// decryptFile and DownloadOutsideUrlFile. Changing it changes every hash and ciphertext
        /// these methods produce or accept.
        /// </summary>
        protected string _UploadServerVersion = "2.7." + 1548512 + ".1555.05";
        protected string _PhotoServerVersion = "2.0." + 1125082 + ".0933.02";

        public static string strGarbageCleanDate;
        /// <summary>
        /// Byte length of the AES key buffer built from the version string. It is also the block
        /// size in the padding arithmetic of DownloadOutsideUrlFile: 16 bytes, matching the 128-bit
        /// KeySize and BlockSize set there.
        /// </summary>
        protected int _cipherRoanKeySize = 16;
        /// <summary>
        /// Separator used to build every local path in this class. The folder-mode response names
        /// in GetFileLocationInfo and InitializeEventFileExec use a literal backslash instead.
        /// </summary>
        protected char m_PathChar = Path.DirectorySeparatorChar;

        /// <summary>
        /// The request this instance serves; nearly every helper reads headers from it or writes to
        /// its Response, so an instance is tied to a single request.
        /// </summary>
        protected HttpContext hContext;
        /// <summary>
        /// LoggerEvent and the four fields below are handed unchanged to each LogUtil.DextDebugEx
        /// call; SetDebugMode replaces all five at once.
        /// </summary>
        protected LoggerDelegate LoggerEvent;
        protected string _str_logType = "C";
        protected string _str_logLevel = "DEBUG";
        protected string _str_DebugFilePath = string.Empty;
        protected bool _b_IsDebug = false;
        /// <summary>
        /// When true, CheckFileExtensionEx deletes whatever pCheckFileExtensionRegex matches in the
        /// extension before comparing it with the white or black list.
        /// </summary>
        protected bool _b_removeExtSpecialSymbol = true;

        /// <summary>
        /// SetNetworkCredentials lowercases this value. CreateFolder creates folders only for
        /// "impersonate" (plain Directory calls) or "netuse" (a retry after a net use on failure);
        /// with any other value it creates nothing.
        /// </summary>
        protected string _str_Credentials_Method = "impersonate";
        protected string _str_Credentials_UserID = string.Empty;
        protected string _str_Credentials_UserPassword = string.Empty;
        protected string _str_Credentials_Domain = string.Empty;

        protected string _str_ResponseCustomValue = "";
        protected string _str_ResponseGroupId = "";

        /// <summary>
        /// Request parameters set by SetDextParam. GetFileLocationInfo, CheckFileExtensionEx and
        /// DownloadOutsideUrlFile read it on every call, and CheckBlackWord and
        /// InitializeEventFileExec on some paths, so it must be set before those run.
        /// </summary>
        protected Dext5.Process.Entity.ParamEntity _entity_dextParam;

        /// <summary>
        /// Chooses the branch of DownloadOutsideUrlFile. True streams the remote file into this
        /// response and returns an empty string; false saves it under tempPath and returns that
        /// file's path.
        /// </summary>
        protected bool _b_externalWebFileDirectDownload = false;

        protected bool _b_useExternalDownload = true;
        protected string[] _arr_allowExternalDownloadUrl;

        protected bool _b_html5SliceAppend = false;

        /// <summary>
        /// Defaults to AsNecessary; SetEnableZip64 maps unrecognised strings to Default, not back
        /// to this value.
        /// </summary>
        protected Zip64Option _enableZip64 = Zip64Option.AsNecessary;

        /// <summary>
        /// Root for GUID folders, encrypted download copies and downloaded temp files. GetTempPath
        /// treats an empty value as unset and derives a folder instead, but DownloadOutsideUrlFile
        /// and the encrypted-resume path join this field directly.
        /// </summary>
        protected string tempPath = string.Empty;

        /// <summary>
        /// Chunk size for the stream loops in decryptFile and DownloadOutsideUrlFile, including the
        /// loop that writes the encrypted copy.
        /// </summary>
        protected int iBufferSize = 8192;
        protected int iResumeCheckSize = 10485760;

        /// <summary>
        /// Suffixes of the per-GUID files written by FileLocationInfoReadWrite and
        /// ShareValueInfoReadWrite. Both end in .tmp, so the *.tmp listing in
        /// DownloadStatusInfoReadWrite also sees them when they sit in the same GUID folder.
        /// </summary>
        protected string m_strHSTempSuffix = ".raon.tmp";
        protected string m_strSVTempSuffix = ".sharevalue.raon.tmp";

        /// <summary>
        /// SetNetworkCredentials creates this for the "impersonate" method; any other method
        /// creates _uncAccessWithCredentials instead. ImpersonatorDispose disposes whichever exist.
        /// </summary>
        public Dext5Impersonator _impersonator;

        public Dext5UNCAccessWithCredentials _uncAccessWithCredentials;

        /// <summary>
        /// When false, error replies keep their code but drop the English text, so "error|006|Not
        /// found directory on server" goes out as "error|006|".
        /// </summary>
        protected bool bServerErrorMessageFlag = true;

        protected bool _b_useFilePathSemicolon = false;

        /// <summary>
        /// Selects how GetResponseString encodes reply text ("1" to "4"); any other value sends the
        /// text unchanged.
        /// </summary>
        protected string strResponseStringMode = "1";

        /// <summary>
        /// Stores only the context and the two reply settings; every other option keeps its field
        /// default until a Set* method changes it.
        /// </summary>
        public Base(HttpContext context, bool bServerErrorMessageFlag, string strResponseStringMode)
        {
            this.hContext = context;
            this.bServerErrorMessageFlag = bServerErrorMessageFlag;
            this.strResponseStringMode = strResponseStringMode;
        }

        public void SetHtml5SliceAppend(bool isSliceAppend)
        {
            this._b_html5SliceAppend = isSliceAppend;
        }
        public void SetDextParam(Dext5.Process.Entity.ParamEntity dextParam)
        {
            _entity_dextParam = dextParam;
        }
        public void SetDebugMode(LoggerDelegate pLoggerEvent, bool pIsDebug, string pLogType, string pLogLevel, string pDebugFilePath)
        {
            LoggerEvent = pLoggerEvent;
            _b_IsDebug = pIsDebug;
            _str_logType = pLogType;
            _str_logLevel = pLogLevel;
            _str_DebugFilePath = pDebugFilePath;
        }

        public void SetRemoveExtSpecialSymbol(bool isRemoveExtSpecialSymbol)
        {
            this._b_removeExtSpecialSymbol = isRemoveExtSpecialSymbol;
        }
        public void SetExternalWebFileDirectDownload(bool isExternalWebFileDirectDownload)
        {
            this._b_externalWebFileDirectDownload = isExternalWebFileDirectDownload;
        }
        public void SetUseExternalDownload(bool isUseExternalDownload)
        {
            this._b_useExternalDownload = isUseExternalDownload;
        }
        public void SetAllowExternalDownloadUrl(string[] pAllowExternalDownloadUrl)
        {
            this._arr_allowExternalDownloadUrl = pAllowExternalDownloadUrl;
        }
        public void SetUseFilePathSemicolon(bool pUseFilePathSemicolon)
        {
            this._b_useFilePathSemicolon = pUseFilePathSemicolon;
        }

        /// <summary>
        /// Maps a setting name to the Zip64Option for zip output, ignoring case: "AsNecessary" and
        /// "asnecessary" both give AsNecessary, while an unknown name such as "auto" gives Default.
        /// A null argument throws on ToLower.
        /// </summary>
        public void SetEnableZip64(string strEnableZip64)
        {
            string strTemp = strEnableZip64.ToLower();

            if (strTemp.Equals("default"))
                _enableZip64 = Zip64Option.Default;
            else if (strTemp.Equals("asnecessary"))
                _enableZip64 = Zip64Option.AsNecessary;
            else if (strTemp.Equals("never"))
                _enableZip64 = Zip64Option.Never;
            else if (strTemp.Equals("always"))
                _enableZip64 = Zip64Option.Always;
            else
                _enableZip64 = Zip64Option.Default;
        }

        /// <summary>
        /// Stores the credentials and creates the matching helper only when userID is non-empty.
        /// Otherwise the call changes nothing and the defaults stay: method "impersonate" and no
        /// credential objects.
        /// </summary>
        public void SetNetworkCredentials(string sMethod, string userID, string userPassword, string domain)
        {
            if (!string.IsNullOrEmpty(userID))
            {
                // Only the empty string is replaced by the machine name; a null domain stays null.
                if (domain == "")
                    domain = System.Environment.MachineName;

                // Lowercasing here makes the later comparisons in CreateFolder case-insensitive in
                // effect: "NetUse" behaves as "netuse".
                _str_Credentials_Method = sMethod.ToLower();
                _str_Credentials_UserID = userID;
                _str_Credentials_UserPassword = userPassword;
                _str_Credentials_Domain = domain;
                

                // "impersonate" gets an impersonator built from the stored account; every other
                // method gets the UNC helper. CreateFolder uses that helper only when the method
                // is exactly "netuse".
                if (_str_Credentials_Method == "impersonate")
                {
                    _impersonator = new Dext5Impersonator(_str_Credentials_UserID, _str_Credentials_Domain, _str_Credentials_UserPassword);
                }
                else
                {
                    _uncAccessWithCredentials = new Dext5UNCAccessWithCredentials();
                }
                
            }
        }

        /// <summary>
        /// Disposes both credential objects if present. The fields are not cleared, so a second
        /// call disposes the same objects again.
        /// </summary>
        public void ImpersonatorDispose()
        {
            if (_impersonator != null)
            {
                _impersonator.Dispose();
            }            

            if (_uncAccessWithCredentials != null)
            {
                _uncAccessWithCredentials.Dispose();
            }
        }

        /// <summary>
        /// Request entry point each concrete handler implements. The delegates are the hook
        /// callbacks handed in by the caller, and pCustomError is passed by ref so the
        /// implementation can hand an error object back.
        /// </summary>
        public abstract object Run(UploadHandlerBeforeInitializeDelegate UploadBeforeInitializeEvent,
            UploadHandlerBeforeInitializeDelegateEx UploadBeforeInitializeEventEx,
            UploadHandlerBeforeCompleteDelegate pCompleteBeforeEvent,
            UploadHandlerBeforeCompleteDelegateEx UploadCompleteBeforeEventEx,
            UploadHandlerDelegate pCompleteEvent,
            UploadHandlerDelegateEx pCompleteEventEx,
            OpenDownloadBeforeInitializeDelegateEx pOpenDownloadBeforeInitializeEventEx,
            OpenDownloadPathChangeDelegateEx pOpenDownloadPathChangeEventEx,
            ref Dext5CustomError pCustomError);


        /// <summary>
        /// Response.Clear discards anything still buffered, so the reply is this text alone unless
        /// output was already flushed. The prefix is written raw, only responseMessage goes through
        /// GetResponseString, and debugMessage is not written.
        /// </summary>
        protected void ClientResponse(string prefixMessage, string responseMessage, string debugMessage = "")
        {
            hContext.Response.Clear();
            hContext.Response.Write((prefixMessage + GetResponseString(responseMessage, strResponseStringMode)));
        }

        /// <summary>
        /// Loose check of the caller by request headers alone, per client mode. "html5" and "html4"
        /// in general need a referrer path (or the "hybird" marker) plus a user agent; "html4SWF"
        /// needs a user agent containing one of three tokens; "ieplugin" needs "dext5" in the user
        /// agent or no referrer at all. Any other mode returns false.
        /// </summary>
        protected bool CheckCaller(string mode)
        {
            bool isPassed = false;

            if (mode == "html5")
            {
                string sLocalPath = string.Empty;
                string sUserAgent = string.Empty;

                // UrlReferrer is null when the request has no Referer header, so reading LocalPath
                // throws and the catch handles the no-referrer case.
                try
                {
                    sLocalPath = hContext.Request.UrlReferrer.LocalPath;
                    sUserAgent = hContext.Request.UserAgent;
                }
                catch
                {
                    try
                    {
                        sUserAgent = hContext.Request.UserAgent;
                        // Without a referrer, a browser-like user agent sets the placeholder path
                        // "hybird" so the checks below can still pass. A null user agent throws
                        // inside this try and leaves the path empty.
                        if (sUserAgent.IndexOf("Mozilla") > -1 || sUserAgent.IndexOf("AppleWebKit") > -1)
                            sLocalPath = "hybird";
                    }
                    catch
                    {

                    }
                }

                if (!string.IsNullOrEmpty(sLocalPath))
                {
                    // A referrer path naming the chunk upload script passes even with an empty
                    // user agent; otherwise both a path and a user agent are required.
                    if (sLocalPath.ToLower().IndexOf("dext5upload.uploadchunk.min.js") > -1)
                    {
                        isPassed = true;
                    }
                    else if (!string.IsNullOrEmpty(sLocalPath) && !string.IsNullOrEmpty(sUserAgent))
                    {
                        isPassed = true;
                    }
                }
                
            }
            else if (mode == "html4")
            {
                string sLocalPath = string.Empty;
                string sUserAgent = string.Empty;
                try
                {
                    sLocalPath = hContext.Request.UrlReferrer.LocalPath;
                    sUserAgent = hContext.Request.UserAgent;
                }
                catch
                {
                    try
                    {
                        sUserAgent = hContext.Request.UserAgent;
                        if (sUserAgent.IndexOf("Mozilla") > -1 || sUserAgent.IndexOf("AppleWebKit") > -1)
                            sLocalPath = "hybird";
                    }
                    catch
                    {

                    }
                }


                // Same rule as html5, without the shortcut for the script name.
                if (!string.IsNullOrEmpty(sLocalPath) && !string.IsNullOrEmpty(sUserAgent))
                {
                    isPassed = true;
                }
            }
            else if (mode == "html4SWF")
            {
                string sUserAgent = string.Empty;

                try
                {
                    sUserAgent = hContext.Request.UserAgent;
                }
                catch
                {

                }

                // Any one of the three tokens is enough; the check is case-sensitive.
                if (!string.IsNullOrEmpty(sUserAgent) && (sUserAgent.IndexOf("Shockwave Flash") > -1 || sUserAgent.IndexOf("Mozilla") > -1 || sUserAgent.IndexOf("AppleWebKit") > -1 ))
                {
                    isPassed = true;
                }
            }
            else if (mode == "ieplugin")
            {
                // Unlike the other modes, this read is outside a try. A user agent containing
                // "dext5" in any letter case passes.
                string sUserAgent = hContext.Request.UserAgent;
                
                if (!string.IsNullOrEmpty(sUserAgent) && sUserAgent.ToLower().IndexOf("dext5") > -1)
                {
                    isPassed = true;
                }

                if (!isPassed)
                {
                    // In this mode a request with no Referer header also passes.
                    if (hContext.Request.UrlReferrer == null)
                    {
                        isPassed = true;
                    }
                }
            }

            return isPassed;
        }
        
        /// <summary>
        /// Returns false when the extension is refused or the file name is empty, and true
        /// otherwise, including when no list applies. The name comes from pFileName, or from the
        /// request parameters when that is null. The list comes from the arguments, or from
        /// _entity_dextParam.checkFileExtension when both arguments are empty.
        /// </summary>
        protected bool CheckFileExtensionEx(string fileWhiteList, string fileBlackList, Regex pCheckFileExtensionRegex, string pFileName = null)
        {
            string fileName = string.Empty;
            if (pFileName != null)
            {
                fileName = pFileName;
            }
            else
            {
                fileName = _entity_dextParam.fileName;
                // 한글 파일명 처리 방식 변경에 로직 추가
                if (CheckCaller("html5"))
                {
                    string userAgent = hContext.Request.UserAgent;
                    if (userAgent != null)
                    {
                        if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                        {
                            fileName = fileName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }
            }

            string[] wbArray = null;
            if (!string.IsNullOrEmpty(fileName))
            {
                // The whole name is lowercased here and the lists are lowercased below, so list
                // matching ignores case.
                fileName = fileName.ToLower();

                string fileExtension = Obtarix.Dext5.Common.Dext5Utils.GetFileExtension(fileName);

                if (_b_removeExtSpecialSymbol)
                {
                    // Symbols matched by the regex are removed from the extension before the
                    // comparison, so the list entries must be written without them.
                    fileExtension = pCheckFileExtensionRegex.Replace(fileExtension, "");
                }

                string parseChkFileExtension = _entity_dextParam.checkFileExtension;

                string parseChkMode = string.Empty;
                // An explicit white list wins over an explicit black list; the black list is used
                // only when no white list is given. Example: white "jpg,png" and black "exe"
                // together check against the white list alone.
                if (!string.IsNullOrEmpty(fileWhiteList) || !string.IsNullOrEmpty(fileBlackList))
                {
                    if (!string.IsNullOrEmpty(fileWhiteList))
                    {
                        parseChkMode = "1";
                    }
                    else if (!string.IsNullOrEmpty(fileBlackList))
                    {
                        parseChkMode = "0";
                    }
                }
                else if (!string.IsNullOrEmpty(parseChkFileExtension))
                {
                    // The fallback setting has the form mode|list, with mode "1" for a white list
                    // and "0" for a black list; for example "0|exe,bat" refuses exe and bat. A
                    // value without "|" makes the [1] index throw. A mode other than 0 or 1 leaves
                    // no check, so the file passes.
                    string[] parseChkFileExtensionArray = parseChkFileExtension.Split('|');
                    if (parseChkFileExtensionArray[0] == "0")
                    {
                        parseChkMode = "0";
                        fileBlackList = parseChkFileExtensionArray[1];
                    }
                    else if (parseChkFileExtensionArray[0] == "1")
                    {
                        parseChkMode = "1";
                        fileWhiteList = parseChkFileExtensionArray[1];
                    }
                }

                if (parseChkMode == "0")
                {
                    if (!string.IsNullOrEmpty(fileBlackList))
                    {
                        // Entries are split on commas with no trimming, so "jpg, png" yields "
                        // png", which no extension equals; a match needs exact string equality.
                        wbArray = fileBlackList.ToLower().Split(new char[] { ',' });
                        if (wbArray.Length > 0)
                        {
                            if (Array.IndexOf(wbArray, fileExtension) > -1)
                            {
                                return false;
                            }
                        }
                    }

                }
                else if (parseChkMode == "1")
                {
                    if (!string.IsNullOrEmpty(fileWhiteList))
                    {
                        wbArray = fileWhiteList.ToLower().Split(new char[] { ',' });
                        if (wbArray.Length > 0)
                        {
                            // In white-list mode an extension missing from the list is refused.
                            if (Array.IndexOf(wbArray, fileExtension) < 0)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            else
            {
                // A null or empty name is refused in every mode.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when any listed word occurs in the file name, and true for a null list.
        /// The search is a case-sensitive substring search, so "tmp" rejects "a.tmp" but not
        /// "A.TMP". An empty entry matches every name and so rejects all of them.
        /// </summary>
        protected bool CheckBlackWord(string[] fileBlackWordList, string pFileFullPath = null)
        {
            bool chkPassed = true;

            if (fileBlackWordList == null)
            {
                return true;
            }

            string strFileName = string.Empty;

            if (pFileFullPath != null)
            {
                if (pFileFullPath.LastIndexOf(m_PathChar) > -1)
                {
                    strFileName = pFileFullPath.Substring(pFileFullPath.LastIndexOf(m_PathChar));
                }
                else
                {
                    strFileName = pFileFullPath;
                }
            }
            else
            {
                strFileName = _entity_dextParam.fileName;

                //한글 파일명 처리 방식 변경에 로직 추가
                if (CheckCaller("html5"))
                {
                    // Same composed-form normalisation as in CheckFileExtensionEx, so both filters
                    // see the same spelling of the name.
                    string userAgent = hContext.Request.UserAgent;
                    if (userAgent != null)
                    {
                        if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                        {
                            strFileName = strFileName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }
            }


            foreach (string word in fileBlackWordList)
            {
                if (strFileName.IndexOf(word) > -1)
                {
                    chkPassed = false;
                    break;
                }
            }

            return chkPassed;
        }

        /// <summary>
        /// Picks the temp root by precedence and creates it: tempPath if set, else
        /// physicalPath\dext5temp, else the mapped virtualPath\dext5temp, else a "temp" folder
        /// under the current request's directory. Example: tempPath "" and pPhysicalPath "D:\files"
        /// give "D:\files\dext5temp".
        /// </summary>
        protected string GetTempPath(string tempPath, string pPhysicalPath, string pVirtualPath)
        {
            string sTempFolderPath = tempPath;
            if (string.IsNullOrEmpty(sTempFolderPath) && !string.IsNullOrEmpty(pPhysicalPath))
            {
                sTempFolderPath = Path.Combine(pPhysicalPath, "dext5temp");
            }
            if (string.IsNullOrEmpty(sTempFolderPath) && !string.IsNullOrEmpty(pVirtualPath))
            {
                // Uses HttpContext.Current rather than hContext; exceptions from MapPath propagate
                // to the caller.
                sTempFolderPath = Path.Combine(HttpContext.Current.Server.MapPath(pVirtualPath), "dext5temp");
            }
            if (string.IsNullOrEmpty(sTempFolderPath))
            {
                sTempFolderPath = Path.Combine(HttpContext.Current.Server.MapPath("./"), "temp");
            }

            CreateFolder(sTempFolderPath);

            return sTempFolderPath;
        }
        /// <summary>
        /// Returns the temp root joined with directoryname and creates that folder. The join is
        /// checked with IsPathUnderFolder, so a directoryname such as "..\x" that leaves the root
        /// throws ArgumentException. An empty name returns the root plus a trailing separator.
        /// </summary>
        protected string GetTempFileFolder(string tempPath, string directoryname, string pPhysicalPath, string pVirtualPath)
        {
            string sTempRootPath = GetTempPath(tempPath, pPhysicalPath, pVirtualPath);
            string sTempFolderPath = sTempRootPath + m_PathChar.ToString() + directoryname;
            if (!IsPathUnderFolder(sTempRootPath, sTempFolderPath))
            {
                throw new ArgumentException("Invalid temp folder name.");
            }

            CreateFolder(sTempFolderPath);

            return sTempFolderPath;
        }

        /// <summary>
        /// Creates the folder if it is missing, according to the credential method. Under
        /// "impersonate" this is a plain create. Under "netuse", a failed existence check or create
        /// first opens a connection with the stored account through NetUseWithCredentials, then
        /// retries once, and a second failure propagates.
        /// </summary>
        protected void CreateFolder(string directorypath)
        {
            if (_str_Credentials_Method == "impersonate")
            {
                if (!Directory.Exists(directorypath))
                {
                    Directory.CreateDirectory(directorypath);
                }
            }
            else if (_str_Credentials_Method == "netuse")
            {
                try
                {
                    if (!Directory.Exists(directorypath))
                    {
                        Directory.CreateDirectory(directorypath);
                    }
                }
                catch
                {
                    _uncAccessWithCredentials.NetUseWithCredentials(directorypath, _str_Credentials_UserID, _str_Credentials_Domain, _str_Credentials_UserPassword);
                    Directory.CreateDirectory(directorypath);
                }
            }
        }

        /// <summary>
        /// Works out where an uploaded file is stored and returns "fullPath|fileName", e.g.
        /// "D:\files\report.pdf|report.pdf"; in folder mode (pFileNameExec false) it returns the
        /// folder and the base name plus a backslash. On a bad physical or virtual path it returns
        /// an "error|00x|..." string, or writes the error and returns null when bErrorWrite is
        /// true. Callers must tell these cases apart before splitting on "|".
        /// </summary>
        protected string GetFileLocationInfo(string tempPath, string physicalPath, string virtualPath, bool bErrorWrite, bool pFileNameExec,
                                             string pFileName = null, string pGUID = null, string pFolderNameRule = null, string pFileNameRule = null,
                                             string pFIleNameRuleEx = null, string pD5Prefix = null, string pD5Subfix = null)
        {
            // Each naming value comes from the request parameters first, and from the matching
            // argument only when the parameter is empty, so an argument never overrides a
            // non-empty request value.
            string strActualFileName = _entity_dextParam.fileName;
            if(string.IsNullOrEmpty(strActualFileName))
            {
                strActualFileName = pFileName;
            }
            else
            {
                // 한글 파일명 처리 방식 변경에 로직 추가
                if (CheckCaller("html5"))
                {
                    string userAgent = hContext.Request.UserAgent;
                    if (userAgent != null)
                    {
                        if (userAgent.ToLower().IndexOf("mac os") > -1 || userAgent.ToLower().IndexOf("macos") > -1)
                        {
                            // Composed-form normalisation as in CheckFileExtensionEx; it applies
                            // only to the request's name, not to pFileName.
                            strActualFileName = strActualFileName.Normalize(NormalizationForm.FormC);
                        }
                    }
                }
            }

            string strGuid = _entity_dextParam.GUID;
            if(string.IsNullOrEmpty(strGuid))
            {
                strGuid = pGUID;
            }

            string strFolderNameRule = _entity_dextParam.folderNameRule;
            if(string.IsNullOrEmpty(strFolderNameRule))
            {
                strFolderNameRule = pFolderNameRule;
            }

            string strFileNameRule = _entity_dextParam.fileNameRule;
            if(string.IsNullOrEmpty(strFileNameRule))
            {
                strFileNameRule = pFileNameRule;
            }

            string strFileNameRuleEx = _entity_dextParam.fileNameRuleEx;
            if(string.IsNullOrEmpty(strFileNameRuleEx))
            {
                strFileNameRuleEx = pFIleNameRuleEx;
            }

            // folderPath has no argument fallback; an empty value adds no extra subfolder.
            string strFolderPath = _entity_dextParam.folderPath;
            if(string.IsNullOrEmpty(strFolderPath))
            {
                strFolderPath = null;
            }

            string strFilePrefix = _entity_dextParam.filePrefix;
            if(string.IsNullOrEmpty(strFilePrefix))
            {
                strFilePrefix = pD5Prefix;
            }

            string strFileSubfix = _entity_dextParam.fileSubfix;
            if(string.IsNullOrEmpty(strFileSubfix))
            {
                strFileSubfix = pD5Subfix;
            }
            
            string actualFilename = Path.GetFileNameWithoutExtension(strActualFileName);
            string strExt = Path.GetExtension(strActualFileName);

            // The starting folder is the temp root, created here as a side effect, with a trailing
            // separator. It stays the target when the folder rule is "d5temp" or when neither
            // physicalPath nor virtualPath is set.
            string fldpath = GetTempFileFolder(tempPath, "", physicalPath, virtualPath);

            if (!(!string.IsNullOrEmpty(strFolderNameRule) && strFolderNameRule.Equals("d5temp")))
            {
                if (!string.IsNullOrEmpty(physicalPath))
                {
                    // A URL given as physicalPath is logged and refused with error 006.
                    if (physicalPath.IndexOf("http://") == 0 || physicalPath.IndexOf("https://") == 0)
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - physicalPath : " + physicalPath, _str_DebugFilePath);
                        if (bErrorWrite)
                        {
                            hContext.Response.Write((GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode)));
                            return null;
                        }
                        else
                        {
                            return "error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : "");
                        }
                    }
                    else
                    {
                        // physicalPath is used as given: this method neither checks its
                        // containment nor creates it.
                        fldpath = physicalPath + m_PathChar.ToString();
                    }
                }
                else if (!string.IsNullOrEmpty(virtualPath))
                {
                    string vpath = string.Empty;
                    try
                    {
                        // When MapPath cannot resolve virtualPath, the method returns error 007,
                        // but writes error 006 to the response when bErrorWrite is true.
                        vpath = hContext.Request.MapPath(virtualPath);
                    }
                    catch (Exception)
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|006|Not found directory on server - virtualPath : " + virtualPath, _str_DebugFilePath);
                        if (bErrorWrite)
                        {
                            hContext.Response.Write((GetResponseString("error|006|" + (bServerErrorMessageFlag ? "Not found directory on server" : ""), strResponseStringMode)));
                            return null;
                        }
                        else
                        {
                            return "error|007|" + (bServerErrorMessageFlag ? "Not found virtual directory on server" : "");
                        }
                    }
                    fldpath = vpath + m_PathChar.ToString();
                }

                if (!string.IsNullOrEmpty(strFolderNameRule))
                {
                    string tempFldPath = string.Empty;
                    // tempFldPath is still empty here, so only the character tests on the rule
                    // count. A rule containing a colon, asterisk, question mark, double quote,
                    // angle bracket or pipe is ignored, and no subfolder is added.
                    if (tempFldPath.IndexOf(m_PathChar) < 0 && strFolderNameRule.IndexOf(':') < 0 && strFolderNameRule.IndexOf('*') < 0 && strFolderNameRule.IndexOf('?') < 0 && strFolderNameRule.IndexOf('"') < 0 && strFolderNameRule.IndexOf('<') < 0 && strFolderNameRule.IndexOf('>') < 0 && strFolderNameRule.IndexOf('|') < 0)
                    {
                        // A rule containing '/' is a list of segments. Empty segments from
                        // leading, trailing or doubled slashes are dropped, and each remaining
                        // segment becomes one folder level.
                        if (strFolderNameRule.IndexOf("/") > -1)
                        {
                            string strTemp = string.Empty;
                            string[] folderNameRuleList = strFolderNameRule.Split(new char[] { '/' });
                            foreach(var folderNameRuleItem in folderNameRuleList)
                            {
                                if (!string.IsNullOrEmpty(folderNameRuleItem))
                                {
                                    string strFolderNameRuleTemp = folderNameRuleItem.ToLower();
                                    // Date tokens are recognised per whole segment, ignoring case,
                                    // and filled from the server's local clock. "mm" is the month
                                    // and "mi" the minute, and "hh" uses the 24-hour clock.
                                    // Example: "docs/yyyymm/dd" gives "docs\", then six digits of
                                    // year and month, then two digits of day.
                                    if (strFolderNameRuleTemp.Equals("yyyy") || strFolderNameRuleTemp.Equals("mm") || strFolderNameRuleTemp.Equals("dd") || strFolderNameRuleTemp.Equals("hh") || strFolderNameRuleTemp.Equals("mi")
                                       || strFolderNameRuleTemp.Equals("yyyymm") || strFolderNameRuleTemp.Equals("yyyymmdd") || strFolderNameRuleTemp.Equals("yyyymmddhh") || strFolderNameRuleTemp.Equals("yyyymmddhhmi"))
                                    {
                                        switch (strFolderNameRuleTemp)
                                        {
                                            case "yyyy":
                                                {
                                                    strTemp += DateTime.Now.ToString("yyyy") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "mm":
                                                {
                                                    strTemp += DateTime.Now.ToString("MM") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "dd":
                                                {
                                                    strTemp += DateTime.Now.ToString("dd") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "hh":
                                                {
                                                    strTemp += DateTime.Now.ToString("HH") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "mi":
                                                {
                                                    strTemp += DateTime.Now.ToString("mm") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "yyyymm":
                                                {
                                                    strTemp += DateTime.Now.ToString("yyyyMM") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "yyyymmdd":
                                                {
                                                    strTemp += DateTime.Now.ToString("yyyyMMdd") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "yyyymmddhh":
                                                {
                                                    strTemp += DateTime.Now.ToString("yyyyMMddHH") + m_PathChar.ToString();

                                                    break;
                                                }
                                            case "yyyymmddhhmi":
                                                {
                                                    strTemp += DateTime.Now.ToString("yyyyMMddHHmm") + m_PathChar.ToString();

                                                    break;
                                                }
                                            default:
                                                {
                                                    break;
                                                }
                                        }
                                    }
                                    else
                                    {
                                        // Every other segment is used literally, e.g. "docs".
                                        strTemp += folderNameRuleItem + m_PathChar.ToString();
                                    }
                                }
                            }
                            tempFldPath = strTemp;
                        }
                        else
                        {
                            // Without '/', the whole rule is one literal folder: "yyyymm" on its
                            // own produces a folder named "yyyymm", not a date.
                            tempFldPath = strFolderNameRule + m_PathChar.ToString();
                        }
                    }
                    // The subfolder is added only if it stays under the base folder; a rule such
                    // as "../x" is dropped without an error.
                    if (IsPathUnderFolder(fldpath, fldpath + tempFldPath))
                    {
                        fldpath += tempFldPath;
                    }
                }
            }


            // folderPath is appended under the same containment rule. A rooted value replaces the
            // whole path in Path.Combine, so it is accepted only if it lies under fldpath.
            if (!string.IsNullOrEmpty(strFolderPath) && IsPathUnderFolder(fldpath, Path.Combine(fldpath, strFolderPath)))
            {
                fldpath = Path.Combine(fldpath, strFolderPath) + m_PathChar.ToString();
            }

            // Folder mode: the target becomes a folder named after the file without its extension,
            // e.g. "report.pdf" gives "...\report\".
            if (!pFileNameExec)
            {
                fldpath = Path.Combine(fldpath, Path.GetFileNameWithoutExtension(strActualFileName) + m_PathChar.ToString());
            }

            string strFileLocationInfo = "";
            string strFileName = "";

            if (pFileNameExec)
            {
                if (!string.IsNullOrEmpty(strFileNameRule))
                {
                    // "GUID" names the file by the request or argument GUID, and "REALFILENAME"
                    // keeps the original base name. The match is case-sensitive, and any other
                    // rule also keeps the original name.
                    if (strFileNameRule.Equals("GUID"))
                    {
                        actualFilename = strGuid;
                    }
                    else if (strFileNameRule.Equals("REALFILENAME"))
                    {
                        actualFilename = Path.GetFileNameWithoutExtension(strActualFileName);
                    }
                }
                // Prefix and suffix go around the base name but before the extension: prefix "p_",
                // suffix "_s" and "a.txt" give "p_a_s.txt".
                if (!string.IsNullOrEmpty(strFilePrefix))
                {
                    actualFilename = strFilePrefix + actualFilename;
                }

                if (!string.IsNullOrEmpty(strFileSubfix))
                {
                    actualFilename = actualFilename + strFileSubfix;
                }

                strFileLocationInfo = fldpath + actualFilename + strExt;
                strFileName = actualFilename + strExt;

                // An existing file triggers the fileNameRuleEx collision rule; the loops below
                // keep changing the suffix until they find a free name.
                if (File.Exists(strFileLocationInfo))
                {
                    if (!string.IsNullOrEmpty(strFileNameRuleEx))
                    {
                        string fileNameRuleEx = strFileNameRuleEx;
                        // Rule "i" numbers copies in parentheses: with "a.txt" and "a (1).txt"
                        // present, the result is "a (2).txt".
                        if (fileNameRuleEx.Equals("i"))
                        {
                            int iCount = 0;
                            while (File.Exists(strFileLocationInfo))
                            {
                                iCount++;

                                fileNameRuleEx = " (" + iCount.ToString() + ")";

                                strFileLocationInfo = fldpath + actualFilename + fileNameRuleEx + strExt;
                            }
                        }
                        else if (fileNameRuleEx.IndexOf("i") > -1)
                        {
                            // For a rule containing a lowercase 'i', every 'i' is replaced by the
                            // counter: "_i" gives "a_1.txt", then "a_2.txt" and so on.
                            int iCount = 0;
                            string strFileNameRuleExTemp = string.Empty;
                            while (File.Exists(strFileLocationInfo))
                            {
                                iCount++;
                                strFileNameRuleExTemp = fileNameRuleEx.Replace("i", iCount.ToString());
                                strFileLocationInfo = fldpath + actualFilename + strFileNameRuleExTemp + strExt;
                            }
                            fileNameRuleEx = strFileNameRuleExTemp;
                        }
                        else
                        {
                            // Any other rule is repeated until the name is free: "_" tries
                            // "a_.txt", then "a__.txt".
                            strFileLocationInfo = fldpath + actualFilename + fileNameRuleEx + strExt;
                            while (File.Exists(strFileLocationInfo))
                            {
                                fileNameRuleEx += strFileNameRuleEx;
                                strFileLocationInfo = fldpath + actualFilename + fileNameRuleEx + strExt;
                            }
                        }
                        strFileName = actualFilename + fileNameRuleEx + strExt;
                    }
                    else
                    {
                        // Without a collision rule, the existing file is deleted so the upload
                        // overwrites it. When kcmd is set, the file stays and the same path is
                        // returned.
                        if (string.IsNullOrEmpty(_entity_dextParam.kcmd))
                        {
                            File.Delete(strFileLocationInfo);
                        }
                    }
                }
            }
            else
            {
                strFileLocationInfo = fldpath;
                // Folder mode returns the folder itself, and the base name plus a literal
                // backslash as the name.
                strFileName = Path.GetFileNameWithoutExtension(strActualFileName) + @"\";
            }

            // Callers split this on "|"; the same separator also appears in the error strings
            // returned above.
            return strFileLocationInfo + "|" + strFileName;
        }

        /// <summary>
        /// Builds a 21-character digit string: three random digits; two-digit year, month, day,
        /// hour, minute and second; three digits of milliseconds; and three more random digits.
        /// Uniqueness is not guaranteed, so DownloadOutsideUrlFile loops until the resulting file
        /// name is unused.
        /// </summary>
        protected string GenerateUniqueKey()
        {
            // The one-millisecond pause moves the clock on between back-to-back calls, so their
            // timestamp parts are less likely to repeat.
            Thread.Sleep(1);

            var random = new Random();
            // The upper bound of Random.Next is exclusive, so the value runs from 0 to 998 and is
            // padded to three digits (7 becomes "007").
            int nRandomPrefix = random.Next(000, 999);

            string strRandomPrefix = nRandomPrefix.ToString("000");
            string yearstr = DateTime.Now.Year.ToString("00");

            // A four-digit year is cut to its last two digits.
            if (yearstr.Length > 2)
            {
                yearstr = yearstr.Substring(2, 2);
            }

            string rtnVal = strRandomPrefix
                            + yearstr
                            + (DateTime.Now.Month).ToString("00")
                            + (DateTime.Now.Day).ToString("00")
                            + (DateTime.Now.Hour).ToString("00")
                            + (DateTime.Now.Minute).ToString("00")
                            + (DateTime.Now.Second).ToString("00")
                            + (DateTime.Now.Millisecond).ToString("000")
                            + new Random().Next(000, 999).ToString("000");


            return rtnVal;
        }

        /// <summary>
        /// Sets the folder and its direct entries to Normal so read-only items there do not block
        /// the recursive delete; entries deeper down keep their attributes. A missing folder
        /// throws.
        /// </summary>
        protected void ForceDeleteDirectory(string path)
        {
            var directory = new DirectoryInfo(path) { Attributes = FileAttributes.Normal };

            foreach (var info in directory.GetFileSystemInfos())
            {
                info.Attributes = FileAttributes.Normal;
            }

            directory.Delete(true);
        }

        /// <summary>
        /// True when the lowercased user agent contains any listed token, e.g. "android". A request
        /// without a user agent throws on ToLower.
        /// </summary>
        protected bool IsMobile()
        {
            string u = hContext.Request.UserAgent;
            bool b = false;

            string[] mobile = new string[] { "iphone", "ipod", "ipad", "android", "blackberry", "windows ce", "nokia", "webos", "opera mini", "sonyericsson", "opera mobi", "iemobile", "windows phone" };

            for (int i = 0; i < mobile.Length; i++)
            {
                if (u.ToLower().Contains(mobile[i]))
                {
                    b = true;
                    break;
                }
            }

            return b;
        }

        protected bool IsCrossDomain()
        {
            bool bCrossDomain = false;

            string strHttpOrigin = hContext.Request.Headers["Origin"];
            if (!string.IsNullOrEmpty(strHttpOrigin))
            {
                if (hContext.Request.Url.ToString().IndexOf(strHttpOrigin) < 0)
                {
                    bCrossDomain = true;
                }
            }

            return bCrossDomain;
        }

        /// <summary>
        /// Returns every value of keyName from the form, or from the query string when the form
        /// lacks it, or else null. The combined Request indexer is tested first, so a value found
        /// only in a cookie or server variable passes that test but still yields null.
        /// </summary>
        public string[] GetRequestValue(HttpContext context, string keyName)
        {
            string[] returnValue = null;

            if (!string.IsNullOrEmpty(context.Request[keyName]))
            {
                returnValue = context.Request.Form.GetValues(keyName);

                if (returnValue == null)
                {
                    returnValue = context.Request.QueryString.GetValues(keyName);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs the file through FileExtensionDetector, and when the result is 0 deletes the file
        /// before returning that result. Callers that see 0 must not expect the file to exist.
        /// </summary>
        protected int CheckFileExtensionDetector(string filePath)
        {
            Security.FileExtensionDetector fileExtensionDetector = new Security.FileExtensionDetector();
            int extensionChkResult = fileExtensionDetector.checkFileExtension(filePath, "");

            if (extensionChkResult == 0)
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }

            return extensionChkResult;
        }

        /// <summary>
        /// Returns the lowercase hex HMAC-SHA256 of the whole file, 64 characters, keyed with the
        /// ASCII bytes of the first 11 characters of _UploadServerVersion. The file is opened with
        /// FileShare.ReadWrite so it can be hashed while another handle writes to it; a missing
        /// file throws.
        /// </summary>
        protected string getIntegrityHashValue(string pFilePath)
        {
            string pLicDate = _UploadServerVersion.Substring(0, 11);

            byte[] bHmac = new ASCIIEncoding().GetBytes(pLicDate);
            string integrityHashValue = string.Empty;
            using (var hmac = new HMACSHA256(bHmac))
            {
                using (FileStream fileStream = new FileStream(pFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var hash = hmac.ComputeHash(fileStream);
                    foreach (var h in hash)
                    {
                        // Each byte becomes two lowercase hex digits, e.g. 0x0a gives "0a".
                        integrityHashValue += string.Format("{0:x2}", h);
                    }

                    fileStream.Close();
                }
            }
            return integrityHashValue;
        }

        /// <summary>
        /// Same HMAC as getIntegrityHashValue, computed over a fresh GET of the URL with the same
        /// cookies and extra headers as the download. Any failure returns an empty string. Hex
        /// digits are appended only after ComputeHash finishes, so the result is either all 64
        /// characters or empty.
        /// </summary>
        protected string getIntegrityHashValueToUrl(string pFileUrl, Hashtable hmAddHttpHeader, bool pExternalFileBasicCookieSetting)
        {
            string integrityHashValue = string.Empty;
            try
            {
                HttpWebRequest oHttpWebRequest = null;
                HttpWebResponse oHttpWebResponse = null;


                oHttpWebRequest = (HttpWebRequest)WebRequest.Create(pFileUrl);

                if (pExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                if (hmAddHttpHeader != null)
                {
                    foreach (string key in hmAddHttpHeader.Keys)
                    {
                        string hKey = key;
                        string hValue = (string)hmAddHttpHeader[key];
                        oHttpWebRequest.Headers.Add(hKey, hValue);
                    }
                }

                oHttpWebRequest.Timeout = 30000;
                oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();
                Stream oHttpWebResponseStream = oHttpWebResponse.GetResponseStream();

                string pLicDate = _UploadServerVersion.Substring(0, 11);

                byte[] bHmac = new ASCIIEncoding().GetBytes(pLicDate);

                using (var hmac = new HMACSHA256(bHmac))
                {
                    var hash = hmac.ComputeHash(oHttpWebResponseStream);
                    foreach (var b in hash)
                    {
                        integrityHashValue += string.Format("{0:x2}", b);
                    }
                }

                oHttpWebResponseStream.Close();
                oHttpWebResponse.Close();

            }
            catch { }
            return integrityHashValue;
        }

        /// <summary>
        /// Decrypts everything left in pFileStream with AES-128 in CBC mode with PKCS7 padding, and
        /// writes the plaintext to pFilePath opened with pFileMode. The using block disposes
        /// pFileStream here. A null stream returns before the output file is touched.
        /// </summary>
        protected void decryptFile(string pFilePath, Stream pFileStream, FileMode pFileMode, string ps)
        {
            string pLicDate = _UploadServerVersion.Substring(0, 11);

            if (pFileStream == null) return;

            // Key and IV are the same 16-byte array: the UTF-8 bytes of the first 11 characters of
            // _UploadServerVersion are copied in, and the remaining 5 bytes stay zero.
            byte[] baSalt = new byte[_cipherRoanKeySize];
            byte[] baKey = Encoding.UTF8.GetBytes(pLicDate);
            Array.Copy(baKey, baSalt, Math.Min(baSalt.Length, baKey.Length));

            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.KeySize = 128;
            rijndael.BlockSize = 128;
            rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;
            rijndael.Padding = PaddingMode.PKCS7;
            rijndael.Key = baSalt;
            rijndael.IV = baSalt;

            using (Stream fileStream = pFileStream)
            {
                // Each call starts a new decryptor from the same IV, so each call's input must be
                // a complete ciphertext of its own, not a slice of a longer one.
                ICryptoTransform decryptor = rijndael.CreateDecryptor(rijndael.Key, rijndael.IV);
                using (FileStream ms = new FileStream(pFilePath, pFileMode))
                {
                    if (!string.IsNullOrEmpty(ps))
                    {
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "Upload PluginFileResumeSave decryptFile :: X-Raon-Ps => " + ps, _str_DebugFilePath);
                        // For resumed uploads, ps is the byte offset in the output file where this
                        // piece's plaintext goes, and it must parse as a long. Without it, writing
                        // starts wherever pFileMode leaves the position.
                        ms.Seek(Convert.ToInt64(ps), SeekOrigin.Begin);
                    }

                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        byte[] readBuffer = new byte[iBufferSize];
                        int iSize = fileStream.Read(readBuffer, 0, readBuffer.Length);
                        while (iSize > 0)
                        {
                            cs.Write(readBuffer, 0, iSize);
                            iSize = fileStream.Read(readBuffer, 0, readBuffer.Length);
                        }
                        // FlushFinalBlock checks and strips the padding. Input that is not a whole
                        // number of 16-byte blocks, or has bad padding, throws
                        // CryptographicException here.
                        cs.FlushFinalBlock();

                        cs.Close();
                    }

                    ms.Close();
                }

                fileStream.Close();
            }
        }

        /// <summary>
        /// Copies from the current position of src to its end in 64 KiB reads; neither stream is
        /// rewound, flushed or closed.
        /// </summary>
        protected void CopyStreamToStream(Stream src, Stream dest)
        {
            int bytesRead;
            byte[] buffer = new byte[0x10000];
            while ((bytesRead = src.Read(buffer, 0, buffer.Length)) > 0)
                dest.Write(buffer, 0, bytesRead);
        }

        /// <summary>
        /// Writes one uploaded chunk into its place in an existing target file. The chunk's path
        /// must end in .number.size.ext: splitting on '.' and counting from the end gives the
        /// 1-based chunk number and the chunk size, so offset = size × (number − 1).
        /// </summary>
        protected void MergeChunkFile(string sourcePath, string targetPath)
        {
            int i;

            // Example: "up.3.1048576.tmp" gives number 3 and size 1048576, so the chunk goes at
            // offset 2097152. Dots earlier in the path do not matter, because segments are counted
            // from the end.
            string[] ssourceFileName = sourcePath.Split('.');
            string strChunkSize = ssourceFileName[ssourceFileName.Length - 2];
            string strChunkNumber = ssourceFileName[ssourceFileName.Length - 3];

            using (FileStream inputStream = System.IO.File.OpenRead(sourcePath))
            {
                // FileMode.Open requires the target to exist already, and FileShare.ReadWrite lets
                // several chunk writers have it open at once. Every chunk but the last must have
                // the same size for the offsets to line up.
                using (System.IO.FileStream fs = new System.IO.FileStream(targetPath, System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                {
                    Int64 iPos = Convert.ToInt64(strChunkSize) * (Convert.ToInt64(strChunkNumber) - 1);
                    fs.Seek(iPos, SeekOrigin.Begin);
                    byte[] b = new byte[51200];
                    do
                    {
                        i = inputStream.Read(b, 0, 51200);
                        if (i > 0)
                            fs.Write(b, 0, i);
                    } while (i > 0);

                    fs.Close();
                }
                inputStream.Close();
            }
        }

        /// <summary>
        /// Resolves a name collision for a location handed in by the caller and returns [location,
        /// response name]. With pFileNameExec, an existing file gets a new suffix under
        /// fileNameRuleEx, or is deleted when no rule is set. In folder mode only the response name
        /// changes, to the base name plus a backslash.
        /// </summary>
        protected string[] InitializeEventFileExec(string newfilelocation, string responsefilename, bool pFileNameExec)
        {
            string folderPath = Path.GetDirectoryName(newfilelocation);
            if (pFileNameExec)
            {
                if (File.Exists(newfilelocation))
                {
                    string actualFilename = Path.GetFileNameWithoutExtension(newfilelocation);
                    string extension = Path.GetExtension(newfilelocation);

                    if (!string.IsNullOrEmpty(_entity_dextParam.fileNameRuleEx))
                    {
                        string tempParam = _entity_dextParam.fileNameRuleEx;
                        // Rule "i" works as in GetFileLocationInfo: with "a.txt" taken, the result
                        // is "a (1).txt".
                        if (tempParam.Equals("i"))
                        {
                            int iCount = 0;
                            while (File.Exists(newfilelocation))
                            {
                                iCount++;
                                tempParam = " (" + iCount.ToString() + ")";

                                newfilelocation = folderPath + m_PathChar + actualFilename + tempParam + extension;
                            }

                        }
                        else if (tempParam.IndexOf("i") > -1)
                        {
                            int iCount = 0;

                            string strTempParam = string.Empty;
                            while (File.Exists(newfilelocation))
                            {
                                iCount++;
                                strTempParam = tempParam.Replace("i", iCount.ToString());
                                newfilelocation = folderPath + m_PathChar + actualFilename + strTempParam + extension;
                            }
                        }
                        else
                        {

                            // tempParam already holds the rule once, and the loop appends it again
                            // before the first try. So rule "_" with "a.txt" taken first tries
                            // "a__.txt", whereas GetFileLocationInfo first tries "a_.txt".
                            while (File.Exists(newfilelocation))
                            {
                                tempParam += _entity_dextParam.fileNameRuleEx;
                                newfilelocation = folderPath + m_PathChar + actualFilename + tempParam + extension;
                            }
                        }
                        responsefilename = actualFilename + tempParam + extension;
                    }
                    else
                    {
                        // Without a collision rule, the existing file is deleted so the new one
                        // replaces it; unlike GetFileLocationInfo, kcmd is not consulted here.
                        File.Delete(newfilelocation);
                    }
                }
            }
            else
            {
                // Folder mode keeps the location and reports the base name plus a literal
                // backslash.
                responsefilename = Path.GetFileNameWithoutExtension(newfilelocation) + @"\";
            }

            string[] rtn = new string[2];
            rtn[0] = newfilelocation;
            rtn[1] = responsefilename;
            return rtn;
        }

        /// <summary>
        /// Encodes a file name for the Content-Disposition header according to the user agent.
        /// Agents containing "msie", "trident" or "edge/" get URL encoding, with a length-limited
        /// form for msie below version 8. Agents without "chrome" or with the other listed tokens
        /// also get URL encoding, and the rest get only non-ASCII characters encoded. A missing
        /// user agent throws on ToLower.
        /// </summary>
        protected string GetHeaderFileName(string fileName)
        {
            string headerFileName = fileName;

            string userAgent = hContext.Request.UserAgent.ToLower();
            if (userAgent.IndexOf("msie") >= 0 || userAgent.IndexOf("trident") >= 0 || userAgent.IndexOf("edge/") >= 0)
            {
                if (userAgent.IndexOf("msie") > -1)
                {
                    try
                    {
                        // Version parse: the text from "msie" to the first ';' is e.g. "msie 7.0",
                        // and Substring(5) leaves "7.0". A parse failure falls back to plain URL
                        // encoding.
                        string strIEVer = userAgent.Substring(userAgent.IndexOf("msie"));
                        strIEVer = strIEVer.Substring(0, strIEVer.IndexOf(";"));
                        strIEVer = strIEVer.Substring(5);

                        double dIEVer = Convert.ToDouble(strIEVer);

                        if (userAgent.IndexOf("msie") >= 0 && userAgent.IndexOf("trident") == -1 && dIEVer < 8)
                        {
                            // A name without '.' makes LastIndexOf return -1 and Substring throw,
                            // and the catch turns that into plain URL encoding.
                            string originalFileNameTitle = fileName.Substring(0, fileName.LastIndexOf("."));
                            string originalFileNameExtension = fileName.Substring(fileName.LastIndexOf("."));

                            headerFileName = GetIE8orOlderDownloadFileNameByPercentUTF8(originalFileNameTitle);

                            if (!string.IsNullOrEmpty(originalFileNameExtension) && originalFileNameExtension != "")
                            {
                                headerFileName = headerFileName + originalFileNameExtension;
                            }
                        }
                        else
                        {
                            headerFileName = HttpUtility.UrlEncode(fileName);
                        }
                    }
                    catch
                    {
                        headerFileName = HttpUtility.UrlEncode(fileName);
                    }
                }
                else
                {
                    headerFileName = HttpUtility.UrlEncode(fileName);
                }

                // UrlEncode writes spaces as '+', so '+' becomes %20 here. A literal plus in the
                // name was already encoded as %2b and is not affected.
                headerFileName = headerFileName.Replace("+", "%20");
            }
            else if (userAgent.IndexOf("chrome") < 0 || (userAgent.IndexOf("mac os") >= 0 && userAgent.IndexOf("safari") >= 0) || userAgent.IndexOf("samsungbrowser") >= 0 || userAgent.IndexOf("kakaotalk") >= 0 || userAgent.IndexOf("naver") >= 0 || userAgent.IndexOf("daum") >= 0 || userAgent.IndexOf("nate") >= 0)
            { //msie가 아니면(chrome, safari, opera...)
                headerFileName = HttpUtility.UrlEncode(fileName);
                headerFileName = headerFileName.Replace("+", "%20");
            }
            else if (userAgent.IndexOf("chrome") >= 0)
            { // chrome의 headerFileName에 한글이 깨지는 문제 수정
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < fileName.Length; i++)
                {
                    char c = fileName[i];
                    // Only characters above '~' are percent-encoded, one at a time as UTF-8;
                    // ASCII, spaces included, is kept. Example: "a é.txt" becomes "a %c3%a9.txt".
                    if (c > 126)
                    {
                        sb.Append(HttpUtility.UrlEncode(c + ""));
                    }
                    else
                        sb.Append(c);
                }
                headerFileName = sb.ToString();
            }

            return headerFileName;
        }

        /// <summary>
        /// Percent-encodes the title one character at a time and stops before the encoded length
        /// would reach 135. The caller adds the extension outside this limit.
        /// </summary>
        protected string GetIE8orOlderDownloadFileNameByPercentUTF8(string filenameTitle)
        {
            string tempName = "";
            int MAX_CONTENT_DISPOSITION_LENGTH = 135;
            try
            {
                string tmpUrlencode = "";
                int tmpLen = 0;
                for (int i = 0; i < filenameTitle.Length; i++)
                {
                    tmpUrlencode = HttpUtility.UrlEncode(filenameTitle.Substring(i, 1));
                    // A space encodes as '+' but counts as three characters, because
                    // GetHeaderFileName later turns it into %20.
                    if (tmpUrlencode == "+") tmpLen += 3;
                    else tmpLen += tmpUrlencode.Length;

                    // Example: a Hangul syllable encodes as nine characters (three UTF-8 bytes),
                    // so 14 such characters reach 126 and are kept, while a 15th would reach 135
                    // and ends the loop.
                    if (tmpLen < MAX_CONTENT_DISPOSITION_LENGTH)
                        tempName += tmpUrlencode;
                    else
                    {
                        if ((tempName == null)) tempName += "";
                        break;
                    }
                }
            }
            catch (Exception)
            {
                tempName = HttpUtility.UrlEncode(filenameTitle);
            }

            return tempName;
        }

        /// <summary>
        /// Returns the URL when a GET to it gets a successful response within 60 seconds, else an
        /// empty string. Error status codes and network failures both land in the empty catch. The
        /// response is closed without reading the body.
        /// </summary>
        protected string CheckExternalWebFile(string urlAddress, Hashtable hmAddHttpHeader, bool pExternalFileBasicCookieSetting)
        {
            string rtnVal = string.Empty;

            HttpWebRequest oHttpWebRequest = null;

            try
            {
                oHttpWebRequest = (HttpWebRequest)WebRequest.Create(urlAddress);

                if (pExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                if (hmAddHttpHeader != null)
                {
                    foreach (string key in hmAddHttpHeader.Keys)
                    {
                        string hKey = key;
                        string hValue = (string)hmAddHttpHeader[key];
                        oHttpWebRequest.Headers.Add(hKey, hValue);
                    }
                }

                oHttpWebRequest.UserAgent = "DEXT5" + Guid.NewGuid().ToString();
                oHttpWebRequest.Timeout = 60000;

                HttpWebResponse oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();

                rtnVal = urlAddress;

                oHttpWebResponse.Close();
            }
            catch { }

            return rtnVal;
        }
        /// <summary>
        /// Returns the body stream of a GET to the URL, or null on any failure. The caller owns the
        /// stream and must close it; the response object is not kept, so closing the stream is what
        /// releases it.
        /// </summary>
        protected Stream GetOutsideUrlFileStream(string urlAddress, Hashtable hmAddHttpHeader, bool pExternalFileBasicCookieSetting)
        {
            Stream oHttpWebResponseStream = null;

            try
            {
                HttpWebRequest oHttpWebRequest = null;

                oHttpWebRequest = (HttpWebRequest)WebRequest.Create(urlAddress);

                if(pExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                if (hmAddHttpHeader != null)
                {
                    foreach (string key in hmAddHttpHeader.Keys)
                    {
                        string hKey = key;
                        string hValue = (string)hmAddHttpHeader[key];
                        oHttpWebRequest.Headers.Add(hKey, hValue);
                    }
                }

                oHttpWebRequest.UserAgent = "DEXT5" + Guid.NewGuid().ToString();
                oHttpWebRequest.Timeout = 30000;

                HttpWebResponse oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();

                oHttpWebResponseStream = oHttpWebResponse.GetResponseStream();
            }
            catch { }

            return oHttpWebResponseStream;
        }

        /// <summary>
        /// Fetches an external URL and either streams it into this response, returning an empty
        /// string, or saves it to a uniquely named file under tempPath and returns that path. Any
        /// exception is logged and yields an empty string, so in direct mode an empty result alone
        /// does not separate success from failure.
        /// </summary>
        protected string DownloadOutsideUrlFile(string urlAddress, string fileName, string contentDispositionType, bool bUseDownloadServerFileName, string downloadStatusSave, Hashtable hmAddHttpHeader, bool pExternalFileBasicCookieSetting, string pPhysicalPath, string pVirtualPath)
        {
            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", string.Format("DownloadOutsideUrlFile urlAddress: {0}, fileName: {1}", urlAddress, fileName), _str_DebugFilePath);

            string rtnVal = string.Empty;
            HttpWebResponse oHttpWebResponse = null;
            FileStream FileStream = null;
            try
            {
                // The extension is the text after the last '.', or the whole name when there is
                // none: "a.pdf" gives "pdf", "README" gives "README".
                string extension = fileName.Substring(fileName.LastIndexOf('.') + 1);

                string temp = GenerateUniqueKey();
                // Retries GenerateUniqueKey until the temp name is unused; the path is computed in
                // both modes, but only the save branch uses it.
                while (true)
                {
                    rtnVal = tempPath + m_PathChar.ToString() + temp + "." + extension;
                    if (File.Exists(rtnVal) == false)
                        break;
                    else
                        temp = GenerateUniqueKey();
                }

                HttpWebRequest oHttpWebRequest = null;

                oHttpWebRequest = (HttpWebRequest)WebRequest.Create(urlAddress);

                if (pExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                if (hmAddHttpHeader != null)
                {
                    foreach (string key in hmAddHttpHeader.Keys)
                    {
                        string hKey = key;
                        string hValue = (string)hmAddHttpHeader[key];
                        oHttpWebRequest.Headers.Add(hKey, hValue);
                    }
                }

                oHttpWebRequest.UserAgent = "DEXT5" + Guid.NewGuid().ToString();

                bool resumeMode = false;

                // Resume handling applies only to attachment downloads with resumeMode "1"; inline
                // views never resume.
                if (_entity_dextParam.resumeMode == "1" && contentDispositionType == "attachment")
                {
                    resumeMode = true;
                }

                // An X-Raon-Fde value of "securedAes" asks for AES-encrypted output.
                string encValue = hContext.Request.Headers["X-Raon-Fde"];
                // The client's resume state, as "start|length|lastModified" from the Range and
                // If-Range headers; with neither header it is "0|0|".
                string[] strResumeCheck = GetResponseStartPosition(hContext.Request, fileName).Split(new char[] { '|' });

                // The client's start offset is forwarded to the remote server as a Range, even a
                // start of 0. The exception is resuming an encrypted download, which needs the
                // whole file to build its encrypted copy. AddRange takes an int, so a start beyond
                // Int32.MaxValue throws and the download ends with an empty result.
                if ((!resumeMode) || (((string.IsNullOrEmpty(encValue)) || ((encValue != null) && (encValue != "securedAes")))))
                {
                    oHttpWebRequest.AddRange(Convert.ToInt32(strResumeCheck[0]));
                }

                oHttpWebRequest.Timeout = 30000;

                oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();

                Stream responseStream = oHttpWebResponse.GetResponseStream();

                bool isTransferChuncked = false;
                // A chunked reply with no length switches resume off, in the shared request
                // parameters too. The copy loops then read until the stream ends instead of
                // counting bytes.
                if (oHttpWebResponse.Headers["Transfer-Encoding"] == "chunked" && oHttpWebResponse.ContentLength <= 0 && string.IsNullOrEmpty(oHttpWebResponse.Headers["Content-Length"]))
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile Content-Length is empty.", _str_DebugFilePath);
                    _entity_dextParam.resumeMode = "0";
                    resumeMode = false;
                    isTransferChuncked = true;
                }

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload is " + _b_externalWebFileDirectDownload + ", isTransferChuncked is " + isTransferChuncked, _str_DebugFilePath);


                if (_b_externalWebFileDirectDownload)
                {
                    string downloadFileName = GetHeaderFileName(fileName);
                    string mimeType = Dext5Mime.GetMimeType(downloadFileName);

                    hContext.Response.Clear();
                    hContext.Response.BufferOutput = false;
                    hContext.Response.ContentType = mimeType;

                    string userAgent = hContext.Request.UserAgent?.ToLower();

                    // The header form follows the split in GetHeaderFileName. Agents that received
                    // a fully URL-encoded name get the filename*=utf-8'' parameter, and the others
                    // get a quoted filename.
                    if (userAgent != null && (userAgent.IndexOf("chrome") < 0 || (userAgent.IndexOf("mac os") >= 0 && userAgent.IndexOf("safari") >= 0) || userAgent.IndexOf("samsungbrowser") >= 0 || userAgent.IndexOf("daum") >= 0))
                    {
                        hContext.Response.AddHeader("Content-Disposition", contentDispositionType + "; filename*=utf-8''" + downloadFileName);
                    }
                    else
                    {
                        hContext.Response.AddHeader("Content-Disposition", contentDispositionType + "; filename=\"" + downloadFileName + "\"");
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 1", _str_DebugFilePath);

                    if (bUseDownloadServerFileName)
                    {
                        // When the caller asks for the server file name, X-Raon-FName carries the
                        // original name, URL-encoded with spaces as %20.
                        hContext.Response.AddHeader("X-Raon-FName", HttpUtility.UrlEncode(fileName).Replace("+", "%20"));
                    }

                    if (contentDispositionType == "inline")
                    {
                        if (mimeType == "text/plain" || mimeType == "text/html")
                        {
                            // For inline text the charset is detected from separate requests to
                            // the same URL, so such a view fetches the remote file more than once.
                            Encoding textEncoding = GetTextFileEncodingUrl(urlAddress, hmAddHttpHeader, pExternalFileBasicCookieSetting);
                            hContext.Response.Charset = textEncoding.WebName;
                        }
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 2", _str_DebugFilePath);

                    long fileLength = 0;
                    string resumeCheckLastModified = "";
                    string resumeCheckFileLength = "";

                    // fileLength is the full remote size. With no resume state it is the reply's
                    // length. With a start offset but no If-Range tag it is offset plus remaining
                    // length, e.g. start 1000 and 9000 bytes returned give 10000. With a matching
                    // If-Range tag it comes from the tag.
                    if (strResumeCheck[0] == "0" && strResumeCheck[1] == "0")
                    {
                        fileLength = oHttpWebResponse.ContentLength;
                        resumeCheckLastModified = "";
                        resumeCheckFileLength = oHttpWebResponse.ContentLength.ToString();
                    }
                    else if (strResumeCheck[0] != "0" && strResumeCheck[1] == "0")
                    {
                        fileLength = Convert.ToInt64(strResumeCheck[0]) + oHttpWebResponse.ContentLength;
                        resumeCheckLastModified = "";
                        resumeCheckFileLength = oHttpWebResponse.ContentLength.ToString();
                    }
                    else
                    {
                        if (strResumeCheck[1] == "0")
                        {
                            fileLength = oHttpWebResponse.ContentLength;
                            resumeCheckLastModified = "";
                        }
                        else
                        {
                            fileLength = Convert.ToInt64(strResumeCheck[1]);
                            resumeCheckLastModified = strResumeCheck[2];
                        }
                        resumeCheckFileLength = strResumeCheck[1];
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 3, fileLength is " + fileLength.ToString(), _str_DebugFilePath);

                    long preJump = 0;
                    long encryptLength = 0;
                    if (!string.IsNullOrEmpty(encValue) && encValue.Equals("securedAes"))
                    {
                        // preJump is the PKCS7 padding the encryption adds, 1 to 16 bytes: a
                        // 100-byte file gets 16 − 4 = 12, and a 96-byte file a full 16, so the
                        // announced length is plaintext plus preJump.
                        preJump = _cipherRoanKeySize - fileLength % _cipherRoanKeySize;
                    }

                    long iStart = 0;
                    long iEnd = -1;

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 4, resumemode: " + resumeMode, _str_DebugFilePath);

                    // Resume mode takes its headers from GetResponseHeader. That method returns
                    // null for an out-of-range Range, and the property reads below then throw into
                    // the outer catch, which ends the download with an empty result.
                    if (resumeMode)
                    {
                        HttpResponseHeader fileInfoTemp = GetResponseHeader(hContext.Request, oHttpWebResponse, fileName, downloadFileName, fileLength, resumeCheckLastModified);

                        hContext.Response.AppendHeader("Accept-Ranges", fileInfoTemp.AcceptRanges);
                        hContext.Response.AppendHeader("Connection", fileInfoTemp.Connection);
                        hContext.Response.ContentEncoding = fileInfoTemp.ContentEncoding;
                        // Content-Range and status 206 are sent only when the client sent Range
                        // and the output is not encrypted.
                        if (hContext.Request.Headers["Range"] != null && !string.IsNullOrEmpty(fileInfoTemp.ContentRange) && ((string.IsNullOrEmpty(encValue)) || ((encValue != null) && (!(encValue.Equals("securedAes"))))))
                        {
                            hContext.Response.AppendHeader("Content-Range", fileInfoTemp.ContentRange);
                            hContext.Response.StatusCode = 206;
                        }
                        hContext.Response.ContentType = fileInfoTemp.ContentType;
                        hContext.Response.AppendHeader("Etag", "\"" + fileInfoTemp.Etag + "\"");
                        hContext.Response.AppendHeader("Last-Modified", fileInfoTemp.LastModified);
                        if (string.IsNullOrEmpty(encValue) || ((encValue != null) && (!(encValue.Equals("securedAes")))))
                        {
                            // Lengths go out here only for unencrypted output; the encrypted
                            // resume branch below sets its own.
                            if (resumeCheckFileLength == "0")
                            {
                                hContext.Response.AppendHeader("Content-Length", fileInfoTemp.ContentLength);
                                hContext.Response.AppendHeader("X-Raon-Cl", fileInfoTemp.ContentLength);
                            }
                            else
                            {
                                hContext.Response.AppendHeader("Content-Length", resumeCheckFileLength);
                                hContext.Response.AppendHeader("X-Raon-Cl", resumeCheckFileLength);
                            }
                        }
                    }
                    else
                    {
                        if (!isTransferChuncked)
                        {
                            // Ranges are parsed from "bytes=start-end". A start outside the file
                            // resets to 0, and an end outside the file becomes the last byte when
                            // start is 0 and open-ended otherwise. Example: "bytes=500-" on a
                            // 2000-byte file gives "bytes 500-1999/2000" and status 206.
                            if (hContext.Request.Headers["Range"] != null)
                            {
                                string[] actualRange = hContext.Request.Headers["Range"].Split(new char[] { '=', '-' });

                                iStart = Convert.ToInt64(actualRange[1]);
                                if (iStart < 0 || iStart >= fileLength)
                                {
                                    iStart = 0;
                                }

                                if (actualRange.Length == 3 && !string.IsNullOrEmpty(actualRange[2]))
                                {
                                    iEnd = Convert.ToInt64(actualRange[2]);
                                    if (iEnd <= 0 || iEnd >= fileLength)
                                    {
                                        if (iStart == 0)
                                        {
                                            iEnd = fileLength - 1;
                                        }
                                        else
                                        {
                                            iEnd = -1;
                                        }
                                    }
                                }

                                hContext.Response.StatusCode = 206;

                                if (iEnd == -1)
                                {
                                    hContext.Response.AppendHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", iStart, fileLength - 1, fileLength));
                                }
                                else
                                {
                                    hContext.Response.AppendHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", iStart, iEnd, fileLength));
                                }
                            }

                            if ((!string.IsNullOrEmpty(encValue)) && (encValue.Equals("securedAes")))
                            {
                                if (iEnd == -1)
                                {
                                    // The encrypted length is plaintext plus padding.
                                    // encryptLength is also the read budget for the encrypting
                                    // loop below, and the remote stream ends before that budget
                                    // runs out.
                                    hContext.Response.AppendHeader("Content-Length", (oHttpWebResponse.ContentLength + preJump).ToString());
                                    hContext.Response.AppendHeader("X-Raon-Cl", (oHttpWebResponse.ContentLength + preJump).ToString());
                                    encryptLength = oHttpWebResponse.ContentLength + preJump;
                                }
                                else
                                {
                                    hContext.Response.AppendHeader("Content-Length", ((iEnd - iStart + 1) + preJump).ToString());
                                    hContext.Response.AppendHeader("X-Raon-Cl", ((iEnd - iStart + 1) + preJump).ToString());
                                    encryptLength = (iEnd - iStart + 1) + preJump;
                                }
                            }
                            else
                            {
                                if (iEnd == -1)
                                {
                                    hContext.Response.AppendHeader("Content-Length", oHttpWebResponse.ContentLength.ToString());
                                    hContext.Response.AppendHeader("X-Raon-Cl", oHttpWebResponse.ContentLength.ToString());
                                }
                                else
                                {
                                    hContext.Response.AppendHeader("Content-Length", (iEnd - iStart + 1).ToString());
                                    hContext.Response.AppendHeader("X-Raon-Cl", (iEnd - iStart + 1).ToString());
                                }
                            }
                        }
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 5", _str_DebugFilePath);

                    // When the client sends X-Raon-Fdi "hmc-sha256", the HMAC of the remote file
                    // is added as a header; this fetches the URL once more.
                    string chkIntegrity = hContext.Request.Headers["X-Raon-Fdi"];
                    if (!string.IsNullOrEmpty(chkIntegrity) && chkIntegrity == "hmc-sha256")
                    {
                        string integrityHashValue = getIntegrityHashValueToUrl(urlAddress, hmAddHttpHeader, pExternalFileBasicCookieSetting);

                        hContext.Response.AddHeader("X-Raon-Fdi", integrityHashValue);
                    }

                    // Encrypted resume: the whole remote file is encrypted once into
                    // tempPath\<X-Raon-Guid>\<name>_encrypt<ext> and reused by later requests
                    // while it exists. This keeps the byte ranges of the ciphertext the same
                    // across resumed requests.
                    if (resumeMode && !string.IsNullOrEmpty(encValue) && encValue.Equals("securedAes"))
                    {
                        string tempGuid = hContext.Request.Headers["X-Raon-Guid"];

                        string saveFileName = fileName;
                        int iExtSep = saveFileName.LastIndexOf(".");
                        string saveFileNameTemp = saveFileName;
                        string saveFileExt = "";
                        if (iExtSep > -1)
                        {
                            saveFileNameTemp = saveFileName.Substring(0, iExtSep);
                            saveFileExt = saveFileName.Substring(iExtSep, saveFileName.Length - iExtSep);
                        }

                        string fTemperSaveName = tempPath + m_PathChar + tempGuid + m_PathChar + saveFileNameTemp + "_encrypt" + saveFileExt;
                        string strGuidFolder = tempPath + m_PathChar + tempGuid;
                        // The GUID header and the file name come from the request, so both joined
                        // paths must stay under tempPath or the download fails.
                        if (!IsPathUnderFolder(tempPath, strGuidFolder) || !IsPathUnderFolder(strGuidFolder, fTemperSaveName))
                        {
                            throw new ArgumentException("Invalid download temp path.");
                        }
                        if (!Directory.Exists(tempPath + m_PathChar + tempGuid))
                        {
                            Directory.CreateDirectory(tempPath + m_PathChar + tempGuid);
                        }

                        // An existing encrypted copy is reused as it is; nothing here compares it
                        // with the current remote file.
                        if (!File.Exists(fTemperSaveName))
                        {
                            string pLicDate = _UploadServerVersion.Substring(0, 11);
                            byte[] baSalt = new byte[_cipherRoanKeySize];
                            byte[] baKey = Encoding.UTF8.GetBytes(pLicDate);
                            Array.Copy(baKey, baSalt, Math.Min(baSalt.Length, baKey.Length));
                            RijndaelManaged rijndael = new RijndaelManaged();
                            rijndael.KeySize = 128;
                            rijndael.BlockSize = 128;
                            rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;
                            rijndael.Padding = PaddingMode.PKCS7;
                            rijndael.Key = baSalt;
                            rijndael.IV = baSalt;
                            ICryptoTransform encryptor = rijndael.CreateEncryptor();

                            using (FileStream ms = new FileStream(fTemperSaveName, FileMode.Create))
                            {
                                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                                {
                                    byte[] readBuffer = new byte[iBufferSize];
                                    int iSize = responseStream.Read(readBuffer, 0, readBuffer.Length);
                                    while (iSize > 0)
                                    {
                                        cs.Write(readBuffer, 0, iSize);
                                        iSize = responseStream.Read(readBuffer, 0, readBuffer.Length);
                                    }
                                    cs.FlushFinalBlock();
                                    cs.Close();
                                }
                            }
                        }

                        if (hContext.Request.Headers["Range"] != null)
                        {
                            hContext.Response.StatusCode = 206;
                        }

                        FileInfo fRead = new FileInfo(fTemperSaveName);

                        if (hContext.Request.Headers["Range"] != null)
                        {
                            string[] actualRange = hContext.Request.Headers["Range"].Split(new char[] { '=', '-' });
                            iStart = Convert.ToInt64(actualRange[1]);
                            if (iStart < 0 || iStart >= fRead.Length)
                            {
                                iStart = 0;
                            }

                            if (actualRange.Length == 3 && !string.IsNullOrEmpty(actualRange[2]))
                            {
                                iEnd = Convert.ToInt64(actualRange[2]);

                                if (iEnd <= 0 || iEnd >= fRead.Length)
                                {
                                    if (iStart == 0)
                                    {
                                        iEnd = fRead.Length - 1;
                                    }
                                    else
                                    {
                                        iEnd = -1;
                                    }
                                }
                            }

                            if (iEnd == -1)
                            {
                                // Ranges in this branch are checked against the length of the
                                // encrypted copy, not the plaintext size.
                                hContext.Response.AppendHeader("Content-Range", string.Format(" bytes {0}-{1}/{2}", iStart, fRead.Length - 1, fRead.Length));
                            }
                            else
                            {
                                hContext.Response.AppendHeader("Content-Range", string.Format(" bytes {0}-{1}/{2}", iStart, iEnd, fRead.Length));
                            }
                        }

                        if (iEnd == -1)
                        {
                            hContext.Response.AppendHeader("Content-Length", (fRead.Length - iStart).ToString());
                            hContext.Response.AppendHeader("X-Raon-Cl", (fRead.Length - iStart).ToString());
                        }
                        else
                        {
                            hContext.Response.AppendHeader("Content-Length", (iEnd - iStart + 1).ToString());
                            hContext.Response.AppendHeader("X-Raon-Cl", (iEnd - iStart + 1).ToString());
                        }

                        // The loop budget is the whole file length even after seeking to iStart.
                        // The loop stops when Read returns 0 at end of file, or when the client
                        // disconnects.
                        Stream fs = new FileStream(fTemperSaveName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (iStart > 0)
                        {
                            fs.Position = iStart;
                        }
                        byte[] _Buffer = new byte[iBufferSize];
                        long lSize = fRead.Length;

                        while (lSize > 0)
                        {
                            if (hContext.Response.IsClientConnected == true)
                            {
                                int _Count = fs.Read(_Buffer, 0, _Buffer.Length);
                                if (_Count <= 0)
                                    break;
                                hContext.Response.OutputStream.Write(_Buffer, 0, _Count);
                                lSize -= _Count;
                            }
                            else
                                lSize = -1;
                        }
                        fs.Close();
                        hContext.Response.Flush();
                    }
                    else
                    {
                        // Encrypted output without resume: the remote stream is encrypted straight
                        // into the response with the same key and IV, as one complete ciphertext
                        // per request. Errors are swallowed, and whatever was already sent stays
                        // sent.
                        if (!string.IsNullOrEmpty(encValue) && encValue.Equals("securedAes"))
                        {

                            try
                            {
                                byte[] buffer = new byte[iBufferSize];

                                string pLicDate = _UploadServerVersion.Substring(0, 11);
                                byte[] baSalt = new byte[_cipherRoanKeySize];
                                byte[] baKey = Encoding.UTF8.GetBytes(pLicDate);
                                Array.Copy(baKey, baSalt, Math.Min(baSalt.Length, baKey.Length));
                                RijndaelManaged rijndael = new RijndaelManaged();
                                rijndael.KeySize = 128;
                                rijndael.BlockSize = 128;
                                rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;
                                rijndael.Padding = PaddingMode.PKCS7;
                                rijndael.Key = baSalt;
                                rijndael.IV = baSalt;
                                ICryptoTransform encryptor = rijndael.CreateEncryptor();

                                using (CryptoStream cs = new CryptoStream(hContext.Response.OutputStream, encryptor, CryptoStreamMode.Write))
                                {

                                    if (encryptLength > 0)
                                    {
                                        while (encryptLength > 0)
                                        {
                                            if (encryptLength < iBufferSize)
                                            {
                                                // The last read shrinks the buffer so no more than
                                                // encryptLength bytes are requested.
                                                buffer = new byte[encryptLength];
                                            }

                                            int iResult = responseStream.Read(buffer, 0, buffer.Length);
                                            if (iResult <= 0)
                                            {
                                                break;
                                            }
                                            cs.Write(buffer, 0, iResult);
                                            encryptLength -= iResult;
                                        }
                                    }

                                    cs.FlushFinalBlock();
                                    cs.Close();

                                    hContext.Response.Flush();
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // Plain streaming with progress tracking. Progress is stored under the
                            // request GUID, in Application state (shared by all sessions, keyed
                            // only by GUID) when downloadStatusSave is "session", or as status
                            // files when it is "file". Tracking is skipped for ieplugin callers,
                            // inline views and downloadSizeCheck "0".
                            string downloadGuid = _entity_dextParam.GUID;
                            bool hasError = false;
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 7", _str_DebugFilePath);
                            string downloadSizeCheck = _entity_dextParam.downloadSizeCheck;
                            try
                            {
                                if (!CheckCaller("ieplugin"))
                                {
                                    if (contentDispositionType != "inline")
                                    {
                                        if (string.IsNullOrEmpty(downloadSizeCheck) || !downloadSizeCheck.Equals("0"))
                                        {
                                            if (!string.IsNullOrEmpty(downloadGuid))
                                            {
                                                // Earlier progress for this GUID is cleared before
                                                // streaming, either removed from Application state
                                                // or deleted along with the GUID's temp folder.
                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application.Remove(downloadGuid);
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("D", downloadGuid, "", pPhysicalPath, pVirtualPath);
                                                }

                                            }
                                        }
                                    }
                                }

                                byte[] buffer = new byte[iBufferSize];
                                int iSize = 0;
                                long downSize = 0;

                                // Without a length, the loop copies until Read returns 0 and
                                // reports "N/A|bytesSoFar"; unlike the sized loop, it does not
                                // check IsClientConnected.
                                if (isTransferChuncked)
                                {
                                    do
                                    {
                                        iSize = responseStream.Read(buffer, 0, buffer.Length);
                                        hContext.Response.OutputStream.Write(buffer, 0, iSize);

                                        if (!CheckCaller("ieplugin"))
                                        {
                                            if (contentDispositionType != "inline")
                                            {
                                                if (string.IsNullOrEmpty(downloadSizeCheck) || !downloadSizeCheck.Equals("0"))
                                                {
                                                    downSize += iSize;

                                                    if (!string.IsNullOrEmpty(downloadGuid))
                                                    {
                                                        if (downloadStatusSave == "session")
                                                        {
                                                            hContext.Application[downloadGuid] = "N/A" + "|" + downSize.ToString();
                                                        }
                                                        else if (downloadStatusSave == "file")
                                                        {
                                                            DownloadStatusInfoReadWrite("W", downloadGuid, "N/A" + "|" + downSize.ToString(), pPhysicalPath, pVirtualPath);
                                                        }

                                                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 8, lDownloadSize: " + downSize.ToString(), _str_DebugFilePath);
                                                    }
                                                }
                                            }
                                        }
                                    } while (iSize != 0);

                                    fileLength = downSize;
                                }
                                else
                                {
                                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step 8, fileLength: " + fileLength.ToString(), _str_DebugFilePath);

                                    long iRemainSize = fileLength;

                                    // The sized loop stops after fileLength bytes, at end of
                                    // stream, or on disconnect. With tracking on, it writes
                                    // "total|bytesSoFar" after each read, e.g. "10000|8192" after
                                    // the first full buffer.
                                    while (iRemainSize > 0)
                                    {
                                        if (hContext.Response.IsClientConnected)
                                        {
                                            iSize = responseStream.Read(buffer, 0, buffer.Length);
                                            if (iSize <= 0)
                                                break;
                                            hContext.Response.OutputStream.Write(buffer, 0, iSize);
                                            iRemainSize = iRemainSize - iSize;
                                        }
                                        else
                                        {
                                            iRemainSize = -1;
                                        }

                                        if (!CheckCaller("ieplugin"))
                                        {
                                            if (contentDispositionType != "inline")
                                            {
                                                if (string.IsNullOrEmpty(downloadSizeCheck) || !downloadSizeCheck.Equals("0"))
                                                {
                                                    downSize += iSize;

                                                    if (!string.IsNullOrEmpty(downloadGuid))
                                                    {
                                                        if (downloadStatusSave == "session")
                                                        {
                                                            hContext.Application[downloadGuid] = fileLength.ToString() + "|" + downSize.ToString();
                                                        }
                                                        else if (downloadStatusSave == "file")
                                                        {
                                                            DownloadStatusInfoReadWrite("W", downloadGuid, fileLength.ToString() + "|" + downSize.ToString(), pPhysicalPath, pVirtualPath);
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                            catch
                            {
                                // On failure, progress becomes "C|total" ("C|N/A" when chunked);
                                // on success, the finally block writes "E|total" instead.
                                // DownloadStatusInfoReadWrite prefers status names starting with
                                // C, E or F.
                                hasError = true;

                                if (!CheckCaller("ieplugin"))
                                {
                                    if (contentDispositionType != "inline")
                                    {
                                        if (string.IsNullOrEmpty(downloadSizeCheck) || !downloadSizeCheck.Equals("0"))
                                        {
                                            if (!string.IsNullOrEmpty(downloadGuid))
                                            {
                                                string downsize = "";

                                                if (isTransferChuncked)
                                                    downsize = "C" + "|" + "N/A";
                                                else
                                                    downsize = "C" + "|" + fileLength.ToString();

                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[downloadGuid] = downsize;
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", downloadGuid, downsize, pPhysicalPath, pVirtualPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                hContext.Response.Flush();

                                if (!CheckCaller("ieplugin"))
                                {
                                    if (contentDispositionType != "inline")
                                    {
                                        if (string.IsNullOrEmpty(downloadSizeCheck) || !downloadSizeCheck.Equals("0"))
                                        {
                                            if (!string.IsNullOrEmpty(downloadGuid) && !hasError)
                                            {
                                                string downsize = "";

                                                if (isTransferChuncked)
                                                    downsize = "E" + "|" + "N/A";
                                                else
                                                    downsize = "E" + "|" + fileLength.ToString();

                                                if (downloadStatusSave == "session")
                                                {
                                                    hContext.Application[downloadGuid] = downsize;
                                                }
                                                else if (downloadStatusSave == "file")
                                                {
                                                    DownloadStatusInfoReadWrite("W", downloadGuid, downsize, pPhysicalPath, pVirtualPath);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "DownloadOutsideUrlFile DirectDownload step end", _str_DebugFilePath);

                    // Direct mode returns an empty string even on success, because the body has
                    // already gone to the client.
                    rtnVal = string.Empty;
                }
                else
                {
                    byte[] buffer = new byte[iBufferSize];
                    int iSize = 0;

                    // The name was checked to be unused, so OpenOrCreate starts a fresh file.
                    // Chunked replies are copied to end of stream. A sized reply that ends before
                    // ContentLength bytes throws, and the method returns empty.
                    FileStream = new FileStream(rtnVal, FileMode.OpenOrCreate, FileAccess.Write);
                    if (isTransferChuncked)
                    {
                        do
                        {
                            iSize = responseStream.Read(buffer, 0, buffer.Length);
                            FileStream.Write(buffer, 0, iSize);
                            FileStream.Flush();
                        } while (iSize != 0);
                    }
                    else
                    {
                        long iRemainSize = oHttpWebResponse.ContentLength;

                        while (iRemainSize > 0)
                        {
                            if (hContext.Response.IsClientConnected)
                            {
                                iSize = responseStream.Read(buffer, 0, buffer.Length);
                                if (iSize <= 0)
                                    throw new IOException("The remote server closed the connection before the whole file was read.");
                                FileStream.Write(buffer, 0, iSize);
                                FileStream.Flush();
                                iRemainSize = iRemainSize - iSize;
                            }
                            else
                            {
                                iRemainSize = -1;
                            }

                        }
                    }

                    FileStream.Close();
                }

                responseStream.Close();
                oHttpWebResponse.Close();
            }
            catch(Exception ex)
            {
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "DownloadOutsideUrlFile exception : " + ex.Message, _str_DebugFilePath);
                rtnVal = string.Empty;
                if (FileStream != null)
                {
                    FileStream.Close();
                }
                if (oHttpWebResponse != null)
                {
                    oHttpWebResponse.Close();
                }
            }

            return rtnVal;
        }

        protected bool IsPathUnderFolder(string pBaseFolder, string pPath)
        {
            string strBase = Path.GetFullPath((pBaseFolder ?? string.Empty).TrimEnd(m_PathChar, Path.AltDirectorySeparatorChar) + m_PathChar);
            string strFull = Path.GetFullPath(pPath);
            return strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the client's resume state: the start from "Range: bytes=start-...", and when
        /// If-Range is present, the length and last-modified parts of a tag shaped like
        /// GetResponseHeader's Etag, "urlEncodedName|length|lastModified". A tag for another name
        /// resets the start to 0. Example: "bytes=4096-" with no If-Range gives "4096|0|".
        /// </summary>
        private string GetResponseStartPosition(HttpRequest httpRequest, string fileName)
        {
            string startPosition = "0";
            string resumeCheckFileLength = "0";

            string resumeCheckLastModified = "";

            string fileNameTemp = HttpUtility.UrlEncode(fileName, Encoding.UTF8);

            if (httpRequest.Headers["Range"] != null)
            {
                startPosition = httpRequest.Headers["Range"].Split(new char[] { '=', '-' })[1];
            }

            if (httpRequest.Headers["If-Range"] != null)
            {
                string resumeCheckStd = httpRequest.Headers["If-Range"].Replace("\"", "");

                if (resumeCheckStd.IndexOf(fileNameTemp + "|") != 0)
                {
                    startPosition = "0";
                }
                else
                {
                    // The tag must have at least three '|'-separated parts; fewer make the index
                    // throw.
                    resumeCheckFileLength = resumeCheckStd.Split(new char[] { '|' })[1];
                    resumeCheckLastModified = resumeCheckStd.Split(new char[] { '|' })[2];
                }
            }


            return startPosition + "|" + resumeCheckFileLength + "|" + resumeCheckLastModified;
        }

        /// <summary>
        /// Builds the response headers for resume mode. The Etag
        /// "urlEncodedName|length|lastModified" is what clients send back in If-Range, so its
        /// format must stay in step with GetResponseStartPosition. Returns null for a null request
        /// or response, and for a Range whose start or end lies outside fileLength.
        /// </summary>
        private static HttpResponseHeader GetResponseHeader(HttpRequest httpRequest, HttpWebResponse response, string fileName, string headerFileName, Int64 fileLength, string lastModified)
        {

            if (httpRequest == null) return null;

            if (response == null) return null;


            Int64 startPosition = 0;
            Int64 endPosition = -1;

            string contentRange = "";

            // The lastModified argument is replaced by the remote reply's Last-Modified, formatted
            // with the current culture's default DateTime format, so the tag changes if that
            // culture changes.
            string strLastModified = response.LastModified.ToString();
            lastModified = strLastModified;

            string strEtag = HttpUtility.UrlEncode(fileName, Encoding.UTF8) + "|" + fileLength.ToString() + "|" + lastModified;

            string strContentDisposition = "";
            string userAgent = httpRequest.UserAgent.ToLower();
            if (userAgent != null && (userAgent.IndexOf("mac os") >= 0 && userAgent.IndexOf("safari") >= 0))
            {
                strContentDisposition = "attachment;filename*=utf-8''" + headerFileName;
            }
            else
            {
                strContentDisposition = "attachment;filename=\"" + headerFileName + "\"";
            }

            if (httpRequest.Headers["Range"] != null)
            {
                string[] actualRange = httpRequest.Headers["Range"].Split(new char[] { '=', '-' });

                startPosition = Convert.ToInt64(actualRange[1]);

                if (startPosition < 0 || startPosition >= fileLength)
                {
                    return null;
                }

                if (actualRange.Length == 3 && !string.IsNullOrEmpty(actualRange[2]))
                {
                    endPosition = Convert.ToInt64(actualRange[2]);

                    if ((endPosition <= 0) || endPosition >= fileLength)
                    {
                        return null;
                    }
                }
            }

            // A stale If-Range tag restarts from byte 0 but keeps any requested end.
            if (httpRequest.Headers["If-Range"] != null && httpRequest.Headers["If-Range"].Replace("\"", "") != strEtag)
            {
                startPosition = 0;
            }


            string strContentLength = string.Empty;
            // Example: fileLength 1000 and Range "bytes=200-499" give length 300 and " bytes
            // 200-499/1000"; "bytes=200-" gives 800 and " bytes 200-999/1000".
            if (endPosition == -1)
            {
                strContentLength = (fileLength - startPosition).ToString();
            }
            else
            {
                strContentLength = (endPosition - startPosition + 1).ToString();
            }

            if (endPosition == -1)
            {
                contentRange = string.Format(" bytes {0}-{1}/{2}", startPosition, (fileLength - 1), fileLength);
            }
            else
            {
                contentRange = string.Format(" bytes {0}-{1}/{2}", startPosition, endPosition, fileLength);
            }

            HttpResponseHeader hm = new HttpResponseHeader();
            hm.AcceptRanges = "bytes";
            hm.Connection = "Keep-Alive";
            hm.ContentDisposition = strContentDisposition;
            hm.ContentEncoding = Encoding.UTF8;
            hm.ContentLength = strContentLength;
            hm.ContentRange = contentRange;
            hm.ContentType = Dext5Mime.GetMimeType(headerFileName);
            hm.Etag = strEtag;
            hm.LastModified = strLastModified;

            return hm;
        }

        /// <summary>
        /// Guesses the charset of a remote text file for an inline view. It first runs a
        /// byte-order-mark check on the first four bytes of one GET; if no mark matches, a second
        /// GET tests the whole body as strict UTF-8. Any failure yields Encoding.Default.
        /// </summary>
        private Encoding GetTextFileEncodingUrl(string sUrl, Hashtable hmAddHttpHeader, bool pExternalFileBasicCookieSetting)
        {
            Encoding textEncoding = Encoding.Default;
            try
            {
                HttpWebRequest oHttpWebRequest = null;
                oHttpWebRequest = (HttpWebRequest)WebRequest.Create(sUrl);

                if (pExternalFileBasicCookieSetting)
                {
                    string cookieValue = GetCookieValue(hContext);
                    oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                }

                if (hmAddHttpHeader != null)
                {
                    foreach (string key in hmAddHttpHeader.Keys)
                    {
                        string hKey = key;
                        string hValue = (string)hmAddHttpHeader[key];
                        oHttpWebRequest.Headers.Add(hKey, hValue);
                    }
                }

                oHttpWebRequest.Timeout = 30000;
                HttpWebResponse oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();


                Stream oHttpWebResponseStream = oHttpWebResponse.GetResponseStream();

                byte[] buffer = new byte[4];
                // A single Read may return fewer than four bytes; the rest of the buffer stays
                // zero and is tested as such.
                oHttpWebResponseStream.Read(buffer, 0, buffer.Length);

                // The two-byte FF FE test requires that the next two bytes are not both zero, so
                // the four-byte mark FF FE 00 00 reaches its own branch below.
                if ((buffer[0] & 0xFF) == 239 && (buffer[1] & 0xFF) == 187 && (buffer[2] & 0xFF) == 191)
                {
                    textEncoding = Encoding.UTF8;
                }
                else if ((buffer[0] & 0xFF) == 0xFE && (buffer[1] & 0xFF) == 0xFF)
                {
                    textEncoding = Encoding.GetEncoding(1201);
                }
                else if ((buffer[0] & 0xFF) == 0xFF && (buffer[1] & 0xFF) == 0xFE && ((buffer[2] & 0xFF) != 0 || (buffer[3] & 0xFF) != 0))
                {
                    textEncoding = Encoding.GetEncoding(1200);
                }
                else if ((buffer[0] & 0xFF) == 0 && (buffer[1] & 0xFF) == 0 && (buffer[2] & 0xFF) == 0xFE && (buffer[3] & 0xFF) == 0xFF)
                {
                    textEncoding = Encoding.GetEncoding(12001);
                }
                else if ((buffer[0] & 0xFF) == 0xFF && (buffer[1] & 0xFF) == 0xFE && (buffer[2] & 0xFF) == 0 && (buffer[3] & 0xFF) == 0)
                {
                    textEncoding = Encoding.GetEncoding(12000);
                }
                else
                {
                    oHttpWebResponseStream.Close();
                    oHttpWebResponse.Close();

                    oHttpWebRequest = (HttpWebRequest)WebRequest.Create(sUrl);

                    if (pExternalFileBasicCookieSetting)
                    {
                        string cookieValue = GetCookieValue(hContext);
                        oHttpWebRequest.Headers.Add("Cookie", cookieValue);
                    }

                    if (hmAddHttpHeader != null)
                    {
                        foreach (string key in hmAddHttpHeader.Keys)
                        {
                            string hKey = key;
                            string hValue = (string)hmAddHttpHeader[key];
                            oHttpWebRequest.Headers.Add(hKey, hValue);
                        }
                    }

                    oHttpWebRequest.Timeout = 30000;

                    oHttpWebResponse = (HttpWebResponse)oHttpWebRequest.GetResponse();
                    oHttpWebResponseStream = oHttpWebResponse.GetResponseStream();

                    if (!getIsUtf8(oHttpWebResponseStream))
                    {
                        textEncoding = Encoding.Default;
                    }
                    else
                    {
                        textEncoding = Encoding.UTF8;
                    }
                }

                oHttpWebResponseStream.Close();
                oHttpWebResponse.Close();
            }
            catch { }

            return textEncoding;
        }
        /// <summary>
        /// Reads the whole stream through a decoder that throws on invalid UTF-8, holding the full
        /// text in memory, and returns whether it decoded. An empty stream counts as UTF-8. The
        /// reader closes the stream in both cases.
        /// </summary>
        private bool getIsUtf8(Stream fs)
        {
            bool chkUtf8 = true;

            StreamReader sr = new StreamReader(fs, new UTF8Encoding(false, true));
            try
            {
                sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception)
            {
                sr.Close();
                chkUtf8 = false;
            }

            return chkUtf8;
        }

        /// <summary>
        /// Stores or reads a string in &lt;temp&gt;\&lt;guid&gt;\&lt;guid&gt;.raon.tmp through
        /// Dext5Utils.Base64Encoding and Base64Decoding, which must stay paired. "R" returns the
        /// stored text or "" when absent, "W" overwrites it, and other modes do nothing. Every
        /// call, reads included, creates the GUID folder through GetTempFileFolder, and a GUID that
        /// escapes the temp root throws.
        /// </summary>
        protected string FileLocationInfoReadWrite(string mode, string strGuid, string pNewfilelocation, string pPhysicalPath, string pVirtualPath)
        {
            string strFilePath = GetTempFileFolder(tempPath, strGuid, pPhysicalPath, pVirtualPath) + m_PathChar.ToString() + strGuid + m_strHSTempSuffix;
            if (mode == "R")
            {
                if (File.Exists(strFilePath))
                {
                    return Dext5Utils.Base64Decoding(File.ReadAllText(strFilePath));
                }
                else
                {
                    return "";
                }
            }
            else if (mode == "W")
            {
                File.WriteAllText(strFilePath, Dext5Utils.Base64Encoding(pNewfilelocation));
                return "";
            }

            return "";
        }

        /// <summary>
        /// Same store as FileLocationInfoReadWrite, for the shared value in
        /// &lt;guid&gt;.sharevalue.raon.tmp, plus "D" to delete just that file.
        /// </summary>
        protected string ShareValueInfoReadWrite(string mode, string strGuid, string pShareValue, string pPhysicalPath, string pVirtualPath)
        {
            string strFilePath = GetTempFileFolder(tempPath, strGuid, pPhysicalPath, pVirtualPath) + m_PathChar.ToString() + strGuid + m_strSVTempSuffix;
            if (mode == "R")
            {
                if (File.Exists(strFilePath))
                {
                    return Dext5Utils.Base64Decoding(File.ReadAllText(strFilePath));
                }
                else
                {
                    return "";
                }
            }
            else if (mode == "W")
            {
                File.WriteAllText(strFilePath, Dext5Utils.Base64Encoding(pShareValue));
                return "";
            }
            else if (mode == "D")
            {
                if (File.Exists(strFilePath))
                {
                    File.Delete(strFilePath);
                }

                return "";
            }

            return "";
        }

        /// <summary>
        /// Download progress lives in file names, not contents: a status "total|done" is stored as
        /// an empty file "total^done.tmp" in the GUID's temp folder, e.g. "10000|4096" becomes
        /// "10000^4096.tmp". "R" turns the chosen name back into the status, "W" adds a file, and
        /// "D" deletes the whole GUID folder with everything in it.
        /// </summary>
        protected string DownloadStatusInfoReadWrite(string mode, string strGuid, string pStatus, string pPhysicalPath, string pVirtualPath)
        {
            string fPath = GetTempFileFolder(tempPath, strGuid, pPhysicalPath, pVirtualPath) + m_PathChar.ToString();
            DirectoryInfo di = new DirectoryInfo(fPath);
            // The listing runs before the mode check, so it also runs for "D", on a folder
            // GetTempFileFolder has just ensured. R and W consider only the first two listed
            // files.
            FileInfo[] fi = di.GetFiles("*.tmp");

            if (mode == "R")
            {
                if (fi.Length == 1)
                {
                    return fi[0].Name.Replace(".tmp", "").Replace("^", "|");
                }
                else if (fi.Length > 1)
                {
                    string str1 = fi[0].Name.Replace(".tmp", "");
                    string str2 = fi[1].Name.Replace(".tmp", "");
                    // With two files, one whose status starts with C, E or F is preferred;
                    // otherwise the one with more bytes done after '^' wins. Example: "10000^4096"
                    // and "10000^8192" read as "10000|8192".
                    if (str1.Substring(0, 1) == "C" || str1.Substring(0, 1) == "E" || str1.Substring(0, 1) == "F")
                    {
                        return str1.Replace("^", "|");
                    }
                    else if (str2.Substring(0, 1) == "C" || str2.Substring(0, 1) == "E" || str2.Substring(0, 1) == "F")
                    {
                        return str2.Replace("^", "|");
                    }
                    else
                    {
                        long lsize1 = Convert.ToInt64(str1.Substring(str1.IndexOf("^") + 1));
                        long lsize2 = Convert.ToInt64(str2.Substring(str2.IndexOf("^") + 1));
                        if (lsize1 > lsize2)
                        {
                            return str1.Replace("^", "|");
                        }
                        else
                        {
                            return str2.Replace("^", "|");
                        }
                    }
                }
                else
                {
                    return "";
                }
            }
            else if (mode == "W")
            {
                // Before adding a file, W deletes whichever of two existing files R would not
                // pick, so when writes do not overlap, at most two status files exist after a
                // write.
                if (fi.Length > 1)
                {
                    string str1 = fi[0].Name.Replace(".tmp", "");
                    string str2 = fi[1].Name.Replace(".tmp", "");
                    if (str1.Substring(0, 1) == "C" || str1.Substring(0, 1) == "E" || str1.Substring(0, 1) == "F")
                    {
                        fi[1].Delete();
                    }
                    else if (str2.Substring(0, 1) == "C" || str2.Substring(0, 1) == "E" || str2.Substring(0, 1) == "F")
                    {
                        fi[0].Delete();
                    }
                    else
                    {
                        long lsize1 = Convert.ToInt64(str1.Substring(str1.IndexOf("^") + 1));
                        long lsize2 = Convert.ToInt64(str2.Substring(str2.IndexOf("^") + 1));
                        if (lsize1 > lsize2)
                        {
                            fi[1].Delete();
                        }
                        else
                        {
                            fi[0].Delete();
                        }
                    }
                }
                // FileMode.Create truncates a file of the same name, so rewriting the same status
                // leaves one file.
                using (FileStream fs = new FileStream(fPath + pStatus.Replace("|", "^") + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.SetLength(0);
                    fs.Close();
                }
                return "";
            }
            else if (mode == "D")
            {
                ForceDeleteDirectory(fPath);
                return "";
            }

            return "";
        }

        /// <summary>
        /// Returns "" when pFilePath lies inside one of the allowed folders, otherwise an error
        /// reply: 027 for "U" and 028 for "D". Any other flag gives "" even when no folder matches.
        /// A null array of allowed paths throws.
        /// </summary>
        protected static string AllowDirectoryPathCheck(string[] pAllowDirectoryPath, string pFilePath, string pCrossDomain, bool pServerErrorMessageFlag, string pUploadDownloadFlag, bool pFailStringFlag, string pResponseStringMode)
        {
            string returnValue = string.Empty;
            bool existFlag = false;
            for (int iAllowDirectoryPath = pAllowDirectoryPath.Length, j = 0; j < iAllowDirectoryPath; j++)
            {
                // Both sides are made absolute and given a trailing separator, so allowed
                // "D:\data" matches "D:\data\a.txt" and "D:\data" itself, but not
                // "D:\database\a.txt". StartsWith here is case-sensitive.
                string nPath = (new System.IO.FileInfo(pAllowDirectoryPath[j])).FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (((new System.IO.FileInfo(pFilePath)).FullName + Path.DirectorySeparatorChar).StartsWith(nPath))
                {
                    existFlag = true;
                    break;
                }
            }

            if (existFlag == false)
            {
                if (pUploadDownloadFlag == "U")
                {
                    // pFailStringFlag puts "[FAIL]" before the encoded text, and a non-empty
                    // pCrossDomain wraps the reply for postMessage relay.
                    returnValue = GetResultMessage((pFailStringFlag ? "[FAIL]" : "") + Base.GetResponseString("error|027|" + (pServerErrorMessageFlag ? "This is not an uploadable path." : ""), pResponseStringMode), ((!string.IsNullOrEmpty(pCrossDomain))));
                }
                else if (pUploadDownloadFlag == "D")
                {
                    returnValue = GetResultMessage((pFailStringFlag ? "[FAIL]" : "") + Base.GetResponseString("error|028|" + (pServerErrorMessageFlag ? "It is not a downloadable / openable path." : ""), pResponseStringMode), ((!string.IsNullOrEmpty(pCrossDomain))));
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns "" when pUrl is allowed, otherwise an error 032 reply. pDomain is allowed
        /// whenever a list applies. With no list and an empty pDirectDownload, only pDomain is
        /// allowed; with no list and a non-empty pDirectDownload, nothing is checked and every URL
        /// passes.
        /// </summary>
        protected static string AllowExternalDownloadUrlCheck(string[] pAllowExternalDownloadUrl, string pUrl, string pDomain, string pCrossDomain, bool pServerErrorMessageFlag, bool pFailStringFlag, string pResponseStringMode, string pDirectDownload)
        {
            string rtnVal = string.Empty;

            string[] arrAllowUrl = pAllowExternalDownloadUrl;
            if (string.IsNullOrEmpty(pDirectDownload) && (arrAllowUrl == null))
            {
                arrAllowUrl = new string[1];
                arrAllowUrl[0] = pDomain;
            }
            else if (arrAllowUrl != null)
            {
                string[] arrAllowUrlTemp = arrAllowUrl;
                int iArrAllowUrlTemp = arrAllowUrlTemp.Length;
                arrAllowUrl = new string[iArrAllowUrlTemp + 1];
                arrAllowUrl[0] = pDomain;
                for (int i = 0; i < iArrAllowUrlTemp; i++)
                {
                    arrAllowUrl[i + 1] = arrAllowUrlTemp[i];
                }
            }

            if (arrAllowUrl != null)
            {
                bool existFlag = false;

                for (int iAllowUrl = arrAllowUrl.Length, i = 0; i < iAllowUrl; i++)
                {
                    string strAllowUrl = arrAllowUrl[i].ToLower();
                    string strUrl = pUrl.ToLower();

                    // the allowed entry must name the whole host: what follows it is a path, a query or nothing, unless the entry names a path itself
                    if (strUrl.StartsWith(strAllowUrl) && (strUrl.Length == strAllowUrl.Length || "/?#".IndexOf(strUrl[strAllowUrl.Length]) > -1 || strAllowUrl.IndexOf('/', strAllowUrl.IndexOf("//") + 2) > -1))
                    {
                        existFlag = true;
                        break;
                    }
                }

                if (existFlag == false)
                {
                    rtnVal = GetResultMessage((pFailStringFlag ? "[FAIL]" : "") + GetResponseString("error|032|" + (pServerErrorMessageFlag ? "It is not a downloadable / openable url." : ""), pResponseStringMode), ((!string.IsNullOrEmpty(pCrossDomain))));
                }
            }

            return rtnVal;

        }

        /// <summary>
        /// Encodes reply text by mode: "1", "3" and "4" go through the Dext5Parameter builders, "2"
        /// through Dext5Utils.Base64Encoding, and any other mode returns the text unchanged. It is
        /// static, so the static check helpers can use it without an instance.
        /// </summary>
        public static string GetResponseString(string pText, string pResponseStringMode)
        {
            string strReturnValue = pText;

            if (pResponseStringMode == "1")
            {
                strReturnValue = Dext5Parameter.MakeParameter(strReturnValue);
            }
            else if (pResponseStringMode == "2")
            {
                strReturnValue = Dext5Utils.Base64Encoding(strReturnValue);
            }
            else if (pResponseStringMode == "3")
            {
                strReturnValue = Dext5Parameter.MakeParameterEx(strReturnValue);
            }
            else if (pResponseStringMode == "4")
            {
                strReturnValue = Dext5Parameter.MakeParameterEx2(strReturnValue);
            }

            return strReturnValue;
        }

        /// <summary>
        /// Rebuilds the incoming cookies as "a=1;b=2;" for forwarding to remote URLs: no space
        /// after ';', a trailing ';', and "" when there are no cookies.
        /// </summary>
        protected static string GetCookieValue(HttpContext pContext)
        {
            string sCookieValue = "";
            for (int iCnt = pContext.Request.Cookies.Count, i = 0; i < iCnt; i++)
            {
                sCookieValue = sCookieValue + pContext.Request.Cookies[i].Name + "=" + pContext.Request.Cookies[i].Value + ";";
            }

            return sCookieValue;
        }

        /// <summary>
        /// True when the pattern matches anywhere in the path, unless the pattern itself is
        /// anchored.
        /// </summary>
        protected bool CheckFilePath(Regex pCheckFilePathRegex, string pFilePath)
        {
            return pCheckFilePathRegex.IsMatch(pFilePath);
        }

        /// <summary>
        /// Same-domain replies pass unchanged; cross-domain ones are embedded in the postMessage
        /// page so the requesting page can read them.
        /// </summary>
        public static string GetResultMessage(string pResultMessage, bool pIsCrossDomain)
        {
            if (pIsCrossDomain == false)
            {
                return pResultMessage;
            }
            else
            {
                return strPostMessageText1 + pResultMessage + strPostMessageText2;
            }

        }

        /// <summary>
        /// Local-file counterpart of GetTextFileEncodingUrl: the same byte-order-mark checks on the
        /// first four bytes, then a strict UTF-8 read of the whole file. It returns
        /// Encoding.Default on no match or on any failure.
        /// </summary>
        protected Encoding GetTextFileEncoding(string fileName)
        {
            Encoding textEncoding = Encoding.Default;
            try
            {
                Stream fileStream = File.OpenRead(fileName);
                byte[] buffer = new byte[4];
                fileStream.Read(buffer, 0, buffer.Length);

                if ((buffer[0] & 0xFF) == 239 && (buffer[1] & 0xFF) == 187 && (buffer[2] & 0xFF) == 191)
                {
                    textEncoding = Encoding.UTF8;
                }
                else if ((buffer[0] & 0xFF) == 0xFE && (buffer[1] & 0xFF) == 0xFF)
                {
                    textEncoding = Encoding.GetEncoding(1201);
                }
                else if ((buffer[0] & 0xFF) == 0xFF && (buffer[1] & 0xFF) == 0xFE && ((buffer[2] & 0xFF) != 0 || (buffer[3] & 0xFF) != 0))
                {
                    textEncoding = Encoding.GetEncoding(1200);
                }
                else if ((buffer[0] & 0xFF) == 0 && (buffer[1] & 0xFF) == 0 && (buffer[2] & 0xFF) == 0xFE && (buffer[3] & 0xFF) == 0xFF)
                {
                    textEncoding = Encoding.GetEncoding(12001);
                }
                else if ((buffer[0] & 0xFF) == 0xFF && (buffer[1] & 0xFF) == 0xFE && (buffer[2] & 0xFF) == 0 && (buffer[3] & 0xFF) == 0)
                {
                    textEncoding = Encoding.GetEncoding(12000);
                }
                else
                {
                    fileStream.Close();
                    // The file is reopened so the UTF-8 test starts at byte 0. getIsUtf8 closes
                    // that stream, and the later Close on an already closed stream has no effect.
                    fileStream = File.OpenRead(fileName);

                    if (!getIsUtf8(fileStream))
                    {
                        textEncoding = Encoding.Default;
                    }
                    else
                    {
                        textEncoding = Encoding.UTF8;
                    }
                }

                if (fileStream != null)
                    fileStream.Close();
            }
            catch { }

            return textEncoding;
        }
    }
}
