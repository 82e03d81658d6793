/*
 * Routes HTTP requests from a file upload and download web component to processing classes,
 * picking one by the dext5CMD request parameter. It also renders a file viewer popup, runs
 * host-supplied custom downloads, and offers string encryption helpers. Hosts configure an
 * instance through the Set members, which only store values in private fields. Process, Viewer or
 * ProcessCustomDownload then read those fields, build a process object, give it credentials,
 * parameters and logging settings, and call its Run with the public events. Some fields change
 * during a call and keep the change for later calls on the same instance: the response string
 * mode, the general extension lists and the allowed download directories. Successful download
 * results become path and file name arrays that are handed to the open-download completion events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Entity;
using Obtarix.Dext5.Process.Common;
using Obtarix.Dext5.Process.Plugin;
using Obtarix.Dext5.Process.Html5;
using Obtarix.Dext5.Process.Html5Plus;
using Obtarix.Dext5.Process.Html4;
using Obtarix.Dext5.Common;

namespace Obtarix.Dext5
{
    /// <summary>
    /// Settings live in instance fields, and several of them are rewritten while a request is
    /// handled. Reusing one instance for many requests therefore carries those rewrites from one
    /// request into the next; in particular the secureMode "4" switch, the filled-in extension
    /// lists and the default download directory list all persist.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        #region "Public Event"
        /// <summary>
        /// Handed, with the other upload and open-download events, to the Run call of every process
        /// object; this class never raises it itself. Whether and when it fires is decided inside
        /// the process object.
        /// </summary>
        public event UploadHandlerBeforeInitializeDelegate UploadBeforeInitializeEvent;
        /// <summary>
        /// The Ex variants use different delegate types; Run receives the plain and the Ex form
        /// side by side, and the same holds for each before, complete and open-download pair below.
        /// </summary>
        public event UploadHandlerBeforeInitializeDelegateEx UploadBeforeInitializeEventEx;
        /// <summary>
        /// Besides Run, this event is also one of the three events handed to MakeZip.Run2 in the
        /// custom zip path.
        /// </summary>
        public event UploadHandlerBeforeCompleteDelegate UploadCompleteBeforeEvent;
        public event UploadHandlerBeforeCompleteDelegateEx UploadCompleteBeforeEventEx;
        /// <summary>
        /// Passed to Run and to MakeZip.Run2, like the before-complete event; this class itself
        /// only forwards it.
        /// </summary>
        public event UploadHandlerDelegate UploadCompleteEvent;
        public event UploadHandlerDelegateEx UploadCompleteEventEx;
        /// <summary>
        /// Older completion event, raised only by DownloadEvent with the context, the physical
        /// paths, the download names and any customValue values; exceptions from its handlers are
        /// swallowed there.
        /// </summary>
        public event OpenDownloadHandlerDelegate OpenDownloadCompleteEvent;
        /// <summary>
        /// Newer form of the same notification: DownloadEvent packs the same three arrays and the
        /// context into an UploadEventEntity. When both this and the older event are subscribed,
        /// both fire, the older one first.
        /// </summary>
        public event OpenDownloadHandlerDelegateEx OpenDownloadCompleteEventEx;
        /// <summary>
        /// Passed to Run and to MakeZip.Run2; no code in this class raises it.
        /// </summary>
        public event OpenDownloadBeforeInitializeDelegateEx OpenDownloadBeforeInitializeEventEx;
        /// <summary>
        /// Passed to Run only; MakeZip.Run2 does not receive it.
        /// </summary>
        public event OpenDownloadPathChangeDelegateEx OpenDownloadPathChangeEventEx;
        /// <summary>
        /// Handed to LogUtil.DextDebugEx on every log call in this class and to each process
        /// object's SetDebugMode, together with the debug flag, log type, level and path.
        /// </summary>
        public event LoggerDelegate LoggerEvent;
        #endregion

        /// <summary>
        /// Set by every SetDebugMode overload and passed with each log call; for type "C" it is
        /// also the directory that SetDebugMode creates.
        /// </summary>
        private string _str_DebugFilePath = string.Empty;
        /// <summary>
        /// Log type: "C" makes SetDebugMode create the debug directory, "L" makes it load a log4net
        /// XML configuration, and any other value skips both setups but is still passed to LogUtil.
        /// </summary>
        private string _str_logType = "C";
        /// <summary>
        /// Only the parameter-object SetDebugMode overload changes this level; the two other
        /// overloads leave "DEBUG" as it is.
        /// </summary>
        private string _str_logLevel = "DEBUG";

        /// <summary>
        /// False by default, so nothing is logged until SetDebugMode turns it on. The "L" setup
        /// turns it back off when the configuration file is missing or applying it throws.
        /// </summary>
        private bool _b_IsDebug;
        /// <summary>
        /// Black word list passed unchanged to upload, merge and download process objects; it stays
        /// null until SetFileBlackWordList assigns it.
        /// </summary>
        private string[] _strary_fileBlackWordList;
        /// <summary>
        /// External URL allow list given to Download, MultiDownload, MakeZip, Open and
        /// OpenFileCheck inside Process; the custom MakeZip path passes null instead.
        /// </summary>
        private string[] _arr_allowExternalDownloadUrl;
        /// <summary>
        /// Passed by ref to every Run and Run2 call, so a process object can replace it;
        /// SetCustomError fills it ahead of time.
        /// </summary>
        private Common.Dext5CustomError _CustomError;
        /// <summary>
        /// Forwarded to Dext5Parameter.SetParameter on every parse of request parameters in this
        /// class, including the parse inside GetRequestValue.
        /// </summary>
        private bool _b_enforceEncryptParameter;
        /// <summary>
        /// Given to the upload, merge, Html5Plus and resume process objects; Plugin.ResumeEnd does
        /// not receive it, and nothing fills a default for uploads.
        /// </summary>
        private string[] _arr_allowUploadDirectoryPath;
        /// <summary>
        /// If still null when Process runs and either the physical path or the download root is
        /// set, Process fills it from those two paths, and that value then stays for later calls.
        /// </summary>
        private string[] _arr_allowDownloadDirectoryPath;
        /// <summary>
        /// Null until SetFileNameRule runs; Process copies it into upload parameters only when it
        /// is set.
        /// </summary>
        private string _str_fileNameRule;
        /// <summary>
        /// Null until SetFileNameRuleEx runs; copied into upload parameters under the same rule as
        /// the file name rule.
        /// </summary>
        private string _str_fileNameRuleEx;
        /// <summary>
        /// Passed to MultiDownload and MakeZip only, in both Process and the custom download paths.
        /// </summary>
        private bool _b_zipFailFileAllow;
        /// <summary>
        /// Chooses the click attributes that Viewer writes on images: false closes the window, true
        /// calls a page function.
        /// </summary>
        private bool _b_useViewerImageClickEvent;
        /// <summary>
        /// Forwarded through SetUseFilePathSemicolon only in the shared tail of Process; the custom
        /// download paths do not forward it.
        /// </summary>
        private bool _b_useFilePathSemicolon;
        /// <summary>
        /// Directories garbage cleaning must not touch. When null, Process fills a platform default
        /// on the first cleanup pass and keeps it in this field.
        /// </summary>
        private string[] _arr_notAllowGarbageCleanDirectoryPath;
        /// <summary>
        /// Given to Html5 upload, plugin upload, resume end, merge, resume upload and both
        /// Html5Plus upload process objects.
        /// </summary>
        private bool _b_useShareValue;
        /// <summary>
        /// Passed to MultiDownload and MakeZip only.
        /// </summary>
        private bool _b_useHighCompressionRatio;

        /// <summary>
        /// Seconds written to Server.ScriptTimeout at the start of every Process call; the 1200
        /// default is twenty minutes.
        /// </summary>
        private int _i_ScriptTimeout = 1200;
        private string _str_licenseKeyPath = string.Empty;
        private string _str_tempPath = string.Empty;
        /// <summary>
        /// Virtual path counterpart of the physical path, passed alongside it to upload, download,
        /// zip, status and cleanup process objects.
        /// </summary>
        private string _str_virtualPath = string.Empty;
        /// <summary>
        /// Physical upload root; besides being passed to process objects, it is one of the two
        /// sources Process uses for the default download directory list.
        /// </summary>
        private string _str_physicalPath = string.Empty;
        private string _str_ConfigPhysicalPath = string.Empty;
        private bool _b_downloadVirtualPath = true;
        /// <summary>
        /// Forwarded through SetRemoveExtSpecialSymbol only in the shared tail of Process; the
        /// custom download paths leave the process object's own setting.
        /// </summary>
        private bool _b_removeExtSpecialSymbol = true;
        /// <summary>
        /// Default zip name passed to download, multi-download, open, open-check and custom
        /// download process objects.
        /// </summary>
        private string _str_zipFileName = "download.zip";
        /// <summary>
        /// Age in days handed to the Garbage process object on each cleanup pass.
        /// </summary>
        private int _i_garbageCleanDay = 2;
        /// <summary>
        /// General extension lists. While both are empty, each command copies in the upload or the
        /// download list, so whichever kind of command comes first fills them for the lifetime of
        /// the instance, and later commands no longer copy anything.
        /// </summary>
        private string _str_fileBlackList = string.Empty;
        private string _str_fileWhiteList = string.Empty;
        /// <summary>
        /// Credential method handed to every SetNetworkCredentials call; no setter in this class
        /// changes it.
        /// </summary>
        private string _str_Credentials_Method = "impersonate";
        /// <summary>
        /// Filled by SetNetworkCredentials together with the password and domain; if that is never
        /// called, empty strings are passed on.
        /// </summary>
        private string _str_Credentials_UserID = string.Empty;
        private string _str_Credentials_UserPassword = string.Empty;
        private string _str_Credentials_Domain = string.Empty;
        /// <summary>
        /// Viewer asset overrides; any that stay empty leave Viewer on its built-in relative
        /// default.
        /// </summary>
        private string _str_viewerJsPath = string.Empty;
        private string _str_photoviewerJsPath = string.Empty;
        private string _str_photoviewerCssPath = string.Empty;
        private string _str_viewerJs2Path = string.Empty;
        private string _str_viewerCssPath = string.Empty;
        private string _str_viewerLoadingImagePath = string.Empty;
        private string _str_viewerBrokenImagePath = string.Empty;
        /// <summary>
        /// Upload-specific extension lists set by SetUploadCheckFileExtension; read only while both
        /// general lists are empty.
        /// </summary>
        private string _str_fileBlackList_upload = string.Empty;
        private string _str_fileWhiteList_upload = string.Empty;
        /// <summary>
        /// Download-specific extension lists set by SetDownloadCheckFileExtension; read only while
        /// both general lists are empty.
        /// </summary>
        private string _str_fileBlackList_download = string.Empty;
        private string _str_fileWhiteList_download = string.Empty;
        /// <summary>
        /// Forwarded to Download, MultiDownload, Open and OpenFileCheck; MakeZip in Process always
        /// receives false instead.
        /// </summary>
        private bool _b_externalWebFileDirectDownload = true;
        private bool _b_useExternalDownload = true;
        /// <summary>
        /// Zip64 mode string passed to MultiDownload and MakeZip through SetEnableZip64; it is
        /// stored exactly as given, without validation.
        /// </summary>
        private string _str_enableZip64 = "asnecessary";
        /// <summary>
        /// Slice append mode, given only to the Html5 upload and merge process objects.
        /// </summary>
        private bool _b_html5SliceAppend = true;
        /// <summary>
        /// Download root passed to download-side processes and used with the physical path to seed
        /// the download directory list; the custom MakeZip path gets an empty string instead.
        /// </summary>
        private string _str_downloadRootPath = string.Empty;
        private string _str_allowExtensionSpecialSymbol = string.Empty;
        /// <summary>
        /// Where download status is kept, passed to download, zip and status processes; the value
        /// is not checked here.
        /// </summary>
        private string _str_downloadStatusSave = "session";
        private string _str_zipFilePassword = "";
        /// <summary>
        /// When false, error replies carry only the code and no English text: every error string
        /// built in this class appends its message only when this flag is true.
        /// </summary>
        private bool _b_serverErrorMessageFlag = true;
        /// <summary>
        /// Format selector passed to Base.GetResponseString and to every process object. It starts
        /// as "1"; SetResponseStringMode may lower "2" to "1", and any parse that sees secureMode
        /// "4" sets it to "4" for the rest of the instance's life.
        /// </summary>
        private string _str_responseStringMode = "1";
        private bool _b_externalFileBasicCookieSetting = true;
        /// <summary>
        /// Turns the daily garbage-clean pass in Process on or off; the other entry points never
        /// clean.
        /// </summary>
        private bool _b_useGarbageClean = true;

        #region Debug Mode
        /// <summary>
        /// Directory logging setup: stores the flag and path, forces log type "C" and creates the
        /// directory when absent. debugFilePath must be a usable directory path, since
        /// Directory.CreateDirectory throws on null or empty input and this method does not catch
        /// it.
        /// </summary>
        public void SetDebugMode(bool isDebug, string debugFilePath)
        {
            _b_IsDebug = isDebug;
            _str_DebugFilePath = debugFilePath;
            _str_logType = "C";

            if (!Directory.Exists(debugFilePath))
                Directory.CreateDirectory(debugFilePath);
        }

        /// <summary>
        /// Three-argument form: "C" behaves like the two-argument overload, "L" tries to configure
        /// log4net, and any other type only stores the values without touching the file system.
        /// </summary>
        public void SetDebugMode(bool pIsDebug, string pLogType, string pDebugFilePath)
        {
            _b_IsDebug = pIsDebug;
            _str_logType = pLogType;
            _str_DebugFilePath = pDebugFilePath;

            if (pLogType == "C")
            {
                if (!Directory.Exists(pDebugFilePath))
                    Directory.CreateDirectory(pDebugFilePath);
            }
            else if (pLogType == "L")
            {
                try
                {
                    // A null path leaves debugging on with no log4net setup at all; only a missing
                    // configuration file or an exception turns it off.
                    if (pDebugFilePath != null)
                    {
                        string configurationPath = string.Empty;

                        // The path may name the configuration file itself or a directory holding
                        // Log4Net.xml. Example: an existing file "C:\logs\cfg.xml" is used as it
                        // is, while a directory "C:\logs" becomes "C:\logs\Log4Net.xml".
                        if (File.Exists(pDebugFilePath))
                        {
                            configurationPath = pDebugFilePath;
                        }
                        else
                        {
                            configurationPath = Path.Combine(pDebugFilePath, "Log4Net.xml");
                        }

                        if (File.Exists(configurationPath))
                        {
                            try
                            {
                                // log4net is reached through reflection by assembly-qualified
                                // name, so this assembly needs no compile-time reference to it.
                                // When log4net cannot be loaded, the type is null and nothing
                                // happens, leaving debugging switched on.
                                Type type = Type.GetType("log4net.Config.XmlConfigurator, log4net");

                                if (type != null)
                                {
                                    // Picks the static Configure overload that takes a FileInfo;
                                    // invoking it with a null target works because the method is
                                    // static.
                                    System.Reflection.MethodInfo methodInfo = type.GetMethod("Configure", new Type[] { typeof(FileInfo) });

                                    if (methodInfo != null)
                                    {
                                        methodInfo.Invoke(null, new object[] { new FileInfo(configurationPath) });
                                    }
                                }
                            }
                            catch
                            {
                                _b_IsDebug = false;
                            }
                        }
                        else
                        {
                            _b_IsDebug = false;
                        }
                    }
                }
                catch
                {
                    _b_IsDebug = false;
                }
            }
        }

        /// <summary>
        /// Configures logging from a parameter object. Unlike the other overloads it also sets the
        /// log level, and for "L" it reads the configuration location from LogConfigPath instead of
        /// the debug path.
        /// </summary>
        public void SetDebugMode(DEXT5ParameterVo parameterVo)
        {
            _b_IsDebug = parameterVo.IsDebug;
            _str_logType = parameterVo.LogType;
            _str_logLevel = parameterVo.LogLevel;
            _str_DebugFilePath = parameterVo.DebugFilePath;

            if (_str_logType == "C")
            {
                if (!Directory.Exists(_str_DebugFilePath))
                    Directory.CreateDirectory(_str_DebugFilePath);
            }
            else if (_str_logType == "L")
            {
                try
                {
                    string configurationPath = parameterVo.LogConfigPath;

                    // A path that is not an existing file is treated as a directory holding
                    // Log4Net.xml. A null or empty path skips the combine, File.Exists then
                    // returns false, and debugging is switched off below.
                    if ((!string.IsNullOrEmpty(configurationPath)) && (!File.Exists(configurationPath)))
                    {
                        configurationPath = Path.Combine(configurationPath, "Log4Net.xml");
                    }

                    if (File.Exists(configurationPath))
                    {
                        try
                        {
                            Type type = Type.GetType("log4net.Config.XmlConfigurator, log4net");

                            if (type != null)
                            {
                                System.Reflection.MethodInfo methodInfo = type.GetMethod("Configure", new Type[] { typeof(FileInfo) });

                                if (methodInfo != null)
                                {
                                    methodInfo.Invoke(null, new object[] { new FileInfo(configurationPath) });
                                }
                            }
                        }
                        catch
                        {
                            _b_IsDebug = false;
                        }
                    }
                    else
                    {
                        _b_IsDebug = false;
                    }
                }
                catch
                {
                    _b_IsDebug = false;
                }
            }
        }
        #endregion

        #region Dext5 CustomError
        /// <summary>
        /// Stores an error object that each Run receives by ref; the one-argument form carries only
        /// a message, the two-argument form also a code.
        /// </summary>
        public void SetCustomError(string errorMessage)
        {
            _CustomError = new Common.Dext5CustomError(errorMessage);
        }

        public void SetCustomError(string errorCode, string errorMessage)
        {
            _CustomError = new Common.Dext5CustomError(errorCode, errorMessage);
        }
        #endregion

        #region Script Timeout
        /// <summary>
        /// Write-only; Process copies the value into Server.ScriptTimeout at the start of each
        /// call.
        /// </summary>
        public int SetScriptTimeout
        {
            set
            {
                _i_ScriptTimeout = value;
            }
        }
        #endregion

        #region Enable Zip64
        public string SetEnableZip64
        {
            set
            {
                _str_enableZip64 = value;
            }
        }
        #endregion
        
        #region External Web File Download
        public bool SetExternalWebFileDirectDownload
        {
            set
            {
                _b_externalWebFileDirectDownload = value; 
            }
        }
        #endregion

        #region External Download
        public bool SetUseExternalDownload
        {
            set
            {
                _b_useExternalDownload = value;
            }
        }
        #endregion

        #region AllowExternalDownloadUrl
        public string[] SetAllowExternalDownloadUrl
        {
            set
            {
                _arr_allowExternalDownloadUrl = value;
            }
        }
        #endregion

        #region Network Credentials
        /// <summary>
        /// Stores credentials that are passed with the fixed "impersonate" method to each process
        /// object; after each Run this class calls ImpersonatorDispose on that object.
        /// </summary>
        public void SetNetworkCredentials(string userID, string userPassword, string domain)
        {
            _str_Credentials_UserID = userID;
            _str_Credentials_UserPassword = userPassword;
            _str_Credentials_Domain = domain;
        }
        #endregion

        #region License File Path
        public string SetLicenseKeyPath
        {
            set
            {
                _str_licenseKeyPath = value;
            }
        }
        #endregion

        #region Garbage Clean Setting
        public int SetGarbageCleanDay
        {
            set
            {
                _i_garbageCleanDay = value;
            }
        }
        #endregion

        #region ZipFileName
        public string SetZipFileName
        {
            set
            {
                _str_zipFileName = value;
            }
        }
        #endregion

        #region ResponseSet
        public bool SetDownLoadVirtualPath
        {
            set
            {
                _b_downloadVirtualPath = value;
            }
        }
        #endregion

        #region RemoveExtSpecialSymbol
        public bool SetRemoveExtSpecialSymbol
        {
            set
            {
                _b_removeExtSpecialSymbol = value;
            }
        }
        #endregion

        #region TempPath
        /// <summary>
        /// Temporary directory handed to upload, download, zip, status and cleanup process objects.
        /// </summary>
        public string SetTempPath
        {
            set
            {
                _str_tempPath = value;
            }
        }
        #endregion

        #region ConfigPath
        /// <summary>
        /// Used only for the ConfigXML process object built for configRequest.
        /// </summary>
        public string SetConfigPhysicalPath
        {
            set
            {
                _str_ConfigPhysicalPath = value;
            }
        }
        #endregion
        
        #region VirtualPath
        public string SetVirtualPath
        {
            set
            {
                _str_virtualPath = value;
            }
        }
        #endregion

        #region PhysicalPath
        public string SetPhysicalPath
        {
            set
            {
                _str_physicalPath = value;
            }
        }
        #endregion

        #region FileBlackList
        public string SetFileBlackList
        {
            set
            {
                _str_fileBlackList = value;
            }
        }
        #endregion

        #region FileWhiteList
        public string SetFileWhiteList
        {
            set
            {
                _str_fileWhiteList = value;
            }
        }
        #endregion

        #region FileBlackWordList
        public string[] SetFileBlackWordList
        {
            set
            {
                _strary_fileBlackWordList = value;
            }
        }
        #endregion

        #region ViewerJsPath
        /// <summary>
        /// Viewer falls back to a relative default for each viewer asset path left empty, so
        /// setting an empty string restores the default.
        /// </summary>
        public string SetViewerJsPath
        {
            set
            {
                _str_viewerJsPath = value;
            }
        }
        #endregion
        
        #region Photoviewer/Css Path
        public string SetPhotoViewerCssPath
        {
            set
            {
                _str_photoviewerCssPath = value;
            }
        }
        #endregion
        
        #region Photoviewer/Js Path
        public string SetPhotoViewerJsPath
        {
            set
            {
                _str_photoviewerJsPath = value;
            }
        }
        #endregion
        
        #region Html4 Viewer Js2 Path
        public string SetViewerJs2Path
        {
            set
            {
                _str_viewerJs2Path = value;
            }
        }
        #endregion
        
        #region ViewerCssPath
        public string SetViewerCssPath
        {
            set
            {
                _str_viewerCssPath = value;
            }
        }
        #endregion
        
        #region Viewer Loading Image Path
        public string SetViewerLoadingImagePath
        {
            set
            {
                _str_viewerLoadingImagePath = value;
            }
        }
        #endregion
        
        #region BrokenImagePath
        public string SetViewerBrokenImagePath
        {
            set
            {
                _str_viewerBrokenImagePath = value;
            }
        }
        #endregion

        #region Html5 Slice Upload Append Mode
        public bool SetHtml5SliceAppend
        {
            set
            {
                _b_html5SliceAppend = value;
            }
        }
        #endregion

        #region DownloadRootPath
        public string SetDownloadRootPath
        {
            set
            {
                _str_downloadRootPath = value;
            }
        }
        #endregion
        
        #region SetAllowExtensionSpecialSymbol
        public string SetAllowExtensionSpecialSymbol
        {
            set
            {
                _str_allowExtensionSpecialSymbol = value;
            }
        }
        #endregion

        #region DownloadStatusSave
        public string SetDownloadStatusSave
        {
            set
            {
                _str_downloadStatusSave = value;
            }
        }
        #endregion
        
        #region ZipFilePassword
        public string SetZipFilePassword
        {
            set
            {
                _str_zipFilePassword = value;
            }
        }
        #endregion
        
        #region ServerErrorMessageFlag
        public bool SetServerErrorMessageFlag
        {
            set
            {
                _b_serverErrorMessageFlag = value;
            }
        }
        #endregion

        #region EnforceEncryptParameter
        public bool SetEnforceEncryptParameter
        {
            set
            {
                _b_enforceEncryptParameter = value;
            }
        }
        #endregion

        #region AllowUploadDirectoryPath
        /// <summary>
        /// Null means no directory list reaches the upload classes; unlike downloads, nothing fills
        /// a default here.
        /// </summary>
        public string[] SetAllowUploadDirectoryPath
        {
            set
            {
                _arr_allowUploadDirectoryPath = value;
            }
        }
        #endregion

        #region AllowDownloadDirectoryPath
        /// <summary>
        /// Setting this, even to an empty array, stops Process from building the default list,
        /// because the default applies only while the field is null.
        /// </summary>
        public string[] SetAllowDownloadDirectoryPath
        {
            set
            {
                _arr_allowDownloadDirectoryPath = value;
            }
        }
        #endregion

        #region FileNameRule
        /// <summary>
        /// Accepts only "GUID" or "REALFILENAME" exactly, case-sensitively; any other value,
        /// including null or lowercase "guid", stores "GUID".
        /// </summary>
        public string SetFileNameRule
        {
            set
            {
                if (value == "GUID" || value == "REALFILENAME")
	            {
	                _str_fileNameRule = value;				
	            }
	            else
	            {
	                _str_fileNameRule = "GUID";
	            }
            }
        }
        #endregion

        #region FileNameRuleEx
        /// <summary>
        /// Accepts "", "_", "#" or "i" exactly; anything else, null included, becomes "_".
        /// </summary>
        public string SetFileNameRuleEx
        {
            set
            {
                if (value == "" || value == "_" || value == "#" || value == "i")
                {
                    _str_fileNameRuleEx = value;
                }
                else
                {
                    _str_fileNameRuleEx = "_";
                }
            }
        }
        #endregion

        #region Response String Mode
        /// <summary>
        /// Stores the mode, then lowers "2" to "1" whenever the current request carries a Referer
        /// header; with no Referer, "2" stays. A later secureMode "4" during parsing still
        /// overrides either value.
        /// </summary>
        public void SetResponseStringMode(HttpContext context, string value)
        {
            _str_responseStringMode = value;

            Uri urlReferrer = context.Request.UrlReferrer;
            if (_str_responseStringMode == "2" && urlReferrer != null)
            {
                _str_responseStringMode = "1";
            }
        }
        #endregion

        #region External File Basic Cookie Setting
        public bool SetExternalFileBasicCookieSetting
        {
            set
            {
                _b_externalFileBasicCookieSetting = value;
            }
        }
        #endregion
        
        #region Zip Fail File Allow
        public bool SetZipFailFileAllow
        {
            set
            {
                _b_zipFailFileAllow = value;
            }
        }
        #endregion

        #region Use Viewer Image Click Event
        public bool SetUseViewerImageClickEvent
        {
            set
            {
                _b_useViewerImageClickEvent = value;
            }
        }
        #endregion

        #region UseFilePathSemicolon

        public bool SetUseFilePathSemicolon
        {
            set
            {
                _b_useFilePathSemicolon = value;
            }
        }

        #endregion

        #region BasicCheckFileExtension

        /// <summary>
        /// 0 fills the upload block list and 1 the upload allow list; other values change nothing.
        /// Process reads these only while both general lists are empty.
        /// </summary>
        public void SetUploadCheckFileExtension(int iAllowOrLimit, string sFileExtensionList)
        {
            if (iAllowOrLimit == 0)
            {
                _str_fileBlackList_upload = sFileExtensionList;
            }
            else if (iAllowOrLimit == 1)
            {
                _str_fileWhiteList_upload = sFileExtensionList;
            }
        }

        /// <summary>
        /// Same convention for downloads: 0 sets the block list, 1 the allow list, other values are
        /// ignored.
        /// </summary>
        public void SetDownloadCheckFileExtension(int iAllowOrLimit, string sFileExtensionList)
        {
            if (iAllowOrLimit == 0)
            {
                _str_fileBlackList_download = sFileExtensionList;
            }
            else if (iAllowOrLimit == 1)
            {
                _str_fileWhiteList_download = sFileExtensionList;
            }
        }
        #endregion

        #region NotAllowGarbageCleanDirectoryPath

        /// <summary>
        /// Setting this replaces the platform default entirely; setting null brings the default
        /// back on the next cleanup pass.
        /// </summary>
        public string[] SetNotAllowGarbageCleanDirectoryPath
        {
            set
            {
                _arr_notAllowGarbageCleanDirectoryPath = value;
            }
        }

        #endregion
        
        #region UseGarbageClean
        public bool SetUseGarbageClean
        {
            set
            {
                _b_useGarbageClean = value;
            }
        }
        #endregion

        #region UseShareValue
        public bool SetUseShareValue
        {
            set
            {
                _b_useShareValue = value;
            }
        }
        #endregion

        #region UseHighCompressionRatio
        public bool SetUseHighCompressionRatio
        {
            set
            {
                _b_useHighCompressionRatio = value;
            }
        }
        #endregion


        #region Process 파일 처리
        /// <summary>
        /// DEXT5 Upload component process
        /// </summary>
        public void Process(HttpContext context)
        {
            // CORS preflight OPTIONS requests get an empty response and skip the timeout,
            // parameter parsing and cleanup entirely.
            if (context.Request.HttpMethod.ToLower() == "options")//Preflight Option
            {
                return;
            }

            context.Server.ScriptTimeout = _i_ScriptTimeout;

            // One parameter object per request; SetParameter fills it, and it is later handed to
            // every process object through SetDextParam.
            ParamEntity paramEntity = new ParamEntity(context);

            try
            {
                // Only the exact string "error" counts as a failed parse; any other result, empty
                // included, falls through to dispatch.
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);
                // secureMode "4" overwrites the instance field, so every later reply from this
                // instance, in this call and in later calls, uses mode 4.
                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }

                // The empty-string test adds nothing, since only "error" can pass the second
                // comparison.
                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    // The raw request value is read here, since the parsed entity came from the
                    // failed parse.
                    string cmd = context.Request["dext5CMD"];

                    bool isPlugin = CheckCaller(context, "ieplugin");

                    if (cmd != null)
                    {
                        // A download status poll is answered with an "[OKDS]" reply carrying "F|"
                        // instead of error 001, and it is not logged as an error.
                        if (cmd == "ds")
                        {
                            CheckDext5CMD = "[OKDS]" + Obtarix.Dext5.Process.Base.GetResponseString("F|", _str_responseStringMode);
                        }
                        else
                        {
                            CheckDext5CMD = Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - CheckDext5CMD : " + cmd, this._str_DebugFilePath);

                            // The "[FAIL]" marker is added for the plugin user agent and for the
                            // open, open-check, download, multi-download and zip commands.
                            if (isPlugin ||
                                cmd == "ofc" || cmd == "openRequest" || cmd == "downloadRequest" || cmd == "mdr" || cmd == "mzf")
                            {
                                CheckDext5CMD = "[FAIL]" + CheckDext5CMD;
                            }

                            // initRequest errors also carry the server version after a vertical
                            // tab character, appended after any "[FAIL]" prefix.
                            if (cmd == "initRequest")
                            {
                                CheckDext5CMD += "\u000B" + Obtarix.Dext5.Process.Version._UploadServerVersion;
                            }
                        }
                    }
                    else
                    {
                        // A missing command is logged before the reply is built; with no command
                        // to test, only the plugin user agent gets "[FAIL]".
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - CheckDext5CMD : null", this._str_DebugFilePath);
                        CheckDext5CMD = Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);

                        if (isPlugin)
                        {
                            CheckDext5CMD = "[FAIL]" + CheckDext5CMD;
                        }
                    }

                    // Clears anything already buffered so the error text is the whole body.
                    context.Response.Clear();
                    context.Response.Write(CheckDext5CMD);

                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from building the error reply ends the request
                // with error 001 and a log line; no "[FAIL]" prefix is added on this path.
                context.Response.Clear();
                context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            // An empty command skips dispatch and falls through to the error 001 reply at the end
            // of the method.
            if (!String.IsNullOrEmpty(paramEntity.dext5CMD))
            {
                string dext5CMD = paramEntity.dext5CMD;

                // For upload-type commands, the configured name rules replace the client's, but
                // only where the client sent a rule, meaning non-null, and the host has set one.
                if (dext5CMD == "uploadRequest" || dext5CMD == "uploadPRequest" || dext5CMD == "uploadHtml4Request" || dext5CMD == "uploadHtml4SWFRequest"
                   || dext5CMD == "uzr" || dext5CMD == "uefr" || dext5CMD == "uploadPlugIn" || dext5CMD == "mergeRequest" || dext5CMD == "h5rur" || dext5CMD == "h5pbe")
                {
                    if (paramEntity.fileNameRule != null && _str_fileNameRule != null )
                    {
                        paramEntity.fileNameRule = _str_fileNameRule;
                    }

                    if (paramEntity.fileNameRuleEx != null && _str_fileNameRuleEx != null)
                    {
                        paramEntity.fileNameRuleEx = _str_fileNameRuleEx;
                    }
                }

                // Shared by the cleanup pass and the switch; each case overwrites it before the
                // gcRequest tail uses it.
                Obtarix.Dext5.Process.Base dext5Process = null;

                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - " + dext5CMD + " Process Start", this._str_DebugFilePath);

                // Day stamp in yyyy-MM-dd form. Base.strGarbageCleanDate is reached through the
                // type, so it is shared across instances and the pass runs at most once per
                // calendar day per application domain.
                string clearDateCheck = DateTime.Now.ToString("yyyy-MM-dd");

                if (_b_useGarbageClean)
                {
                    // Example: if the stored stamp holds the previous day, it parses earlier than
                    // today's stamp, so cleanup runs and the stamp moves to today; the next
                    // request that day finds equal dates and skips. An empty stamp always triggers
                    // a run.
                    if (string.IsNullOrEmpty(Obtarix.Dext5.Process.Base.strGarbageCleanDate) || Convert.ToDateTime(Obtarix.Dext5.Process.Base.strGarbageCleanDate) < Convert.ToDateTime(clearDateCheck))
                    {
                        // The stamp moves before cleanup runs, so a failed cleanup is not retried
                        // until the next day.
                        Obtarix.Dext5.Process.Base.strGarbageCleanDate = clearDateCheck;

                        if (_arr_notAllowGarbageCleanDirectoryPath == null)
                        {
                            // The platform check is a substring test for "win" in the lower-cased
                            // OS version string; anything else gets the Unix-style system
                            // directories below.
                            if ((Environment.OSVersion.ToString().ToLower()).IndexOf("win") > -1)
                            {
                                // Each environment-expanded path goes through FileInfo.FullName to
                                // get an absolute form; the list is kept in the field and reused
                                // on later passes.
                                _arr_notAllowGarbageCleanDirectoryPath = new string[]
                                {
                                    new FileInfo(System.Environment.ExpandEnvironmentVariables("%USERPROFILE%" + "\\" + "Application Data")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%USERPROFILE%" + "\\" + "AppData")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%USERPROFILE%" + "\\" + "Local Settings\\Application Data")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%USERPROFILE%" + "\\" + "Start Menu\\Programs")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%windir%")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%ProgramData%")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%ProgramFiles%")).FullName
                                    , new FileInfo(System.Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%")).FullName
                                };
                            }
                            else
                            {
                                _arr_notAllowGarbageCleanDirectoryPath = new string[] { "/bin", "/boot", "/etc", "/sbin", "/usr/bin", "/usr/include", "/usr/lib", "/usr/sbin", "/lib" };
                            }
                        }

                        // Cleanup runs as its own process object with the same credentials,
                        // parameters and logging as a normal command, before that command is
                        // built.
                        dext5Process = new Garbage(context, _str_tempPath, _i_garbageCleanDay, _str_physicalPath, _str_virtualPath, _b_serverErrorMessageFlag, _str_responseStringMode, _arr_notAllowGarbageCleanDirectoryPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetDextParam(paramEntity);
                        dext5Process.SetDebugMode(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, _str_DebugFilePath);
                        try
                        {
                            // Cleanup errors are swallowed, so the requested command still runs
                            // after a failed cleanup.
                            dext5Process.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                        }
                        catch (Exception)
                        {
                        }

                        // Impersonator Dispose
                        dext5Process.ImpersonatorDispose();
                    }
                }

                // Without a list of its own, a download or open stays inside the upload folder and the download root.
                if (_arr_allowDownloadDirectoryPath == null && (!String.IsNullOrEmpty(_str_physicalPath) || !String.IsNullOrEmpty(_str_downloadRootPath)))
                    _arr_allowDownloadDirectoryPath = Array.FindAll(new string[] { _str_physicalPath, _str_downloadRootPath }, path => !String.IsNullOrEmpty(path));

                // Each case builds its process object and jumps with goto to the gcRequest label,
                // which holds the setup, Run, completion events and error handling shared by all
                // commands; only default returns without reaching it.
                switch (dext5CMD)
                {
                    // 라이센스 체크
                    case "initRequest":
                        // The license check takes no paths, lists or credentials, only the error
                        // flag and response mode.
                        dext5Process = new LicenseCheck(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                        goto case "gcRequest";
                    // ConfigFile 리턴(Plugin 전용)
                    case "configRequest":
                        dext5Process = new Obtarix.Dext5.Process.Common.ConfigXML(context, _str_ConfigPhysicalPath, _b_serverErrorMessageFlag, _str_responseStringMode);
                        goto case "gcRequest";
                    // Html5 File Upload
                    case "uploadRequest":
                        // While both general lists are empty, the upload allow list is copied in.
                        // The second test then fails if that list was non-empty, so the block list
                        // is copied only when no allow list exists. Example: upload allow
                        // "jpg,png" and upload block "exe" both set, so only the allow list
                        // becomes active.
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        // Html5 upload takes the share-value flag and later the slice append mode,
                        // in addition to the common upload arguments.
                        dext5Process = new Obtarix.Dext5.Process.Html5.Upload(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetHtml5SliceAppend(_b_html5SliceAppend);
                        goto case "gcRequest";
                    // Html5 On Progress File Upload
                    case "uploadPRequest":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        // The progress upload gets neither the share-value flag nor the slice
                        // append mode.
                        dext5Process = new UploadOnProgress(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Html4 File Upload
                    case "uploadHtml4Request":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        // displayFileSize "1" picks the UploadProgress class; any other value uses
                        // the plain Html4 upload.
                        if (paramEntity.displayFileSize.Equals("1"))
                        {
                            dext5Process = new UploadProgress(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        }
                        else
                        {
                            dext5Process = new Obtarix.Dext5.Process.Html4.Upload(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        }
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Html4 Flash File Upload
                    case "uploadHtml4SWFRequest":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new UploadSWF(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "uh4fc":
                        dext5Process = new FileCheck(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                        goto case "gcRequest";
                    case "uh4s":
                        dext5Process = new UploadStatus(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                        goto case "gcRequest";
                    case "uzr":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new UploadZeroFile(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "uefr":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new UploadEmptyFolder(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // IE Plugin File Upload
                    case "uploadPlugIn":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new Obtarix.Dext5.Process.Plugin.Upload(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Plugin resume end does not receive the upload directory list, unlike the
                    // other upload classes.
                    case "uploadPLResumeEnd":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new Obtarix.Dext5.Process.Plugin.ResumeEnd(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);

                        goto case "gcRequest";
                    // Html5 Slice File Upload(Merge)
                    case "mergeRequest":
                        // Merge takes no extension lists, only the black word list and the upload
                        // directory list.
                        dext5Process = new Merge(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _b_serverErrorMessageFlag, _strary_fileBlackWordList, _arr_allowUploadDirectoryPath, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetHtml5SliceAppend(_b_html5SliceAppend);
                        goto case "gcRequest";
                    // Download(Single file)
                    case "downloadRequest":
                        // Download commands copy in the download lists by the same allow-first
                        // rule as uploads.
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                        dext5Process = new Obtarix.Dext5.Process.Common.Download(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_downloadRootPath, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _arr_allowExternalDownloadUrl, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetExternalWebFileDirectDownload(_b_externalWebFileDirectDownload);
                        dext5Process.SetUseExternalDownload(_b_useExternalDownload);
                        goto case "gcRequest";
                    // Download Multi(Single file or Multi file or Folder)
                    case "mdr":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                        // Multi-download also takes the zip password, the zip-fail flag and the
                        // compression flag, and gets the Zip64 mode below.
                        dext5Process = new Obtarix.Dext5.Process.Common.MultiDownload(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_downloadRootPath, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _arr_allowExternalDownloadUrl, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetExternalWebFileDirectDownload(_b_externalWebFileDirectDownload);
                        dext5Process.SetUseExternalDownload(_b_useExternalDownload);
                        dext5Process.SetEnableZip64(_str_enableZip64);
                        goto case "gcRequest";
                    // Make Zip File
                    case "mzf":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                        dext5Process = new Obtarix.Dext5.Process.Common.MakeZip(context, _str_tempPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_downloadRootPath, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _arr_allowExternalDownloadUrl, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        // Zip creation always turns off direct external web downloads, whatever
                        // SetExternalWebFileDirectDownload holds.
                        dext5Process.SetExternalWebFileDirectDownload(false);
                        dext5Process.SetUseExternalDownload(_b_useExternalDownload);
                        dext5Process.SetEnableZip64(_str_enableZip64);
                        goto case "gcRequest";
                    // Make Zip File Status
                    case "zs":
                        dext5Process = new Obtarix.Dext5.Process.Common.ZipStatus(context, _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Open Download(Single file)
                    case "openRequest":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                        dext5Process = new Obtarix.Dext5.Process.Common.Open(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_downloadRootPath, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _arr_allowExternalDownloadUrl, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetExternalWebFileDirectDownload(_b_externalWebFileDirectDownload);
                        dext5Process.SetUseExternalDownload(_b_useExternalDownload);
                        goto case "gcRequest";
                    // OpenFileCheck
                    case "ofc":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                        dext5Process = new Obtarix.Dext5.Process.Common.OpenFileCheck(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_downloadRootPath, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _arr_allowExternalDownloadUrl, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        dext5Process.SetExternalWebFileDirectDownload(_b_externalWebFileDirectDownload);
                        dext5Process.SetUseExternalDownload(_b_useExternalDownload);
                        goto case "gcRequest";
                    case "cfs":
                        // Four commands share the Utils class and differ only in the operation
                        // name string passed as the second argument.
                        dext5Process = new Obtarix.Dext5.Process.Plugin.Utils(context, "ProcessCheckFileSize", _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "partialSize":
                        dext5Process = new Obtarix.Dext5.Process.Plugin.Utils(context, "ProcessGetPartialSize", _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "partialDelete":
                        dext5Process = new Obtarix.Dext5.Process.Plugin.Utils(context, "ProcessPartialDelete", _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "deleteFile":
                        dext5Process = new Obtarix.Dext5.Process.Plugin.Utils(context, "ProcessDeleteFile", _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Html5 Plus
                    case "h5pbe":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new Obtarix.Dext5.Process.Html5Plus.UploadBeforeEvent(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    case "h5pae":
                        // The after-event upload takes no extension lists; the directory list
                        // comes last in its arguments.
                        dext5Process = new Obtarix.Dext5.Process.Html5Plus.UploadAfterEvent(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _b_serverErrorMessageFlag, _str_responseStringMode, _b_useShareValue, _arr_allowUploadDirectoryPath);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // OpenFileSize Check
                    case "gfs":
                        // The file size check takes no paths, only the error flag, response mode
                        // and cookie setting.
                        dext5Process = new Obtarix.Dext5.Process.Common.GetFileSize(context, _b_serverErrorMessageFlag, _str_responseStringMode, _b_externalFileBasicCookieSetting);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Viewer Download Complete
                    case "vdc":
                        dext5Process = new Obtarix.Dext5.Process.Common.ViewerDownloadComplete(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // These four commands share one ResumeUpload setup with the upload extension
                    // lists.
                    case "h5rur":
                    case "h5rer":
                    case "h5ps":
                    case "h5pdf":
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_upload;
                        if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_upload;

                        dext5Process = new ResumeUpload(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowUploadDirectoryPath, _str_responseStringMode, _b_useShareValue);
                        dext5Process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                        goto case "gcRequest";
                    // Download Status
                    case "ds":
                        // Download status receives no network credentials before Run.
                        dext5Process = new DownloadStatus(context, _str_tempPath, _str_downloadStatusSave, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                        goto case "gcRequest";

                    // Unknown commands get error 001 and return before the tail, so no process
                    // object is built.
                    default:
                        context.Response.Clear();
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - cmd : " + dext5CMD, this._str_DebugFilePath);
                        context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                        return;
                    // Shared tail reached by goto from every case above; dext5Process must already
                    // be assigned when control arrives here.
                    case "gcRequest":
                        // Settings common to all commands are applied here, after the
                        // case-specific ones and before Run.
                        dext5Process.SetDextParam(paramEntity);
                        dext5Process.SetDebugMode(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, _str_DebugFilePath);
                        dext5Process.SetRemoveExtSpecialSymbol(_b_removeExtSpecialSymbol);
                        dext5Process.SetUseFilePathSemicolon(_b_useFilePathSemicolon);

                        try
                        {
                            // Run receives every event and the custom error by ref; its return
                            // value is used only for the completion event below.
                            object GCResult = dext5Process.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - " + dext5CMD + " Process End", this._str_DebugFilePath);

                            // Completion events fire for single download or open without a zip
                            // file name, and always for zip creation and multi-download.
                            if (((dext5CMD == "downloadRequest" || dext5CMD == "openRequest") && String.IsNullOrEmpty(paramEntity.zipFileName)) ||
                                dext5CMD == "mzf" || dext5CMD == "mdr")
                            {
                                // Only a 200 status and a non-null result count as success; a
                                // string starting with "error" is skipped, while any other result
                                // goes to DownloadEvent, which expects a List<string>.
                                if (context.Response.StatusCode == 200 && GCResult != null)
                                {
                                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                                    {
                                        DownloadEvent(context, GCResult);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from Run or from DownloadEvent replaces the buffered
                            // response with error 020.
                            context.Response.Clear();
                            string customErrorMessage = string.Empty;

                            // "[FAIL]" is added for the plugin user agent and for downloadRequest,
                            // mdr and mzf; openRequest is not in this list.
                            if (CheckCaller(context, "ieplugin") ||
                                        dext5CMD == "downloadRequest" || dext5CMD == "mdr" || dext5CMD == "mzf")
                            {
                                customErrorMessage = "[FAIL]";
                            }

                            customErrorMessage += Obtarix.Dext5.Process.Base.GetResponseString("error|020|" + (_b_serverErrorMessageFlag ? "Error occured on the server side" : ""), _str_responseStringMode);

                            context.Response.Write(customErrorMessage);

                            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                        }

                        // Impersonator Dispose
                        dext5Process.ImpersonatorDispose();

                        return;
                }
            }

            // Reached only when the parsed command is empty, because every switch branch returns.
            context.Response.Clear();
            context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - Wrong operation type", this._str_DebugFilePath);
        }
        #endregion

        #region DownloadEvent
        /// <summary>
        /// Turns a successful process result into parallel arrays and raises both open-download
        /// completion events. lPhysicalPath must be a List&lt;string&gt; whose every entry holds a
        /// physical path and a download name separated by a form feed; an entry without one throws
        /// IndexOutOfRangeException, and a result of another type throws InvalidCastException.
        /// </summary>
        private void DownloadEvent(HttpContext pContext, object lPhysicalPath)
        {
            List<string> lst_ReturnValue = (List<string>)lPhysicalPath;
            
            string[] returnPhysicalPath = new string[lst_ReturnValue.Count];
            string[] returnDownloadFileName = new string[lst_ReturnValue.Count];

            for (int i = 0; i < lst_ReturnValue.Count; i++)
            {
                // Example: an entry made of a temp file path, a form feed and "report.pdf" yields
                // that path and "report.pdf"; text after a second form feed is ignored.
                string[] arrValue = lst_ReturnValue[i].Split(new char[] { '\u000C' });
                returnPhysicalPath[i] = arrValue[0];
                returnDownloadFileName[i] = arrValue[1];
            }

            // customValue comes back as an array of every posted value, or null when absent; see
            // GetRequestValue.
            string[] returnCustomValue = GetRequestValue(pContext, "customValue");

            // Open Download Event (OLD)
            if (this.OpenDownloadCompleteEvent != null)
            {
                // Handler exceptions are swallowed so a handler failure does not reach the catch
                // in Process, which would clear the response and write error 020.
                try
                {
                    this.OpenDownloadCompleteEvent(pContext, returnPhysicalPath, returnDownloadFileName, returnCustomValue);
                }
                catch
                { 
                }
            }

            // Open Download Event (NEW)
            if (this.OpenDownloadCompleteEventEx != null)
            {
                // The entity is built inside the try, so any failure while filling it is swallowed
                // like a handler failure.
                try
                {
                    UploadEventEntity eventEntity = new UploadEventEntity();
                    eventEntity.Context = pContext;
                    eventEntity.DownloadFilePath = returnPhysicalPath;
                    eventEntity.DownloadFileName = returnDownloadFileName;
                    eventEntity.DownloadCustomValue = returnCustomValue;
                  
                    this.OpenDownloadCompleteEventEx(eventEntity);
                }
                catch
                { 
                }
            }
        }
        #endregion

        #region Viewer
        /// <summary>
        /// Serves the file viewer popup in two passes. A first request with viewerPopupInit set and
        /// vc empty, missing or "0" gets a page that posts itself back with vc=1. The second pass
        /// builds a download URL for the file and renders an image, Flash, iframe, text or
        /// download-and-wait page by extension inside a shared HTML shell.
        /// </summary>
        public void Viewer(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            ParamEntity paramEntity = new ParamEntity(context);

            try
            {
                // Parameters are parsed as in Process, including the secureMode "4" switch on the
                // instance field.
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);
                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }
                // Every failure reply here starts with "[FAIL]", unlike Process, which adds it
                // only for some commands.
                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    CheckDext5CMD = "[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - ReturnValeu : " + CheckDext5CMD, this._str_DebugFilePath);
                    context.Response.Clear();
                    context.Response.Write(CheckDext5CMD);
                    return;
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            #region Set Variable
            StringBuilder redirectSrc = new StringBuilder();

            // Relative defaults, replaced by any non-empty configured path below.
            string viewerJsPath = "../js/dext5upload.viewer.js";
            string photoviewerJsPath = "../js/dext5upload.photoviewer.min.js";
            string photoviewerCssPath = "../css/dext5upload.photoviewer.min.css";
            string viewerJs2Path = "../js/dext5upload.base64.js";
            string viewerCssPath = "../css/dext5viewer.min.css";
            string viewerLoadingImagePath = "../images/loading.gif";
            string viewerBrokenImagePath = "../images/broken.png";

            if (!String.IsNullOrEmpty( _str_viewerJsPath))
                viewerJsPath = _str_viewerJsPath;

            if (!String.IsNullOrEmpty(_str_viewerJs2Path))
                viewerJs2Path = _str_viewerJs2Path;

            if (!String.IsNullOrEmpty(_str_viewerCssPath))
                viewerCssPath = _str_viewerCssPath;

            if (!String.IsNullOrEmpty(_str_viewerLoadingImagePath))
                viewerLoadingImagePath = _str_viewerLoadingImagePath;

            if (!String.IsNullOrEmpty(_str_viewerBrokenImagePath))
                viewerBrokenImagePath = _str_viewerBrokenImagePath;

            if (!String.IsNullOrEmpty(_str_photoviewerJsPath))
                photoviewerJsPath = _str_photoviewerJsPath;

            if (!String.IsNullOrEmpty(_str_photoviewerCssPath))
                photoviewerCssPath = _str_photoviewerCssPath;

            string documentDomain = paramEntity.documentDomain;
            string documentDomainStyle = "";

            // The domain is JavaScript-encoded into a document.domain assignment placed in the
            // head of both the redirect page and the viewer shell.
            if (!String.IsNullOrEmpty(documentDomain))
            {
                documentDomainStyle = "<script> document.domain = '" + HttpUtility.JavaScriptStringEncode(documentDomain) + "'; </script>";
            }
            else
            {
                // Normalizes null to an empty string so the hidden field and the xml/txt branch
                // below always see a string.
                documentDomain = "";
            }
            #endregion

            string viewerPopupInit = paramEntity.viewerPopupInit;

            // vc marks the second pass: the self-posting forms below send vc=1, so only an empty,
            // missing or "0" value builds the redirect page.
            string vc = request["vc"];

            if (!String.IsNullOrEmpty(viewerPopupInit))
            {
                if (vc == null || (vc != null && vc == "") || (vc != null && vc == "0"))
                {
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - DEXT5 Viewer Process Start", this._str_DebugFilePath);

                    string viewerUrl = paramEntity.viewerUrl;
                    // viewerUrl must pass IsWebUrl; otherwise the form posts back to the current
                    // request path.
                    if (String.IsNullOrEmpty(viewerUrl) || !IsWebUrl(viewerUrl))
                        viewerUrl = request.Path;

                    // Encoded parameters d00 to d03 are checked in that order, and only the first
                    // non-empty one is forwarded.
                    if (!String.IsNullOrEmpty(request["d00"])
                        || !String.IsNullOrEmpty(request["d01"])
                        || !String.IsNullOrEmpty(request["d02"])
                        || !String.IsNullOrEmpty(request["d03"]))
                    {
                        string paramName = "";
                        string paramValue = "";
                        if (!String.IsNullOrEmpty(request["d00"]))
                        {
                            paramName = "d00";
                            // Plus signs are rewritten to %2B, as in the query string built in the
                            // second pass.
                            paramValue = request["d00"].Replace("+", "%2B");
                        }
                        else if (!String.IsNullOrEmpty(request["d01"]))
                        {
                            paramName = "d01";
                            paramValue = request["d01"].Replace("+", "%2B");
                        }
                        else if (!String.IsNullOrEmpty(request["d02"]))
                        {
                            paramName = "d02";
                            paramValue = request["d02"].Replace("+", "%2B");
                        }
                        else if (!String.IsNullOrEmpty(request["d03"]))
                        {
                            paramName = "d03";
                            paramValue = request["d03"].Replace("+", "%2B");
                        }

                        // Placeholders: {0} form target, {1} encoded value under the name {4}, {2}
                        // the URL-encoded customValue, {3} the document.domain script. Doubled
                        // braces are literal braces for string.Format.
                        redirectSrc.AppendFormat(
                            @"<html>
    <head>
        <title>DEXT5 Viewer</title>
        <meta http-equiv='Content-Type' content='text/html; charset=utf-8'>
        {3}
        <script>
            function FormSubmit() {{
                var dext5Form = document.getElementById('dext5Form');
                dext5Form.submit();
            }}
        </script>
    </head>
    <body onload='FormSubmit();'>
        <form id='dext5Form' method='post' target='_self' action=""{0}"">
            <input type='hidden' name='{4}' value=""{1}"" />
            <input type='hidden' name='customValue' value=""{2}"" />
            <input type='hidden' name='vc' value=""1"" />
        </form>
    </body>
</html>", HttpUtility.HtmlAttributeEncode(viewerUrl), HttpUtility.HtmlAttributeEncode(paramValue), HttpUtility.UrlEncode(request["customValue"]), documentDomainStyle, paramName);
                    }
                    else
                    {
                        // Without encoded parameters the form reposts the plain file fields with
                        // dext5CMD=openRequest; path, name and customValue are URL-encoded, the
                        // other fields attribute-encoded.
                        string lFilePath = HttpUtility.UrlEncode(paramEntity.fileVirtualPath);
                        string lCustomValue = HttpUtility.UrlEncode(request["customValue"]);
                        string lFileName = HttpUtility.UrlEncode(paramEntity.fileOrgName);
                        string lSkinName = paramEntity.skinName;
                        string lRelease = paramEntity.dext5Release;
                        string lDownload = paramEntity.downloadUrl;
                        string lFileExtension = paramEntity.fileExt;

                        redirectSrc.AppendFormat(
                            @"<html>
    <head>
        <title>DEXT5 Viewer</title>
        <meta http-equiv='Content-Type' content='text/html; charset=utf-8'>
        {8}
        <script>
            function FormSubmit() {{
                var dext5Form = document.getElementById('dext5Form');
                dext5Form.submit();
            }}
        </script>
    </head>
    <body onload='FormSubmit();'>
        <form id='dext5Form' method='post' target='_self' action=""{0}"">
            <input type='hidden' name='dext5CMD' value=""openRequest"" />
            <input type='hidden' name='fileVirtualPath' value=""{1}"" />
            <input type='hidden' name='fileOrgName' value=""{2}"" />
            <input type='hidden' name='customValue' value=""{3}"" />
            <input type='hidden' name='skinName' value=""{4}"" />
            <input type='hidden' name='dext5Release' value=""{5}"" />
            <input type='hidden' name='downloadUrl' value=""{6}"" />
            <input type='hidden' name='fileExt' value=""{7}"" />
            <input type='hidden' name='documentDomain' value=""{9}"" />
            <input type='hidden' name='viewerguid' value=""{10}"" />
        </form>
    </body>
</html>", HttpUtility.HtmlAttributeEncode(viewerUrl), lFilePath, lFileName, lCustomValue, HttpUtility.HtmlAttributeEncode(lSkinName), HttpUtility.HtmlAttributeEncode(lRelease), HttpUtility.HtmlAttributeEncode(lDownload), HttpUtility.HtmlAttributeEncode(lFileExtension), documentDomainStyle, HttpUtility.HtmlAttributeEncode(documentDomain), HttpUtility.HtmlAttributeEncode(paramEntity.viewerGUID));
                    }

                    response.Clear();
                    response.Write(redirectSrc.ToString());

                    return;
                }
            }

            // Starts true, so if an exception comes before dext5Release is parsed, the error page
            // in the catch uses the release asset paths.
            bool isReleaseMode = true;

            try
            {
                string extension = paramEntity.fileExt;
                string lFilePath = string.Empty;
                string iFilePath = string.Empty;
                string iFileName = string.Empty;
                string viewerGUID = paramEntity.viewerGUID;
                string viewerLinkBaseString = "";

                if (!String.IsNullOrEmpty(request["d00"])
                    || !String.IsNullOrEmpty(request["d01"])
                    || !String.IsNullOrEmpty(request["d02"])
                    || !String.IsNullOrEmpty(request["d03"]))
                {
                    // With an encoded parameter, the name and downloadUrl are used as given; the
                    // other branch URL-decodes them first.
                    iFileName = paramEntity.fileOrgName;
                    iFilePath = paramEntity.downloadUrl;
                    // Adds '?' or '&' so the next parameter joins correctly. Example: "/h.ashx"
                    // becomes "/h.ashx?" and "/h.ashx?a=1" becomes "/h.ashx?a=1&". A null
                    // downloadUrl throws here and ends in the error page.
                    iFilePath = iFilePath.IndexOf('?') < 0 ? iFilePath + "?" : iFilePath + "&";
                    viewerLinkBaseString = iFilePath;

                    if (!String.IsNullOrEmpty(request["d00"]))
                    {
                        // Rewriting '+' to %2B keeps a literal plus through query-string decoding
                        // on the request that fetches the file.
                        iFilePath = iFilePath + "d00" + "=" + request["d00"].Replace("+", "%2B");
                    }
                    else if (!String.IsNullOrEmpty(request["d01"]))
                    {
                        iFilePath = iFilePath + "d01" + "=" + request["d01"].Replace("+", "%2B");
                    }
                    else if (!String.IsNullOrEmpty(request["d02"]))
                    {
                        iFilePath = iFilePath + "d02" + "=" + request["d02"].Replace("+", "%2B");
                    }
                    else if (!String.IsNullOrEmpty(request["d03"]))
                    {
                        iFilePath = iFilePath + "d03" + "=" + request["d03"].Replace("+", "%2B");
                    }
                }
                else
                {
                    // old, by api
                    iFileName = System.Web.HttpUtility.UrlDecode(paramEntity.fileOrgName);
                    // Here name and URL arrive URL-encoded and are decoded before use; the query
                    // is then rebuilt from the plain file fields with dext5CMD=openRequest.
                    iFilePath = System.Web.HttpUtility.UrlDecode(paramEntity.downloadUrl);
                    iFilePath = iFilePath.IndexOf('?') < 0 ? iFilePath + "?" : iFilePath + "&";
                    viewerLinkBaseString = iFilePath;

                    // Case basic download mode.
                    iFilePath = iFilePath + "dext5CMD=openRequest";
                    iFilePath = iFilePath + "&" + "fileVirtualPath" + "=" + HttpUtility.UrlEncode(paramEntity.fileVirtualPath);
                    iFilePath = iFilePath + "&" + "fileOrgName" + "=" + HttpUtility.UrlEncode(paramEntity.fileOrgName);
                    iFilePath = iFilePath + "&" + "viewerguid" + "=" + viewerGUID;
                }

                // The base URL must be relative or use http or https, as checked by IsWebUrl;
                // anything else throws, and the catch renders the message as an error page.
                if (!IsWebUrl(viewerLinkBaseString))
                {
                    throw new ArgumentException("Invalid downloadUrl");
                }

                // customValue is appended last in both branches, URL-encoded.
                iFilePath = iFilePath + "&" + "customValue" + "=" + HttpUtility.UrlEncode(request["customValue"]);

                string skinName = paramEntity.skinName;
                // Convert.ToBoolean accepts "true" or "false" in any case and maps null to false;
                // other text throws FormatException and ends in the error page.
                isReleaseMode = Convert.ToBoolean(paramEntity.dext5Release);

                // Commas on both sides make this a whole-token match: "jpg" finds ",jpg," but "pg"
                // finds nothing. The test is case-sensitive, so "JPG" falls through to the
                // download branch.
                if ((",bmp,gif,jpeg,jpg,png,tif,tiff,").IndexOf("," + extension + ",") > -1)
                {
                    lFilePath = iFilePath;

                    // By default a click closes the window, and the alt and title text tell the
                    // user so.
                    string viewerImageClick = "onclick='javascript:window.close();' alt='클릭하면 창이 닫힙니다.' title='클릭하면 창이 닫힙니다.'";
                    // With the option on, the image calls ViewerImageClickEvent instead of closing
                    // the window.
                    if (_b_useViewerImageClickEvent)
                    {
                        viewerImageClick = "onclick='javascript:ViewerImageClickEvent();'";
                    }

                    // Placeholders: {0} broken image, {1} skin, {2} HTML-encoded name, {3}
                    // attribute-encoded URL, {4} click attributes, {5} and {6} name and URL for
                    // the photo viewer script. The image loads hidden; after 300 ms ResizingImage
                    // fits it to the screen, resizes the window, then shows the plain header and
                    // table for IE below 9 or loads the photo viewer.
                    redirectSrc.AppendFormat(
@"<script type='text/javascript'>
    function ResizingImage(img, limit_width, limit_height) {{

        setTimeout( function() {{
    
            if (img.width > limit_width || img.height > limit_height) {{
				if ((img.width / img.height) > (limit_width / limit_height)) {{
					img.width = limit_width;
				}} else {{
					img.height = limit_height;
				}}
			}}

            var widthGap = 46;
            var heightGap = 150;

            if (dext5uploadBrowser.ie == true) {{ // ie
                heightGap = 130;//102;
            }} else if (dext5uploadBrowser.chrome == true) {{ // chrome
                //default
            }} else if (dext5uploadBrowser.gecko == true) {{ // firefox
                //default
            }}  else if (dext5uploadBrowser.opera == true) {{ // opera
                heightGap = 165;
            }} else if (dext5uploadBrowser.safari == true) {{ // safari
                heightGap = 125;
            }}

             windowResize(img.width + widthGap, img.height + heightGap);
            if(dext5uploadBrowser.ie && dext5uploadBrowser.ieVersion < 9){{
                document.getElementById('header').style.visibility='visible';
                document.getElementById('wrapper').style.visibility='visible';
                LoadDext5ViewerCss();
            }}else{{   
              LoadDext5PhotoViewer();
            }}
        }}, 300);

    }}

    function ErrorImage(img) {{
        img.src = '{0}';
        LoadDext5ViewerCss();
    }}

    function viewer() {{
         var items = [
	      {{
		    src:'{6}',
		    title:'{5}'
	      }}],
         options = {{
            headerToolbar:[],
		    footerToolbar: ['zoomIn','zoomOut','actualSize','rotateRight'],
		    initMaximized : true,
		    fixedContent: false
          }};
        if(typeof PhotoViewer != 'undefined'){{
            new PhotoViewer(items, options);  
        }} else{{ 
            document.getElementById('header').style.visibility='visible';
            document.getElementById('wrapper').style.visibility='visible';
            LoadDext5ViewerCss();
        }}
    }}
</script>
<strong id='header' style='visibility:hidden;' class='skin_{1}'>{2}</strong>
<table id='wrapper'style='visibility:hidden;'>
    <tr>
        <td><img id='dext5Obj' src=""{3}"" onerror='javascript:ErrorImage(this);' onload='javascript:ResizingImage(this, screen.availWidth-120, screen.availHeight-270);' {4} /></td>
    </tr>
</table>", viewerBrokenImagePath, HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName), HttpUtility.HtmlAttributeEncode(iFilePath), viewerImageClick, HttpUtility.JavaScriptStringEncode(iFileName), HttpUtility.JavaScriptStringEncode(iFilePath));
                }
                else if (extension == "swf")
                {
                    // Flash files are embedded by script as a 400 by 400 movie in a 500 by 500
                    // window; the URL is HTML-encoded and then JavaScript-encoded because it lands
                    // in a script string that is written out as markup.
                    lFilePath = iFilePath;

                    redirectSrc.AppendFormat(
@"<strong id='header' class='skin_{0}'>{1}</strong>
<table id='wrapper'>
    <tr>        
        <td>
            <script type='text/javascript'>
                function Flash(id, url, w, h, bg, t) {{
                    document.writeln(""<object classid='clsid:d27cdb6e-ae6d-11cf-96b8-444553540000' codebase='http://fpdownload.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=8,0,0,0' width="" + w + "" height="" + h + "" id="" + id + "">"");
                    document.writeln(""<param name='movie' value='"" + url + ""' />"");
                    document.writeln(""<param name='wmode' value="" + t + "" />"");
                    document.writeln(""<param name='bgcolor' value="" + bg + "" />"");
                    document.writeln(""<param name='allowScriptAccess' value='always' />"");
                    document.writeln(""<param name='quality' value='high' />"");
                    document.writeln(""<param name='menu' value='false' />"");
                    document.writeln(""<embed src='"" + url + ""' wmode="" + t + "" width="" + w + "" height="" + h + "" name="" + id + "" bgcolor="" + bg + "" allowScriptAccess='always' quality='high' type='application/x-shockwave-flash' pluginspage='http://www.macromedia.com/go/getflashplayer' />"");
                    document.writeln(""</object>"");
                }}
                Flash(""dext5Obj"", ""{2}"", ""400"", ""400"", ""#ffffff"", ""transparent"");
                windowResize(500, 500)
            </script>
        </td>
    </tr>
</table>", HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName), HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(lFilePath)));
                }
                else if (extension == "pdf" || extension == "htm" || extension == "html")
                {
                    // PDF and HTML load straight into an iframe; only PDF turns scrolling off.
                    lFilePath = iFilePath;

                    redirectSrc.AppendFormat(
@"<script type=""text/javascript"">
    LoadDext5ViewerCss();
</script>
<strong id=""header"" class=""skin_{0}"">{1}</strong>
<iframe src=""{2}"" width=""100%"" height=""97%"" scrolling=""{3}"" frameborder=""0""></iframe>", HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName), HttpUtility.HtmlAttributeEncode(lFilePath), extension == "pdf" ? "no" : "yes");
                }
                else if (extension == "xml" || extension == "txt")
                {
                    lFilePath = iFilePath;

                    // Text and XML are fetched by script and assigned to a read-only textarea
                    // inside an iframe, so markup in the file shows as text.
                    if (!String.IsNullOrEmpty(documentDomain))
                    {
                        // With a document domain, the iframe first runs a javascript: URL that
                        // sets the same document.domain so the parent page may write into it. The
                        // domain is JavaScript-encoded twice because it sits in a string literal
                        // inside another string literal.
                        redirectSrc.AppendFormat(
@"<script type='text/javascript'>
    function populateIframe(data) {{

        var iframe = document.getElementById('dext5Iframe');
        
        var srcUrl = 'document.open();';
        srcUrl += ' document.domain=""{0}"";';
        srcUrl += ' document.close();';
        srcUrl = 'javascript:void(function(){{' + encodeURIComponent(srcUrl) + '}}())';
        iframe.src = srcUrl;

        var idoc = iframe.contentDocument || iframe.contentWindow.document;

        if (dext5uploadBrowser.gecko == true && extension == 'xml') // firefox
            idoc.open('text/html');
        else if (extension == 'xml')
            idoc.open('text/xml');

        idoc.write(""<style>body {{ text-align:center; }}</style>"");
        idoc.write(""<textarea name='data' style='padding:10px; width:99%; height:99%; margin:0 auto;' readonly></textarea>"");
        idoc.getElementsByTagName('textarea')[0].value = data;

        idoc.close();
    }}
    dext5uploadAjaxText(""{1}"",
        function (data) {{ populateIframe(data); }}
    );

    LoadDext5ViewerCss();        
</script>
<strong id='header' class='skin_{2}'>{3}</strong>        
<iframe id='dext5Iframe' width='100%' height='97%' scrolling='no' frameborder='0'></iframe>", HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(documentDomain)), HttpUtility.JavaScriptStringEncode(lFilePath), HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName));
                    }
                    else
                    {
                        // Without a document domain, the iframe document is written directly, with
                        // no domain step.
                        redirectSrc.AppendFormat(
@"<script type='text/javascript'>
    function populateIframe(data) {{

        var iframe = document.getElementById('dext5Iframe');
        var idoc = iframe.contentDocument || iframe.contentWindow.document;

        if (dext5uploadBrowser.gecko == true && extension == 'xml') // firefox
            idoc.open('text/html');
        else if (extension == 'xml')
            idoc.open('text/xml');

        idoc.write(""<style>body {{ text-align:center; }}</style>"");
        idoc.write(""<textarea name='data' style='padding:10px; width:99%; height:99%; margin:0 auto;' readonly></textarea>"");
        idoc.getElementsByTagName('textarea')[0].value = data;

        idoc.close();
    }}
    dext5uploadAjaxText(""{0}"",
        function (data) {{ populateIframe(data); }}
    );

    LoadDext5ViewerCss();        
</script>
<strong id='header' class='skin_{1}'>{2}</strong>        
<iframe id='dext5Iframe' width='100%' height='97%' scrolling='no' frameborder='0'></iframe>", HttpUtility.JavaScriptStringEncode(lFilePath), HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName));
                    }
                }
                else
                {
                    // Other extensions are downloaded: the page navigates to the file URL and then
                    // polls for completion.
                    lFilePath = iFilePath;

                    // 1 to 4 mark which of d00 to d03 carried the file and 0 means none; the code
                    // is the last argument of dext5uploadCheckDownloadComplete.
                    string complete_download = "0";
                    if (!String.IsNullOrEmpty(request["d00"]))
                    {
                        complete_download = "1";
                    }
                    else if (!String.IsNullOrEmpty(request["d01"]))
                    {
                        complete_download = "2";
                    }
                    else if (!String.IsNullOrEmpty(request["d02"]))
                    {
                        complete_download = "3";
                    }
                    else if (!String.IsNullOrEmpty(request["d03"]))
                    {
                        complete_download = "4";
                    }

                    // Placeholders: {3} file URL, {4} viewer GUID, {5} whether an encoded
                    // parameter was used, {6} base64 helper script, {7} the link base, {8} the d
                    // code.
                    redirectSrc.AppendFormat(
@"<script src='{6}' type='text/javascript'></script>
<script type='text/javascript'>
    LoadDext5ViewerCss();    
</script>
<strong id='header' class='skin_{0}'>{1}</strong>
<p class='loading_box'><span><img src='{2}' alt='로딩 이미지' /></span></p>
<script type='text/javascript'>
    location.href = ""{3}"";
    
    //setTimeout(function () {{
    //    window.close();
    //}}, 5000);    

    dext5uploadCheckDownloadComplete('{4}', {5}, '{7}', '{8}');
</script>", HttpUtility.HtmlAttributeEncode(skinName), HttpUtility.HtmlEncode(iFileName), viewerLoadingImagePath, HttpUtility.JavaScriptStringEncode(lFilePath)
                        , HttpUtility.JavaScriptStringEncode(viewerGUID)
                        , String.IsNullOrEmpty(request["d00"])
                     && String.IsNullOrEmpty(request["d01"])
                     && String.IsNullOrEmpty(request["d02"])
                     && String.IsNullOrEmpty(request["d03"]) ? "false" : "true"
                        , isReleaseMode ? viewerJs2Path + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../js_dev/dext5upload.base64.js?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion, HttpUtility.JavaScriptStringEncode(viewerLinkBaseString), complete_download);
                }

                // Shared shell: {0} extension for the text script, {1} viewer CSS, {2} the body
                // built above, {3} domain script, {4} viewer JS, {5} and {6} photo viewer JS and
                // CSS. Each asset gets ?ver= with the server version, so a new version changes the
                // URL; non-release mode swaps in the _dev paths.
                response.Write(string.Format(
@"<html>
<head>
    <title>DEXT5 Viewer</title>
    {3}
    <script src='{4}' type='text/javascript'></script>
    <script type='text/javascript'>
        var extension = '{0}';

         function windowResize(width, height) {{
            if(dext5uploadBrowser.edge && width < 400) width = 400;
            window.resizeTo(width, height);
            window.moveTo(((screen.width - width) / 2), ((screen.height - height) / 2));      
        }}
        function LoadDext5ViewerCss() {{
            var header = document.getElementsByTagName('head')[0];

            var newCss = document.createElement('link');
            newCss.type = 'text/css';
            newCss.rel = 'stylesheet';
            newCss.href = ""{1}"";
            header.appendChild(newCss);
        }}
        function LoadDext5PhotoViewer() {{
            var header = document.getElementsByTagName('head')[0];
            var newJs = document.createElement('script');
            newJs.type = 'text/javascript';
            newJs.src = ""{5}"";
            header.appendChild(newJs);
            var newCss = document.createElement('link');
            newCss.type = 'text/css';
            newCss.rel = 'stylesheet';
            newCss.href = ""{6}"";
            header.appendChild(newCss);
            setTimeout(function(){{
                viewer();
            }}, 200);
        }}
    </script>
</head>
<body>
{2}
</body>
</html>", HttpUtility.JavaScriptStringEncode(extension), isReleaseMode ? viewerCssPath + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../css_dev/dext5viewer.css?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion,
                redirectSrc.ToString(),
                documentDomainStyle,
                isReleaseMode ? viewerJsPath + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../js_dev/dext5upload.viewer.js?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion,
                isReleaseMode ? photoviewerJsPath + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../js_dev/dext5upload.photoviewer.min.js?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion,
                isReleaseMode ? photoviewerCssPath + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../css_dev/dext5upload.photoviewer.css?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion
                ));
            }
            catch (Exception ex)
            {
                // Error page with the exception message HTML-encoded; it links only the viewer
                // CSS.
                response.Write(string.Format(
@"<html>
<head>
    <title>DEXT5 Viewer</title>
    <meta http-equiv='Content-Type' content='text/html; charset=utf-8'>
    <link href='{0}' rel='stylesheet' type='text/css'>
</head>
<body>
<strong id='header' class='skin_blue'>Error</strong>
{1}
</body>
</html>", isReleaseMode ? viewerCssPath + "?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion : "../css_dev/dext5viewer.css?ver=" + Obtarix.Dext5.Process.Version._UploadServerVersion, HttpUtility.HtmlEncode(ex.Message)));
            }

            // Logged after both the normal page and the error page; the redirect pass returns
            // before reaching it.
            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "INFO", "CMD - DEXT5 Viewer Process End", this._str_DebugFilePath);
        }

        private static bool IsWebUrl(string url)
        {
            // An empty value is treated as relative and passes.
            if (string.IsNullOrEmpty(url))
                return true;

            int colon = url.IndexOf(':');
            if (colon < 0)
                return true;

            // A colon after the first '/', '?' or '#' belongs to a path, query or fragment rather
            // than a scheme.
            int delimiter = url.IndexOfAny(new char[] { '/', '?', '#' });
            if (delimiter > -1 && delimiter < colon)
                return true;

            // The scheme is trimmed and lower-cased before comparing, so " Http" and "HTTP" both
            // match.
            string scheme = url.Substring(0, colon).Trim().ToLower();
            return scheme == "http" || scheme == "https";
        }
        #endregion

        #region ProcessCustomDownload
        /// <summary>
        /// Entry point for host-built downloads from file paths: a user agent containing "dext5" in
        /// any case goes to the plugin variant, every other or missing user agent to the web
        /// variant.
        /// </summary>
        public void ProcessCustomDownload(HttpContext context, List<string> downloadList)
        {
            string userAgent = context.Request.UserAgent;

            if (!string.IsNullOrEmpty(userAgent))
            {
                if (userAgent.ToLower().IndexOf("dext5") > -1)
                {
                    ProcessCustomDownloadPlugin(context, downloadList);
                }
                else
                {
                    ProcessCustomDownloadWeb(context, downloadList);
                }
            }
            else
            {
                ProcessCustomDownloadWeb(context, downloadList);
            }
        }

        /// <summary>
        /// Same routing for a list of streams.
        /// </summary>
        public void ProcessCustomDownload(HttpContext context, List<Stream> downloadList)
        {
            string userAgent = context.Request.UserAgent;

            if (!string.IsNullOrEmpty(userAgent))
            {
                if (userAgent.ToLower().IndexOf("dext5") > -1)
                {
                    ProcessCustomDownloadPlugin(context, downloadList);
                }
                else
                {
                    ProcessCustomDownloadWeb(context, downloadList);
                }
            }
            else
            {
                ProcessCustomDownloadWeb(context, downloadList);
            }
        }

        /// <summary>
        /// Web variant: parses parameters like Process, then handles mzf, zs, mdr, ofc, vdc and ds;
        /// every other command, empty included, goes to CustomDownload with the host's list.
        /// Exceptions from Run are not caught here; they reach the caller and skip
        /// ImpersonatorDispose.
        /// </summary>
        private void ProcessCustomDownloadWeb(HttpContext context, List<string> downloadList)
        {
            ParamEntity paramEntity = new ParamEntity(context);
            string dext5CMD;
            try
            {
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);
                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }
                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    string cmd = context.Request["dext5CMD"];

                    // For ds the status reply is built but neither written nor returned, so the
                    // command still dispatches below with the parsed entity.
                    if (cmd != null && cmd == "ds")
                    {
                        CheckDext5CMD = "[OKDS]" + Obtarix.Dext5.Process.Base.GetResponseString("F|", _str_responseStringMode);
                    }
                    else
                    {
                        CheckDext5CMD = "[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - CheckDext5CMD : " + cmd, this._str_DebugFilePath);
                        context.Response.Clear();
                        context.Response.Write(CheckDext5CMD);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            // Unlike Process, no cleanup pass runs and no default download directory list is built
            // here.
            dext5CMD = paramEntity.dext5CMD;

            if (dext5CMD == "mzf")
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                // Custom zip creation passes an empty download root and no external URL list, and
                // hands the host's list to Run2 rather than to the constructor.
                Obtarix.Dext5.Process.Common.MakeZip makeZip = new Obtarix.Dext5.Process.Common.MakeZip(context, _str_tempPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, "", _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, null, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                makeZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                makeZip.SetDextParam(paramEntity);

                // Run2 takes only three events and the host's list, unlike Run.
                object GCResult = makeZip.Run2(UploadCompleteBeforeEvent, UploadCompleteEvent, OpenDownloadBeforeInitializeEventEx, ref _CustomError, downloadList);
                makeZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else if (dext5CMD == "zs")
            {
                Obtarix.Dext5.Process.Common.ZipStatus zipStatus = new Obtarix.Dext5.Process.Common.ZipStatus(context, _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                zipStatus.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                zipStatus.SetDextParam(paramEntity);
                zipStatus.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                zipStatus.ImpersonatorDispose();
            }
            else if (dext5CMD == "mdr")// Download Multi
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                // Here the host's list goes to the constructor in the place the download root
                // takes in Process.
                Obtarix.Dext5.Process.Common.MultiDownload multiDownloadZip = new Obtarix.Dext5.Process.Common.MultiDownload(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                multiDownloadZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                multiDownloadZip.SetDextParam(paramEntity);
                object GCResult = multiDownloadZip.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                multiDownloadZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else if (dext5CMD == "ofc")// OpenFileCheck
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                // Open file check also takes the host's list in place of the download root, and no
                // external URL list.
                Obtarix.Dext5.Process.Common.OpenFileCheck openFileCheck = new Obtarix.Dext5.Process.Common.OpenFileCheck(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                openFileCheck.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                openFileCheck.SetDextParam(paramEntity);
                openFileCheck.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                openFileCheck.ImpersonatorDispose();
            }
            else if (dext5CMD == "vdc")
            {
                Obtarix.Dext5.Process.Common.ViewerDownloadComplete viewerDownloadComplete = new Obtarix.Dext5.Process.Common.ViewerDownloadComplete(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                viewerDownloadComplete.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                viewerDownloadComplete.SetDextParam(paramEntity);
                viewerDownloadComplete.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                viewerDownloadComplete.ImpersonatorDispose();
            }
            else if (dext5CMD == "ds")// Download Status
            {
                // Download status gets neither credentials nor an ImpersonatorDispose call.
                Obtarix.Dext5.Process.Common.DownloadStatus downloadStatus = new Obtarix.Dext5.Process.Common.DownloadStatus(context, _str_tempPath, _str_downloadStatusSave, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                downloadStatus.SetDextParam(paramEntity);
                downloadStatus.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
            }
            else
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                // The web variants pass "ProcessCustomDownload" as the operation name; the plugin
                // variants pass "ProcessCustomDownloadPlugin".
                Obtarix.Dext5.Process.Common.CustomDownload customDownload = new Obtarix.Dext5.Process.Common.CustomDownload(context, _str_tempPath, _str_zipFileName, "ProcessCustomDownload", downloadList, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                customDownload.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                customDownload.SetDextParam(paramEntity);
                object GCResult = customDownload.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                customDownload.ImpersonatorDispose();

                // Completion events are skipped when the response became an HTML page, and
                // otherwise fire only for downloadRequest or openRequest without a zip file name.
                if (context.Response.ContentType != "text/html")
                {
                    if (((dext5CMD == "downloadRequest") || (dext5CMD == "openRequest")) && String.IsNullOrEmpty(paramEntity.zipFileName))
                    {
                        if (context.Response.StatusCode == 200 && GCResult != null)
                        {
                            if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                            {
                                DownloadEvent(context, GCResult);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stream overload of the web variant, with the same dispatch and rules; only the list type
        /// differs.
        /// </summary>
        private void ProcessCustomDownloadWeb(HttpContext context, List<Stream> downloadList)
        {
            ParamEntity paramEntity = new ParamEntity(context);
            string dext5CMD;
            try
            {
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);
                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }
                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    string cmd = context.Request["dext5CMD"];

                    if (cmd != null && cmd == "ds")
                    {
                        CheckDext5CMD = "[OKDS]" + Obtarix.Dext5.Process.Base.GetResponseString("F|", _str_responseStringMode);
                    }
                    else
                    {
                        CheckDext5CMD = "[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                        LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - CheckDext5CMD : " + cmd, this._str_DebugFilePath);
                        context.Response.Clear();
                        context.Response.Write(CheckDext5CMD);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            dext5CMD = paramEntity.dext5CMD;

            if (dext5CMD == "mzf")//Make Zip
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.MakeZip makeZip = new Obtarix.Dext5.Process.Common.MakeZip(context, _str_tempPath, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, "", _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, null, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                makeZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                makeZip.SetDextParam(paramEntity);

                object GCResult = makeZip.Run2(UploadCompleteBeforeEvent, UploadCompleteEvent, OpenDownloadBeforeInitializeEventEx, ref _CustomError, downloadList);
                makeZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else if (dext5CMD == "zs")// Make Zip File Status	
            {
                Obtarix.Dext5.Process.Common.ZipStatus zipStatus = new Obtarix.Dext5.Process.Common.ZipStatus(context, _str_tempPath, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                zipStatus.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                zipStatus.SetDextParam(paramEntity);
                zipStatus.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                zipStatus.ImpersonatorDispose();
            }
            else if (dext5CMD == "mdr")// Download Multi
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.MultiDownload multiDownloadZip = new Obtarix.Dext5.Process.Common.MultiDownload(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                multiDownloadZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                multiDownloadZip.SetDextParam(paramEntity);
                object GCResult = multiDownloadZip.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                multiDownloadZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else if (dext5CMD == "ofc")// OpenFileCheck
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.OpenFileCheck openFileCheck = new Obtarix.Dext5.Process.Common.OpenFileCheck(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                openFileCheck.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                openFileCheck.SetDextParam(paramEntity);
                openFileCheck.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                openFileCheck.ImpersonatorDispose();
            }
            else if (dext5CMD == "vdc")
            {
                Obtarix.Dext5.Process.Common.ViewerDownloadComplete viewerDownloadComplete = new Obtarix.Dext5.Process.Common.ViewerDownloadComplete(context, _b_serverErrorMessageFlag, _str_responseStringMode);
                viewerDownloadComplete.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                viewerDownloadComplete.SetDextParam(paramEntity);
                viewerDownloadComplete.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                viewerDownloadComplete.ImpersonatorDispose();
            }
            else if (dext5CMD == "ds")// Download Status
            {
                Obtarix.Dext5.Process.Common.DownloadStatus downloadStatus = new Obtarix.Dext5.Process.Common.DownloadStatus(context, _str_tempPath, _str_downloadStatusSave, _b_serverErrorMessageFlag, _str_responseStringMode, _str_physicalPath, _str_virtualPath);
                downloadStatus.SetDextParam(paramEntity);
                downloadStatus.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
            }
            else
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.CustomDownload customDownload = new Obtarix.Dext5.Process.Common.CustomDownload(context, _str_tempPath, _str_zipFileName, "ProcessCustomDownload", downloadList, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                customDownload.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                customDownload.SetDextParam(paramEntity);
                object GCResult = customDownload.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                customDownload.ImpersonatorDispose();

                if (context.Response.ContentType != "text/html")
                {
                    if (((dext5CMD == "downloadRequest") || (dext5CMD == "openRequest")) && String.IsNullOrEmpty(paramEntity.zipFileName))
                    {
                        if (context.Response.StatusCode == 200 && GCResult != null)
                        {
                            if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                            {
                                DownloadEvent(context, GCResult);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plugin variant: after the same parameter parsing, mdr goes to MultiDownload and every
        /// other command to CustomDownload; ds errors get no special reply here.
        /// </summary>
        private void ProcessCustomDownloadPlugin(HttpContext context, List<string> downloadList)
        {
            ParamEntity paramEntity = new ParamEntity(context);
            try
            {
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);

                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }

                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    CheckDext5CMD = "[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - ReturnValue : " + CheckDext5CMD, this._str_DebugFilePath);
                    context.Response.Clear();
                    context.Response.Write(CheckDext5CMD);

                    return;
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            // Only mdr is handled by name; zs, ofc, vdc and ds go to CustomDownload like any other
            // command.
            if (paramEntity.dext5CMD == "mdr")
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.MultiDownload multiDownloadZip = new Obtarix.Dext5.Process.Common.MultiDownload(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                multiDownloadZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                multiDownloadZip.SetDextParam(paramEntity);
                object GCResult = multiDownloadZip.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                multiDownloadZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.CustomDownload customDownload = new Obtarix.Dext5.Process.Common.CustomDownload(context, _str_tempPath, _str_zipFileName, "ProcessCustomDownloadPlugin", downloadList, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                customDownload.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                customDownload.SetDextParam(paramEntity);
                object GCResult = customDownload.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                customDownload.ImpersonatorDispose();

                // Unlike the web variant, any command fires completion events here when the
                // response is not HTML, the status is 200 and the result is not an error string.
                if (context.Response.ContentType != "text/html" && context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
        }

        /// <summary>
        /// Stream overload of the plugin variant, with the same dispatch and rules.
        /// </summary>
        private void ProcessCustomDownloadPlugin(HttpContext context, List<Stream> downloadList)
        {
            ParamEntity paramEntity = new ParamEntity(context);
            try
            {
                string CheckDext5CMD = Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);

                if (paramEntity.secureMode == "4")
                {
                    _str_responseStringMode = "4";
                }

                if (CheckDext5CMD != "" && CheckDext5CMD == "error")
                {
                    CheckDext5CMD = "[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode);
                    LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - ReturnValue : " + CheckDext5CMD, this._str_DebugFilePath);
                    context.Response.Clear();
                    context.Response.Write(CheckDext5CMD);

                    return;
                }
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.Write("[FAIL]" + Obtarix.Dext5.Process.Base.GetResponseString("error|001|" + (_b_serverErrorMessageFlag ? "Wrong operation type" : ""), _str_responseStringMode));
                LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - " + ex.Message, this._str_DebugFilePath);
                return;
            }

            if (paramEntity.dext5CMD == "mdr")// Download Multi
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.MultiDownload multiDownloadZip = new Obtarix.Dext5.Process.Common.MultiDownload(context, _str_tempPath, _str_zipFileName, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, downloadList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _str_zipFilePassword, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _b_zipFailFileAllow, _str_physicalPath, _str_virtualPath, _b_useHighCompressionRatio);
                multiDownloadZip.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                multiDownloadZip.SetDextParam(paramEntity);
                object GCResult = multiDownloadZip.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                multiDownloadZip.ImpersonatorDispose();
                if (context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }
            else
            {
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileWhiteList = _str_fileWhiteList_download;
                if (String.IsNullOrEmpty(_str_fileWhiteList) && String.IsNullOrEmpty(_str_fileBlackList)) _str_fileBlackList = _str_fileBlackList_download;

                Obtarix.Dext5.Process.Common.CustomDownload customDownload = new Obtarix.Dext5.Process.Common.CustomDownload(context, _str_tempPath, _str_zipFileName, "ProcessCustomDownloadPlugin", downloadList, _str_fileWhiteList, _str_fileBlackList, _strary_fileBlackWordList, _str_allowExtensionSpecialSymbol, _str_downloadStatusSave, _b_serverErrorMessageFlag, _arr_allowDownloadDirectoryPath, _str_responseStringMode, _b_externalFileBasicCookieSetting, _str_physicalPath, _str_virtualPath);
                customDownload.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                customDownload.SetDextParam(paramEntity);
                object GCResult = customDownload.Run(UploadBeforeInitializeEvent, UploadBeforeInitializeEventEx, UploadCompleteBeforeEvent, UploadCompleteBeforeEventEx, UploadCompleteEvent, UploadCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
                customDownload.ImpersonatorDispose();

                if (context.Response.ContentType != "text/html" && context.Response.StatusCode == 200 && GCResult != null)
                {
                    if ((GCResult.GetType() != typeof(string)) || (!((string)GCResult).StartsWith("error")))
                    {
                        DownloadEvent(context, GCResult);
                    }
                }
            }

        }
        #endregion

        #region GetRequestValue
        /// <summary>
        /// Get Request Value
        /// </summary>
        /// <param name="context"></param>
        /// <param name="keyName">KeyName</param>
        /// <returns>String[]</returns>
        public String[] GetRequestValue(HttpContext context, string keyName)
        {
            // Returns all values of a request key, or null. Form values win over query-string
            // values; if neither holds the key but encoded d00 to d03 data exist, the key is read
            // as a property of a freshly parsed ParamEntity instead.
            string[] returnValue = null;

            // Request[keyName] also searches cookies and server variables; a value found only
            // there passes this test, both GetValues calls then return null, and the encoded
            // fallback is tried.
            if (!String.IsNullOrEmpty(context.Request[keyName]))
            {
                // GetValues returns every value of a repeated key. Example: a form with
                // customValue=a and customValue=b gives ["a","b"].
                returnValue = context.Request.Form.GetValues(keyName);

                if (returnValue == null)
                {
                    returnValue = context.Request.QueryString.GetValues(keyName);
                }
            }

            if (returnValue == null)
            {
                if (!String.IsNullOrEmpty(context.Request["d00"])
                    || !String.IsNullOrEmpty(context.Request["d01"])
                    || !String.IsNullOrEmpty(context.Request["d02"])
                    || !String.IsNullOrEmpty(context.Request["d03"]))
                {
                    // customValue, and any key starting with it, is never taken from the encoded
                    // data.
                    if (!keyName.StartsWith("customValue"))
                    {
                        ParamEntity paramEntity = new ParamEntity(context);
                        try
                        {
                            // paramEntity parsing
                            Dext5Parameter.SetParameter(context, paramEntity, _b_serverErrorMessageFlag, _b_enforceEncryptParameter, _str_responseStringMode);

                            // Property lookup is by exact, case-sensitive public name; an unknown
                            // name returns null at once.
                            System.Reflection.PropertyInfo pi = paramEntity.GetType().GetProperty(keyName);
                            if (pi == null)
                            {
                                return null;
                            }

                            // The value is split on '|' with empty parts dropped. Example:
                            // "a|b||c" gives ["a","b","c"]. A null property value throws in
                            // ToString, and the catch returns null.
                            returnValue = pi.GetValue(paramEntity, null).ToString().Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        catch
                        {
                            returnValue = null;
                        }
                    }
                }
            }

            return returnValue;
        }
        #endregion

        #region CheckCaller
        /// <summary>
        /// Classifies the caller by mode: "html5" and "html4" look at the referrer path and user
        /// agent, "ieplugin" at a user agent containing "dext5"; any other mode returns false. Only
        /// "ieplugin" is used in this class.
        /// </summary>
        private bool CheckCaller(HttpContext context, string mode)
        {
            bool returnValue = false;

            if (mode == "html5")
            {
                string referrerLocalPath = string.Empty;
                string userAgent = string.Empty;
                try
                {
                    // Without a Referer header, UrlReferrer is null and this throws; the catch
                    // then accepts a browser-like user agent containing "Mozilla" or "AppleWebKit"
                    // by putting the marker "hybird" in place of the path.
                    referrerLocalPath = context.Request.UrlReferrer.LocalPath;
                    userAgent = context.Request.UserAgent;
                }
                catch
                {
                    try
                    {
                        userAgent = context.Request.UserAgent;

                        if (userAgent.IndexOf("Mozilla") > -1 || userAgent.IndexOf("AppleWebKit") > -1)
                        {
                            referrerLocalPath = "hybird";
                        }
                    }
                    catch
                    { }
                }

                if (!String.IsNullOrEmpty(referrerLocalPath))
                {
                    // A referrer path naming the chunk upload script is enough on its own;
                    // otherwise both path and user agent must be non-empty.
                    if (referrerLocalPath.ToLower().IndexOf("dext5upload.uploadchunk.min.js") > -1)
                    {
                        returnValue = true;
                    }
                    else if (!String.IsNullOrEmpty(referrerLocalPath) && !String.IsNullOrEmpty(userAgent))
                    {
                        returnValue = true;
                    }
                }
            }
            else if (mode == "html4")
            {
                string referrerLocalPath = string.Empty;
                string userAgent = string.Empty;
                try
                {
                    referrerLocalPath = context.Request.UrlReferrer.LocalPath;
                    userAgent = context.Request.UserAgent;
                }
                catch
                {
                    try
                    {
                        userAgent = context.Request.UserAgent;

                        if (userAgent.IndexOf("Mozilla") > -1 || userAgent.IndexOf("AppleWebKit") > -1)
                        {
                            referrerLocalPath = "hybird";
                        }
                    }
                    catch
                    { }
                }

                // Html4 has no script-name shortcut: path and user agent must both be non-empty.
                if (!String.IsNullOrEmpty(referrerLocalPath) && !String.IsNullOrEmpty(userAgent))
                {
                    returnValue = true;
                }
            }
            else if (mode == "ieplugin")
            {
                string userAgent = context.Request.UserAgent;

                // Case-insensitive match, the same test ProcessCustomDownload uses for routing.
                if (!string.IsNullOrEmpty(userAgent) && userAgent.ToLower().IndexOf("dext5") > -1)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }
        #endregion

        #region GetCustomErrorCode
        /// <summary>
        /// Builds the reply for a host-defined error code and message and logs both. "[FAIL]" goes
        /// to the plugin user agent and to downloadRequest, mdr, mzf and openRequest; the message
        /// is dropped when server error messages are off. Example: code "900", message "Denied",
        /// flag on, command mdr gives "[FAIL]" followed by GetResponseString of "error|900|Denied".
        /// </summary>
        public string GetCustomErrorMessage(HttpContext context, string sCustomErrorCode, string sCustomErrorMessage)
        {
            string customErrorMessage = string.Empty;
            string cmd = context.Request["dext5CMD"];

            LogUtil.DextDebugEx(LoggerEvent, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "Error - code : " + sCustomErrorCode + " message - " + sCustomErrorMessage, this._str_DebugFilePath);

            if (CheckCaller(context, "ieplugin") ||
                (!string.IsNullOrEmpty(cmd) && (cmd == "downloadRequest" || cmd == "mdr" || cmd == "mzf" || cmd == "openRequest")))
            {
                customErrorMessage = "[FAIL]";
            }

            customErrorMessage += Obtarix.Dext5.Process.Base.GetResponseString("error|" + sCustomErrorCode + "|" + (_b_serverErrorMessageFlag ? sCustomErrorMessage : ""), _str_responseStringMode);

            return customErrorMessage;            
        }
        #endregion

        #region GetEncryptString
        public static string charSetTail = "0163847259+/=";
        /// <summary>
        /// Size in bytes of the key and IV, and also the most characters taken from a caller key;
        /// 16 bytes matches the 128-bit key size set below.
        /// </summary>
        static int _cipherRoanKeySize = 16;

        /// <summary>
        /// Uses the built-in default key, as does the one-argument decrypt overload.
        /// </summary>
        public static string GetEncryptString(string pString)
        {
            return GetEncryptStringExec(pString, "");
        }

        public static string GetEncryptString(string pString, string pKey)
        {
            return GetEncryptStringExec(pString, pKey);
        }

        /// <summary>
        /// Encrypts UTF-8 text with Rijndael at 128-bit key and block size in CBC mode with PKCS7
        /// padding, and returns Base64. Any exception, for instance from a null input or key,
        /// yields an empty string instead. GetDecryptStringExec reverses it only when given the
        /// same key.
        /// </summary>
        public static string GetEncryptStringExec(string pString, string pKey)
        {
            string EncryptString = "";
            try
            {
                // The default key text is the first 14 characters of Base.sUploadServerString; an
                // empty pKey keeps it, any other key replaces it.
                string sPasswordString = Obtarix.Dext5.Process.Base.sUploadServerString.Substring(0, 14);

                if (pKey != "")
                {
                    // Example: a 20-character key keeps its first 16 characters, while a
                    // 5-character key is used whole.
                    if (pKey.Length > _cipherRoanKeySize)
                    {
                        sPasswordString = pKey.Substring(0, _cipherRoanKeySize);
                    }
                    else
                    {
                        sPasswordString = pKey;
                    }
                }

                // Key bytes are the UTF-8 bytes copied into a zeroed 16-byte array: a 3-byte key
                // leaves 13 zero bytes, and a 16-character key with multi-byte letters is cut at
                // 16 bytes.
                byte[] bPasswordKey = new byte[_cipherRoanKeySize];
                byte[] bPassword = Encoding.UTF8.GetBytes(sPasswordString);
                Array.Copy(bPassword, bPasswordKey, Math.Min(bPasswordKey.Length, bPassword.Length));

                var Key = bPasswordKey;
                // The same array serves as IV, so equal text under equal keys always gives equal
                // output; decryption must build the IV the same way.
                var IV = bPasswordKey;

                // Rijndael with a 128-bit block behaves as AES-128.
                var enc = new System.Security.Cryptography.RijndaelManaged
                {
                    KeySize = 128,
                    BlockSize = 128,
                    Mode = System.Security.Cryptography.CipherMode.CBC,
                    Padding = System.Security.Cryptography.PaddingMode.PKCS7,
                    Key = Key,
                    IV = IV
                }.CreateEncryptor();

                using (var ms = new MemoryStream())
                using (var cs = new System.Security.Cryptography.CryptoStream(ms, enc, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    // A null pString throws here, and the catch returns an empty string.
                    var toEncrypt = Encoding.UTF8.GetBytes(pString);
                    cs.Write(toEncrypt, 0, toEncrypt.Length);
                    // FlushFinalBlock writes the padded last block, which would be missing from
                    // the output without it. Example: 5 bytes pad to 16 and give 24 Base64
                    // characters; exactly 16 bytes pad to 32 and give 44.
                    cs.FlushFinalBlock();
                    cs.Close();
                    // MemoryStream.ToArray still works after the crypto stream has closed the
                    // memory stream.
                    EncryptString = System.Convert.ToBase64String(ms.ToArray());
                    ms.Close();
                }
            }
            catch (Exception)
            {
            }

            return EncryptString;
        }
        #endregion

        #region GetDecryptString
        public static string GetDecryptString(string pString)
        {
            return GetDecryptStringExec(pString, "");
        }

        public static string GetDecryptString(string pString, string pKey)
        {
            return GetDecryptStringExec(pString, pKey);
        }

        /// <summary>
        /// Decodes Base64 and decrypts it with the same key derivation as the encryptor; malformed
        /// Base64, a padding failure or any other exception gives an empty string.
        /// </summary>
        public static string GetDecryptStringExec(string pString, string pKey)
        {
            string DecryptString = "";
            try
            {
                // Same default and truncation rules as the encryptor; both sides must agree or the
                // result is empty or garbled.
                string sPasswordString = Obtarix.Dext5.Process.Base.sUploadServerString.Substring(0, 14);

                if (pKey != "")
                {
                    if (pKey.Length > _cipherRoanKeySize)
                    {
                        sPasswordString = pKey.Substring(0, _cipherRoanKeySize);
                    }
                    else
                    {
                        sPasswordString = pKey;
                    }
                }

                byte[] bPasswordKey = new byte[_cipherRoanKeySize];
                byte[] bPassword = Encoding.UTF8.GetBytes(sPasswordString);
                Array.Copy(bPassword, bPasswordKey, Math.Min(bPasswordKey.Length, bPassword.Length));

                // Same settings as the encryptor, set through properties rather than an
                // initializer.
                var rm = new System.Security.Cryptography.RijndaelManaged();
                rm.KeySize = 128;
                rm.BlockSize = 128;
                rm.Mode = System.Security.Cryptography.CipherMode.CBC;
                rm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                rm.Key = bPasswordKey;
                rm.IV = bPasswordKey;
                var dec = rm.CreateDecryptor(rm.Key, rm.IV);

                using (var ms = new MemoryStream())
                using (var cs = new System.Security.Cryptography.CryptoStream(ms, dec, System.Security.Cryptography.CryptoStreamMode.Write))
                {

                    var toDecrypt = System.Convert.FromBase64String(pString);
                    cs.Write(toDecrypt, 0, toDecrypt.Length);
                    cs.FlushFinalBlock();
                    cs.Close();
                    // Decrypted bytes are read as UTF-8, matching the encoder.
                    DecryptString = Encoding.UTF8.GetString(ms.ToArray());
                    ms.Close();
                }
            }
            catch (Exception)
            {
            }

            return DecryptString;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Set once by Dispose(bool) and read only there.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// A second call has no further effect, because the flag makes Dispose(bool) return early.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The class declares no finalizer, so this call only completes the usual pattern.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The only work is setting the flag; the other members do not check it, so they run the
        /// same after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;
        }
        #endregion
    }
}
