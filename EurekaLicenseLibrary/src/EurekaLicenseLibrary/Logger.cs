/*
 * Appends timestamped lines to two files under an EurekaSip folder in common application data. Log
 * and its level wrappers write to sipdbg.log, while both Trace overloads write to sip.log. Every
 * write needs ServerSettings.Default.EnableLog, and tracing also needs
 * ServerSettings.Default.Trace. One static lock serializes writes within the process, and any
 * exception raised while formatting or writing inside the lock is swallowed and the line dropped.
 */
using System;
using System.IO;
    
namespace EurekaLicenseLibrary
{
    public class Logger
    {
        public const string LOG_GROUP_SYSTEM = "system";
        public const string LOG_EVENT_SERVICE = "service";
        public const string LOG_EVENT_EXCEPTION = "exception";
        public const string LOG_CATEGORY_NONE = "none";

        static string _cmnFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        static string _parentFolder = "EurekaSip";
        static string _traceFile = "sip.log";
        static string _logFile = "sipdbg.log";

        /// <summary>
        /// Shared by Log and both Trace overloads, so the two files are never written concurrently
        /// from this process.
        /// </summary>
        static object _lock = new object();

        public Logger()
		{}

        /// <summary>
        /// Creates the EurekaSip folder on each access if it is missing, so the first append finds
        /// its directory.
        /// </summary>
        public static string LogFile
        {
            get
            {
                string cmnApp = Path.Combine(_cmnFolder, _parentFolder);
                if (!Directory.Exists(cmnApp))
                {
                    Directory.CreateDirectory(cmnApp);
                }

                cmnApp = Path.Combine(cmnApp, _logFile);
                return (cmnApp);
            }
        }

        static string TraceFile()
        {
            string cmnApp = Path.Combine(_cmnFolder, _parentFolder);
            if (!Directory.Exists(cmnApp))
            {
                Directory.CreateDirectory(cmnApp);
            }

            cmnApp = Path.Combine(cmnApp, _traceFile);
            return (cmnApp);
        }

        //--------------------------------
        // Debug - Error - Info - Warning
        //--------------------------------
        public static void Debug(string who, string txt)
        {
            Log("DBG", who, txt);
        }
        /// <summary>
        /// Writes the "TRACE" tag to the debug log file, not to the trace file.
        /// </summary>
        public static void Info(string who, string txt)
        {
            Log("TRACE", who, txt);
        } 
        public static void Warning(string who, string txt)
        {
            Log("WARN", who, txt);

        }
        public static void Error(string who, string txt)
        {
            Log("ERR", who, txt);
        }
        public static void Log(string tag, string who, string txt)
        {
            if (ServerSettings.Default.EnableLog)
            { 
                lock (_lock)
                {
                    try
                    {
                        // Uses the current culture's format, so timestamps vary between machines.
                        string logtime = DateTime.Now.ToString();
                        // Example: Log("err", "net", "x") appends "[<time>][ERR][NET][x]". A null
                        // tag or who throws here and the line is dropped.
                        string logLine = "[" + logtime + "][" + tag.ToUpper() + "][" + who.ToUpper() + "][" + txt + "]";
  	                    File.AppendAllText(LogFile, logLine + "\r\n");
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }
        /// <summary>
        /// Writes the message, source and stack trace, then the inner exception's message and stack
        /// trace; deeper inner exceptions and the inner Source are not written.
        /// </summary>
        public static void Trace(string who, Exception e)
        {
            if ((ServerSettings.Default.EnableLog) && (ServerSettings.Default.Trace))
            {
                lock (_lock)
                {
                    try
                    {
                        string logtime = DateTime.Now.ToString();

                        string strMsg = "[" + logtime + "][" + who.ToUpper() + "]" + e.Message + "\r\n" + e.Source + "\r\n" + e.StackTrace + "\r\n";
                        File.AppendAllText(TraceFile(), strMsg);
                        if (e.InnerException != null)
                        {
                            Exception ie = e.InnerException;
                            strMsg = "[" + logtime + "][" + who.ToUpper() + "]" + ie.Message + "\r\n" + ie.StackTrace + "\r\n";
                            File.AppendAllText(TraceFile(), strMsg);
                        }

                    }
                    catch (Exception err)
                    {
 
                    }
                }
            }
        }
        public static void Trace(string who, string txt)
        {
            if ((ServerSettings.Default.EnableLog) && (ServerSettings.Default.Trace))
            {
                lock (_lock)
                {
                    try
                    {
                        string logtime = DateTime.Now.ToString();
                        string strMsg = "[" + logtime + "][" + who.ToUpper() + "]" + txt + "\r\n";
                        File.AppendAllText(TraceFile(), strMsg);
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }
    }
}
