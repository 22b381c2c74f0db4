using System.Text;

namespace NetProxy.Plugins.Common;

/// <summary>
/// A parsed, rewritable response head: ordered, case-insensitive headers that round-trip
/// through the parse and serialize unchanged.
/// </summary>
internal sealed class HttpResponseHead
{
    public string Version { get; set; } = "HTTP/1.1";
    public int Status { get; set; }
    public string Reason { get; set; } = "";
    public List<KeyValuePair<string, string>> Headers { get; } = [];

    /// <summary>Parses a '\r\n\r\n'-terminated head; null when it is not HTTP/1 — the same checks as Http1StreamParser.ParseHead.</summary>
    public static HttpResponseHead? TryParse(ReadOnlySpan<byte> head)
    {
        var lines = Encoding.Latin1.GetString(head).Split("\r\n");
        var tokens = lines[0].Split(' ', 3);
        if (tokens.Length < 2 || !tokens[0].StartsWith("HTTP/1.", StringComparison.Ordinal) ||
            !int.TryParse(tokens[1], out var status))
            return null;
        // Headers are kept in order with repeats, unlike HttpHead, which keeps only the first.
        var parsed = new HttpResponseHead { Version = tokens[0], Status = status, Reason = tokens.Length > 2 ? tokens[2] : "" };
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon <= 0 || lines[i][0] is '\t' or ' ')
                return null;
            parsed.Add(lines[i][..colon].Trim(), lines[i][(colon + 1)..].Trim());
        }
        return parsed;
    }

    /// <summary>
    /// A default KeyValuePair has a null Key, which is how no match is told apart from a match.
    /// </summary>
    public string? Get(string name) => Headers.Find(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Key: not null } match ? match.Value : null;

    public bool Has(string name) => Get(name) is not null;

    public List<string> GetAll(string name) => Headers.Where(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToList();

    public void Remove(string name) => Headers.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(string name, string value) => Headers.Add(new KeyValuePair<string, string>(name, value));

    /// <summary>Replaces every occurrence of the name with one header at the end.</summary>
    public void Set(string name, string value) { Remove(name); Add(name, value); }

    public byte[] ToBytes()
    {
        var builder = new StringBuilder();
        builder.Append(Version).Append(' ').Append(Status).Append(' ').Append(Reason).Append("\r\n");
        foreach (var header in Headers)
            builder.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        // Latin1 matches the parse, so header bytes round-trip unchanged.
        return Encoding.Latin1.GetBytes(builder.Append("\r\n").ToString());
    }

    /// <summary>The offset of the first '\r\n\r\n', or -1.</summary>
    public static int FindEnd(ReadOnlySpan<byte> data) => data.IndexOf("\r\n\r\n"u8);

    /// <summary>
    /// Reads the first Content-Length only; a negative or unparsable one gives null.
    /// </summary>
    public long? ContentLength => Get("Content-Length") is { } text && long.TryParse(text, out var length) && length >= 0 ? length : null;
}
