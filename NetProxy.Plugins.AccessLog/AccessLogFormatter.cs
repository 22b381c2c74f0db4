using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.AccessLog;

/// <summary>
/// Writes an exchange as a line. The common and combined formats keep the well-known ones analysis
/// programs expect, and json is the same exchange as one object per line.
/// </summary>
internal static class AccessLogFormatter
{
    public static string Format(HttpExchange e, AccessLogFormat format)
    {
        // Anything other than Json is a text line; only Combined adds the referrer and user agent,
        // so Common is the fallback.
        return format == AccessLogFormat.Json ? Json(e) : Text(e, format == AccessLogFormat.Combined);
    }

    private static string Text(HttpExchange e, bool combined)
    {
        StringBuilder line = new StringBuilder();
        // The time is always written in UTC with a fixed +0000 offset, and the invariant culture
        // keeps the month names in English.
        line.Append(Token(e.Client)).Append(" - - [")
            .Append(e.StartedUtc.ToString("dd/MMM/yyyy:HH:mm:ss", CultureInfo.InvariantCulture)).Append(" +0000] \"")
            .Append(Quoted(e.Method + " " + e.Path + e.Query + " HTTP/" + e.HttpVersion)).Append("\" ")
            .Append(e.Status > 0 ? e.Status.ToString(CultureInfo.InvariantCulture) : "-").Append(' ')
            .Append(e.ResponseBytes?.ToString(CultureInfo.InvariantCulture) ?? "-");
        if (combined)
        {
            // A missing referrer or user agent is written as a quoted dash, so the combined line
            // always has the same number of fields.
            line.Append(" \"").Append(Quoted(e.Referrer ?? "-"))
                .Append("\" \"").Append(Quoted(e.UserAgent ?? "-")).Append('"');
        }
        return line.ToString();
    }

    private static string Json(HttpExchange e)
    {
        // Status 0 means no response was seen, so status and duration are left out rather than
        // written as zero.
        var item = new
        {
            time = e.StartedUtc.ToString("O", CultureInfo.InvariantCulture),
            client = e.Client,
            host = e.Host,
            method = e.Method,
            path = e.Path,
            query = e.Query.Length > 0 ? e.Query : null,
            version = e.HttpVersion,
            status = e.Status > 0 ? (int?)e.Status : null,
            responseBytes = e.ResponseBytes,
            requestBytes = e.RequestBytes,
            durationMs = e.Status > 0 ? (int?)e.DurationMs : null,
            contentType = e.ContentType,
            userAgent = e.UserAgent,
            referer = e.Referrer,
            proxy = e.Proxy,
            tls = e.IsTls,
        };
        // Null members are dropped, so an empty query or a missing header never appears as a null
        // key.
        return JsonSerializer.Serialize(item, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        });
    }

    /// <summary>A value that is empty or has spaces in it is written as a dash.</summary>
    private static string Token(string value)
    {
        // Space and every control character count, so a client value can never split the
        // space-separated fields.
        return value.Length == 0 || value.Any(c => c <= ' ') ? "-" : value;
    }

    /// <summary>Quotes, back slashes and control characters are escaped, so one request never spans two lines.</summary>
    internal static string Quoted(string value)
    {
        StringBuilder result = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (c == '"' || c == '\\')
            {
                result.Append('\\').Append(c);
            }
            else if (c < ' ' || c == 127)
            {
                // A control character becomes two hex digits, e.g. a line feed (10) is written as
                // \x0a.
                result.Append("\\x").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
            }
            else
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }
}
