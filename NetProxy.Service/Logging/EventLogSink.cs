/*
 * Sends warning and exception log entries to the Windows Application event log under the
 * "NetProxy" source and ignores every other severity. The constructor registers the source when it
 * is missing. If that or opening the log fails, _eventLog stays null, Write silently does nothing,
 * and Dispose releases the handle if there is one.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using NetProxy.Library.Logging;
using NpLogging = NetProxy.Library.Utilities.NpLogging;

namespace NetProxy.Service.Logging
{
    [SupportedOSPlatform("windows")]
    internal class EventLogSink : ILogSink
    {
        public bool IsEnabled { get; set; } = true;

        private readonly EventLog? _eventLog;

        private const int MaxMessageLength = 31000;

        public EventLogSink()
        {
            try
            {
                // CreateEventSource needs administrator rights and must run at most once per
                // source, so only create it when it does not already exist.
                if (!EventLog.SourceExists("NetProxy"))
                {
                    EventLog.CreateEventSource("NetProxy", "Application");
                }
                _eventLog = new EventLog("Application")
                {
                    Source = "NetProxy"
                };
            }
            catch (Exception ex)
            {
                // Swallowing the failure leaves _eventLog null, so every later Write returns early
                // instead of throwing on each entry.
                Trace.TraceWarning($"NetProxy: Event log source 'NetProxy' is unavailable, event logging is disabled: {ex.Message}");
            }
        }

        public void Write(LogEntry entry)
        {
            if (_eventLog is null || !IsEnabled)
            {
                return;
            }

            // Only Exception and Warning map to an entry type; any other severity gives null and
            // is skipped below.
            var entryType = entry.Severity switch
            {
                NpLogging.Severity.Exception => EventLogEntryType.Error,
                NpLogging.Severity.Warning => EventLogEntryType.Warning,
                _ => (EventLogEntryType?)null
            };
            if (entryType is null)
            {
                return;
            }
            var message = entry.Format(truncateForEventLog: true);
            // For example, a 40,000-character message keeps its first 31,000 characters followed
            // by "... (truncated)".
            if (message.Length > MaxMessageLength)
            {
                message = message.Substring(0, MaxMessageLength) + "... (truncated)";
            }
            _eventLog.WriteEntry(message, entryType.Value);
        }

        public void Flush() { }

        public void Dispose()
        {
            _eventLog?.Dispose();
        }
    }
}
