/*
 * Relays one direction of an HTTP/2 connection by collecting incoming bytes in a growable buffer
 * and driving a three-state machine (preface, frame header, payload) through `Step` until more
 * bytes are needed. Frames that carry no header block are copied out unchanged: first their 9-byte
 * header, then their payload as it arrives. HEADERS, PUSH_PROMISE and CONTINUATION frames are
 * instead held until complete and joined into one header block. When END_HEADERS is seen, the
 * block is HPACK-decoded, header rules are applied if it is a stream's first HEADERS, and it is
 * re-encoded and re-framed. `_streamsWithHeaders` records which streams have already had their
 * first HEADERS.
 */
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetProxy.Service.Http.Http2
{
    /// <summary>
    /// Forwards an HTTP/2 connection frame by frame: everything is passed through verbatim except
    /// header blocks, which are HPACK-decoded and re-encoded so the proxy's header rules apply.
    /// Compression state persists across header blocks for the life of the connection.
    /// </summary>
    internal sealed class Http2StreamParser : IHttpStreamProcessor
    {
        /// <summary>
        /// HTTP/2 frame type codes. Only these five types get special handling; every other type is
        /// passed through as opaque bytes.
        /// </summary>
        private const byte FrameData = 0x0;
        private const byte FrameHeaders = 0x1;
        private const byte FrameRstStream = 0x3;
        private const byte FramePushPromise = 0x5;
        private const byte FrameContinuation = 0x9;

        /// <summary>
        /// Flag bits. PADDED and PRIORITY are read only on HEADERS and PUSH_PROMISE frames.
        /// END_STREAM is read on DATA and HEADERS frames.
        /// </summary>
        private const byte FlagEndStream = 0x1;
        private const byte FlagEndHeaders = 0x4;
        private const byte FlagPadded = 0x8;
        private const byte FlagPriority = 0x20;

        /// <summary>
        /// Each frame header holds a 24-bit payload length, a type byte, a flags byte and a 31-bit
        /// stream id.
        /// </summary>
        private const int FrameHeaderLength = 9;
        /// <summary>
        /// Re-encoded header blocks are split into frames no larger than this, whatever frame size
        /// the peers have agreed.
        /// </summary>
        private const int DefaultMaxFramePayload = 16384;
        /// <summary>
        /// Limits a single header frame, the joined block and the decoder, so a peer cannot make
        /// the buffers grow without bound.
        /// </summary>
        private const int MaxHeaderBlockBytes = 1024 * 1024;

        /// <summary>
        /// Only the client side is checked against this sequence. The server direction starts
        /// directly with frames.
        /// </summary>
        private static readonly byte[] ClientPreface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n"u8.ToArray();

        internal static byte[] ClientPrefaceBytes => ClientPreface;

        private enum ParserState { Preface, FrameHeader, Payload }

        private readonly NpProxyConfiguration _configuration;
        private readonly bool _fromClient;
        /// <summary>
        /// HPACK decoding state carries over from one header block to the next. For this reason
        /// every block, including trailers and PUSH_PROMISE, is decoded in arrival order, even when
        /// no rules apply to it.
        /// </summary>
        private readonly HpackDecoder _decoder = new(MaxHeaderBlockBytes);
        private readonly HashSet<uint> _streamsWithHeaders = [];

        private ParserState _state;
        /// <summary>
        /// Unparsed bytes sit between `_start` and `_end`. `Append` grows the buffer and `Consume`
        /// advances past parsed bytes.
        /// </summary>
        private byte[] _buffer = new byte[4096];
        private int _start;
        private int _end;

        /// <summary>
        /// Bytes of the current non-header frame's payload that have not yet been copied to the
        /// output.
        /// </summary>
        private long _payloadRemaining;

        // State of the header block currently being collected.
        private readonly MemoryStream _block = new();
        /// <summary>
        /// True from a HEADERS or PUSH_PROMISE frame without END_HEADERS until the CONTINUATION
        /// frame that carries END_HEADERS.
        /// </summary>
        private bool _collecting;
        private byte _blockFrameType;
        private uint _blockStreamId;
        private bool _blockEndStream;
        /// <summary>
        /// The 5 priority bytes of a HEADERS frame, or the 4-byte promised stream id of a
        /// PUSH_PROMISE. They are written back in front of the re-encoded block.
        /// </summary>
        private byte[]? _blockPriority;
        private byte[]? _blockPromisedStream;

        public string? RequestScheme { get; init; }

        public NpForwardedHeaders? Forwarded { get; init; }

        public Http2StreamParser(NpProxyConfiguration configuration, bool fromClient)
        {
            _configuration = configuration;
            _fromClient = fromClient;
            _state = fromClient ? ParserState.Preface : ParserState.FrameHeader;
        }

        /// <summary>
        /// Returns the output stream's internal buffer and the count of valid bytes in it. The
        /// result can be empty while a header frame is incomplete, or larger than the input after
        /// re-encoding.
        /// </summary>
        public (byte[] buffer, int length) Process(byte[] bytes, int length)
        {
            var output = new MemoryStream(length + 64);

            // Fast path: mid-payload with nothing buffered - most DATA traffic lands here.
            if (_state == ParserState.Payload && _start == _end && !_collecting && _payloadRemaining >= length)
            {
                output.Write(bytes, 0, length);
                _payloadRemaining -= length;
                if (_payloadRemaining == 0)
                {
                    _state = ParserState.FrameHeader;
                }

                return (output.GetBuffer(), (int)output.Length);
            }

            // Each `Step` that returns true has made progress. False means the buffer needs more
            // input.
            Append(bytes, length);
            while (Step(output))
            {
            }

            return (output.GetBuffer(), (int)output.Length);
        }

        private int Available => _end - _start;

        private void Append(byte[] bytes, int length)
        {
            // Moves the unparsed bytes to the front before resizing. Example: capacity 4096,
            // `_start` 4000, `_end` 4090, 100 new bytes: the 90 bytes are moved to the front and
            // the new bytes then fit without growing.
            if (_buffer.Length - _end < length)
            {
                var available = Available;
                if (_start > 0)
                {
                    Buffer.BlockCopy(_buffer, _start, _buffer, 0, available);
                    _start = 0;
                    _end = available;
                }

                if (_buffer.Length - _end < length)
                {
                    Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _end + length));
                }
            }

            Buffer.BlockCopy(bytes, 0, _buffer, _end, length);
            _end += length;
        }

        private void Consume(int count)
        {
            _start += count;
            if (_start == _end)
            {
                // Resetting to zero when the buffer is empty keeps later appends from needing to
                // shift data.
                _start = _end = 0;
            }
        }

        private bool Step(MemoryStream output)
        {
            switch (_state)
            {
                case ParserState.Preface:
                    // A partial preface is compared against the same number of leading bytes, so a
                    // wrong first byte fails before all 24 bytes arrive.
                    if (Available < ClientPreface.Length)
                    {
                        // Validate what has arrived so far so a bad client is cut off early.
                        if (!_buffer.AsSpan(_start, Available).SequenceEqual(ClientPreface.AsSpan(0, Available)))
                        {
                            throw new InvalidDataException("The client did not start with the HTTP/2 connection preface.");
                        }

                        return false;
                    }

                    if (!_buffer.AsSpan(_start, ClientPreface.Length).SequenceEqual(ClientPreface))
                    {
                        throw new InvalidDataException("The client did not start with the HTTP/2 connection preface.");
                    }

                    output.Write(_buffer, _start, ClientPreface.Length);
                    Consume(ClientPreface.Length);
                    _state = ParserState.FrameHeader;
                    return true;

                case ParserState.FrameHeader:
                    if (Available < FrameHeaderLength)
                    {
                        return false;
                    }

                    var header = _buffer.AsSpan(_start, FrameHeaderLength);
                    var length = (header[0] << 16) | (header[1] << 8) | header[2];
                    var type = header[3];
                    var flags = header[4];
                    // The top bit of the stream id is reserved and is masked off.
                    var streamId = BinaryPrimitives.ReadUInt32BigEndian(header[5..]) & 0x7fffffff;

                    // A header block must be contiguous: only CONTINUATION for the same stream may follow.
                    if (_collecting && (type != FrameContinuation || streamId != _blockStreamId))
                    {
                        throw new InvalidDataException("A header block was interrupted by another frame.");
                    }

                    // HEADERS, PUSH_PROMISE and CONTINUATION frames carry HPACK payload.
                    if (type is FrameHeaders or FramePushPromise or FrameContinuation)
                    {
                        if (type == FrameContinuation && !_collecting)
                        {
                            throw new InvalidDataException("A CONTINUATION frame arrived without a header block.");
                        }

                        // The size is checked before waiting for the payload, so an oversized
                        // declared length is rejected without buffering it.
                        if (length > MaxHeaderBlockBytes)
                        {
                            throw new InvalidDataException("A header frame is too large.");
                        }

                        // Header frames are held whole because they must be decoded. Other frames
                        // are streamed in pieces.
                        if (Available < FrameHeaderLength + length)
                        {
                            return false;
                        }

                        var payload = _buffer.AsSpan(_start + FrameHeaderLength, length).ToArray();
                        Consume(FrameHeaderLength + length);
                        HandleHeaderFrame(output, type, flags, streamId, payload);
                        return true;
                    }

                    // Other frames are passed through. A zero-length frame goes straight back to
                    // reading the next frame header.
                    TrackStreamEnd(type, flags, streamId);
                    output.Write(header);
                    Consume(FrameHeaderLength);
                    _payloadRemaining = length;
                    _state = length > 0 ? ParserState.Payload : ParserState.FrameHeader;
                    return true;

                case ParserState.Payload:
                    // Copies as much of the payload as has arrived. The rest is copied on later
                    // calls.
                    var chunk = (int)Math.Min(Available, _payloadRemaining);
                    if (chunk == 0)
                    {
                        return false;
                    }

                    output.Write(_buffer, _start, chunk);
                    Consume(chunk);
                    _payloadRemaining -= chunk;
                    if (_payloadRemaining == 0)
                    {
                        _state = ParserState.FrameHeader;
                    }

                    return true;
            }

            return false;
        }

        private void TrackStreamEnd(byte type, byte flags, uint streamId)
        {
            // A stream's header state ends at a DATA frame carrying end-of-stream or at RST_STREAM.
            if ((type == FrameData && (flags & FlagEndStream) != 0) || type == FrameRstStream)
            {
                _streamsWithHeaders.Remove(streamId);
            }
        }

        /// <summary>
        /// Removes padding and saves the priority or promised-stream prefix. PADDED is never set on
        /// re-emitted frames, so the padding is dropped.
        /// </summary>
        private void HandleHeaderFrame(MemoryStream output, byte type, byte flags, uint streamId, byte[] payload)
        {
            if (type == FrameContinuation)
            {
                _block.Write(payload);
            }
            else
            {
                var offset = 0;
                var padding = 0;

                if ((flags & FlagPadded) != 0)
                {
                    if (payload.Length == 0)
                    {
                        throw new InvalidDataException("A padded frame has no padding length.");
                    }

                    // The first byte of a padded frame is the padding length.
                    padding = payload[offset++];
                }

                _blockPromisedStream = null;
                _blockPriority = null;

                if (type == FramePushPromise)
                {
                    if (payload.Length - offset < 4)
                    {
                        throw new InvalidDataException("A PUSH_PROMISE frame is too short.");
                    }

                    _blockPromisedStream = payload[offset..(offset + 4)];
                    offset += 4;
                }
                else if ((flags & FlagPriority) != 0)
                {
                    if (payload.Length - offset < 5)
                    {
                        throw new InvalidDataException("A HEADERS frame is too short.");
                    }

                    _blockPriority = payload[offset..(offset + 5)];
                    offset += 5;
                }

                // Example: a padded HEADERS frame with PRIORITY, a 20-byte payload and padding
                // length 3 gives offset 1+5=6, so the fragment is 20-6-3=11 bytes.
                var fragmentLength = payload.Length - offset - padding;
                if (fragmentLength < 0)
                {
                    throw new InvalidDataException("A frame has more padding than data.");
                }

                _block.SetLength(0);
                _block.Write(payload, offset, fragmentLength);

                _blockFrameType = type;
                _blockStreamId = streamId;
                // END_STREAM is kept only for HEADERS and is written back on the first re-emitted
                // frame.
                _blockEndStream = type == FrameHeaders && (flags & FlagEndStream) != 0;
                _collecting = true;
            }

            // Checked after every fragment, so a long chain of CONTINUATION frames is caught as
            // well.
            if (_block.Length > MaxHeaderBlockBytes)
            {
                throw new InvalidDataException("A header block is too large.");
            }

            if ((flags & FlagEndHeaders) != 0)
            {
                // Cleared before decoding, so a failure inside the decoder does not leave the
                // parser collecting.
                _collecting = false;
                CompleteHeaderBlock(output);
            }
        }

        private void CompleteHeaderBlock(MemoryStream output)
        {
            var fields = _decoder.Decode(_block.GetBuffer().AsSpan(0, (int)_block.Length));

            // PUSH_PROMISE blocks are decoded and re-encoded without any rule changes.
            if (_blockFrameType == FrameHeaders)
            {
                ApplyRules(fields);
                if (_blockEndStream)
                {
                    _streamsWithHeaders.Remove(_blockStreamId);
                }
            }

            var encoded = HpackEncoder.Encode(fields);
            WriteHeaderBlock(output, encoded);
        }

        private void ApplyRules(List<HeaderField> fields)
        {
            // Caps the set at 100,000 ids by emptying it completely.
            if (_streamsWithHeaders.Count > 100_000)
            {
                _streamsWithHeaders.Clear();
            }

            // Only the initial HEADERS of a stream are request headers; later HEADERS are trailers.
            if (!_streamsWithHeaders.Add(_blockStreamId))
            {
                return;
            }

            if (_fromClient)
            {
                // Sets `:scheme` to the configured value. Fields that are absent are not added.
                if (RequestScheme is not null)
                {
                    foreach (var field in fields.Where(f => f.NameText == ":scheme"))
                    {
                        field.Value = Encoding.ASCII.GetBytes(RequestScheme);
                    }
                }

                Forwarded?.ApplyToHttp2Request(fields);

                // The request method selects which rules apply. It is empty if `:method` is
                // missing.
                var method = fields.FirstOrDefault(f => f.NameText == ":method")?.ValueText ?? string.Empty;
                var requestRules = HttpUtility.GetApplicableRules(_configuration, HttpHeaderType.Request, method);
                Http2HeaderRules.Apply(fields, requestRules, isRequest: true);
            }
            else
            {
                var status = fields.FirstOrDefault(f => f.NameText == ":status")?.ValueText ?? string.Empty;

                // Informational (1xx) responses may be followed by the real response on the same stream.
                if (status.StartsWith('1'))
                {
                    _streamsWithHeaders.Remove(_blockStreamId);
                    return;
                }

                var responseRules = HttpUtility.GetApplicableRules(_configuration, HttpHeaderType.Response, string.Empty);
                Http2HeaderRules.Apply(fields, responseRules, isRequest: false);
            }
        }

        private void WriteHeaderBlock(MemoryStream output, byte[] block)
        {
            // PUSH_PROMISE frames carry the promised stream id in front of the block. HEADERS
            // frames may carry priority bytes there instead.
            var priority = _blockFrameType == FramePushPromise ? _blockPromisedStream : _blockPriority;
            var priorityLength = priority is null ? 0 : priority.Length;

            // The prefix counts toward the first frame's size limit. Example: a 20,000-byte block
            // with 5 priority bytes gives a first fragment of 16,379 bytes and one CONTINUATION
            // frame of 3,621 bytes with END_HEADERS.
            var firstFragment = Math.Min(block.Length, DefaultMaxFramePayload - priorityLength);
            var flags = firstFragment == block.Length ? FlagEndHeaders : (byte)0;
            if (_blockFrameType == FrameHeaders)
            {
                if (_blockEndStream)
                {
                    flags |= FlagEndStream;
                }

                if (_blockPriority is not null)
                {
                    flags |= FlagPriority;
                }
            }

            WriteFrameHeader(output, priorityLength + firstFragment, _blockFrameType, flags, _blockStreamId);
            if (priority is not null)
            {
                output.Write(priority);
            }

            output.Write(block, 0, firstFragment);

            var written = firstFragment;
            while (written < block.Length)
            {
                var chunk = Math.Min(DefaultMaxFramePayload, block.Length - written);
                var last = written + chunk == block.Length;

                // Only the last CONTINUATION frame carries END_HEADERS. No CONTINUATION frames are
                // written when the first frame held the whole block.
                WriteFrameHeader(output, chunk, FrameContinuation, last ? FlagEndHeaders : (byte)0, _blockStreamId);
                output.Write(block, written, chunk);
                written += chunk;
            }
        }

        /// <summary>
        /// The payload length is written as 24 bits. Callers keep it within
        /// `DefaultMaxFramePayload`.
        /// </summary>
        private static void WriteFrameHeader(MemoryStream output, int payloadLength, byte type, byte flags, uint streamId)
        {
            Span<byte> header = stackalloc byte[FrameHeaderLength];
            header[0] = (byte)(payloadLength >> 16);
            header[1] = (byte)(payloadLength >> 8);
            header[2] = (byte)payloadLength;
            header[3] = type;
            header[4] = flags;
            BinaryPrimitives.WriteUInt32BigEndian(header[5..], streamId & 0x7fffffff);
            output.Write(header);
        }
    }
}
