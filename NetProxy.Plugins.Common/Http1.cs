using System.Globalization;
using System.Text;

namespace NetProxy.Plugins.Common;

/// <summary>One parsed HTTP/1 message head.</summary>
internal sealed class HttpHead
{
    public bool IsRequest { get; init; }

    /// <summary>First token: the method on a request, the version on a response.</summary>
    public string First { get; init; } = "";
    public string Second { get; init; } = "";     // the target on a request, the status code on a response
    public string Third { get; init; } = "";
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Method => IsRequest ? First : "";
    public string Target => IsRequest ? Second : "";
    public string Version => IsRequest ? Third : First;
    /// <summary>
    /// 0 for requests and for an unparsable status.
    /// </summary>
    public int StatusCode => !IsRequest && int.TryParse(Second, out var code) ? code : 0;
    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>A declared length; null when absent or unusable, and 0 declared still means zero.</summary>
    public long? ContentLength => Headers.TryGetValue("Content-Length", out var value) && long.TryParse(value, out var length) && length >= 0
        ? length : null;

    /// <summary>
    /// A substring match, so any coding list naming chunked counts.
    /// </summary>
    public bool IsChunked => Headers.TryGetValue("Transfer-Encoding", out var value) && value.Contains("chunked", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Walks an HTTP/1.x byte stream and hands out message heads as they arrive; body bytes are
/// counted, never buffered, so a streamed transfer costs only its framing state.
/// Pipelining is natural: after a body the parser looks for the next head. Input that is not
/// HTTP/1 stops the parser instead of guessing. A request whose data stops before the head
/// ends never reaches 'onHead' — nothing was sent that can be answered.
/// </summary>
internal sealed class Http1StreamParser
{
    private enum State { Head, Body, ChunkSize, ChunkData, ChunkDataEnd, Trailers, Stopped }

    /// <summary>
    /// Heads up to 32 KiB are buffered; MaxLineBytes sizes the starting head buffer and caps chunk
    /// framing lines.
    /// </summary>
    private const int MaxHeadBytes = 32 * 1024, MaxLineBytes = 1024;

    private readonly bool _isRequest;
    private readonly Action? _onMessageEnd;
    private readonly Func<HttpHead, bool> _onHead;
    private byte[] _head = new byte[MaxLineBytes];
    private int _headLength, _searchFrom, _fed, _headStartInFeed = -1;
    private State _state = State.Head;
    private long _remaining;
    private readonly List<byte> _line = [];

    /// <summary>Where the delivered head began in the feed that completed it, or -1 when it began in an earlier feed.</summary>
    public int HeadStartInFeed { get; private set; } = -1;

    public Http1StreamParser(bool isRequest, Func<HttpHead, bool> onHead, Action? onMessageEnd = null)
    {
        _isRequest = isRequest;
        _onHead = onHead;
        _onMessageEnd = onMessageEnd;
    }

    public bool IsStopped => _state == State.Stopped;

    /// <summary>Where the delivered head ended in the feed that completed it.</summary>
    public int HeadEndInFeed { get; private set; }

    public void Feed(ReadOnlySpan<byte> data)
    {
        _fed = data.Length;
        // Any byte of a head still buffered began earlier, so HeadStartInFeed for that head stays
        // -1.
        if (_headLength > 0) _headStartInFeed = -1; // a head begun in an earlier feed is not this one's
        try
        {
            while (data.Length > 0 && _state != State.Stopped)
            {
                switch (_state)
                {
                    case State.Head:
                        data = ConsumeHead(data);
                        break;
                    case State.Body:
                    {
                        var take = (int)Math.Min(_remaining, data.Length);
                        data = data[take..];
                        _remaining -= take;
                        if (_remaining == 0)
                        {
                            _state = State.Head;
                            _onMessageEnd?.Invoke();
                        }
                        break;
                    }
                    case State.ChunkSize:
                        data = ConsumeChunkSize(data);
                        break;
                    case State.ChunkData:
                    {
                        var take = (int)Math.Min(_remaining, data.Length);
                        data = data[take..];
                        _remaining -= take;
                        // Chunk data is followed by its CRLF, two bytes skipped before the next
                        // size line.
                        if (_remaining == 0) { _remaining = 2; _state = State.ChunkDataEnd; }
                        break;
                    }
                    case State.ChunkDataEnd:
                    {
                        var take = (int)Math.Min(_remaining, data.Length);
                        data = data[take..];
                        _remaining -= take;
                        if (_remaining == 0) _state = State.ChunkSize;
                        break;
                    }
                    case State.Trailers:
                        data = ConsumeTrailers(data);
                        break;
                }
            }
        }
        catch
        {
            // Any exception from parsing or a callback stops the parser for good; later feeds are
            // ignored.
            Stop();   // anything not HTTP/1 ends the walk; a held head is not delivered
        }
    }

    private void Stop()
    {
        _state = State.Stopped;
        _head = [];                    // a stopped parser releases what it held
        _headLength = 0;
        _line.Clear();
    }

    private ReadOnlySpan<byte> ConsumeHead(ReadOnlySpan<byte> data)
    {
        if (_headLength == 0 && !LooksLikeHttp(data))
        {
            Stop();                    // not HTTP/1: the walk ends, partial text never printed as a request
            return [];
        }

        // The offset of these bytes within the current feed, as _fed holds the whole feed's
        // length.
        var dataStart = _fed - data.Length;
        if (_headLength == 0) _headStartInFeed = dataStart;
        var at = _headLength;
        if (_headLength + data.Length > _head.Length)
            Array.Resize(ref _head, Math.Max(_head.Length * 2, _headLength + data.Length));
        data.CopyTo(_head.AsSpan(_headLength));
        _headLength += data.Length;

        // A terminator can finish in any feed; restart the search a little before the newly
        // buffered bytes so one straddling two reads is still found.
        var from = Math.Max(0, Math.Max(at - 3, _searchFrom));
        var end = IndexOfHeadEnd(_head.AsSpan(0, _headLength), from);
        if (end < 0)
        {
            _searchFrom = Math.Max(0, _headLength - 3);
            if (_headLength > MaxHeadBytes)
                Stop();            // an endless head is not HTTP worth buffering
            return [];
        }

        var bodyStart = end + 4;
        // Bytes after the head are copied out before the buffer is reset and reused.
        var rest = _head.AsSpan(bodyStart, _headLength - bodyStart).ToArray();
        var head = ParseHead(_head.AsSpan(0, end));
        HeadStartInFeed = _headStartInFeed;
        // bodyStart - at counts the bytes of this feed that belonged to the head; e.g. at 10,
        // bodyStart 30, dataStart 0 gives 20.
        HeadEndInFeed = dataStart + (bodyStart - at);
        _headStartInFeed = -1;
        _headLength = 0;
        _searchFrom = 0;
        // An oversized buffer is swapped for a new small one instead of being kept.
        if (_head.Length > MaxHeadBytes)
            _head = new byte[MaxLineBytes]; // a rare oversized head does not keep its buffer for ever
        if (head is null)
        {
            Stop();
            return [];
        }
        var noBody = _onHead(head);
        DecideBody(head, noBody);
        return rest;
    }

    /// <summary>
    /// An HTTP/1 head starts with an upper-case request method or with 'HTTP/' — the first bytes
    /// decide, so arbitrary bytes are never held while waiting for more.
    /// </summary>
    private bool LooksLikeHttp(ReadOnlySpan<byte> data)
    {
        if (_isRequest)
        {
            var b = data[0];
            // Only the first byte is checked; a method's remaining letters are judged by
            // ParseHead.
            return b is >= (byte)'A' and <= (byte)'Z'; // a method starts with an upper-case letter
        }
        ReadOnlySpan<byte> prefix = "HTTP/"u8;
        var n = Math.Min(prefix.Length, data.Length);
        // A response prefix shorter than "HTTP/" is compared as far as it goes, so "HT" passes and
        // waits for more.
        return data[..n].SequenceEqual(prefix[..n]);
    }

    private static int IndexOfHeadEnd(ReadOnlySpan<byte> buffer, int from)
    {
        var found = buffer[from..].IndexOf("\r\n\r\n"u8);
        return found < 0 ? -1 : from + found;
    }

    /// <summary>Full head parse: a request line, or at least a status line on a response; null is not HTTP to show.</summary>
    private HttpHead? ParseHead(ReadOnlySpan<byte> text)
    {
        var lines = Encoding.Latin1.GetString(text).Split("\r\n");
        var tokens = lines[0].Split(' ', 3);
        // A status line may lack its reason phrase; a request line needs method, target and
        // version.
        if (tokens.Length < (_isRequest ? 3 : 2))
            return null;
        if (_isRequest)
        {
            if (tokens[0].Length == 0 || tokens[1].Length == 0 || !tokens[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                return null;
        }
        else if (!tokens[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || !int.TryParse(tokens[1], out _))
            return null;
        var head = new HttpHead { IsRequest = _isRequest, First = tokens[0], Second = tokens[1], Third = tokens.Length > 2 ? tokens[2] : "" };
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon <= 0 || lines[i][0] is '\t' or ' ')
                return null;    // a line without a name or a folded continuation line is not accepted
            var name = lines[i][..colon].Trim();
            var value = lines[i][(colon + 1)..].Trim();
            if (!head.Headers.ContainsKey(name))
                head.Headers[name] = value;   // repeats keep the first value
        }
        return head;
    }

    private void DecideBody(HttpHead head, bool noBody)
    {
        if (_isRequest)
        {
            // CONNECT becomes a tunnel after the head; an Upgrade changes the protocol.
            if (head.Method == "CONNECT" || head.Headers.ContainsKey("Upgrade")) { Stop(); return; }
        }
        else
        {
            var code = head.StatusCode;
            if (code == 101) { Stop(); return; }                      // Switching Protocols
            // An interim response has no body; the final head follows.
            if (code is >= 100 and < 200) { _state = State.Head; return; }
            if (code is 204 or 304 || noBody) { _state = State.Head; _onMessageEnd?.Invoke(); return; }  // 204/304 have no body; HEAD's length is not framing
        }
        if (head.IsChunked) { _state = State.ChunkSize; _line.Clear(); return; }
        var length = head.ContentLength;
        if (length is > 0) { _remaining = length.Value; _state = State.Body; return; }
        // A request without length or chunking has no body; a response without them is read to
        // close, which this parser cannot frame, so it stops.
        if (length is 0 || _isRequest) { _state = State.Head; _onMessageEnd?.Invoke(); return; }  // no body; a length-less response body runs to close
        Stop();
    }

    /// <summary>Buffers chunk framing a byte at a time; it occurs once per chunk.</summary>
    private ReadOnlySpan<byte> ReadLine(ReadOnlySpan<byte> data, out bool complete)
    {
        var newline = data.IndexOf((byte)'\n');
        var take = newline < 0 ? data.Length : newline + 1;
        // The cap counts bytes already buffered on this line, so a line split across feeds is
        // still bounded.
        if (_line.Count + take > MaxLineBytes)
        {
            Stop();                        // an endless framing line is not a chunk
            complete = false;
            return [];
        }
        var piece = data[..take];
        foreach (var b in piece) _line.Add(b);
        complete = newline >= 0;
        return data[take..];
    }

    private ReadOnlySpan<byte> ConsumeChunkSize(ReadOnlySpan<byte> data)
    {
        data = ReadLine(data, out var complete);
        if (!complete) return data;
        // Trimming removes the CR and any whitespace before the hex size is parsed.
        var text = Encoding.ASCII.GetString(_line.ToArray()).Trim();
        _line.Clear();
        var ext = text.IndexOf(';');
        if (ext >= 0) text = text[..ext];
        if (!long.TryParse(text, NumberStyles.HexNumber, null, out var size) || size < 0)
        {
            Stop();
            return [];
        }
        if (size == 0) { _state = State.Trailers; return data; }     // last chunk, then trailers (may be none)
        _remaining = size;
        _state = State.ChunkData;
        return data;
    }

    private ReadOnlySpan<byte> ConsumeTrailers(ReadOnlySpan<byte> data)
    {
        data = ReadLine(data, out var complete);
        if (!complete) return data;
        // A line of just "\r\n" or "\n" ends the trailers; any other line is a trailer header and
        // is skipped.
        var empty = _line.Count == 2 && _line[0] == '\r' || _line.Count == 1;  // a bare LF terminates informally
        _line.Clear();
        if (empty)
        {
            _state = State.Head;
            _onMessageEnd?.Invoke();
        }
        return data;
    }
}
