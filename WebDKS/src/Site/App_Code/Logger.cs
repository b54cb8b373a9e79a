/*
 * Writes diagnostic lines to daily text files and, through Write, to the Windows event log. ERROR,
 * INFO and DEBUG read the logLevel setting on every call and hand the message to WriteLog, which
 * appends one line with a timestamp, the cached user's name and the request's remote address.
 * Write tries the event log first and then always appends to a second daily file through
 * WriteLogLine, which takes the user name from the caller. Failures while writing files are caught
 * and dropped, so a broken log path never reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.Web;
using System.IO;
namespace WebDKS
{
	public sealed class Logger
	{
        private enum TYPE { ERROR, INFO, DEBUG };

        public const string SYSTEM_LOG_SOURCE = "KS_WebDKS";
        public const string SYSTEM_LOG_NAME = "KS_WebDKS Log";
        public const string LOG_FOLDER = "Logs";

        /// <summary>
        /// With no current HTTP request, the lookup throws, the exception is swallowed, and the
        /// address comes back as an empty string.
        /// </summary>
        private static string IP
        {
            get
            {
                string ip = "";
                try
                {
                    ip = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                }
                catch
                {
                }
                return ip;
            }
        }

        /// <summary>
        /// Falls back to "unknown" when no user is cached or reading the cache fails.
        /// </summary>
        private static string UserName
        {
            get
            {
                string user = "unknown";
                try
                {
                    if (UserID.Current != null)
                        user = UserID.Current.Name;
                }
                catch
                {
                }
                return user;
            }
        }

        /// <summary>
        /// Re-read on every call, so a changed setting applies at once. A missing or non-numeric
        /// value parses to 0, which logs errors only. For example, "1" lets ERROR and INFO through,
        /// and DEBUG returns early.
        /// </summary>
        public static int LogLevel
        {
            get
            {
                int ll;
                int.TryParse(ConfigurationManager.AppSettings["logLevel"], out ll);
                return ll;// -1 - не вести лог, 0 - ошибки, 1 - ошибки + инфо, 2 - ошибки + инфо + дебаг
            }
        }

        private static void WriteLog(string message, TYPE type)
        {
            // The leading underscore keeps these files apart from the ones WriteLogLine creates in
            // its own folder, which have no underscore.
            string fileName = string.Format("_{0:yyyy.MM.dd}.log", DateTime.Now);
            try
            {
                // Opens in append mode, creating the file if needed. UserID.LogFolder also creates
                // the folder, so the first write of a day works on an empty disk.
                using (StreamWriter t = new StreamWriter(UserID.LogFolder + "/" + fileName, true))
                {
                    try
                    {
                        // The TYPE value prints as its enum name, giving lines such as
                        // "[day.month.year time] INFO [user:ip] text".
                        t.WriteLine(String.Format("[{0:dd.MM.yyyy HH:mm:ss}] {1} [{2}:{3}] {4}", DateTime.Now, type, UserName, IP, message));
                    }
                    catch
                    {
                    }
                    finally
                    {
                        t.Close();
                    }
                }
            }
            catch
            {
            }
        }

        public static void ERROR(string errMessage, Exception exception)
        {
            if (LogLevel < 0) return;
            // The exception's message is appended in brackets after the caller's text. A null
            // exception fails here, before WriteLog is reached.
            WriteLog(string.Format("{0} [{1}]", errMessage, exception.Message), TYPE.ERROR);
        }

        public static void ERROR(string errMessage)
        {
            if (LogLevel < 0) return;
            WriteLog(errMessage, TYPE.ERROR);
        }

        public static void ERROR(Exception exception)
        {
            if (LogLevel < 0) return;
            WriteLog(exception.Message, TYPE.ERROR);
        }

        public static void INFO(string message)
        {
            if (LogLevel < 1) return;
            WriteLog(message, TYPE.INFO);
        }

        public static void DEBUG(string message)
        {
            if (LogLevel < 2) return;
            WriteLog(message, TYPE.DEBUG);
        }

        /// <summary>
        /// Write message to system log in this order:
        /// 1. windows event log
        /// 2. log file
        /// </summary>
        public static void Write(string name, string message, EventLogEntryType entryType)
        {
            // The event-log write depends on the source that the constructor registers. If it
            // fails, the error is only traced and the method carries on.
            try
            {
                EventLog log = new EventLog();
                log.Source = SYSTEM_LOG_SOURCE;
                log.Log = SYSTEM_LOG_NAME;
                log.WriteEntry(message, entryType);
            }
            catch (Exception e)
            {
                Utils.TraceEx(e.Message);
            }
            // Runs whether or not the event-log write succeeded, so the file always gets a copy.
            WriteLogLine(name, message);
        }

        public static void WriteLogLine(string name, string sLogLine)
        {
            string ip;
            try
            {
                ip = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            }
            catch
            {
                ip = "";
            }
            // Unlike WriteLog, this takes the user from the name argument rather than from the
            // cached UserID.
            string sUser = string.Format("Пользователь: [{0}:{1}]", name, ip);
            string fileName = string.Format("{0:yyyy.MM.dd}.log", DateTime.Now);
            try
            {
                // Server.MapPath resolves the relative Logs path against the current request's
                // folder. With no request, the exception is swallowed and the line is lost.
                StreamWriter f = new StreamWriter(HttpContext.Current.Server.MapPath(LOG_FOLDER + "/" + fileName), true);
                f.WriteLine(String.Format("[{0:T}] {1}  {2}", DateTime.Now, sUser, sLogLine));
                f.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Not wrapped in try, so a failure to check or create the event source reaches whoever
        /// constructs a Logger.
        /// </summary>
        public Logger()
        {
            if (!EventLog.SourceExists(Logger.SYSTEM_LOG_SOURCE))
            {
                EventLog.CreateEventSource(Logger.SYSTEM_LOG_SOURCE, Logger.SYSTEM_LOG_NAME);
                Console.WriteLine("CreatingEventSource");
            }
        }
    }
}
