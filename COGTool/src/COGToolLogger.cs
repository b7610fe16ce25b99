/*
 * Routes the program's log messages through a Bentley.Logging Log4netProvider behind static
 * methods, one per severity. All state is static. The first logging call goes through
 * GetLoggerObj, which creates the instance whose constructor loads the configuration, creates the
 * COGTool logger context and sets a numeric threshold. Each method logs only when its fixed level
 * (Trace 1 up to Fatal 6) is at least that threshold.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Bentley.ECObjects;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.XML;
using Bentley.Logging;
using Bentley.Logging.Provider;

namespace Bentley
{
    public class COGToolLogger
    {
        private static Log4netProvider m_LogProvider = null;
        private static ILogProviderContext m_Context = null;
        private static int m_severityLevel = 0;
        public COGToolLogger()
        {
            // The configuration file sits beside the assembly and is named after its full path
            // plus ".log.xml".
            m_LogProvider = new Log4netProvider(Assembly.GetExecutingAssembly().Location + ".log.xml");
            LoggerConfig.registerLogInterface(m_LogProvider);
            m_LogProvider.createLogger("COGTool", out m_Context);
            // The checks run from most to least severe, and each enabled one overwrites the value,
            // so the lowest enabled level wins. With INFO and above enabled the threshold is 3, so
            // Debug and Trace are dropped. If nothing is enabled it stays 0 and every method
            // passes.
            m_severityLevel = 0;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_FATAL)) m_severityLevel = 6;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_ERROR)) m_severityLevel = 5;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_WARNING)) m_severityLevel = 4;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_INFO)) m_severityLevel = 3;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_DEBUG)) m_severityLevel = 2;
            if (m_LogProvider.isSeverityEnabled(m_Context, SEVERITY.LOG_TRACE)) m_severityLevel = 1;
        }

        private static COGToolLogger m_loggerObj;

        public static void Fatal(String Msg)
        {
            GetLoggerObj();
            if (6 >= m_severityLevel)
            {
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_FATAL, Msg);
            }
        }

        /// <summary>
        /// The element id is logged as its decimal text in the detail.
        /// </summary>
        public static void Warning(String Msg, UInt64 elID)
        {
            Warning(Msg, elID.ToString());
        }

        public static void Warning(String Msg, String detail)
        {
            GetLoggerObj();
            if (4 >= m_severityLevel)
            {
                // The detail is appended with no separator, so any spacing must already be in Msg.
                Msg += detail;
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_WARNING, Msg);
            }
        }

        public static void Info(String Msg, String detail)
        {
            GetLoggerObj();
            if (3 >= m_severityLevel)
            {
                Msg += detail;
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_INFO, Msg);
            }
        }

        public static void Debug(String Msg)
        {
            GetLoggerObj();
            if (2 >= m_severityLevel)
            {
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_DEBUG, Msg);
            }
        }

        public static void Error(String Msg, String detail)
        {
            GetLoggerObj();
            if (5 >= m_severityLevel)
            {
                Msg += detail;
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_ERROR, Msg);
            }
        }

        public static void Trace(String Msg)
        {
            GetLoggerObj();
            if (1 >= m_severityLevel)
            {
                m_LogProvider.logMessage(m_Context, SEVERITY.LOG_TRACE, Msg);
            }
        }

        /// <summary>
        /// Only the first call creates the instance and runs the constructor's setup, so logging
        /// needs no explicit start.
        /// </summary>
        public static COGToolLogger GetLoggerObj()
        {
            if (null == m_loggerObj)
            {
                m_loggerObj = new COGToolLogger();
            }
            return m_loggerObj;
        }

        /// <summary>
        /// The logger context is released only when both the provider and the context exist.
        /// </summary>
        public void DestroyObj()
        {
            if (null != m_LogProvider && null != m_Context)
            {
                COGToolLogger.GetLoggerObj();
                m_LogProvider.destroyLogger(m_Context);
            }
        }

        /// <summary>
        /// Does nothing if no logger was ever created, so calling it at shutdown never starts
        /// logging.
        /// </summary>
        public static void DestroyCOGToolLoggerClass()
        {
            if (null != m_loggerObj)
            {
                COGToolLogger.GetLoggerObj();
                m_loggerObj.DestroyObj();
            }
        }
    }
}
