using System.Globalization;
using System.Text;

namespace NetProxy.Plugins.TrafficTracker.Http;

/// <summary>
/// Reads one stream of HTTP/1.x (either a requests or a responses) split across arbitrary slices.
/// HTTP/1.1 allows pipelining, so several messages in a row are reported through the same
/// <see cref="Func{T,TResult}"/> callback once per head. A stream that is not recognisably HTTP turns off
/// so no further memory is spent on it.
/// </summary>
internal sealed class Http1StreamParser
{
    /// <summary>
    /// A head with no end after 32 KiB stops the stream instead of growing the buffer without
    /// limit.
    /// </summary>
    private const int MaxHeadBytes = 32 * 1024;
    private const int MaxLineBytes = 1024;

    private enum State
    {
        Head,
        Body,
        ChunkSize,
        ChunkData,
        ChunkDataEnd,
        Trailers,
        Stopped
    }

    private readonly bool _isRequest;
    private readonly Func<HttpHead, bool> _onHead;
    private State _state;
    /// <summary>
    /// Grows by doubling while a head is collected and is shrunk back once a head larger than
    /// MaxHeadBytes has been parsed.
    /// </summary>
    private byte[] _head = new byte[1024];
    private int _headLength;
    /// <summary>
    /// Where the next search for CRLFCRLF starts, so bytes that were already searched are not
    /// scanned again.
    /// </summary>
    private int _searchFrom;
    /// <summary>
    /// Bytes still to skip in the current body, chunk, or chunk ending CRLF.
    /// </summary>
    private long _remaining;
    private readonly List<byte> _line = new();

    public Http1StreamParser(bool isRequest, Func<HttpHead, bool> onHead)
    {
        _isRequest = isRequest;
        _onHead = onHead;
    }

    public bool IsStopped => _state == State.Stopped;

    public void Feed(ReadOnlySpan<byte> data)
    {
        try
        {
            // One slice can hold the end of a body, a whole head and part of the next body, so the
            // loop keeps going until the slice is used up.
            while (data.Length > 0 && _state != State.Stopped)
            {
                switch (_state)
                {
                    case State.Head:
                        data = ConsumeHead(data);
                        break;

                    case State.Body:
                        {
                            // The cast is safe because the minimum never exceeds data.Length.
                            var take = (int)Math.Min(_remaining, data.Length);
                            data = data[take..];
                            _remaining -= take;
                            if (_remaining == 0) _state = State.Head;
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
                            if (_remaining == 0)
                            {
                                _remaining = 2; // Every chunk data is followed by a CRLF.
                                _state = State.ChunkDataEnd;
                            }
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
            // Any parse error turns the stream off for good instead of throwing into the proxy.
            Stop();
        }
    }

    private void Stop()
    {
        _state = State.Stopped;
        // The buffers are released, so a stopped stream keeps no memory.
        _head = Array.Empty<byte>();
        _headLength = 0;
        _line.Clear();
    }

    private ReadOnlySpan<byte> ConsumeHead(ReadOnlySpan<byte> data)
    {
        // Only the first byte of a message is checked: a request must start with an upper-case
        // letter, a response with HTTP/.
        if (_headLength == 0 && !LooksLikeHttp(data)) { Stop(); return default; }

        if (_headLength + data.Length > _head.Length)
        {
            // Growing to at least double keeps copying amortised; for example, 1024 bytes held
            // plus 3000 new gives 4024.
            Array.Resize(ref _head, Math.Max(_head.Length * 2, _headLength + data.Length));
        }
        data.CopyTo(_head.AsSpan(_headLength));
        var previousLength = _headLength;
        _headLength += data.Length;

        // A head end can straddle the previous and the current slice, so search from just before the new data.
        var from = Math.Max(0, Math.Max(previousLength - 3, _searchFrom));
        var end = IndexOfHeadEnd(_head.AsSpan(0, _headLength), from);
        if (end < 0)
        {
            _searchFrom = Math.Max(0, _headLength - 3);
            if (_headLength > MaxHeadBytes) Stop();
            return default;
        }

        var afterEnd = end + 4;
        // The rest is copied out because the head buffer is reset or replaced before that data is
        // used.
        var rest = _head.AsSpan(afterEnd, _headLength - afterEnd).ToArray();
        var head = ParseHead(_head.AsSpan(0, end));
        _headLength = 0;
        _searchFrom = 0;
        // Because MaxLineBytes is 1024, an oversized buffer goes back to the starting size.
        if (_head.Length > MaxHeadBytes) _head = new byte[MaxLineBytes];

        if (head is null) { Stop(); return default; }

        // The callback returns true when this response has no body, as for a reply to HEAD, which
        // the parser cannot tell from the head.
        var noBody = _onHead(head);
        DecideBody(head, noBody);

        return rest; // Anything after the blank line is the start of the body, which is the next iteration.
    }

    /// <summary>Whether the first bytes look like the start of an HTTP/1.x message in this direction. HTTPS is opaque, so a binary stream is dropped on the first byte.</summary>
    private bool LooksLikeHttp(ReadOnlySpan<byte> data)
    {
        if (_isRequest)
        {
            var first = data[0];
            return first is >= (byte)'A' and <= (byte)'Z';
        }

        ReadOnlySpan<byte> prefix = "HTTP/"u8;
        var count = Math.Min(prefix.Length, data.Length);
        // A slice shorter than five bytes is compared only as far as it goes, so a response split
        // inside HTTP/ is still accepted.
        return data[..count].SequenceEqual(prefix[..count]);
    }

    private static int IndexOfHeadEnd(ReadOnlySpan<byte> buffer, int from)
    {
        var index = buffer[from..].IndexOf("\r\n\r\n"u8);
        return index >= 0 ? from + index : -1;
    }

    private HttpHead? ParseHead(ReadOnlySpan<byte> text)
    {
        // Latin1 maps every byte to one char, so bytes that are not ASCII cannot fail decoding.
        var lines = Encoding.Latin1.GetString(text).Split("\r\n");
        var parts = lines[0].Split(' ', 3);
        // A response line may lack a reason phrase, so two parts are enough for a response but a
        // request needs three.
        if (parts.Length < 3 && _isRequest || parts.Length < 2) return null;

        HttpHead head;
        if (_isRequest)
        {
            if (parts[0].Length == 0 || parts[1].Length == 0 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
        }
        else
        {
            if (!parts[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || !int.TryParse(parts[1], out _)) return null;
        }

        head = new HttpHead { IsRequest = _isRequest, First = parts[0], Second = parts[1], Third = parts.Length > 2 ? parts[2] : string.Empty };

        foreach (var line in lines.AsSpan(1))
        {
            var separator = line.IndexOf(':');
            // A line that starts with white space continues the previous header, which is not supported here.
            if (separator <= 0 || (line[0] is '\t' or ' '))
            {
                return null;
            }
            var name = line[..separator].Trim();
            // When a header repeats, the first value is kept.
            if (!head.Headers.ContainsKey(name)) head.Headers[name] = line[(separator + 1)..].Trim();
        }
        return head;
    }

    /// <summary>Works out, from the head that was just read, what (if anything) follows it.</summary>
    private void DecideBody(HttpHead head, bool noBody)
    {
        // A request's body is only present when it declares one. A CONNECT or an Upgrade means the connection
        // is no longer HTTP, and nothing more can be tracked on it.
        if (_isRequest)
        {
            if (head.Method == "CONNECT" || head.Headers.ContainsKey("Upgrade"))
            {
                Stop();
                return;
            }
        }
        else
        {
            var status = head.StatusCode;
            // 101 switches protocols, so what follows can no longer be parsed as HTTP.
            if (status == 101) { Stop(); return; }

            // A response to HEAD and statuses 204 and 304 never carry a body, whatever the headers claim.
            if (status is >= 100 and < 200 or 204 or 304 || noBody)
            {
                _state = State.Head;
                return;
            }
        }

        if (head.IsChunked)
        {
            _state = State.ChunkSize;
            _line.Clear();
            return;
        }

        var length = head.ContentLength;
        if (length > 0)
        {
            _remaining = length.Value;
            _state = State.Body;
            return;
        }
        // A request with no length has no body; for a response only an explicit 0 means none.
        if (length == 0 || _isRequest)
        {
            _state = State.Head; // No body; the next message starts right after the head.
            return;
        }

        // A response with neither a length nor chunks is delimited by the connection closing, which is not seen here.
        Stop();
    }

    /// <summary>Reads up to and including the next LF, returning the unparsed remainder, with complete false when there is no complete line yet.</summary>
    private ReadOnlySpan<byte> ReadLine(ReadOnlySpan<byte> data, out bool complete)
    {
        var lineFeed = data.IndexOf((byte)'\n');
        var taken = lineFeed < 0 ? data.Length : lineFeed + 1;

        // Lines in chunk sizes and trailers are capped at 1024 bytes, so a stream that never sends
        // LF cannot grow _line.
        if (_line.Count + taken > MaxLineBytes) { Stop(); complete = false; return default; }

        var chunk = data[..taken];
        for (var index = 0; index < chunk.Length; index++) _line.Add(chunk[index]);

        complete = lineFeed >= 0;
        return data[taken..];
    }

    private ReadOnlySpan<byte> ConsumeChunkSize(ReadOnlySpan<byte> data)
    {
        data = ReadLine(data, out var complete);
        if (!complete) return data;

        var text = Encoding.ASCII.GetString(new ReadOnlySpan<byte>(_line.ToArray())).Trim();
        _line.Clear();

        var sizeText = text.Split(';')[0]; // Anything after a `;` is a chunk extension, which is not needed.
        // A negative value is refused so _remaining cannot start below zero.
        if (!long.TryParse(sizeText, NumberStyles.HexNumber, null, out var size) || size < 0)
        {
            Stop();
            return default;
        }

        if (size == 0) _state = State.Trailers;
        else
        {
            _remaining = size;
            _state = State.ChunkData;
        }
        return data;
    }

    private ReadOnlySpan<byte> ConsumeTrailers(ReadOnlySpan<byte> data)
    {
        // Trailers end with an empty line, so every line up to that one is read and then the next message.
        data = ReadLine(data, out var complete);
        if (!complete) return data;

        // An empty line is CRLF or a lone LF; any other line is a trailer field and is skipped.
        var empty = (_line.Count == 2 && _line[0] == '\r') || _line.Count == 1;
        _line.Clear();
        if (empty) _state = State.Head;
        return data;
    }
}
