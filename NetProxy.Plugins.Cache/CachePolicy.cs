using System.Collections.Generic;
using System.Linq;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.Cache;

/// <summary>
/// Which responses are worth keeping and how long they may be kept, decided once for the whole plugin.
/// </summary>
internal sealed class CachePolicy
{
    /// <summary>
    /// Request header fields that make a request one whose answer is neither kept nor given from the cache.
    /// </summary>
    private static readonly string[] BypassHeaders = ["Authorization", "Range", "If-Range", "If-None-Match",
                                                      "If-Modified-Since", "If-Match", "If-Unmodified-Since",
                                                      "Upgrade"];

    /// <summary>Seconds a response is kept for when it does not say how long it may be kept for.</summary>
    public int DefaultTtlSeconds { get; init; } = 60;
    /// <summary>Most time any response is kept for, whatever it asks.</summary>
    public int MaxTtlSeconds { get; init; } = 86_400;
    /// <summary>Largest body that will be kept.</summary>
    public int MaxObjectBytes { get; init; } = 512 * 1024;
    /// <summary>Responses with these status codes may be kept; every other status is asked of the endpoint every time.</summary>
    public HashSet<int> Statuses { get; init; } = [200, 301, 308];
    /// <summary>Hosts that are kept. One starting with "*." covers that domain and everything under it. Empty keeps all.</summary>
    public IReadOnlyList<string> Hosts { get; init; } = Array.Empty<string>();
    /// <summary>Only paths starting with one of these are kept. Empty keeps all.</summary>
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    /// <summary>Paths starting with one of these are not kept, whatever the other settings say.</summary>
    public IReadOnlyList<string> ExcludePaths { get; init; } = Array.Empty<string>();
    /// <summary>Whether a request that sends a cookie may be answered from the cache too.</summary>
    public bool AllowCookies { get; init; }
    /// <summary>Whether a response that does not say how long it may be kept for is left out.</summary>
    public bool RequireOriginTtl { get; init; }
    /// <summary>Whether a request that says it does not want its answer from a cache is left alone.</summary>
    public bool HonorRequestCacheControl { get; init; }

    public static CachePolicy From(SettingsReader settings)
    {
        var statuses = new HashSet<int>();
        // Without the setting the defaults 200, 301 and 308 are used; an empty setting therefore
        // keeps no status at all.
        foreach (var text in settings.Has("Statuses") ? settings.List("Statuses") : ["200", "301", "308"])
        {
            // 206 is refused because a partial body cannot answer a request for the whole.
            if (int.TryParse(text, out var status) && status is >= 200 and <= 599 && status != 206)
                statuses.Add(status);
            else
                settings.Problems.Add($"'{text}' in the setting Statuses is not a status that can be kept, so it is left out.");
        }
        return new CachePolicy
        {
            DefaultTtlSeconds      = settings.Number("DefaultTtlSeconds", 60, 0, 31_536_000),
            MaxTtlSeconds          = settings.Number("MaxTtlSeconds", 86_400, 1, 31_536_000),
            MaxObjectBytes         = settings.Number("MaxObjectKB", 512, 1, 102_400) * 1024,
            Statuses               = statuses,
            Hosts                  = settings.List("Hosts").Select(o => o.ToLowerInvariant()).ToList(),
            Paths                  = settings.List("Paths"),
            ExcludePaths           = settings.List("ExcludePaths"),
            AllowCookies           = settings.Flag("AllowCookies", false),
            RequireOriginTtl       = settings.Flag("RequireOriginTtl", false),
            HonorRequestCacheControl = settings.Flag("HonorRequestCacheControl", false),
        };
    }

    /// <summary>The key a request's response would be kept under, or null if this request is not one to keep.</summary>
    public string? KeyFor(SeenRequest request, string scheme)
    {
        // Only a bodiless GET with a host is keyed; anything else is neither served nor kept.
        if (request.Method != "GET" || request.BodyPending || request.Host == null) return null;
        if (BypassHeaders.Any(o => request.Header(o) != null)) return null;
        if (!AllowCookies && request.Header("Cookie") != null) return null;
        if (HonorRequestCacheControl &&
            (Directives(request.Header("Cache-Control")).Any(o => o.Name is "no-cache" or "no-store" ||
                                                                  o.Name == "max-age" && o.Value == "0") ||
             request.Header("Pragma")?.Contains("no-cache", StringComparison.OrdinalIgnoreCase) == true))
        {
            return null;
        }

        var host = ExchangeTracker.NormalizeHost(request.Host) ?? string.Empty;
        var path = request.Path;
        if (Hosts.Count > 0 && !Hosts.Any(o => o.StartsWith("*.")
                                                   ? host.EndsWith(o[1..], StringComparison.Ordinal) || host == o[2..]
                                                   : host == o)) return null;
        if (Paths.Count > 0 && !Paths.Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase))) return null;
        if (ExcludePaths.Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase))) return null;

        // Accept-Encoding is part of the key so a compressed answer is never given to a client
        // that asked for another encoding; "GZIP " and "gzip" share one entry.
        return $"{scheme}://{request.Host.ToLowerInvariant()}{request.Path}{request.Query}|" +
               $"{request.Header("Accept-Encoding")?.Trim().ToLowerInvariant()}";
    }

    /// <summary>
    /// How long a response may be kept for, or null if it must not be kept at all.
    /// </summary>
    public TimeSpan? TtlFor(HttpResponseHead head, int bodyLength)
    {
        // The stated length must equal the body gathered, so a short or long body is never kept.
        if (!Statuses.Contains(head.Status) || head.ContentLength != bodyLength ||
            bodyLength > MaxObjectBytes ||
            head.Has("Set-Cookie") || head.Has("Transfer-Encoding") || head.Has("Content-Range")) return null;

        // Only a Vary on Accept-Encoding is allowed, which the key already covers.
        if (head.GetAll("Vary").SelectMany(o => o.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Any(o => !o.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase))) return null;
        if (head.Get("Pragma")?.Contains("no-cache", StringComparison.OrdinalIgnoreCase) == true) return null;

        int? maxAge = null, sMaxAge = null;
        foreach (var (name, value) in head.GetAll("Cache-Control").SelectMany(Directives))
        {
            switch (name)
            {
                case "no-store" or "no-cache" or "private":
                    return null;
                case "max-age":
                    maxAge = int.TryParse(value, out var age) ? age : null;
                    break;
                case "s-maxage":
                    sMaxAge = int.TryParse(value, out var sharedAge) ? sharedAge : null;
                    break;
            }
        }
        // s-maxage is for shared caches such as this one, so it wins over max-age; an unparsable
        // value counts as absent.
        var ttl = sMaxAge ?? maxAge;
        if (ttl == null)
        {
            if (RequireOriginTtl) return null;
            ttl = DefaultTtlSeconds;
        }
        // Capped at MaxTtlSeconds; max-age=0, or a default of 0, gives no TTL and the response is
        // not kept.
        ttl = Math.Min(ttl.Value, MaxTtlSeconds);
        return ttl > 0 ? TimeSpan.FromSeconds(ttl.Value) : null;
    }

    /// <summary>Splits a Cache-Control value into directive and value pairs.</summary>
    internal static IEnumerable<(string Name, string? Value)> Directives(string? header)
    {
        foreach (var directive in (header ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = directive.IndexOf('=');
            // Names are lowered for matching; values keep their case and lose surrounding quotes,
            // so max-age="60" reads as 60.
            yield return equals < 0
                ? (directive.ToLowerInvariant(), null)
                : (directive[..equals].Trim().ToLowerInvariant(), directive[(equals + 1)..].Trim().Trim('"'));
        }
    }
}
