/*
 * Provides one shared log4net logger for the web application, created on first use from the
 * log.config file mapped inside the current web application. Each static level method first checks
 * whether its level is enabled. If it is, most of them prefix the message via ExtractInfo with the
 * client address, host name, source file and calling method before writing. Every use depends on
 * HttpContext.Current, for mapping the config path and for reading the request.
 */
using System;
using System.IO;
using System.Web;
using System.Reflection;
using System.Diagnostics;
using log4net.Config;
using log4net;

namespace NorveVia
{
    public class Logger
    {
        #region logger field (logger instance)

        /// <summary>
        /// Set once in the constructor and read through Current by all the static methods.
        /// </summary>
        private readonly ILog log;
        #endregion

        #region Singleton

        private static readonly Object syncRoot = new Object();
        /// <summary>
        /// Marked volatile so that a thread seeing a non-null reference outside the lock also sees
        /// the finished constructor's work.
        /// </summary>
        private static volatile Logger m_current;

        private Logger()
        {
            FileInfo fileInfo = new FileInfo(HttpContext.Current.Server.MapPath("log.config"));
            XmlConfigurator.Configure(fileInfo);

            log = LogManager.GetLogger("SmartBudget.Logging");
        }

        public static Logger Current
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from both running the constructor
                // and configuring log4net twice.
                if (m_current == null)
                {
                    lock (syncRoot)
                    {
                        if (m_current == null)
                            m_current = new Logger();
                    }
                }
                return m_current;
            }
        }

        #endregion

        #region Debug

        public static void Debug(string message)
        {
            // Checking the level first avoids the stack walk and formatting in ExtractInfo when
            // the level is off.
            if (Current.log.IsDebugEnabled)
                Current.log.Debug(ExtractInfo(message));
        }

        #endregion

        #region Info

        public static void Info(string message)
        {
            if (Current.log.IsInfoEnabled)
                Current.log.Info(ExtractInfo(message));
        }

        #endregion

        #region Warn

        public static void Warn(string message)
        {
            if (Current.log.IsWarnEnabled)
                Current.log.Warn(ExtractInfo(message));
        }

        #endregion

        #region Errors

        public static void Error(string message, Exception e)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message), e);
        }

        public static void Error(string message)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ExtractInfo(message));
        }

        /// <summary>
        /// This overload writes only the exception message, with no stack trace and no caller
        /// prefix.
        /// </summary>
        public static void Error(Exception ex)
        {
            if (Current.log.IsErrorEnabled)
                Current.log.Error(ex.Message);
        }

        #endregion

        #region Fatal

        public static void Fatal(string message)
        {
            if (Current.log.IsFatalEnabled)
                Current.log.Fatal(ExtractInfo(message));
        }

        #endregion

        private static string ExtractInfo(string message)
        {
            // Frame 0 is ExtractInfo, frame 1 is the public level method and frame 2 is its
            // caller. The caller is only reported correctly when ExtractInfo is reached directly
            // from one of those methods. Without symbol files, the file name can be null and
            // prints as empty.
            StackFrame stackFrame = new StackFrame(2, true);
            string method = stackFrame.GetMethod().ToString();
            string source = Path.GetFileName(stackFrame.GetFileName());
            // IP, host, file, method, message
            return String.Format("[{0}@{1}] [{2} - {3}] {4}", HttpContext.Current.Request.UserHostAddress, HttpContext.Current.Request.UserHostName, source, method, message);
        }



    }
}
