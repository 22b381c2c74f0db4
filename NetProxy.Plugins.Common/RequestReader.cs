using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace NetProxy.Plugins.Common;

/// <summary>
/// One request, as a proxy passes it on.
/// </summary>
internal sealed record SeenRequest(
	string Method,
	string Target,
	string? Host,
	string? ForwardedFor,
	string? ConnectingIp,
	bool BodyPending,
	IReadOnlyDictionary<string, string>? Headers = null)
{
	/// <summary>
	/// One of the request's headers, looked up the way the headers were gathered -
	/// without minding whether its letters are upper or lower case.
	/// </summary>
	public string? Header(string name) => Headers is not null && Headers.TryGetValue(name, out string? value) ? value : null;

	/// <summary>
	/// Where the request is headed, without its address when Target is the whole address
	/// the browser typed - which is what a browser sends through a proxy.
	/// </summary>
	public string Path => Split().path;
	/// <summary>
	/// The question part of Target, including the mark that begins it, or nothing.
	/// </summary>
	public string Query => Split().query;

	private (string path, string query) Split()
	{
		// The address of the site the request is headed for, when that is what Target is -
		// a browser asks a proxy for the whole of it, not only the part a server named in
		// the street gets.
		string target = Target;
		if(target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			|| target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			// Searches from just past the "//" of the scheme. With no slash or question mark after
			// the host, the address names only a site, and its path is "/".
			int start = target.IndexOfAny(['/', '?'], target.IndexOf("//", StringComparison.Ordinal) + 2);
			target = start < 0 ? "/" : target[start..];
		}
		// The fragment is dropped before the question mark is looked for. Otherwise a "?" inside
		// the fragment would start a query.
		int hash = target.IndexOf('#');
		if(hash >= 0)
		{
			target = target[..hash];
		}
		int mark = target.IndexOf('?');
		string path = mark < 0 ? target : target[..mark];
		string query = mark < 0 || mark == target.Length - 1 ? string.Empty : target[mark..];
		return (path.Length == 0 ? "/" : path, query);
	}
}

/// <summary>
/// Reads HTTP/1.x requests out of the bytes a connection carries, one read at a time,
/// stepping over their bodies.
/// </summary>
internal sealed class RequestReader
{
	/// <summary>
	/// A head that is still unfinished after this many bytes faults the reader rather than being
	/// held for ever.
	/// </summary>
	const int MaxHeadBytes = 16384;
	// A line of a chunked body is short. This stops a peer sending an endless one, one byte at a time.
	const int MaxLineBytes = 1024;

	/// <summary>
	/// These bytes are kept, not a string, because a hex line can be split across reads. The list
	/// is cleared each time a line is finished.
	/// </summary>
	readonly List<byte> _line = []; // a length line being assembled, as bytes - it may end across the segments
	byte[] _pending = [];            // the head, held back until the body begins
	Mode _mode = Mode.Head;
	/// <summary>
	/// When the mode is ChunkDataEnd, this counts the two bytes of CRLF that follow the chunk's
	/// data.
	/// </summary>
	long _remaining;                 // of the body, or of the chunk being read

	/// <summary>
	/// Whether the reader keeps a copy of what it is fed in the Buffer property - off by default,
	/// as most callers do not need it.
	/// </summary>
	public RequestReader(bool keepBuffer = false)
	{
		_keepBuffer = keepBuffer;
		Buffer = [];
	}

	// What the reader is up to right now - each body kind has its own end, and
	// between chunks there is a line of hex.
	private enum Mode { Head, Body, ChunkSize, ChunkData, ChunkDataEnd, Trailers }

	/// <summary>
	/// Nothing more useful can be seen - the connection was handed over to a tunnel, or it is
	/// not HTTP being spoken. It does not read the rest at all.
	/// </summary>
	public bool IsStopped { get; private set; }

	/// <summary>
	/// Stopped because what it was meant to read was not there to read - <see cref="IsStopped"/> alone
	/// cannot say that anything happened. A peer that never sends a head is one, and the caller
	/// needs to know.
	/// </summary>
	public bool IsFaulted { get; private set; }

	private readonly bool _keepBuffer;

	/// <summary>
	/// What the last call to Feed read - anything held back from the call before, followed by
	/// what it was given. Kept only when the reader was asked to keep it.
	/// </summary>
	public byte[] Buffer { get; private set; }

	/// <summary>
	/// Where in what the last call read the bytes held back for the next one begin - its whole
	/// length when nothing is held back.
	/// </summary>
	public int HeldFrom { get; private set; }

	/// <summary>
	/// Returns the requests whose heads were completed by this call, in the order they came. Bodies
	/// are counted and skipped, never returned. Any exception faults the reader, and the requests
	/// found so far are still returned.
	/// </summary>
	public List<SeenRequest> Feed(ReadOnlySpan<byte> data)
	{
		List<SeenRequest> found = [];
		try
		{
			// The data is read where it lies, and copied only when a head held back from the
			// last call has to be joined to it.
			byte[]? joined = null;
			ReadOnlySpan<byte> bytes = data;

			// Only a head is ever held back. Body and chunk bytes are consumed as they arrive, so
			// no other kind of byte is carried over.
			if(_pending.Length > 0)
			{
				joined = new byte[_pending.Length + data.Length];
				_pending.CopyTo(joined, 0);
				data.CopyTo(joined.AsSpan(_pending.Length));
				bytes = joined;
				_pending = [];
			}
			if(_keepBuffer)
			{
				Buffer = joined ?? data.ToArray();
			}
			// Starts at "nothing held back". ReadHead lowers it when it holds back the tail of
			// this call.
			HeldFrom = bytes.Length;

			// Once stopped, the reader never reads again, though Buffer is still refreshed for
			// callers that keep it.
			if(IsStopped)
			{
				return found;
			}

			int at = 0;
			while(at < bytes.Length && !IsStopped)
			{
				switch(_mode)
				{
					case Mode.Head:
						at = ReadHead(bytes, at, found);
						break;

					case Mode.Body:
					case Mode.ChunkData:
					case Mode.ChunkDataEnd:
						// The cast is safe because the amount taken is never more than
						// bytes.Length - at, an int. A body of 10 fed 4 bytes at a time finishes
						// on the third read.
						int take = (int)Math.Min(_remaining, bytes.Length - at);
						at += take;
						_remaining -= take;
						if(_remaining == 0)
						{
							switch(_mode)
							{
								case Mode.Body:
									_mode = Mode.Head;
									break;

								case Mode.ChunkData:
									_mode = Mode.ChunkDataEnd;
									_remaining = 2; // the CRLF after the data
									break;

								default:
									_mode = Mode.ChunkSize;
									break;
							}
						}
						break;

					case Mode.ChunkSize:
					case Mode.Trailers:
						at = ReadChunkLine(bytes, at);
						break;
				}
			}
		}
		catch
		{
			Fault();
		}
		return found;
	}

	/// <summary>
	/// Clearing the held head means bytes from a dead stream are never joined to the next feed.
	/// </summary>
	private void Fault()
	{
		IsStopped = true;
		IsFaulted = true;
		_pending = [];
	}

	/// <summary>Reads a request's head, or holds back what there is of it until the rest comes.</summary>
	private int ReadHead(ReadOnlySpan<byte> span, int offset, List<SeenRequest> found)
	{
		ReadOnlySpan<byte> rest = span[offset..];
		// This is checked before waiting for the blank line, so a stream that is not HTTP is
		// dropped at once rather than buffered up to 16 KB.
		if(!LooksLikeRequestStart(rest))
		{
			// Dead end - not an HTTP request.
			Fault();
			// Every early return hands back the end of the span, which ends Feed's loop.
			return span.Length;
		}

		int end = rest.IndexOf("\r\n\r\n"u8);
		if(end < 0)
		{
			// A partial head is kept only while it is at most MaxHeadBytes. Past that, the reader
			// faults rather than growing without bound.
			if(rest.Length > MaxHeadBytes)
			{
				Fault();
			}
			else
			{
				_pending = rest.ToArray();
				// The held bytes start at this offset into the current span, so a caller can tell
				// them apart from requests already read.
				HeldFrom = offset;
			}
			return span.Length;
		}

		// Latin-1 maps every byte to one char, so header bytes that are not ASCII cannot make the
		// parse fail.
		SeenRequest? seen = ParseHead(Encoding.Latin1.GetString(rest[..end]), out long contentLength, out bool chunked, out bool handsOver);
		if(seen is null)
		{
			Fault();
			return span.Length;
		}
		int after = end + 4;
		if(handsOver)
		{
			// A tunnel or an upgrade - what follows is not HTTP requests, so there is nothing
			// more here to read.
			found.Add(seen);
			IsStopped = true;
			return span.Length;
		}
		// Chunked wins over Content-Length: when both are sent, the length is ignored.
		if(chunked)
		{
			// A chunked body - {size} then that many bytes, size after size, until one says
			// nothing is there. Its size is not in the head, so the lines are read as they come.
			found.Add(seen with { BodyPending = true });
			_mode = Mode.ChunkSize;
			_line.Clear();
			return offset + after;
		}

		// BodyPending only says whether the body goes on past this read. Skipping it is the Body
		// mode's job, even when all of it is already here.
		int inThisRead = rest.Length - after;
		found.Add(seen with { BodyPending = contentLength > inThisRead });
		if(contentLength > 0)
		{
			_mode = Mode.Body;
			_remaining = contentLength;
		}
		return offset + after;
	}

	/// <summary>
	/// One line of a chunked body - its size, in hex, or a line of trailers after the
	/// last chunk. Line at a time, because one can end between reads.
	/// </summary>
	private int ReadChunkLine(ReadOnlySpan<byte> span, int offset)
	{
		ReadOnlySpan<byte> rest = span[offset..];
		int end = rest.IndexOf((byte)'\n');
		int take = end < 0 ? rest.Length : end + 1;
		// The limit counts the bytes gathered from earlier reads as well, so a long line fed one
		// byte at a time still trips it.
		if(_line.Count + take > MaxLineBytes)
		{
			Fault();
			return span.Length;
		}
		foreach(byte b in rest[..take])
		{
			_line.Add(b);
		}
		if(end < 0)
		{
			return offset + take;
		}

		// Trim removes the CR before the LF, and the spaces around the size.
		string line = Encoding.ASCII.GetString(CollectionsMarshal.AsSpan(_line)).Trim();
		_line.Clear();

		if(_mode == Mode.Trailers) // after the last chunk, an empty line ends the message
		{
			if(line.Length == 0)
			{
				_mode = Mode.Head;
			}
			return offset + take; // anything else is a trailer line and is read past
		}

		int semicolon = line.IndexOf(';');
		if(semicolon >= 0)
		{
			line = line[..semicolon]; // chunk extensions mean nothing to this
		}

		// HexNumber takes no sign or prefix, so "0x10" faults. An overflowing size fails to parse
		// and faults too.
		if(!long.TryParse(line, NumberStyles.HexNumber, null, out long size) || size < 0)
		{
			Fault(); // not a chunk size
			return span.Length;
		}
		if(size == 0)
		{
			_mode = Mode.Trailers; // the body is over - trailers, if any, before the head
		}
		else
		{
			_mode = Mode.ChunkData;
			_remaining = size;
		}
		return offset + take;
	}

	/// <summary>
	/// Whether these bytes BEGIN an HTTP request - an uppercase method, a space, then a path, an asterisk or an absolute address.
	/// </summary>
	private static bool LooksLikeRequestStart(ReadOnlySpan<byte> data)
	{
		int space = data.IndexOf((byte)' ');
		// The method is 3 to 12 letters long. Until its space and the byte after it have come,
		// what there is of it is judged, and the rest is waited for.
		int method = space < 0 ? data.Length : space;
		if(method > 12 || (space >= 0 && space < 3))
		{
			return false;
		}
		for(int i = 0; i < method; i++)
		{
			byte b = data[i];
			if(b is < (byte)'A' or > (byte)'Z') // methods are upper case
			{
				return false;
			}
		}
		if(space < 0 || space + 1 >= data.Length)
		{
			return true;
		}
		byte after = data[space + 1];
		return after is (byte)'/' or (byte)'*' or (byte)'H' or (byte)'h'; // a path, an asterisk, or an absolute address
	}

	private static SeenRequest? ParseHead(string head, out long contentLength, out bool chunked, out bool upgrades)
	{
		contentLength = 0;
		chunked = false;
		upgrades = false;

		string[] lines = head.Split("\r\n");
		// The request line - METHOD target HTTP/1.x.
		string[] request = lines[0].Split(' ', 3);
		// Only HTTP/1.x is accepted. An HTTP/2 preface, or a line with fewer than three parts,
		// gives null, and the reader faults.
		if(request.Length < 3 || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
		{
			return null;
		}

		Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
		for(int i = 1; i < lines.Length; i++)
		{
			int colon = lines[i].IndexOf(':');
			// Lines with no colon, or one at the start, are skipped rather than failing the head.
			if(colon <= 0)
			{
				continue;
			}
			string name = lines[i][..colon].Trim();
			string value = lines[i][(colon + 1)..].Trim();
			// The same header sent more than once is what each of them says, not the
			// first one read - a chain of proxies writes X-Forwarded-For once each.
			headers[name] = headers.TryGetValue(name, out string? seen)
				? seen + (name.Equals("X-Forwarded-For", StringComparison.OrdinalIgnoreCase) ? "," : ", ") + value
				: value;
		}

		// A missing, unparsable or negative Content-Length counts as no body.
		if(headers.TryGetValue("Content-Length", out string? lengthText)
			&& long.TryParse(lengthText, out long length)
			&& length > 0)
		{
			contentLength = length;
		}
		chunked = headers.TryGetValue("Transfer-Encoding", out string? encoding)
			&& encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase);
		// A CONNECT request, or any Upgrade header at all, counts as a handover. The reader stops
		// after it, even if the upgrade is never agreed to.
		upgrades = request[0] == "CONNECT" || headers.ContainsKey("Upgrade");

		return new(
			Method: request[0],
			Target: request[1],
			Host: headers.GetValueOrDefault("Host"),
			ForwardedFor: headers.GetValueOrDefault("X-Forwarded-For"),
			// the header Cloudflare writes the client's address in
			ConnectingIp: headers.GetValueOrDefault("CF-Connecting-IP"),
			BodyPending: false,
			headers);
	}
}
