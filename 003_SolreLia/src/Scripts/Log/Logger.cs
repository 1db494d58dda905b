using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace SolreLia.Scripts.Log
{
    /// <summary>
    ///     Static logger implementation for centralized logging configuration.
    ///     Provides static methods for setup configuration and for logging.
    /// </summary>
    public static class Logger
    {
        private static ILog? _sLog;
        private static bool _sConfigured;

        /// <summary>
        ///     Configures the logging system with log4net.config.
        ///     This should be called once at application startup.
        ///     log4net.config is located in Config/ under the application base directory.
        /// </summary>
        public static void Initialize()
        {
            // Calling again is a no-op. The Log property may already have set the logger, so a
            // separate flag tells whether Configure has run.
            if (_sConfigured) // Already initialized
            {
                return;
            }

            // The flag is set before configuration, so a throw from Configure leaves it set and a
            // retry will not reconfigure.
            _sConfigured = true;
            _sLog = LogManager.GetLogger("SolreLia");
            Configure();
        }

        private static void Configure()
        {
            // Get the entry assembly for log4net repository
            var assembly = Assembly.GetEntryAssembly();
            // log4net repositories are keyed by assembly; without an entry assembly there is no
            // repository to configure.
            if (assembly == null)
                throw new InvalidOperationException("Entry assembly cannot be null.");

            var repository = LogManager.GetRepository(assembly);
            // All log files go to Logs/ under the application directory
            var logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            // Created up front so the file appender and internal trace file have a directory to
            // write into.
            Directory.CreateDirectory(logsDir);
            var logFilePath = Path.Combine(logsDir, "app.log");

            // Must be set before XmlConfigurator runs so the config file can reference LogFilePath
            // as the log file location.
            GlobalContext.Properties["LogFilePath"] = logFilePath;

            // Trace listener for log4net internal debugging (also in Logs/)
            var internalLogPath = Path.Combine(logsDir, "log4net-internal.txt");
            // AutoFlush keeps internal diagnostics on disk even if the process exits abruptly.
            Trace.Listeners.Add(new TextWriterTraceListener(internalLogPath));
            Trace.AutoFlush = true;

            // Look for Config/log4net.config under application base directory
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config/log4net.config");
            var configFile = new FileInfo(configPath);

            // Without the config file, BasicConfigurator sends output to the console only, so
            // nothing goes to app.log.
            if (configFile.Exists)
            {
                XmlConfigurator.Configure(repository, configFile);
            }
            else
            {
                // Fallback: minimal console logging if config missing
                var _ = BasicConfigurator.Configure(repository);
                Trace.WriteLine($"log4net.config not found at {configPath}");
            }

            // Notify log4net that configuration changed (reconfigures existing loggers)
            if (repository is Hierarchy hierarchyRepo)
            {
                hierarchyRepo.RaiseConfigurationChanged(EventArgs.Empty);
            }
        }

        #region Logging Methods

        /// <summary>
        /// Lazily creates the logger so logging before Initialize does not throw; until Initialize
        /// runs, it uses whatever configuration log4net already has.
        /// </summary>
        private static ILog Log => _sLog ??= LogManager.GetLogger("SolreLia");

        /// <summary>
        ///     Gets whether debug logging is enabled.
        /// </summary>
        public static bool IsDebugEnabled => Log.IsDebugEnabled;

        /// <summary>
        ///     Gets whether info logging is enabled.
        /// </summary>
        public static bool IsInfoEnabled => Log.IsInfoEnabled;

        /// <summary>
        ///     Gets whether warn logging is enabled.
        /// </summary>
        public static bool IsWarnEnabled => Log.IsWarnEnabled;

        /// <summary>
        ///     Gets whether error logging is enabled.
        /// </summary>
        public static bool IsErrorEnabled => Log.IsErrorEnabled;

        /// <summary>
        ///     Gets whether fatal logging is enabled.
        /// </summary>
        public static bool IsFatalEnabled => Log.IsFatalEnabled;

        #region Basic Logging Methods

        /// <summary>
        ///     Logs a debug message.
        /// </summary>
        public static void Debug(string message)
        {
            Log.Debug(message);
        }

        /// <summary>
        ///     Logs a debug message with exception information.
        /// </summary>
        public static void Debug(string message, Exception ex)
        {
            Log.Debug(message, ex);
        }

        /// <summary>
        ///     Logs an info message.
        /// </summary>
        public static void Info(string message)
        {
            Log.Info(message);
        }

        /// <summary>
        ///     Logs an info message with exception information.
        /// </summary>
        public static void Info(string message, Exception ex)
        {
            Log.Info(message, ex);
        }

        /// <summary>
        ///     Logs a warning message.
        /// </summary>
        public static void Warn(string message)
        {
            Log.Warn(message);
        }

        /// <summary>
        ///     Logs a warning message with exception information.
        /// </summary>
        public static void Warn(string message, Exception ex)
        {
            Log.Warn(message, ex);
        }

        /// <summary>
        ///     Logs an error message.
        /// </summary>
        public static void Error(string message)
        {
            Log.Error(message);
        }

        /// <summary>
        ///     Logs an error message with exception information.
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            Log.Error(message, ex);
        }

        /// <summary>
        ///     Logs a fatal message.
        /// </summary>
        public static void Fatal(string message)
        {
            Log.Fatal(message);
        }

        /// <summary>
        ///     Logs a fatal message with exception information.
        /// </summary>
        public static void Fatal(string message, Exception ex)
        {
            Log.Fatal(message, ex);
        }

        #endregion

        #region Lazy Message Factory Methods

        /// <summary>
        ///     Logs a debug message using a lazy message factory.
        /// </summary>
        public static void Debug(Func<string> messageFactory)
        {
            // Each factory is invoked only when its level is enabled, so expensive message
            // building is skipped otherwise.
            if (Log.IsDebugEnabled)
                Log.Debug(messageFactory());
        }

        /// <summary>
        ///     Logs an info message using a lazy message factory.
        /// </summary>
        public static void Info(Func<string> messageFactory)
        {
            if (Log.IsInfoEnabled)
                Log.Info(messageFactory());
        }

        /// <summary>
        ///     Logs a warning message using a lazy message factory.
        /// </summary>
        public static void Warn(Func<string> messageFactory)
        {
            if (Log.IsWarnEnabled)
                Log.Warn(messageFactory());
        }

        /// <summary>
        ///     Logs an error message using a lazy message factory.
        /// </summary>
        public static void Error(Func<string> messageFactory)
        {
            if (Log.IsErrorEnabled)
                Log.Error(messageFactory());
        }

        /// <summary>
        ///     Logs a fatal message using a lazy message factory.
        /// </summary>
        public static void Fatal(Func<string> messageFactory)
        {
            if (Log.IsFatalEnabled)
                Log.Fatal(messageFactory());
        }

        /// <summary>
        ///     Logs a debug exception using a lazy message factory.
        /// </summary>
        public static void Debug(Exception ex, Func<string> messageFactory)
        {
            if (Log.IsDebugEnabled)
                Log.Debug(messageFactory(), ex);
        }

        /// <summary>
        ///     Logs an info exception using a lazy message factory.
        /// </summary>
        public static void Info(Exception ex, Func<string> messageFactory)
        {
            if (Log.IsInfoEnabled)
                Log.Info(messageFactory(), ex);
        }

        /// <summary>
        ///     Logs a warning exception using a lazy message factory.
        /// </summary>
        public static void Warn(Exception ex, Func<string> messageFactory)
        {
            if (Log.IsWarnEnabled)
                Log.Warn(messageFactory(), ex);
        }

        /// <summary>
        ///     Logs an error exception using a lazy message factory.
        /// </summary>
        public static void Error(Exception ex, Func<string> messageFactory)
        {
            if (Log.IsErrorEnabled)
                Log.Error(messageFactory(), ex);
        }

        /// <summary>
        ///     Logs a fatal exception using a lazy message factory.
        /// </summary>
        public static void Fatal(Exception ex, Func<string> messageFactory)
        {
            if (Log.IsFatalEnabled)
                Log.Fatal(messageFactory(), ex);
        }

        #endregion

        #region Formatted Logging Methods

        /// <summary>
        ///     Logs a debug message with formatting support.
        /// </summary>
        public static void DebugFormat(string format, params object[] args)
        {
            // Formatting is skipped when the level is off; a mismatched format and args throws
            // FormatException to the caller.
            if (Log.IsDebugEnabled)
                Log.Debug(string.Format(format, args));
        }

        /// <summary>
        ///     Logs an info message with formatting support.
        /// </summary>
        public static void InfoFormat(string format, params object[] args)
        {
            if (Log.IsInfoEnabled)
                Log.Info(string.Format(format, args));
        }

        /// <summary>
        ///     Logs a warning message with formatting support.
        /// </summary>
        public static void WarnFormat(string format, params object[] args)
        {
            if (Log.IsWarnEnabled)
                Log.Warn(string.Format(format, args));
        }

        /// <summary>
        ///     Logs an error message with formatting support.
        /// </summary>
        public static void ErrorFormat(string format, params object[] args)
        {
            if (Log.IsErrorEnabled)
                Log.Error(string.Format(format, args));
        }

        /// <summary>
        ///     Logs a fatal message with formatting support.
        /// </summary>
        public static void FatalFormat(string format, params object[] args)
        {
            if (Log.IsFatalEnabled)
                Log.Fatal(string.Format(format, args));
        }

        /// <summary>
        ///     Logs a debug exception with formatting support.
        /// </summary>
        public static void DebugFormat(Exception ex, string format, params object[] args)
        {
            if (Log.IsDebugEnabled)
                Log.Debug(string.Format(format, args), ex);
        }

        /// <summary>
        ///     Logs an info exception with formatting support.
        /// </summary>
        public static void InfoFormat(Exception ex, string format, params object[] args)
        {
            if (Log.IsInfoEnabled)
                Log.Info(string.Format(format, args), ex);
        }

        /// <summary>
        ///     Logs a warning exception with formatting support.
        /// </summary>
        public static void WarnFormat(Exception ex, string format, params object[] args)
        {
            if (Log.IsWarnEnabled)
                Log.Warn(string.Format(format, args), ex);
        }

        /// <summary>
        ///     Logs an error exception with formatting support.
        /// </summary>
        public static void ErrorFormat(Exception ex, string format, params object[] args)
        {
            if (Log.IsErrorEnabled)
                Log.Error(string.Format(format, args), ex);
        }

        /// <summary>
        ///     Logs a fatal exception with formatting support.
        /// </summary>
        public static void FatalFormat(Exception ex, string format, params object[] args)
        {
            if (Log.IsFatalEnabled)
                Log.Fatal(string.Format(format, args), ex);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        ///     Gets the underlying ILog instance for advanced usage.
        ///     Use this when you need direct access to log4net functionality.
        /// </summary>
        public static ILog GetLogger(Type type)
        {
            // These return per-type loggers, separate from the shared "SolreLia" logger
            // used by the static methods.
            return LogManager.GetLogger(type);
        }

        /// <summary>
        ///     Gets the underlying ILog instance for advanced usage.
        ///     Use this when you need direct access to log4net functionality.
        /// </summary>
        public static ILog GetLogger<T>()
        {
            return LogManager.GetLogger(typeof(T));
        }

        #endregion

        #endregion
    }
}
