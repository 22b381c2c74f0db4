/*
 * Converts request records into a DataTable shaped like traffic.WebRequestTableType, so a whole
 * batch can be sent as one table-valued parameter. Build declares the columns in the table type's
 * order, then adds one row per record. Text is cut to fixed lengths, blank required fields get
 * placeholders, and absent optional ones become DBNull. Path, user agent and referrer also get
 * SHA-256 hashes of the stored text, and each user agent is classified.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using NetProxy.Plugins.Common.TrafficTracker;
using NetProxy.Plugins.TrafficTracker.Ingestion.UserAgents;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Database;

/// <summary>
/// Turns request records into rows of the table type a batch is loaded through.
/// </summary>
internal static class WebRequestTable
{
    /// <summary>
    /// The name of the table type a batch is loaded through.
    /// </summary>
    public const string TypeName = "traffic.WebRequestTableType";

    /// <summary>
    /// Gets the table a batch is loaded through, with a row for each request in it.
    /// </summary>
    /// <param name="source">The proxy the requests arrived from.</param>
    /// <param name="requests">The requests to load.</param>
    /// <returns>The rows, with the user agent already classified.</returns>
    public static DataTable Build(string source, IEnumerable<WebRequestRecord> requests)
    {
        DataTable table = new();

        /// <summary>
        /// The order of the columns has to be the order they are in 'traffic.WebRequestTableType',
        /// as a table value parameter is matched up by position and not by name.
        /// </summary>
        table.Columns.Add(nameof(WebRequestRecord.EventId), typeof(Guid));
        // Marked as UTC to match AsUtc, which gives every value added here Kind Utc.
        table.Columns.Add(nameof(WebRequestRecord.ObservedUtc), typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
        // Filled from the batch's source argument, so every row of one table carries the same
        // value.
        table.Columns.Add(nameof(WebRequestBatch.Source), typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.Proxy), typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.ListenPort), typeof(int));
        table.Columns.Add(nameof(WebRequestRecord.IsTls), typeof(bool));
        table.Columns.Add(nameof(WebRequestRecord.Host), typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.Method), typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.Path), typeof(string));
        // Derived rather than read from the record: the hash of the path after its fallback and
        // cut, so equal stored paths hash alike.
        table.Columns.Add("PathHash", typeof(byte[]));
        table.Columns.Add(nameof(WebRequestRecord.Query), typeof(string));
        // Holds 10 for a version of exactly "1.0" and 11 for any other value, null included.
        table.Columns.Add(nameof(WebRequestRecord.HttpVersion), typeof(byte));
        table.Columns.Add(nameof(WebRequestRecord.ClientAddress), typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.UserAgent), typeof(string));
        table.Columns.Add("UserAgentHash", typeof(byte[]));
        table.Columns.Add(nameof(UserAgentInfo.Browser), typeof(string));
        table.Columns.Add(nameof(UserAgentInfo.OperatingSystem), typeof(string));
        table.Columns.Add(nameof(UserAgentInfo.DeviceType), typeof(string));
        table.Columns.Add(nameof(UserAgentInfo.IsBot), typeof(bool));
        table.Columns.Add(nameof(WebRequestRecord.Referrer), typeof(string));
        table.Columns.Add("ReferrerHash", typeof(byte[]));
        table.Columns.Add("ReferrerHost", typeof(string));
        table.Columns.Add(nameof(WebRequestRecord.ContentType), typeof(string));
        // A short, so a status code outside 0 to 32767, or none at all, becomes DBNull.
        table.Columns.Add(nameof(WebRequestRecord.StatusCode), typeof(short));
        table.Columns.Add(nameof(WebRequestRecord.RequestBytes), typeof(long));
        table.Columns.Add(nameof(WebRequestRecord.ResponseBytes), typeof(long));
        table.Columns.Add(nameof(WebRequestRecord.DurationMs), typeof(int));
        table.Columns.Add(nameof(WebRequestRecord.ConnectionId), typeof(Guid));

        // Worked out once because it is the same for every row: a null or blank source becomes
        // "(unknown)", and longer text keeps its first 128 characters.
        string sourceOrUnknown = Limit(Fallback(source, "(unknown)"), 128);

        // An empty sequence returns the table with its columns and no rows.
        foreach (WebRequestRecord record in requests)
        {
            string path = Limit(Fallback(record.Path, "/"), 2048);
            // A blank user agent becomes null, which skips its hash and classification; otherwise
            // it is cut to 1024 characters before both, so they match the stored text.
            string? userAgent = string.IsNullOrWhiteSpace(record.UserAgent) ? null : Limit(record.UserAgent, 1024);
            string? referrer = string.IsNullOrWhiteSpace(record.Referrer) ? null : Limit(record.Referrer, 2048);
            UserAgentInfo? classified = userAgent == null ? null : UserAgentClassifier.Classify(userAgent);

            // Values go in by position, so this list must follow the column order above. Host is
            // lower-cased and method upper-cased before cutting; a query or content type is absent
            // only when null or empty.
            table.Rows.Add(
                record.EventId,
                AsUtc(record.ObservedUtc),
                sourceOrUnknown,
                Limit(Fallback(record.Proxy, "(unknown)"), 128),
                record.ListenPort,
                record.IsTls,
                Limit(Fallback(record.Host, "(unknown)").ToLowerInvariant(), 253),
                Limit(Fallback(record.Method, "UNKNOWN").ToUpperInvariant(), 32),
                path,
                Hash(path),
                Value(record.Query is { Length: > 0 } ? Limit(record.Query, 2048) : null),
                (byte) (record.HttpVersion == "1.0" ? 10 : 11),
                Limit(Fallback(record.ClientAddress, "(unknown)"), 45),
                Value(userAgent),
                Value(userAgent == null ? null : Hash(userAgent)),
                Value(classified?.Browser),
                Value(classified?.OperatingSystem),
                Value(classified?.DeviceType),
                Value(classified?.IsBot),
                Value(referrer),
                Value(referrer == null ? null : Hash(referrer)),
                Value(referrer == null ? null : HostOf(referrer)),
                Value(record.ContentType is { Length: > 0 } ? Limit(record.ContentType, 127) : null),
                Value(record.StatusCode is >= 0 and <= short.MaxValue ? (short) record.StatusCode.Value : null),
                Value(record.RequestBytes),
                Value(record.ResponseBytes),
                Value(record.DurationMs),
                record.ConnectionId);
        }

        return table;
    }

    /// <summary>
    /// The SHA-256 of the UTF-8 bytes of a text.
    /// </summary>
    internal static byte[] Hash(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The value a null becomes.
    /// </summary>
    private static object Value(object? value) => value ?? DBNull.Value;

    /// <summary>
    /// Null, empty or whitespace-only input gives the fallback; other text comes back as is,
    /// untrimmed.
    /// </summary>
    private static string Fallback(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Keeps the first length characters: "abcdef" with 4 gives "abcd".
    /// </summary>
    private static string Limit(string value, int length) => value.Length > length ? value[..length] : value;

    /// <summary>
    /// Utc values pass through and Local ones are converted; Unspecified ones are relabeled as Utc
    /// without moving the clock, so 12:00 stays 12:00.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// Only an absolute URI with a host gives a value, lower-cased and cut to 253 characters; a
    /// bare path or unparsable text gives null, stored as DBNull.
    /// </summary>
    private static string? HostOf(string referrer) => Uri.TryCreate(referrer, UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.Host) ? Limit(uri.Host.ToLowerInvariant(), 253) : null;
}
