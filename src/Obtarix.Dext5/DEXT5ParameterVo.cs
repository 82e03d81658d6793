using System;

namespace Obtarix.Dext5
{
    /// <summary>
    /// Dext5VO Parameter Class
    /// </summary>
    public class DEXT5ParameterVo
    {        
        /// <summary>
        /// Defaults to false, so nothing is logged unless a caller turns it on.
        /// </summary>
        private bool _b_IsDebug;
        /// <summary>
        /// [Optional] Debugging(True : On debugging, False : Off debugging) 
        /// </summary>
        public bool IsDebug
        {
            get { return _b_IsDebug; }
            set { _b_IsDebug = value; }
        }

        /// <summary>
        /// Starts empty; only "C" and "L" have a meaning, as the summary lists.
        /// </summary>
        private string _str_logType = string.Empty;

        /// <summary>
        /// [Optional] Logging Type (C : Console, L : Log4Net)
        /// </summary>
        public string LogType
        {
            get { return _str_logType; }
            set { _str_logType = value; }
        }

        /// <summary>
        /// Starts empty, while PhotoHandler defaults its own level to DEBUG.
        /// </summary>
        private string _str_logLevel = string.Empty;

        /// <summary>
        /// [Optional] Logging Level (ERROR, WARN, DEBUG, INFO, ALL)
        /// </summary>
        public string LogLevel
        {
            get { return _str_logLevel; }
            set { _str_logLevel = value; }
        }

        /// <summary>
        /// One field with two meanings: a folder for console logs, or a log4net settings path when
        /// the type is L.
        /// </summary>
        private string _str_debugFilePath = string.Empty;

        /// <summary>
        /// [Optional] Debug module file path.<br />
        /// Put in the log folder path in the form of C # Console Log.<br />
        /// .Net Log4Net Putting the Log4Net settings file path in the form.
        /// </summary>
        public string DebugFilePath
        {
            get { return _str_debugFilePath; }
            set { _str_debugFilePath = value; }
        }

        private string _str_logConfigPath = string.Empty;

        /// <summary>
        /// [Optional] Debug log file output settings path
        /// </summary>
        public string LogConfigPath
        {
            get { return _str_logConfigPath; }
            set { _str_logConfigPath = value; }
        }

    }
}
