// Stand-in for the host's logging interface and its log4net provider: a provider configured by the
// log4net XML file it is given, handing each message on to log4net.
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using Bentley.Logging.Provider;

namespace Bentley.Logging
{
    public enum SEVERITY
    {
        LOG_FATAL,
        LOG_ERROR,
        LOG_WARNING,
        LOG_INFO,
        LOG_DEBUG,
        LOG_TRACE
    }

    public interface ILogProviderContext
    {
    }

    public static class LoggerConfig
    {
        internal static Log4netProvider Provider;

        public static void registerLogInterface(Log4netProvider provider)
        {
            Provider = provider;
        }
    }
}

namespace Bentley.Logging.Provider
{
    public class Log4netProvider
    {
        private readonly ILoggerRepository m_repository;

        private sealed class Context : Bentley.Logging.ILogProviderContext
        {
            internal ILog Log;
        }

        /// <summary>One log4net repository per configuration file, configured from it when it exists.</summary>
        public Log4netProvider(string configFile)
        {
            m_repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == configFile) ?? LogManager.CreateRepository(configFile);
            if (File.Exists(configFile))
            {
                XmlConfigurator.Configure(m_repository, new FileInfo(configFile));
            }
        }

        public bool createLogger(string name, out Bentley.Logging.ILogProviderContext context)
        {
            context = new Context { Log = LogManager.GetLogger(m_repository.Name, name) };
            return true;
        }

        public void destroyLogger(Bentley.Logging.ILogProviderContext context)
        {
            ((Context)context).Log = null;
        }

        public bool isSeverityEnabled(Bentley.Logging.ILogProviderContext context, Bentley.Logging.SEVERITY severity)
        {
            ILog log = ((Context)context).Log;
            return log != null && log.Logger.IsEnabledFor(LevelOf(severity));
        }

        public void logMessage(Bentley.Logging.ILogProviderContext context, Bentley.Logging.SEVERITY severity, string message)
        {
            ILog log = ((Context)context).Log;
            if (log != null)
            {
                log.Logger.Log(typeof(Log4netProvider), LevelOf(severity), message, null);
            }
        }

        private static Level LevelOf(Bentley.Logging.SEVERITY severity)
        {
            return new[] { Level.Fatal, Level.Error, Level.Warn, Level.Info, Level.Debug, Level.Trace }[(int)severity];
        }
    }
}
