/*
 * Writes debug log lines, and only when the caller's debug flag is on. Type "C" appends a line to
 * a per-day file in a given folder, and these writes are serialized by a lock. Type "L" forwards
 * the message to log4net, which it reaches through reflection so that it needs no compile-time
 * reference. On both paths an optional delegate gets an UploadEventEntity. The delegate may
 * rewrite the mode, the text or other fields, or may set LogWriteFlag to cancel the write.
 * Exceptions are caught and swallowed at each stage, so a logging failure never reaches the
 * caller.
 */
using System;
using System.Text;
using System.IO;
using System.Security;
using System.Web;

using Obtarix.Dext5.Process.Entity;

namespace Obtarix.Dext5.Common
{
    public class LogUtil
    {
        /// <summary>
        /// Holds the log4net logger as a plain object. It is fetched on the first "L" call that
        /// finds log4net loadable and is reused after that.
        /// </summary>
        private static object ILog = null;

        /// <summary>
        /// Serializes the "C" writes, so two threads or requests do not open the day's file at once.
        /// </summary>
        private static readonly object _logFileLock = new object();

        /// <summary>
        /// Both constants hold the same string "ERROR".
        /// </summary>
        public const string LOG_ERROR = "ERROR";
        public const string ERROR = "ERROR";

        public static void DextDebugEx(LoggerDelegate pLoggerEvent, bool pDebugMode, string pLogType, string pLogLevel, string pLogMode, string pLogText, string pFilePath)
        {
            if (pDebugMode)
            {
                // Any pLogType other than "C" or "L" is ignored.
                if (pLogType == "C")
                {
                    // This timestamp becomes the start of the written line, while the file name is
                    // computed later inside WriteLogFileEx from its own clock reading.
                    string sDebugTimStamp = DateTime.Now.ToString("yyyy:MM:dd-HH:mm:ss");
                    lock (_logFileLock)
                    {
                        WriteLogFileEx(pLoggerEvent, sDebugTimStamp, pLogMode, pLogLevel, pLogText, pFilePath);
                    }
                }
                else if (pLogType == "L")
                {
                    bool bLogWriteFlag = true;
                    // An exception thrown by the delegate is swallowed, and the write then goes
                    // ahead with whatever values the entity held when the exception happened.
                    if(pLoggerEvent != null)
                    {
                        try
                        {
                            UploadEventEntity loggerEvent = new UploadEventEntity();

                            loggerEvent.LogMode = pLogMode;
                            loggerEvent.LogText = pLogText;

                            pLoggerEvent(loggerEvent);

                            pLogMode = loggerEvent.LogMode;
                            pLogText = loggerEvent.LogText;
                            bLogWriteFlag = loggerEvent.LogWriteFlag;
                        }
                        catch (Exception)
                        {
                        }                       
                    }

                    if (bLogWriteFlag == true)
                    {
                        try
                        {
                            // If log4net cannot be resolved, ILog stays null. WriteReflection then
                            // throws on ILog.GetType(), and the empty catch below drops the
                            // message.
                            if (ILog == null)
                            {
                                Type pType = Type.GetType("log4net.LogManager, log4net");
                                if (pType != null)
                                {
                                    var pTypeMethod = pType.GetMethod("GetLogger", new Type[] { typeof(Type) });
                                    if (pTypeMethod != null)
                                    {
                                        ILog = pTypeMethod.Invoke(null, new object[] { typeof(LogUtil) });
                                    }
                                }
                            }
                            WriteReflection(pLogMode, pLogText);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the mode, in any letter case, to the matching one-string-argument log4net method
        /// and calls it. For a mode outside FATAL, ERROR, WARN, INFO and DEBUG, pMethodInfo stays
        /// null and Invoke throws, and the exception is swallowed by the caller's catch.
        /// </summary>
        private static void WriteReflection(string pLogMode, string pLogText)
        {
            System.Reflection.MethodInfo pMethodInfo = null;

            switch (pLogMode.ToUpper())
            {
                case "FATAL":
                    {
                        pMethodInfo = ILog.GetType().GetMethod("Fatal", new Type[] { typeof(string) });
                    }
                    break;
                case "ERROR":
                    {
                        pMethodInfo = ILog.GetType().GetMethod("Error", new Type[] { typeof(string) });
                    }
                    break;
                case "WARN":
                    {
                        pMethodInfo = ILog.GetType().GetMethod("Warn", new Type[] { typeof(string) });
                    }
                    break;
                case "INFO":
                    {
                        pMethodInfo = ILog.GetType().GetMethod("Info", new Type[] { typeof(string) });
                    }
                    break;
                case "DEBUG":
                    {
                        pMethodInfo = ILog.GetType().GetMethod("Debug", new Type[] { typeof(string) });
                    }
                    break;
            }
            pMethodInfo.Invoke(ILog, new object[] { pLogText });
        }

        private static void WriteDebugEx(string pLogDate, string pLogMode, string pLogText)
        {

        }

        /// <summary>
        /// Appends one formatted line to "yyyy-MM-dd.log" under pFilePath, creating the folder if
        /// needed. The file is opened before the delegate and the level filter run, so it is
        /// created even when nothing ends up written to it.
        /// </summary>
        private static void WriteLogFileEx(LoggerDelegate pLoggerEvent, string pLogDate, string pLogMode, string pLogLevel, string pLogText, string pFilePath)
        {
            StreamWriter pStream = null;
            try
            {
                if (!Directory.Exists(pFilePath))
                {
                    Directory.CreateDirectory(pFilePath);
                }

                DateTime pNow = DateTime.Now;

                string sLogDate = pNow.ToString("yyyy-MM-dd");
                string sLogFile = string.Format("{0}.log", sLogDate);

                pStream = new StreamWriter(Path.Combine(pFilePath, sLogFile), true, Encoding.UTF8);

                // Frame 2 is the method that called DextDebugEx. The caller's namespace, type
                // name, method name and line are recorded, for example "Ns Type Method line:42 ".
                // GetFileLineNumber returns 0 when no symbol information is available.
                System.Diagnostics.StackFrame[] sf = new System.Diagnostics.StackTrace(true).GetFrames();

                string pPathInfo = String.Empty;
                if (sf.Length > 2)
                {
                    // 0: WriteLogFileEx, 1: DextDebugEx
                    System.Reflection.MethodBase mb = sf[2].GetMethod();
                    int line = sf[2].GetFileLineNumber();

                    Type type = mb.ReflectedType;
                    string mbNamespace = type.Namespace;
                    pPathInfo = mbNamespace + " " + type.Name + " " + mb.Name + " line:" + line.ToString() + " ";
                }


                // The delegate sees the timestamp and the caller info as well as the mode and the
                // text. It may change any of them, and the changed values are the ones used for
                // filtering and formatting.
                bool bLogWriteFlag = true;

                if (pLoggerEvent != null)
                {
                    try
                    {
                        UploadEventEntity loggerEvent = new UploadEventEntity();

                        loggerEvent.LogMode = pLogMode;
                        loggerEvent.Datetime = pLogDate;
                        loggerEvent.PathInfo = pPathInfo;
                        loggerEvent.LogText = pLogText;

                        pLoggerEvent(loggerEvent);

                        pLogMode = loggerEvent.LogMode;
                        pLogDate = loggerEvent.Datetime;
                        pPathInfo = loggerEvent.PathInfo;
                        pLogText = loggerEvent.LogText;

                        bLogWriteFlag = loggerEvent.LogWriteFlag;
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                if (bLogWriteFlag == true)
                {
                    // 로그모드에 따른 로그레벨 적용
                    // CASE1: 로그레벨 FATAL -> 가능로그레벨 FATAL
                    if (pLogLevel == "FATAL" && pLogMode == "FATAL")
                    {
                        // do write
                        
                    }
                    // CASE2: 로그레벨 ERROR -> 가능로그레벨 FATAL, ERROR
                    else if (pLogLevel == "ERROR" && (pLogMode == "FATAL" || pLogMode == "ERROR"))
                    {
                        // do write

                    }
                    // CASE3: 로그레벨 WARN, -> 가능로그레벨 FATAL, ERROR, WARN
                    else if (pLogLevel == "WARN" && pLogMode != "INFO" && pLogMode != "DEBUG")
                    {
                        // do write

                    }
                    // CASE4: 로그레벨 INFO -> 가능로그레벨 FATAL, ERROR, WARN, INFO
                    else if (pLogLevel == "INFO" && pLogMode != "DEBUG")
                    {
                        // do write

                    }
                    // CASE5: 로그레벨 DEBUG -> 가능로그레벨 FATAL, ERROR, WARN, INFO, DEBUG
                    else if (pLogLevel == "DEBUG")
                    {
                        // do write
                    }
                    else
                    {
                        // Returning inside the try still runs the finally block, which disposes
                        // the stream that is already open.
                        return;
                    }


                    // The line is built as timestamp, caller info, mode and text, joined by
                    // spaces. Because pPathInfo already ends in a space, the mode follows it after
                    // two spaces.
                    if (pLogDate != "")
                        pLogDate += " ";

                    pLogDate += pPathInfo;

                    if (pLogDate != "")
                        pLogDate += " ";

                    pLogDate += pLogMode;

                    if (pLogDate != "")
                        pLogDate += " ";

                    pLogDate += pLogText;

                    pStream.WriteLine(pLogDate);

                    pStream.Close();
                    pStream.Dispose();
                }
            }
            catch
            {
            }
            finally
            {
                // Releases the file handle on the early-return and exception paths, which skip the
                // Close call above.
                if (pStream != null)
                    pStream.Dispose();
            }
        }
    }
}
