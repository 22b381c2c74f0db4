using NetProxy.Library.Utilities;

namespace NetProxy.Library.Logging
{
    /// <summary>
    /// A place log entries are written to.
    /// </summary>
    public interface ILogSink : IDisposable
    {
        void Write(LogEntry entry);
        void Flush();
    }

    public sealed class LogEntry
    {
        public LogEntry(NpLogging.Severity severity, string message, Exception? exception = null)
        {
            // The time is taken when the entry is made, not when a sink writes it.
            TimestampUtc = DateTime.UtcNow;
            Severity = severity;
            Message = message;
            Exception = exception;
        }

        public DateTime TimestampUtc { get; }
        public NpLogging.Severity Severity { get; }
        public string Message { get; }
        public Exception? Exception { get; }

        /// <summary>
        /// One line with the time, the severity and the message, followed by the exception. For the event log, which has
        /// its own time and level, only the message and the exception's message are given.
        /// </summary>
        public string Format(bool truncateForEventLog)
        {
            if (truncateForEventLog)
            {
                // The innermost exception's message, without its stack trace.
                return Exception == null ? Message : $"{Message}: {Exception.GetBaseException().Message}";
            }

            var text = $"{TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff} [{Severity}] {Message}";
            return Exception == null ? text : $"{text}{Environment.NewLine}{Exception}";
        }
    }

    public sealed class ConsoleLogSink : ILogSink
    {
        private readonly object _lock = new();

        public void Write(LogEntry entry)
        {
            lock (_lock)
            {
                // Severities from Warning upward go to standard error.
                var writer = entry.Severity >= NpLogging.Severity.Warning ? Console.Error : Console.Out;
                writer.WriteLine(entry.Format(false));
            }
        }

        public void Flush()
        {
            Console.Out.Flush();
        }

        public void Dispose()
        {
            Flush();
        }
    }

    /// <summary>
    /// Writes to a file that is rolled over to path.1, path.2, ... once it reaches its size limit, keeping at most the
    /// retained count of old files. An empty path writes nothing; a relative one is under the program's folder.
    /// </summary>
    public sealed class RollingFileLogSink : ILogSink
    {
        private readonly object _lock = new();
        private string _path = string.Empty;
        private long _maxBytes;
        private int _retainedCount;
        private StreamWriter? _writer;

        public RollingFileLogSink(string path, long maxBytes, int retainedCount)
        {
            Configure(path, maxBytes, retainedCount);
        }

        public void Configure(string path, long maxBytes, int retainedCount)
        {
            lock (_lock)
            {
                // A rooted path is kept as it is, because Path.Combine drops the base for it.
                var fullPath = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.Combine(AppContext.BaseDirectory, path);
                // Only a new path reopens the file. Size and count changes apply from the next
                // write.
                if (fullPath != _path)
                {
                    Close();
                    _path = fullPath;
                }
                _maxBytes = maxBytes;
                _retainedCount = retainedCount;
            }
        }

        public void Write(LogEntry entry)
        {
            lock (_lock)
            {
                if (_path.Length == 0)
                {
                    return;
                }

                if (_writer == null)
                {
                    // The folder is made again at each reopen, so a deleted folder comes back
                    // after a roll.
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    // Sharing lets other processes read the live file, and also move or delete it.
                    var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    // Each line reaches the file at once, so the length below counts it.
                    _writer = new StreamWriter(stream) { AutoFlush = true };
                }

                _writer.WriteLine(entry.Format(false));

                // The size is checked after writing, so a file can pass the limit by one entry. A
                // limit of 0 or less never rolls.
                if (_maxBytes > 0 && _writer.BaseStream.Length >= _maxBytes)
                {
                    Roll();
                }
            }
        }

        private void Roll()
        {
            Close();

            // Goes from the highest number down so no move lands on an existing file. With 3 kept:
            // path.3 is deleted, then .2→.3, .1→.2 and path→.1.
            for (int index = _retainedCount; index >= 1; index--)
            {
                var older = $"{_path}.{index}";
                var newer = index == 1 ? _path : $"{_path}.{index - 1}";
                if (index == _retainedCount)
                {
                    File.Delete(older);
                }
                if (File.Exists(newer))
                {
                    File.Move(newer, older);
                }
            }

            // With nothing kept, the full file is deleted and the next write starts a new one.
            if (_retainedCount <= 0)
            {
                File.Delete(_path);
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                _writer?.Flush();
            }
        }

        /// <summary>
        /// Callers hold _lock.
        /// </summary>
        private void Close()
        {
            _writer?.Dispose();
            _writer = null;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                Close();
            }
        }
    }
}
