using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NetProxy.PluginApi;
using NetProxy.Plugins.Common;

namespace NetProxy.Plugins.TrafficSplit;

/// <summary>
/// <para>Splits clients across endpoints: a percentage of clients are sent to the chosen endpoints
/// first (a canary release, a blue/green test) and everyone else to the other endpoints first.
/// Unless the rule's mode is only, the rest stay in line as the fall-back.</para>
/// <para>The choice is made from a hash of the rule's name and the client's address, so a client
/// keeps to the same endpoints while the rule and its name stay the same; with sticky=connection
/// each connection chooses afresh.</para>
/// </summary>
[NpPlugin("Traffic Split", Version = "1.0", Author = "WelmeTia",
    Description = "Sends a percentage of clients to chosen endpoints first (canary releases, blue/green), " +
                  "with the other endpoints as fall-backs.")]
public sealed class TrafficSplitPlugin : NpPlugin
{
    /// <summary>A rule as configured, with its endpoints.</summary>
    internal sealed class SplitRule
    {
        /// <summary>The proxy it is for, or none for every proxy.</summary>
        public string? Proxy { get; init; }

        /// <summary>The endpoints to prefer, as address and port.</summary>
        public List<(string Address, int Port)> Endpoints { get; init; } = new();

        /// <summary>The endpoints as configured.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>The percentage of clients to prefer these endpoints.</summary>
        public double Percent { get; init; }

        /// <summary>When set the same clients always go to the same endpoints.</summary>
        public bool StickyToClient { get; init; } = true;

        /// <summary>Whether the split admits the endpoints only.</summary>
        public bool Only { get; init; }

        /// <summary>One for each rule, so two rules do not use the same hashed values.</summary>
        public string Salt { get; init; } = string.Empty;

        /// <summary>Whether an endpoint matches this rule.</summary>
        public bool Matches(NpEndpointInfo endpoint) =>
            Endpoints.Any(o => o.Port.Equals(endpoint.Port)
                               && string.Equals(o.Address,
                                   endpoint.Address.Trim('[', ']'), StringComparison.OrdinalIgnoreCase));
    }

    private readonly ConcurrentDictionary<string, long> _counts = new();
    private List<SplitRule> _rules = new();

    /// <inheritdoc />
    public override TimeSpan? TickInterval => TimeSpan.FromMinutes(1);

    /// <inheritdoc />
    public override ValueTask OnServiceStartingAsync(CancellationToken cancellationToken)
    {
        var settings = new SettingsReader(Host.Settings);

        // A fresh list on every start, so rules from a previous start are not carried over; a rule
        // that fails to parse is dropped and reported as a warning.
        _rules = new List<SplitRule>();
        foreach (var (name, text) in settings.Numbered("Rule"))
        {
            var rule = Parse(name, text, out var error);
            if (rule is null)
                settings.Problems.Add($"{name} is left out. {error}");
            else
                _rules.Add(rule);
        }

        foreach (var problem in settings.Problems)
            Host.Log(NpPluginLogLevel.Warning, problem);

        foreach (var rule in _rules)
            Host.Log(NpPluginLogLevel.Information,
                $"{rule.Percent:0.##}% of clients{(rule.Proxy is null ? string.Empty : $" of '{rule.Proxy}'")} go {(rule.Only ? "only " : "first ")}to {string.Join(", ", rule.Endpoints.Select(o => $"{o.Address}:{o.Port}"))}.");
        if (_rules.Count == 0)
            Host.Log(NpPluginLogLevel.Warning, "There are no rules (Rule1=endpoints=10.0.0.6:8080; percent=10), so nothing is split.");

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask OnTickAsync(CancellationToken cancellationToken)
    {
        if (!_counts.IsEmpty)
        {
            var summary = _counts.OrderBy(o => o.Key).Select(o => $"{o.Key}: {o.Value}").ToList();
            // Cleared after the summary is taken, so each tick reports just the counts since the
            // tick before; an increment that lands between the two may be lost.
            _counts.Clear();
            Host.Log(NpPluginLogLevel.Information, "In the last minute: " + string.Join("; ", summary) + ".");
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override ValueTask OnEndpointsOrderingAsync(NpEndpointOrderEventArgs order, CancellationToken cancellationToken)
    {
        // An exception in a rule is logged and leaves the order as far as it got, rather than
        // failing the connection.
        try
        {
            var connection = order.Connection;
            // Rules are applied in configured order, each acting on the order left by the rules
            // before it, and a proxy with several matching rules gets several calls to Prefer or
            // Only.
            for (var index = 0; index < _rules.Count; index++)
            {
                var rule = _rules[index];
                if (rule.Proxy is not null && !rule.Proxy.Equals(connection.Proxy.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The endpoints named by the rule; when none or all of the pool are named there is
                // nothing to split.
                var listed = order.Endpoints.Where(rule.Matches).Select(o => o.Id).ToList();
                // With no endpoint named, preferring them would empty the choice; with every
                // endpoint named, both sides would be the same pool. Either way the rule is
                // skipped and not counted.
                if (listed.Count is 0 || listed.Count == order.Endpoints.Count)
                    continue;

                var chosen = IsChosen(rule, connection);
                // Counted only for connections the rule actually split, under a key numbered from
                // one as the rules are listed.
                _counts.AddOrUpdate($"rule {index + 1} {(chosen ? "listed" : "others")}", 1, (_, n) => n + 1);
                if (chosen)
                {
                    if (rule.Only)
                        order.Only(listed);
                    else
                        order.Prefer(listed);
                    continue;
                }

                // Clients not chosen go to the other endpoints: only to those when the rule's mode is only.
                var others = order.Endpoints.Where(o => !listed.Contains(o.Id)).Select(o => o.Id).ToList();
                if (rule.Only)
                    order.Only(others);
                else
                    order.Prefer(others);
            }
        }
        catch (Exception exception)
        {
            Host.Log(NpPluginLogLevel.Warning, "The endpoints could not be split: " + exception.GetBaseException().Message);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>Whether the connection is one of those the split chose.</summary>
    internal static bool IsChosen(SplitRule rule, INpConnection connection)
    {
        // Zero and 100 are settled without hashing, so percent=0 never chooses and percent=100
        // always does.
        if (rule.Percent <= 0)
            return false;
        if (rule.Percent >= 100)
            return true;

        // With a sticky client, the same client and rule always choose the same way.
        var source = rule.StickyToClient
            ? rule.Salt + "|" + (AddressRange.TryParseAddress(connection.ClientAddress, out var address)
                ? AddressRange.KeyOf(address)
                : connection.ClientAddress)
            : rule.Salt + "|" + Guid.NewGuid();
        // Takes the first four bytes of the SHA-256 hash, modulo 10000, and compares with the
        // percentage times 100, so the split works in steps of 0.01%. With percent=12.5, values 0
        // to 1249 are chosen, which is 1250 of 10000 buckets.
        return BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(source)), 0) % 10000 < rule.Percent * 100;
    }

    /// <summary>Reads a rule: proxy, the endpoints as address:port separated by commas, the
    /// percentage, whether the clients stay on the same endpoints, and the mode.</summary>
    internal static SplitRule? Parse(string name, string text, out string? error)
    {
        error = null;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            // Zero means the part starts with '=', which has no name.
            if (separator <= 0)
            {
                error = $"'{part}' is not name=value.";
                return null;
            }
            // Splits at the first '=', so a value may itself hold '='; a repeated name keeps the
            // last value.
            values[part[..separator].Trim()] = part[(separator + 1)..].Trim();
        }

        // Any key left after removing the known names makes the rule fail, naming the first such
        // key.
        foreach (var key in values.Keys.Except(new[] { "proxy", "endpoints", "percent", "sticky", "mode" }, StringComparer.OrdinalIgnoreCase))
        {
            error = $"'{key}' is not part of a rule: use proxy, endpoints, percent, sticky and mode.";
            return null;
        }

        if (!values.TryGetValue("endpoints", out var list) || string.IsNullOrWhiteSpace(list))
        {
            error = "A rule needs endpoints=address:port.";
            return null;
        }
        var endpoints = new List<(string Address, int Port)>();
        foreach (var item in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last ':' divides address from port, so an IPv6 address in brackets like [::1]:80
            // keeps its colons; the brackets are then trimmed, as Matches trims them on the
            // endpoint.
            var index = item.LastIndexOf(':');
            if (index <= 0 || !int.TryParse(item[(index + 1)..], out var port) || port is < 1 or > 65535)
            {
                error = $"'{item}' is not an endpoint: use address:port.";
                return null;
            }
            endpoints.Add((item[..index].Trim('[', ']'), port));
        }

        // A trailing '%' is allowed, and the invariant culture means the decimal point is always
        // '.'. NaN fails the range test and is refused.
        if (!(values.GetValueOrDefault("percent") is { } percentText
              && double.TryParse(percentText.TrimEnd('%'), NumberStyles.Float,
                  CultureInfo.InvariantCulture, out var percent)
              && percent is not (< 0 or > 100)))
        {
            error = "A rule needs percent=0 to 100.";
            return null;
        }

        var sticky = values.GetValueOrDefault("sticky", "client");
        if (!sticky.Equals("client", StringComparison.OrdinalIgnoreCase)
            && !sticky.Equals("connection", StringComparison.OrdinalIgnoreCase))
        {
            error = "sticky is client or connection.";
            return null;
        }

        var mode = values.GetValueOrDefault("mode", "prefer");
        if (!mode.Equals("prefer", StringComparison.OrdinalIgnoreCase)
            && !mode.Equals("only", StringComparison.OrdinalIgnoreCase))
        {
            error = "mode is prefer or only.";
            return null;
        }

        return new SplitRule
        {
            Text = text,
            Proxy = values.GetValueOrDefault("proxy"),
            Endpoints = endpoints,
            Percent = percent,
            StickyToClient = sticky.Equals("client", StringComparison.OrdinalIgnoreCase),
            Only = mode.Equals("only", StringComparison.OrdinalIgnoreCase),
            Salt = name.ToLowerInvariant(),
        };
    }
}
