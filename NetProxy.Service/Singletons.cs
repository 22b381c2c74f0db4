/*
 * Holds process-wide services: the configuration name, the plugin, certificate and statistics
 * managers, and a lazily built logger. The logger is created on first read with default settings
 * and later updated in place by ConfigureLogging. ShutdownLogging disposes it, and a later read
 * builds a new one with defaults again. One lock guards all of the logging state.
 */
using NetProxy.Library.Logging;
using NetProxy.Library.Payloads;
using NetProxy.Library.Utilities;
using NetProxy.Service.Logging;
using NetProxy.Service.Plugins;
using NetProxy.Service.Proxy;

namespace NetProxy.Service
{
    public static class Singletons
    {
        private static readonly object _loggingLock = new();
        private static NpLogging? _logging;
        private static RollingFileLogSink? _fileSink;
        private static EventLogSink? _eventLogSink;

        public static string ConfigurationName { get; }

        internal static NpPluginManager Plugins { get; }
        internal static NpCertificateManager Certificates { get; }
        internal static NpStatisticsStore Statistics { get; }

        /// <summary>
        /// The application logging, created with default settings when it is first used.
        /// <see cref="ConfigureLogging"/> applies the configured settings afterwards.
        /// </summary>
        public static NpLogging Logging
        {
            get
            {
                lock (_loggingLock)
                {
                    // Default settings are used because the configured ones may not be loaded yet.
                    // ConfigureLogging later updates the sinks kept in the fields above.
                    _logging ??= CreateLogging(new());
                    return _logging;
                }
            }
        }

        private static NpLogging CreateLogging(NpServiceSettings settings)
        {
            var sinks = new List<ILogSink>();

            if (Environment.UserInteractive == true)
            {
                sinks.Add(new ConsoleLogSink());
            }

            // The cast to long happens before the multiplication, so the byte count is computed in
            // 64 bits; for example, 10 MB gives 10 * 1024 * 1024 = 10485760 bytes.
            _fileSink = new(settings.LogPath, (long)settings.LogFileMaxSizeMB * 1024L * 1024L, settings.LogFileRetainedCount);
            sinks.Add(_fileSink);

            if (OperatingSystem.IsWindows() == true)
            {
                // On Windows the event log sink is always added, even when disabled, so that
                // ConfigureLogging can switch it on later without rebuilding the sink list.
                _eventLogSink = new() { IsEnabled = settings.LogToEventLog };
                sinks.Add(_eventLogSink);
            }

            return new NpLogging(settings.LogLevel, sinks.ToArray());
        }

        /// <summary>
        /// Applies the logging settings.
        /// </summary>
        public static void ConfigureLogging(NpServiceSettings settings)
        {
            // Reading Logging first builds the logger and its sinks if needed, so the sink fields
            // are set before they are reconfigured.
            var logging = Logging;
            lock (_loggingLock)
            {
                logging.Level = settings.LogLevel;
                _fileSink?.Configure(settings.LogPath, (long)settings.LogFileMaxSizeMB * 1024L * 1024L, settings.LogFileRetainedCount);
                if (OperatingSystem.IsWindows() == true && _eventLogSink != null)
                {
                    _eventLogSink.IsEnabled = settings.LogToEventLog;
                }
            }
        }

        /// <summary>
        /// Closes the logging so that the log file is flushed.
        /// </summary>
        public static void ShutdownLogging()
        {
            lock (_loggingLock)
            {
                _logging?.Dispose();
                _logging = null;
            }
        }

        static Singletons()
        {
            string? configurationName = Environment.GetEnvironmentVariable("NETPROXY_CONFIG_NAME");
            // An unset or empty NETPROXY_CONFIG_NAME falls back to NetProxy. This name also
            // selects the folder that holds the secret key.
            ConfigurationName = configurationName is not null and { Length: > 0 } ? configurationName : "NetProxy";

            Plugins = new();
            Certificates = new();
            Statistics = new();
        }
    }
}
