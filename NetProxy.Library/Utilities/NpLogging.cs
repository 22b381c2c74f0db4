using NetProxy.Library.Logging;

namespace NetProxy.Library.Utilities
{
    /// <summary>
    /// Writes entries at or above its level to each of its sinks.
    /// </summary>
    public sealed class NpLogging : IDisposable
    {
        /// <summary>
        /// Ordered from the most talkative to the most severe.
        /// </summary>
        public enum Severity
        {
            Trace,
            Verbose,
            Debug,
            Info,
            Warning,
            Error,
            Exception
        }

        private readonly ILogSink[] _sinks;

        public NpLogging(Severity level, ILogSink[] sinks)
        {
            Level = level;
            _sinks = sinks;
        }

        public Severity Level { get; set; }

        public void Write(Severity severity, string message)
        {
            Write(new LogEntry(severity, message));
        }

        public void Write(string message, Exception ex)
        {
            Write(new LogEntry(Severity.Exception, message, ex));
        }

        private void Write(LogEntry entry)
        {
            if (entry.Severity < Level)
            {
                return;
            }

            foreach (var sink in _sinks)
            {
                try
                {
                    sink.Write(entry);
                }
                catch
                {
                    // A sink that fails must not take the caller down with it.
                }
            }
        }

        public void Dispose()
        {
            foreach (var sink in _sinks)
            {
                try
                {
                    sink.Flush();
                    sink.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
