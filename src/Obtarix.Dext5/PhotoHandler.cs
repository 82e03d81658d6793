using System;
using System.IO;
using System.Web;

using Obtarix.Dext5.Common;
using Obtarix.Dext5.Process;
using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5
{
    /// <summary>
    /// PhotoHandler class<br />
    /// DEXT5 upload Photo module.<br />
    /// DEXT5 Photo control to handle for image upload handler module.<br />
    /// </summary>
    /// <example>
    /// Warning: The sample can be used only in the active fileupload_csharp.aspx.cs or fileupload_image_vb.aspx.vb.
    /// <code>
    /// using ...
    /// using Obtarix.Dext5;
    ///
    /// public partial class fileupload_image_csharp : System.Web.UI.Page
    /// {
    ///     PhotoHandler handler;
    ///     Dext5CustomError _customError;
    ///     protected void Page_Load(object sender, EventArgs e)
    ///     {            
    ///         if(Request.HttpMethod == "POST")
    ///         {            
    ///             handler = new PhotoHandler();            
    ///             handler.SetLicenseKeyPath = Server.MapPath("./DEXT5.config");
    ///             handler.SetTempPath = "D:\\share\\DEXT5UPLOAD5\\TempFolder\\";
    ///             handler.SetPhysicalPath = "D:\\share\\DEXT5UPLOAD5\\UploadFolder\\";
    ///             handler.SetVirtualPath = "http://127.0.0.1:8000/DEXT5UPLOAD5/UploadFolder/";
    ///             handler.SetConfigPhysicalPath = "D:\\share\\DEXT5UPLOAD5\\CONFIG\\maker_config_upload.js";
    ///             handler.SetFileBlackList = "jsp;php;asp;aspx;html;htm;cs;json;xml;vb;java;";
    ///             handler.SetFileWhiteList = "jpg;jpeg;gif;png;bmp;";
    ///             /*
    ///              * //In case of using the network drive, be sure to provide the user ID and password to the drive.
    ///              * handler.SetNetworkCredentials("userID", "userPassword", "domain");
    ///              */
    ///             handler.Process(System.Web.HttpContext.Current);            
    ///         }
    ///     }
    /// }
    /// </code>
    /// 
    /// </example>
    public class PhotoHandler : IDisposable
    {

        #region members

        /// <summary>
        /// Debug output is off until one of the SetDebugMode overloads turns it on.
        /// </summary>
        private bool _b_IsDebug;

        /// <summary>
        /// Stays null until SetCustomError is called, and is passed by reference into Run.
        /// </summary>
        private Dext5CustomError _CustomError;

        private string _str_DebugFilePath = string.Empty;
        /// <summary>
        /// Console logging is the default; the two-argument SetDebugMode also forces it back to
        /// "C".
        /// </summary>
        private string _str_logType = "C";
        /// <summary>
        /// No member of this class changes the level, so every log call passes DEBUG.
        /// </summary>
        private string _str_logLevel = "DEBUG";

        private string _str_licenseKeyPath = string.Empty;
        private string _str_tempPath = String.Empty;
        private string _str_virtualPath = string.Empty;
        private string _str_physicalPath = string.Empty;
        private string _str_ConfigPhysicalPath = string.Empty;
        private string _str_fileBlackList = String.Empty;
        private String _str_fileWhiteList = String.Empty;

        /// <summary>
        /// No member of this class changes the method, so the upload command always receives
        /// "impersonate".
        /// </summary>
        private string _str_Credentials_Method = "impersonate";
        private string _str_Credentials_UserID = string.Empty;
        private string _str_Credentials_UserPassword = string.Empty;
        private string _str_Credentials_Domain = string.Empty;

        #endregion
        #region events

        /// <summary>
        /// This is a pre-processing event that occurs after initialization.
        /// </summary>
        public event UploadHandlerBeforeInitializeDelegate PhotoBeforeInitializeEvent;
        /// <summary>
        /// This is a pre-processing event that occurs after initialization.
        /// </summary>
        public event UploadHandlerBeforeInitializeDelegateEx PhotoBeforeInitializeEventEx;
        /// <summary>
        /// Event that can handle that users can thinking both about resize image after resize image at first. And also, it's previous event.
        /// </summary>
        public event UploadHandlerBeforeCompleteDelegate PhotoCompleteBeforeEvent;
        /// <summary>
        /// Event that can handle that users can thinking both about resize image after resize image at first. And also, it's previous event.
        /// </summary>
        public event UploadHandlerBeforeCompleteDelegateEx PhotoCompleteBeforeEventEx;
        /// <summary>
        /// After all file transmission was successed, occurs event on server.
        /// </summary>
        public event UploadHandlerDelegate PhotoCompleteEvent;
        /// <summary>
        /// After all file transmission was successed, occurs event on server.
        /// </summary>
        public event UploadHandlerDelegateEx PhotoCompleteEventEx;
        /// <summary>
        /// This is a pre-processing event that occurs after initialization in the open download module.
        /// </summary>
        public event OpenDownloadBeforeInitializeDelegateEx OpenDownloadBeforeInitializeEventEx;
        /// <summary>
        /// This event occurs when the download is performed in the open download module.
        /// </summary>
        public event OpenDownloadPathChangeDelegateEx OpenDownloadPathChangeEventEx;
        #endregion

        #region properties
        /// <summary>
        /// License key file path of the upload server.
        /// </summary>
        public string SetLicenseKeyPath
        {
            set { _str_licenseKeyPath = value; }
        }

        /// <summary>
        /// Temporary folder path (Physical Path)
        /// </summary>
        public string SetTempPath
        {
            set { _str_tempPath = value; }
        }
        /// <summary>
        /// Setting Dext5 Config Path(Physical Path)
        /// </summary>
        public string SetConfigPhysicalPath
        {
            set { _str_ConfigPhysicalPath = value; }
        }

        /// <summary>
        /// Specifies the virtual path to upload files.
        /// </summary>
        public string SetVirtualPath
        {
            set { _str_virtualPath = value; }
        }

        /// <summary>
        /// Configuration physical path setting of the upload server.
        /// </summary>
        public string SetPhysicalPath
        {
            set { _str_physicalPath = value; }
        }

        /// <summary>
        /// Configuration black upload file extends setting of the upload server.
        /// </summary>
        public string SetFileBlackList
        {
            // Semicolon-separated extensions without dots, as in the class example.
            set { _str_fileBlackList = value; }
        }

        /// <summary>
        /// Configuration white upload file extends setting of the upload server.
        /// </summary>
        public string SetFileWhiteList
        {
            // Same semicolon-separated format as the black list.
            set { _str_fileWhiteList = value; }
        }

        #endregion

        #region Public Method
        /// <summary>
        /// Custom Error Handling Method
        /// </summary>
        /// <param name="errorMessage">Error Message</param>
        public void SetCustomError(string errorMessage)
        {
            _CustomError = new Dext5CustomError(errorMessage);
        }

        /// <summary>
        /// Custom Error Handling Method
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <param name="errorMessage">Error Message</param>
        public void SetCustomError(string errorCode, string errorMessage)
        {
            _CustomError = new Dext5CustomError(errorCode, errorMessage);
        }

        /// <summary>
        /// Network Drive Login Setting
        /// </summary>
        /// <param name="userID">User ID</param>
        /// <param name="userPassword">User Password</param>
        /// <param name="domain">Domain Name</param>
        public void SetNetworkCredentials(string userID, string userPassword, string domain)
        {
            // Stored as given and passed on only for the "ub" command; the other commands ignore
            // them.
            _str_Credentials_UserID = userID;
            _str_Credentials_UserPassword = userPassword;
            _str_Credentials_Domain = domain;
        }

        /// <summary>
        /// Setting Debug Mode
        /// </summary>
        /// <param name="isDebug">IsDebug (True : Debug Mode, False : Release Mode)</param>
        /// <param name="debugFilePath">Debug File Path</param>
        public void SetDebugMode(bool isDebug, string debugFilePath)
        {
            // Unlike the three-argument overload, this one does not create the log folder.
            _b_IsDebug = isDebug;
            _str_DebugFilePath = debugFilePath;
            _str_logType = "C";
        }

        /// <summary>
        /// Setting Debug Mode
        /// </summary>
        /// <param name="pIsDebug">IsDebug (True : Debug Mode, False : Release Mode)</param>
        /// <param name="pLogType">Log Type (Console : C, Log4Net : L)</param>
        /// <param name="pDebugFilePath">Debug File Path</param>
        public void SetDebugMode(bool pIsDebug, string pLogType, string pDebugFilePath)
        {
            _b_IsDebug = pIsDebug;
            _str_logType = pLogType;
            _str_DebugFilePath = pDebugFilePath;

            // The comparison is exact and case-sensitive; any other type is stored but triggers no
            // setup.
            if (pLogType == "C")
            {
                // There is no try here, so a failure to create the folder propagates to the
                // caller.
                if (!Directory.Exists(pDebugFilePath))
                {
                    Directory.CreateDirectory(pDebugFilePath);
                }
            }
            else if (pLogType == "L")
            {
                try
                {
                    // A null result (log4net not found) or any exception in this block switches
                    // debugging off instead of failing the caller.
                    object log4netType = Type.GetType("log4net.ILog, log4net");

                    if (log4netType == null)
                    {
                        _b_IsDebug = false;
                        return;
                    }

                    // A null path skips log4net configuration but leaves debugging on.
                    if (pDebugFilePath != null)
                    {
                        string log4netConfigPath = string.Empty;


                        // The path may name the settings file itself or its folder; "D:\Logs"
                        // becomes "D:\Logs\Log4Net.xml".
                        if (File.Exists(pDebugFilePath))
                        {
                            log4netConfigPath = pDebugFilePath;
                        }
                        else
                        {
                            log4netConfigPath = Path.Combine(pDebugFilePath, "Log4Net.xml");
                        }                        

                        // Without a settings file, debugging is switched off rather than logging
                        // to an unconfigured log4net.
                        if (File.Exists(log4netConfigPath))
                        {
                            log4net.Config.XmlConfigurator.Configure(new FileInfo(log4netConfigPath));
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
        #endregion

        #region Processing
        /// <summary>
        /// Processing Method
        /// </summary>
        /// <param name="context">HttpContext Object os C#</param>
        public void Process(HttpContext context)
        {
            Obtarix.Dext5.Process.Entity.ParamEntity entity = new ParamEntity(context);
            try
            {
                // If parameter parsing throws, the request ends here with the wrong operation error.
                Dext5Parameter.SetParameter(context, entity, true, false, "1");
            }
            catch(Exception ex)
            {
                context.Response.Clear();
                context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|Wrong operation type", "1"));
                LogUtil.DextDebugEx(null, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - " + ex.Message, _str_DebugFilePath);
                return;
            }

            string cmd;
            // The HttpRequest indexer looks through query string, form, cookies and server
            // variables, so the command may come from any of them.
            if (context.Request["dext5CMD"] != null)
            {
                cmd = context.Request["dext5CMD"];
            }
            else
            {
                context.Response.Clear();
                context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|Wrong operation type", "1"));
                LogUtil.DextDebugEx(null, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - cmd : null", _str_DebugFilePath);
                return;
            }

            Obtarix.Dext5.Process.Base process = null;

            // Command names are matched case-sensitively. Unknown commands get the same error text
            // as a missing one, but the log line includes the received value.
            switch (cmd)
            {
                case "ir":
                    process = new Obtarix.Dext5.Process.Common.LicenseCheck(context, true, "1");
                    break;
                case "cr":
                    process = new Obtarix.Dext5.Process.Common.ConfigXML(context, _str_ConfigPhysicalPath, true, "1");
                    break;
                case "ub":
                    process = new Obtarix.Dext5.Process.Base64.Upload(context, _str_tempPath, _str_physicalPath, _str_virtualPath, _str_fileWhiteList, _str_fileBlackList, "1");
                    // Only the upload command receives network credentials, because it is the only
                    // one that writes files to the target paths.
                    process.SetNetworkCredentials(_str_Credentials_Method, _str_Credentials_UserID, _str_Credentials_UserPassword, _str_Credentials_Domain);
                    break;
                default:
                    context.Response.Clear();
                    context.Response.Write(Obtarix.Dext5.Process.Base.GetResponseString("error|001|Wrong operation type", "1"));
                    LogUtil.DextDebugEx(null, _b_IsDebug, _str_logType, _str_logLevel, "ERROR", "error|001|Wrong operation type - cmd : " + cmd, _str_DebugFilePath);
                    return;
            }

            // Parameters and debug settings must be applied before Run, which reads them.
            process.SetDextParam(entity);
            process.SetDebugMode(null, _b_IsDebug, _str_logType, _str_logLevel, _str_DebugFilePath);

            // Run may replace the custom error through the reference, so SetCustomError has to be
            // called before Process.
            process.Run(PhotoBeforeInitializeEvent, PhotoBeforeInitializeEventEx, PhotoCompleteBeforeEvent, PhotoCompleteBeforeEventEx, PhotoCompleteEvent, PhotoCompleteEventEx, OpenDownloadBeforeInitializeEventEx, OpenDownloadPathChangeEventEx, ref _CustomError);
            process.ImpersonatorDispose();
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Parsing the Request value that is sent to the handler in C# format.
        /// </summary>
        /// <param name="context">HttpContext Object of C#</param>
        /// <param name="keyName">Key name of the value</param>
        /// <returns></returns>
        public string[] GetRequestValue(HttpContext context, string keyName)
        {
            // Returns null when the key is absent or empty, and also when the value came only from
            // cookies or server variables.
            string[] retnArray = null;

            if (!string.IsNullOrEmpty(context.Request[keyName]))
            {
                // Form values take precedence; the query string is checked only when the form has
                // no such key.
                retnArray = context.Request.Form.GetValues(keyName);

                if (retnArray == null)
                {
                    retnArray = context.Request.QueryString.GetValues(keyName);
                }
            }

            return retnArray;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;

        /// <summary>
        /// Only marks the instance as disposed; it releases no resources and the flag is not
        /// checked elsewhere.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) { return; }

            disposed=true;
        }
        #endregion
    }
}
