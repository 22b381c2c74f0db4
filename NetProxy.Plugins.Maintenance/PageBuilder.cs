/*
 * Builds the complete HTTP response served in maintenance mode. Response takes content bytes from
 * PageFileBytes, or from DefaultPage when those are null, and prefixes an ASCII header block sized
 * to them. PageFileBytes keeps the page file's bytes in a cache shared under _lock, and touches
 * the disk only when the injected clock shows the interval has passed. Problem reads the same
 * locked state, and Reason supplies the phrase for the status line.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Maintenance;

/// <summary>
/// Produces the HTTP response that is served while the site is offline. The page content is read
/// from <see cref="MaintenanceSettings.PageFile"/> (re-read when the file changes, checked at most every
/// two seconds); otherwise a built-in page is used. The full response - status line, headers and
/// content - is returned as one buffer.
/// </summary>
internal sealed class PageBuilder
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(2);

    private MaintenanceSettings _settings;
    private string _dataDirectory;
    private TimeProvider _clock;

    /// <summary>
    /// _lock guards every cache field below, plus the interval stamp and the problem text, because
    /// Response may run on several requests at once.
    /// </summary>
    private readonly object _lock = new();
    private byte[]? _file;
    private DateTime _fileStamp;
    private long _fileLength;
    private DateTime _checkedUtc;
    private string? _problem;

    public PageBuilder(MaintenanceSettings settings, string dataDirectory, TimeProvider clock)
    {
        _settings = settings;
        _dataDirectory = dataDirectory;
        _clock = clock;
        // A length of -1 never equals a real file length, so the first successful check always
        // reads the file.
        _fileLength = -1;
    }

    /// <summary>The last problem reading the page file, if any; resets once the file is readable again.</summary>
    public string? Problem { get { lock (_lock) return _problem; } }

    /// <summary>The full HTTP response for this request.</summary>
    public byte[] Response(int? retryAfterSeconds = null)
    {
        // Content falls back to the built page when no file is configured, when it is missing, or
        // when no read has ever succeeded.
        byte[] content = PageFileBytes() ?? Encoding.UTF8.GetBytes(DefaultPage());

        StringBuilder head = new();
        head.Append("HTTP/1.1 ").Append(_settings.StatusCode).Append(' ').Append(Reason(_settings.StatusCode)).Append("\r\n");
        head.Append("Content-Type: ").Append(_settings.ContentType).Append("\r\n");
        // This is the byte count after UTF-8 encoding, so multibyte characters are counted
        // correctly.
        head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
        // An explicit argument overrides the setting. For example, Response(0) omits Retry-After
        // even when the setting is 120.
        int retry = retryAfterSeconds ?? _settings.RetryAfterSeconds;
        if (retry > 0)
            head.Append("Retry-After: ").Append(retry).Append("\r\n");
        head.Append("Cache-Control: no-store\r\n");
        head.Append("Connection: close\r\n\r\n");

        byte[] headerBytes = Encoding.ASCII.GetBytes(head.ToString());
        byte[] full = new byte[headerBytes.Length + content.Length];
        headerBytes.CopyTo(full, 0);
        content.CopyTo(full, headerBytes.Length);
        return full;
    }

    private byte[]? PageFileBytes()
    {
        string? file = _settings.PageFile;
        if (file is null)
            return null;
        lock (_lock)
        {
            DateTime now = _clock.GetUtcNow().UtcDateTime;
            // A default _checkedUtc means the disk has never been checked. With a check at 10.0s,
            // a call at 11.5s returns the cached bytes (possibly null), and a call at 12.0s checks
            // again.
            if (_checkedUtc != default && now - _checkedUtc < CheckEvery)
                return _file;
            // The stamp is set before the try, so a failed check also waits the full interval
            // before retrying.
            _checkedUtc = now;
            try
            {
                // A relative PageFile resolves against _dataDirectory, and an absolute one is used
                // as is.
                FileInfo info = new(Path.GetFullPath(file, _dataDirectory));
                if (!info.Exists)
                {
                    _file = null;
                    _problem = $"The page file '{info.FullName}' does not exist, so the built page is used.";
                }
                else if (_file is null || info.LastWriteTimeUtc != _fileStamp || info.Length != _fileLength)
                {
                    // The file is re-read only when its write time or length differs from the
                    // cached values; otherwise the cached bytes stay.
                    _file = File.ReadAllBytes(info.FullName);
                    _fileStamp = info.LastWriteTimeUtc;
                    _fileLength = info.Length;
                    _problem = null;
                }
            }
            catch (Exception error)
            {
                // _file is not cleared here, so the last good content keeps being served, and ??=
                // keeps the first recorded message.
                _problem ??= $"The page file could not be read, so the built page is used: {error.GetBaseException().Message}";
            }
            return _file;
        }
    }

    private string DefaultPage()
    {
        string title = WebUtility.HtmlEncode(_settings.Title);
        // Encoding makes characters such as < display as text. CRLF becomes LF first, so each line
        // break yields one <br> with no stray \r.
        string message = WebUtility.HtmlEncode(_settings.Message).Replace("\r\n", "\n").Replace("\n", "<br>");
        // With $$, single braces in the CSS stay literal, while {{title}} and {{message}}
        // interpolate.
        return $$"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="robots" content="noindex">
            <title>{{title}}</title>
            <style>
            :root { color-scheme: light dark; --bg: #f5f6f8; --fg: #1d2330; --muted: #5d6677; --accent: #2f6fed; }
            @media (prefers-color-scheme: dark) { :root { --bg: #14171f; --fg: #e8ebf2; --muted: #9aa3b5; --accent: #6b9bff; } }
            html, body { height: 100%; margin: 0; }
            body { display: flex; align-items: center; justify-content: center; background: var(--bg); color: var(--fg);
                   font: 16px/1.5 system-ui, -apple-system, "Segoe UI", Roboto, sans-serif; padding: 0 16px; }
            main { max-width: 32rem; text-align: center; }
            .bar { width: 3rem; height: 4px; border-radius: 2px; background: var(--accent); margin: 0 auto 1.5rem; }
            h1 { font-size: 1.75rem; margin: 0 0 .75rem; }
            p { margin: 0; color: var(--muted); }
            </style>
            </head>
            <body>
            <main>
            <div class="bar"></div>
            <h1>{{title}}</h1>
            <p>{{message}}</p>
            </main>
            </body>
            </html>
            """.Replace("\r\n", "\n");
    }

    /// <summary>
    /// Four codes are spelled out. Other defined codes split the enum name at capitals, so 429
    /// TooManyRequests becomes "Too Many Requests", and undefined codes become "Unavailable".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        _ => Enum.IsDefined(typeof(HttpStatusCode), status)
            ? string.Concat(((HttpStatusCode)status).ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()))
            : "Unavailable",
    };
}
