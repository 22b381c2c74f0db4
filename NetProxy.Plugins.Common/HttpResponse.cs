/*
 * Serializes a complete HTTP/1.1 response that the proxy sends itself. The status line, framing
 * headers, caller headers and a Connection header are followed by the body, all in one array. Text
 * wraps a UTF-8 string body, and Reason supplies the status phrase.
 */
using System.Net;
using System.Text;

namespace NetProxy.Plugins.Common;

/// <summary>Serialization for a terminated response.</summary>
internal static class HttpResponse
{
    public static byte[] Build(int status, string contentType, byte[] body, bool close,
        IEnumerable<(string Name, string Value)>? headers = null)
    {
        var head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        // Only 204 or 304 with an empty body skip Content-Type and Content-Length. Any other
        // response gets Content-Length even when it is 0, so the client can frame it without the
        // connection closing.
        if (body.Length > 0 || status is not (204 or 304))
        {
            head.Append("Content-Type: ").Append(contentType).Append("\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        }
        // CR and LF in values become spaces, so a value cannot end its line early; names are
        // written as given.
        foreach (var (name, value) in headers ?? [])
            head.Append(name).Append(": ").Append(value.Replace('\r', ' ').Replace('\n', ' ')).Append("\r\n");
        head.Append("Connection: ").Append(close ? "close" : "keep-alive").Append("\r\n\r\n");
        // The head is ASCII-encoded, so any non-ASCII character in it is written as '?'.
        var headBytes = Encoding.ASCII.GetBytes(head.ToString());
        var result = new byte[headBytes.Length + body.Length];
        headBytes.CopyTo(result, 0);
        body.CopyTo(result, headBytes.Length);
        return result;
    }

    public static byte[] Text(int status, string text, bool close,
        IEnumerable<(string Name, string Value)>? headers = null) =>
        Build(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text), close, headers);

    /// <summary>
    /// Codes not listed take the HttpStatusCode enum name, split where a lower-case letter meets an
    /// upper-case one, so 404 NotFound becomes "Not Found". Codes the enum lacks get "Unknown".
    /// </summary>
    public static string Reason(int status) => status switch
    {
        200 => "OK",
        301 => "Moved Permanently",
        302 => "Found",
        307 => "Temporary Redirect",
        308 => "Permanent Redirect",
        401 => "Unauthorized",
        403 => "Forbidden",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        _ => Enum.IsDefined(typeof(HttpStatusCode), status)
            ? string.Concat(((HttpStatusCode)status).ToString().Select((c, i) => i > 0 && char.IsUpper(c) && char.IsLower(((HttpStatusCode)status).ToString()[i - 1]) ? " " + c : c.ToString()))  // the enum name split into words
            : "Unknown"
    };
}
