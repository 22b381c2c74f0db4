namespace NetProxy.Plugins.TrafficTracker.Http;

/// <summary>Either an HTTP/1.x request head or an HTTP/1.x response head, parsed from one message head.</summary>
internal sealed class HttpHead
{
    /// <summary>
    /// Header names match without regard to case, as HTTP requires, so Content-Length and
    /// content-length are the same key.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the head is a request, so it has a method and a target rather than a status code.</summary>
    public bool IsRequest { get; init; }

    /// <summary>
    /// For a request these hold method, target and version; for a response they hold version,
    /// status code and reason phrase.
    /// </summary>
    public string First { get; init; } = string.Empty;
    public string Second { get; init; } = string.Empty;
    public string Third { get; init; } = string.Empty;

    public string Method => IsRequest ? First : string.Empty;
    public string Target => IsRequest ? Second : string.Empty;
    public string Version => IsRequest ? Third : First;
    /// <summary>
    /// Yields 0 for a request or for a status that is not a number.
    /// </summary>
    public int StatusCode => !IsRequest && int.TryParse(Second, out var status) ? status : 0;

    /// <summary>The first value of the named header, or null when there is no such header.</summary>
    public string? Header(string name) => Headers.GetValueOrDefault(name);

    /// <summary>The declared body length, or null when there is no valid Content-Length header.</summary>
    public long? ContentLength => Headers.TryGetValue("Content-Length", out var value)
        && long.TryParse(value, out var length) && length >= 0 ? length : null;

    /// <summary>Whether the body is chunk encoded rather than delimited by a length or the close of the connection.</summary>
    public bool IsChunked => Headers.TryGetValue("Transfer-Encoding", out var value)
        && value.Contains("chunked", StringComparison.OrdinalIgnoreCase);
}
