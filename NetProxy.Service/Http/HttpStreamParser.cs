using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Library.Utilities;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NetProxy.Service.Http
{
    /// <summary>
    /// The HTTP-aware inspector: it scans the byte stream as it is relayed, tracks request and
    /// response message boundaries (headers plus content-length or chunked bodies), and applies
    /// header rewriting to each header block it finds.
    /// </summary>
    internal class HttpStreamParser : IHttpStreamProcessor
    {
        /// <summary>
        /// The longest message header NetProxy will accept. Anything larger stops parsing for the
        /// rest of the connection instead of buffering unbounded input in memory.
        /// </summary>
        private const int MaxHeaderBytes = 64 * 1024;

        /// <summary>Longest single header or chunk line worth buffering before giving up.</summary>
        private const int MaxLineBytes = 8 * 1024;

        /// <summary>
        /// Header, ChunkSize, ChunkDataEnd and Trailer buffer bytes in _pending; Body and ChunkData
        /// count down _remaining; Passthrough is final for the connection.
        /// </summary>
        private enum ParserState
        {
            Header,     // Buffering a message header until its terminator arrives
            Body,       // Copying a known-length body through unchanged
            ChunkSize,  // Buffering a chunk size line
            ChunkData,  // Copying chunk data through unchanged
            ChunkDataEnd, // Buffering the CRLF that terminates chunk data
            Trailer,    // Buffering the chunked trailer section
            Passthrough // Copying unchanged until the connection closes
        }

        /// <summary>
        /// The first bytes of every method NetProxy recognises, plus <c>HTTP/</c>. Used to decide
        /// whether the first bytes of a connection look like HTTP at all.
        /// </summary>
        private static readonly string[] HttpStartTokens = [.. HttpUtility.HttpVerbStrings.Select(o => o.ToUpperInvariant() + " "), "HTTP/"];

        /// <summary>
        /// Multiline anchors each match to one header line; only the first Content-Length line
        /// found is used.
        /// </summary>
        private static readonly Regex ContentLengthFinder = new(@"^Content-Length[ \t]*:[ \t]*(\d+)[ \t]*\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private static readonly Regex TransferEncodingFinder = new(@"^Transfer-Encoding[ \t]*:([^\r\n]*)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private readonly NpProxyConfiguration _configuration;
        private readonly ConnectionDirection _direction;
        private readonly NpForwardedHeaders? _forwarded;
        private readonly ConcurrentQueue<string>? _requestVerbs;
        private readonly MemoryStream _pending = new();

        private ParserState _state = ParserState.Header;
        /// <summary>
        /// Bytes left in the current body or chunk; only meaningful in the Body and ChunkData
        /// states.
        /// </summary>
        private long _remaining;

        /// <param name="configuration">The proxy whose HTTP rules apply.</param>
        /// <param name="direction">Whether the bytes flow from the client toward an endpoint, or back.</param>
        /// <param name="forwarded">
        /// The client address to advertise in <c>X-Forwarded-For</c>/<c>Forwarded</c>. Only the
        /// client-to-endpoint direction uses it; null disables that feature for this connection.
        /// </param>
        /// <param name="requestVerbs">
        /// Shared by the two parsers of one connection: the request side adds each request's method, and the response
        /// side takes one off for each final response, so that it knows a response to HEAD has no body.
        /// </param>
        public HttpStreamParser(NpProxyConfiguration configuration, ConnectionDirection direction, NpForwardedHeaders? forwarded = null, ConcurrentQueue<string>? requestVerbs = null)
        {
            _configuration = configuration;
            _direction = direction;
            _forwarded = forwarded;
            _requestVerbs = requestVerbs;
        }

        /// <summary>
        /// Processes a chunk of bytes, returning the bytes to forward (possibly with rewritten
        /// headers) and how many of them are valid. The returned buffer may be the input buffer
        /// itself when nothing needs to change, so the caller must not assume it owns the result.
        /// </summary>
        public (byte[] buffer, int length) Process(byte[] bytes, int length)
        {
            if (_state == ParserState.Passthrough)
            {
                // Once passthrough begins, the state never leaves it, so the rest of the
                // connection is returned unchanged.
                return (bytes, length);
            }

            // Fast path: a known-length body chunk that does not complete the body can be
            // forwarded untouched without rebuilding the buffer.
            if (_state == ParserState.Body && _remaining >= length)
            {
                // For example, with 1000 remaining and a 400-byte read, 600 remain and the input
                // buffer is returned as is.
                _remaining -= length;
                if (_remaining == 0)
                {
                    _state = ParserState.Header;
                }

                return (bytes, length);
            }

            // The extra room allows for headers that grow when rewritten; the stream expands if
            // that is not enough.
            var output = new MemoryStream(length + 256);
            var position = 0;

            while (position < length)
            {
                switch (_state)
                {
                    case ParserState.Passthrough:
                        output.Write(bytes, position, length - position);
                        position = length;
                        break;

                    case ParserState.Body:
                    case ParserState.ChunkData:
                        {
                            // Never reads past the current body or chunk, so bytes after it in the
                            // same read are parsed as the next item.
                            var take = (int)Math.Min(_remaining, length - position);
                            output.Write(bytes, position, take);
                            position += take;
                            _remaining -= take;
                            if (_remaining == 0)
                            {
                                // Chunk data is followed by its own CRLF, which must be consumed
                                // before the next size line.
                                _state = _state == ParserState.Body ? ParserState.Header : ParserState.ChunkDataEnd;
                            }
                            break;
                        }

                    case ParserState.Header:
                        position = ConsumeHeader(bytes, position, length, output);
                        break;

                    case ParserState.ChunkSize:
                    case ParserState.ChunkDataEnd:
                    case ParserState.Trailer:
                        position = ConsumeLine(bytes, position, length, output);
                        break;
                }
            }

            // GetBuffer may be longer than the data written; only the returned length is valid.
            return (output.GetBuffer(), (int)output.Length);
        }

        /// <summary>
        /// Buffers message header bytes one byte at a time until the terminating CRLF CRLF
        /// arrives, stopping early (mid-buffer is fine) once the message header is complete.
        /// </summary>
        private int ConsumeHeader(byte[] bytes, int position, int length, MemoryStream output)
        {
            while (position < length)
            {
                // Header bytes are held back rather than written to output, so a rule can rewrite
                // the whole header block once it is complete.
                _pending.WriteByte(bytes[position++]);

                var pending = _pending.GetBuffer();
                var pendingLength = (int)_pending.Length;

                // The HTTP method set is fixed, so plausibility can be settled within the first
                // few bytes instead of buffering up to a full header just to learn the traffic
                // is not HTTP.
                if (pendingLength <= 8 && !IsPlausibleHttpStart(pending, pendingLength))
                {
                    // Bytes buffered so far are flushed unchanged, so nothing already read is
                    // lost.
                    BeginPassthrough(output, warning: null);
                    return position;
                }

                // Checked after every byte, so buffering never grows past the limit plus one byte.
                if (pendingLength > MaxHeaderBytes)
                {
                    BeginPassthrough(output, $"HTTP header exceeded {MaxHeaderBytes:n0} bytes on proxy '{_configuration.Name}'.");
                    return position;
                }

                // CRLF CRLF (or a bare LF LF) terminates every well-formed message header.
                if ((pendingLength >= 2 && pending[pendingLength - 1] == '\n' && pending[pendingLength - 2] == '\n')
                    || (pendingLength >= 4 && pending[pendingLength - 1] == '\n' && pending[pendingLength - 2] == '\r'
                        && pending[pendingLength - 3] == '\n' && pending[pendingLength - 4] == '\r'))
                {
                    CompleteHeader(output);
                    return position;
                }
            }

            return position;
        }

        private void CompleteHeader(MemoryStream output)
        {
            // Latin-1 maps each byte to one char and back, so header bytes round-trip exactly
            // through the string.
            var header = Encoding.Latin1.GetString(_pending.GetBuffer(), 0, (int)_pending.Length);
            _pending.SetLength(0);

            var headerType = HttpUtility.IsHttpHeader(header, out var verb);
            if (headerType == HttpHeaderType.None || verb == null || HttpUtility.GetHttpHeaderEnd(header, out var headerTerminator) < 0)
            {
                // Not valid HTTP after all; give up on the rest of the connection rather than guess.
                output.Write(Encoding.Latin1.GetBytes(header));
                _state = ParserState.Passthrough;
                return;
            }

            // Diagnostics: a response heading the wrong way on the listener is almost always a
            // misconfigured proxy, so it is worth surfacing even though it is forwarded anyway.
            if (_direction == ConnectionDirection.ClientToEndpoint && headerType == HttpHeaderType.Response)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning, "A HTTP response header was detected on the listener.");
            }
            else if (_direction == ConnectionDirection.EndpointToClient && headerType == HttpHeaderType.Request)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning, "A HTTP request header was detected on an endpoint.");
            }

            // Augment BEFORE rule rewriting, so a SET or REPLACE rule that targets X-Forwarded-For
            // is the deliberate last word rather than being overwritten by what NetProxy appends.
            if (_direction == ConnectionDirection.ClientToEndpoint && headerType == HttpHeaderType.Request && _forwarded != null)
            {
                header = _forwarded.ApplyToHttp1Request(header, headerTerminator);
            }

            header = HttpUtility.ApplyHttpHeaderRules(_configuration, header, headerType, verb, headerTerminator);
            output.Write(Encoding.Latin1.GetBytes(header));

            if (headerType == HttpHeaderType.Request)
            {
                _requestVerbs?.Enqueue(verb);
            }

            // _remaining is set here to the parsed Content-Length, or to 0 when there is none.
            _state = GetBodyState(header, headerType, verb, out _remaining);
        }

        private ParserState GetBodyState(string header, HttpHeaderType headerType, string verb, out long contentLength)
        {
            contentLength = 0;

            var transferMatch = TransferEncodingFinder.Match(header);
            var isChunked = transferMatch.Success && transferMatch.Groups[1].Value.Contains("chunked", StringComparison.OrdinalIgnoreCase);
            var lengthMatch = ContentLengthFinder.Match(header);
            // A value too large for long fails TryParse, and the message is then treated as having
            // no length.
            var hasLength = lengthMatch.Success && long.TryParse(lengthMatch.Groups[1].Value, out contentLength);

            if (headerType == HttpHeaderType.Request)
            {
                // A CONNECT request is followed by the tunnelled stream; there is no body to frame.
                if (verb.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    return ParserState.Passthrough;
                }

                if (isChunked)
                {
                    return ParserState.ChunkSize;
                }

                // No body indicators (RFC 7230 3.3.3 rule 6) or a zero-length body.
                return hasLength && contentLength > 0 ? ParserState.Body : ParserState.Header;
            }

            var statusCode = GetResponseStatusCode(header);
            // A final response answers the oldest request still waiting; interim ones leave it waiting.
            var answersHead = statusCode is not (>= 100 and < 200) && _requestVerbs?.TryDequeue(out var request) == true
                && request.Equals("HEAD", StringComparison.OrdinalIgnoreCase);

            // 101 hands the connection to another protocol (WebSocket, HTTP/2). There is no body
            // this parser may frame, so it ends HTTP parsing - and header rewriting - for the rest
            // of the connection.
            if (statusCode == 101)
            {
                return ParserState.Passthrough;
            }

            // 1xx interim replies (103 Early Hints is the common one), 204, 304 and any response
            // to HEAD are always bodiless regardless of what their headers say (RFC 7230 3.3.3
            // rules 1 and 2): the next message follows as a separate header block, handled on the
            // next pass.
            if (statusCode is >= 100 and < 200 or 204 or 304 || answersHead)
            {
                return ParserState.Header;
            }

            if (isChunked)
            {
                return ParserState.ChunkSize;
            }

            // A response with neither indicator (Content-Length or Transfer-Encoding) is framed
            // by connection close: relay everything until the endpoint closes it.
            return hasLength ? (contentLength > 0 ? ParserState.Body : ParserState.Header) : ParserState.Passthrough;
        }

        /// <summary>
        /// The status code of a response header block (the second space-delimited token of its
        /// first line), or 0 when it cannot be read.
        /// </summary>
        private static int GetResponseStatusCode(string header)
        {
            // With no newline in the header the first line is empty, so the status code is 0.
            var firstLine = header[..Math.Max(0, header.IndexOf('\n'))].Trim();
            // Splitting into at most 3 parts keeps the reason phrase, which may contain spaces, in
            // one token.
            var tokens = firstLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            return tokens.Length >= 2 && int.TryParse(tokens[1], out var statusCode) ? statusCode : 0;
        }

        /// <summary>
        /// Buffers chunk-size and trailer lines (they are tiny, so unlike body data they are
        /// traversed one byte at a time) until a full line has been collected.
        /// </summary>
        private int ConsumeLine(byte[] bytes, int position, int length, MemoryStream output)
        {
            while (position < length)
            {
                var oneByte = bytes[position++];
                // Chunk framing is written straight to output as it arrives, so only header blocks
                // are ever held back.
                output.WriteByte(oneByte);
                _pending.WriteByte(oneByte);

                if (_pending.Length > MaxLineBytes)
                {
                    _pending.SetLength(0);
                    // The line bytes have already been written to output, so there is nothing to
                    // flush and null is passed.
                    BeginPassthrough(output: null, $"Malformed chunked encoding (line too long) on proxy '{_configuration.Name}'.");
                    return position;
                }

                if (oneByte == '\n')
                {
                    var line = Encoding.Latin1.GetString(_pending.GetBuffer(), 0, (int)_pending.Length).TrimEnd('\r', '\n');
                    _pending.SetLength(0);
                    CompleteLine(line);
                    return position;
                }
            }

            return position;
        }

        private void CompleteLine(string line)
        {
            switch (_state)
            {
                case ParserState.ChunkSize:
                    // Chunk extensions (";name=value") follow the size and are ignored.
                    if (!long.TryParse(line.Split(';')[0].Trim(), NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out var size) || size < 0)
                    {
                        BeginPassthrough(output: null, $"Malformed chunked encoding (bad chunk size) on proxy '{_configuration.Name}'.");
                        return;
                    }

                    if (size == 0)
                    {
                        // A zero-size chunk ends the data; the trailer section follows it.
                        _state = ParserState.Trailer;
                    }
                    else
                    {
                        _remaining = size;
                        _state = ParserState.ChunkData;
                    }
                    break;

                case ParserState.ChunkDataEnd:
                    // The content of this line is not checked; any line ending here returns to
                    // reading a chunk size.
                    _state = ParserState.ChunkSize;
                    break;

                case ParserState.Trailer:
                    // Only a bare CRLF line ends the message.
                    if (line.Length == 0)
                    {
                        // Non-empty trailer lines are passed through, and parsing stays in Trailer
                        // until the blank line.
                        _state = ParserState.Header;
                    }
                    break;
            }
        }

        /// <summary>
        /// Gives up parsing for the rest of the connection. Anything already buffered for the
        /// current (unfinished) header block is written out unchanged first so no bytes are lost.
        /// </summary>
        private void BeginPassthrough(MemoryStream? output, string? warning)
        {
            if (output != null && _pending.Length > 0)
            {
                output.Write(_pending.GetBuffer(), 0, (int)_pending.Length);
            }

            _pending.SetLength(0);
            _state = ParserState.Passthrough;

            if (warning != null)
            {
                Singletons.Logging.Write(NpLogging.Severity.Warning, warning + " HTTP header rules will not be applied to the rest of the connection.");
            }
        }

        /// <summary>
        /// Lenient (HTTP/1.1 upper-cases its token, but some clients send a lower-case
        /// <c>get</c> request) but enough to be reasonably certain the data is HTTP.
        /// </summary>
        private static bool IsPlausibleHttpStart(byte[] pending, int pendingLength)
        {
            foreach (var token in HttpStartTokens)
            {
                // A buffer of 3 bytes holding "GET" matches the "GET " token, because only those 3
                // bytes are compared.
                var length = Math.Min(pendingLength, token.Length);
                var match = true;
                for (var i = 0; i < length; i++)
                {
                    // Each byte is uppercased before comparing, since all tokens are stored in
                    // uppercase.
                    if (char.ToUpperInvariant((char)pending[i]) != token[i])
                    {
                        match = false;
                        break;
                    }
                }

                // Only the bytes that both the token and the buffer hold are compared.
                if (match)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
