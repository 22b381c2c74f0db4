using System.Text;
using System.Threading.Channels;

namespace NetProxy.Plugins.AccessLog;

/// <summary>
/// Writes lines to a file a day, from a queue, on its own task, so a request never waits for the
/// disk.
/// </summary>
internal sealed class LogWriter : IDisposable
{
    /// <summary>
    /// When the queue holds 50000 lines the oldest is dropped, so writers never block and memory
    /// stays bounded.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(50000)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    private readonly string _directory;
    private readonly string _pattern;
    private readonly long _maxFileBytes;
    private readonly int _keepDays;
    private readonly TimeProvider _clock;
    private readonly Action<string> _warn;

    private Task? _worker;
    private StreamWriter? _writer;
    private string? _currentPath;
    private DateTime _currentDay;
    private int _index;
    private DateTime _lastCleanup;
    private long _dropped;

    public LogWriter(string directory, string pattern, long maxFileBytes, int keepDays, TimeProvider clock, Action<string> warn)
    {
        _directory = directory;
        _pattern = pattern;
        _maxFileBytes = maxFileBytes;
        _keepDays = keepDays;
        _clock = clock;
        _warn = warn;
    }

    public void Start()
    {
        _ = Directory.CreateDirectory(_directory);
        _worker = Task.Run(RunAsync);
    }

    public void Write(string line)
    {
        // Never waits; with DropOldest a full queue loses an old line instead of this one.
        _ = _queue.Writer.TryWrite(line);
    }

    /// <summary>The file a given day's entries go to; a file past its size is followed by a numbered one.</summary>
    internal string PathFor(DateTime day, int index)
    {
        string name = _pattern.Replace("{date}", day.ToString("yyyy-MM-dd"));
        if (index > 0)
        {
            // Index 2 of access-2025-03-05.log becomes access-2025-03-05.2.log.
            name = Path.GetFileNameWithoutExtension(name) + "." + index + Path.GetExtension(name);
        }
        return Path.Combine(_directory, name);
    }

    private async Task RunAsync()
    {
        ChannelReader<string> reader = _queue.Reader;
        try
        {
            while (true)
            {
                while (reader.TryRead(out string? line))
                {
                    Append(line);
                }
                // Flushing once the queue runs dry keeps the file current without a flush on every
                // line. A failed flush is handled like a failed line.
                try
                {
                    _writer?.Flush();
                }
                catch (Exception ex)
                {
                    if (Interlocked.Increment(ref _dropped) == 1)
                    {
                        _warn("A line could not be written to the access log: " + ex.GetBaseException().Message);
                    }
                    try { _writer?.Dispose(); } catch { }
                    _writer = null;
                }
                // Returns false only after Stop completes the queue and every line has been read.
                if (!await reader.WaitToReadAsync())
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _warn("Writing the access log stopped: " + ex.GetBaseException().Message);
        }
    }

    private void Append(string line)
    {
        try
        {
            DateTime day = _clock.GetUtcNow().UtcDateTime.Date;
            // The size is checked before each line, so a file can end up one line over the limit.
            if (_writer is null || day != _currentDay || (_maxFileBytes > 0 && _writer.BaseStream.Length >= _maxFileBytes))
            {
                Open(day);
            }
            _writer!.WriteLine(line);
        }
        catch (Exception ex)
        {
            // Only the first failure is reported; the writer is then dropped so the next line
            // tries to open the file again. Disposing flushes, which can fail again.
            if (Interlocked.Increment(ref _dropped) == 1)
            {
                _warn("A line could not be written to the access log: " + ex.GetBaseException().Message);
            }
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
    }

    private void Open(DateTime day)
    {
        _writer?.Dispose();
        // A size rollover on the same day moves to the next index; a new day or a reopen after an
        // error starts again at 0.
        _index = day == _currentDay && _writer is not null ? _index + 1 : 0;
        _currentDay = day;
        string path = PathFor(day, _index);
        // Files of that day already full, for example from before a restart, are skipped rather
        // than appended to.
        while (_maxFileBytes > 0 && File.Exists(path) && new FileInfo(path).Length >= _maxFileBytes)
        {
            path = PathFor(day, ++_index);
        }
        _currentPath = path;
        // FileShare.ReadWrite lets other programs read the log while it is being written; UTF-8 is
        // written without a byte order mark.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
        Cleanup(day);
    }

    /// <summary>Old days' files are removed once, when a new day is reached.</summary>
    private void Cleanup(DateTime day)
    {
        if (_keepDays <= 0 || day == _lastCleanup)
        {
            return;
        }
        _lastCleanup = day;
        try
        {
            string pattern = _pattern.Replace("{date}", "*");
            DateTime oldest = day.AddDays(-_keepDays);
            // The search keeps the pattern's prefix and extension, so numbered rollover files are
            // matched too.
            foreach (string path in Directory.EnumerateFiles(_directory, Path.GetFileNameWithoutExtension(pattern) + "*" + Path.GetExtension(pattern)))
            {
                // Age is judged by the last write time, not the date in the name, and the open
                // file is never removed.
                if (File.GetLastWriteTimeUtc(path) < oldest && path != _currentPath)
                {
                    File.Delete(path);
                }
            }
        }
        catch (Exception ex)
        {
            _warn("Old access logs could not be removed: " + ex.GetBaseException().Message);
        }
    }

    public void Stop(TimeSpan wait)
    {
        _ = _queue.Writer.TryComplete();
        try
        {
            // Waiting is bounded; a worker still running after the wait keeps going, and closes
            // the file itself once it has written the rest.
            if (_worker?.Wait(wait) == false)
            {
                _ = _worker.ContinueWith(_ => _writer?.Dispose());
                return;
            }
        }
        catch
        {
        }
        _writer?.Dispose();
        _writer = null;
    }

    public void Dispose()
    {
        _writer?.Dispose();
    }
}
