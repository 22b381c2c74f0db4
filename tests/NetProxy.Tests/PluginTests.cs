/*
 * Loads the real plugin assemblies into the service, attaches each to an HTTP proxy in front of
 * test backends, and checks its effect through actual requests. Root is found by walking up from
 * the test output folder, PluginPath builds each plugin's build output path from it, AddPlugin
 * registers the plugin and returns its listed entry, and HttpProxy applies a proxy that uses it.
 * Effects that appear later, in files, metrics or webhook posts, are polled with Until within the
 * shared timeout.
 */
using NetProxy.ClientApi;
using NetProxy.Library;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Tests;

/// <summary>
/// Each plugin loaded by the service from its own build output, given to a real HTTP proxy through the management
/// interface, and seen at work on requests.
/// </summary>
[Collection("Service")]
public class PluginTests(ServiceFixture service)
{
    /// <summary>
    /// Computed once when the class is first used, so the search up the folders runs a single time.
    /// </summary>
    private static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first one holding the solution file.
        while (!File.Exists(Path.Combine(folder.FullName, "NetProxy.sln")))
        {
            folder = folder.Parent!;
        }
        return folder.FullName;
    }

    /// <summary>The plugin's assembly, built in the same configuration as the tests.</summary>
    internal static string PluginPath(string folder, string name)
    {
        // The test output folder sits in one named after the build configuration, so for
        // bin/Debug/net10.0 this is Debug, and the plugin is taken from that same configuration
        // under its own project folder.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(Root, folder, "bin", configuration, "net10.0", $"NetProxy.Plugins.{name}.dll");
    }

    internal static NpPluginGridItem AddPlugin(NpServiceClient client, string folder, string name, Dictionary<string, string> settings)
    {
        // A fresh id in the name keeps repeated additions of the same plugin apart in the service.
        var reply = client.ApplyPlugin(new NpPluginConfiguration { Name = $"{name}-{Guid.NewGuid():N}", AssemblyPath = PluginPath(folder, name), Settings = settings });
        Assert.True(reply.Success, reply.Message);
        // A missing or failing assembly is stored with a load error, so an empty error is what
        // shows the plugin really loaded.
        Assert.True(string.IsNullOrEmpty(reply.LoadError), reply.LoadError);
        // The entry is found by assembly name and settings, which tells apart two copies of one
        // plugin added with different settings.
        return client.ListPlugins().Single(o => o.AssemblyPath.EndsWith($"{name}.dll") && o.Settings.SequenceEqual(settings));
    }

    internal static NpProxyConfiguration HttpProxy(NpServiceClient client, NpPluginGridItem plugin, params int[] endpoints)
    {
        // A fail-over HTTP proxy to the given ports, applied with this plugin as its only one.
        var configuration = ProxyTests.Proxy(TrafficType.Http, ConnectionPattern.FailOver, endpoints);
        configuration.PluginIds = [plugin.Id];
        return ProxyTests.Apply(client, configuration);
    }

    internal static string Until(Func<string?> read, Func<string, bool> done)
    {
        // Polls every 100 ms until done accepts a non-null value or the shared timeout passes,
        // then returns the last value, or empty if it was null, leaving any failure to the
        // caller's assertion.
        var until = DateTime.UtcNow + Net.Timeout;
        string? value;
        while (((value = read()) is null || !done(value)) && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }
        return value ?? string.Empty;
    }

    [Fact]
    public async Task AccessLogWritesACombinedLine()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var plugin = AddPlugin(client, "NetProxy.Plugins.AccessLog", "AccessLog", new() { ["Directory"] = directory });
        var proxy = HttpProxy(client, plugin, backend.Port);

        // The request carries a query string, user agent and referrer so each field of the log
        // line has a value to show.
        await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/page?x=1", "User-Agent: tester\r\nReferer: http://from/\r\n"));

        // The test waits until the first file in the folder holds a complete line.
        var line = Until(() => Directory.GetFiles(directory).Select(File.ReadAllText).FirstOrDefault(), o => o.Contains('\n'));
        // The expected line: loopback client, two dashes, a bracketed time, the quoted request
        // line, status 200, a byte count, then the quoted referrer and user agent.
        Assert.Matches("""^127\.0\.0\.1 - - \[[^\]]+\] "GET /page\?x=1 HTTP/1\.1" 200 \d+ "http://from/" "tester"\r?\n$""", line);
    }

    [Fact]
    public async Task CacheAnswersTheSecondRequestItself()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var plugin = AddPlugin(client, "NetProxy.Plugins.Cache", "Cache", new() { ["Hosts"] = "*.site" });
        var proxy = HttpProxy(client, plugin, backend.Port);

        // The first request reaches the backend and fills the cache.
        var first = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/cached"));
        // The second request's head comes in two reads, its first byte alone.
        using var split = new TcpClient();
        await split.ConnectAsync(IPAddress.Loopback, proxy.ListenPort);
        await split.GetStream().WriteAsync("G"u8.ToArray());
        // The pause makes the lone "G" arrive on its own before the rest, and [1..] drops that
        // letter from the request sent next.
        await Task.Delay(200);
        var second = await Net.ExchangeAsync(split.GetStream(), Net.Get("site", "/cached")[1..]);

        Assert.DoesNotContain("X-Cache: HIT", first);
        Assert.Contains("X-Cache: HIT", second);
        // The bodies, from the blank line on, must match, and the backend must have seen only one
        // request, so the second answer came from the cache.
        Assert.Equal(first[first.IndexOf("\r\n\r\n")..], second[second.IndexOf("\r\n\r\n")..]);
        Assert.Single(backend.Requests);
    }

    [Fact]
    public async Task SecurityHeadersAreAddedAndServerRemoved()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var plugin = AddPlugin(client, "NetProxy.Plugins.SecurityHeaders", "SecurityHeaders", new());
        var proxy = HttpProxy(client, plugin, backend.Port);

        var response = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"));
        var head = response[..response.IndexOf("\r\n\r\n")];
        Assert.Contains("X-Content-Type-Options: nosniff", head);
        Assert.Contains("Referrer-Policy: strict-origin-when-cross-origin", head);
        // The backend sends a Server header, so its absence shows the plugin removed it.
        Assert.DoesNotContain("Server:", head);
    }

    [Fact]
    public async Task MaintenanceAnswersWhenForcedAndWhenEveryEndpointIsDown()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        // With Force the plugin answers the request itself with 503, so the backend never sees it.
        var forced = HttpProxy(client, AddPlugin(client, "NetProxy.Plugins.Maintenance", "Maintenance", new() { ["Force"] = "true" }), backend.Port);

        var response = await Net.ExchangeAsync(forced.ListenPort, Net.Get("site"));
        Assert.StartsWith("HTTP/1.1 503 Service Unavailable", response);
        Assert.Contains("Retry-After: 120", response);
        Assert.Empty(backend.Requests);

        // The second copy has no Force; its only endpoint is an unused port, so with every
        // endpoint down the plugin answers with its configured title.
        var down = HttpProxy(client, AddPlugin(client, "NetProxy.Plugins.Maintenance", "Maintenance", new() { ["Title"] = "Back soon" }), ManagementTests.FreePort());
        response = await Net.ExchangeAsync(down.ListenPort, Net.Get("site"));
        Assert.StartsWith("HTTP/1.1 503", response);
        Assert.Contains("Back soon", response);
    }

    [Fact]
    public async Task MetricsCountTheTraffic()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var port = ManagementTests.FreePort();
        // The metrics listener gets its own free port, separate from the proxy.
        var plugin = AddPlugin(client, "NetProxy.Plugins.Metrics", "Metrics", new() { ["Listen"] = $"127.0.0.1:{port}" });
        var proxy = HttpProxy(client, plugin, backend.Port);

        await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"));

        // Until calls the exchange synchronously through Result and repeats it until the request
        // counter appears.
        var metrics = Until(() => Net.ExchangeAsync(port, Net.Get("127.0.0.1", "/metrics")).Result, o => o.Contains("netproxy_http_requests_total"));
        Assert.StartsWith("HTTP/1.1 200 OK", metrics);
        Assert.Contains($"netproxy_proxy_up{{proxy=\"{proxy.Name}\"", metrics);
        // Doubled braces are literal in the interpolated string: the pattern needs a
        // request-counter line labelled with this proxy and the 2xx class whose value is 1.
        Assert.Matches($"netproxy_http_requests_total\\{{[^}}]*proxy=\"{proxy.Name}\"[^}}]*code=\"2xx\"[^}}]*\\}} 1", metrics);
        // Any other path on the metrics listener answers 404.
        Assert.StartsWith("HTTP/1.1 404", await Net.ExchangeAsync(port, Net.Get("127.0.0.1", "/other")));
    }

    private static string DataDirectory(NpPluginGridItem plugin)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TestSetup.ConfigurationName, "Plugins", plugin.Id.ToString("N"));

    [Fact]
    public async Task AntiHammerBansAProberAndRefusesItsNextConnection()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        // Private addresses are not exempt and bans are enforced rather than only logged, so the
        // loopback client of the test can be banned.
        var plugin = AddPlugin(client, "NetProxy.Plugins.AntiHammer", "AntiHammer", new() { ["LogOnly"] = "false", ["AllowPrivate"] = "false" });
        var proxy = HttpProxy(client, plugin, backend.Port);

        // The first two probe paths still reach the backend; the third triggers the ban, answered
        // with 403 and a positive Retry-After.
        Assert.StartsWith("HTTP/1.1 200", await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/.env")));
        Assert.StartsWith("HTTP/1.1 200", await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/.git/config")));
        var banned = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/wp-login.php"));
        Assert.StartsWith("HTTP/1.1 403 Forbidden", banned);
        Assert.Matches("Retry-After: [1-9][0-9]*", banned);

        // While banned, the next connection is closed without an answer, and the backend saw only
        // the two earlier requests.
        Assert.True(await Net.IsClosedAsync(proxy.ListenPort));
        Assert.Equal(2, backend.Requests.Count);

        Assert.Null(client.PluginAction(plugin.Name, NpPluginAction.Delete));
        // After the plugin is deleted its ban list is still in its data folder, holding the
        // loopback client.
        Assert.Contains("\"127.0.0.1\"", File.ReadAllText(Path.Combine(DataDirectory(plugin), "bans.json")));
    }

    [Fact]
    public async Task GeoFilterDeniesByTheCountryACdnNamesAndByItsDatabase()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        // Trusting loopback as a proxy lets the plugin take the client address and country from
        // the CDN headers of the test request.
        var byHeader = HttpProxy(client, AddPlugin(client, "NetProxy.Plugins.GeoFilter", "GeoFilter", new() { ["TrustedProxies"] = "127.0.0.1", ["DenyCountries"] = "FR" }), backend.Port);

        var denied = await Net.ExchangeAsync(byHeader.ListenPort, Net.Get("site", extra: "CF-Connecting-IP: 203.0.113.5\r\nCF-IPCountry: FR\r\n"));
        Assert.StartsWith("HTTP/1.1 403", denied);
        Assert.Contains("Access from your location is not available.", denied);
        // The same client naming an allowed country passes.
        Assert.StartsWith("HTTP/1.1 200", await Net.ExchangeAsync(byHeader.ListenPort, Net.Get("site", extra: "CF-Connecting-IP: 203.0.113.5\r\nCF-IPCountry: DE\r\n")));

        var database = Path.Combine(Directory.CreateTempSubdirectory().FullName, "country.mmdb");
        // The database places the whole loopback range in the denied country, and with private
        // addresses not exempt the connection is closed without an answer.
        File.WriteAllBytes(database, Mmdb.LoopbackIn("DE"));
        var byDatabase = HttpProxy(client, AddPlugin(client, "NetProxy.Plugins.GeoFilter", "GeoFilter",
            new() { ["CountryDatabase"] = database, ["AllowPrivate"] = "false", ["DenyCountries"] = "DE" }), backend.Port);
        Assert.True(await Net.IsClosedAsync(byDatabase.ListenPort));
    }

    [Fact]
    public async Task TrafficSplitSendsTheShareToItsEndpoints()
    {
        using var client = service.Connect();
        using var a = new Backend("A", http: true);
        using var b = new Backend("B", http: true);

        // Round robin over both backends would alternate across the four requests, so all four
        // reaching one backend shows the split: 100 percent in only mode sends every request to B,
        // 0 percent sends none there.
        foreach (var (percent, expected) in new[] { (100, "B"), (0, "A") })
        {
            var plugin = AddPlugin(client, "NetProxy.Plugins.TrafficSplit", "TrafficSplit",
                new() { ["Rule1"] = $"endpoints=127.0.0.1:{b.Port}; percent={percent}; mode=only" });
            var configuration = ProxyTests.Proxy(TrafficType.Http, ConnectionPattern.RoundRobin, a.Port, b.Port);
            configuration.PluginIds = [plugin.Id];
            var proxy = ProxyTests.Apply(client, configuration);
            for (int i = 0; i < 4; i++)
            {
                Assert.Contains($"X-Backend: {expected}", await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site")));
            }
        }
    }

    [Fact]
    public async Task AlertsTellAWebhookThatAnEndpointIsDown()
    {
        using var client = service.Connect();
        using var hook = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        hook.Start();
        var posts = new List<string>();
        // A minimal webhook receiver: for each connection it reads the first chunk, keeps reading
        // until the head and its Content-Length body are in, records the post and answers 200.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var connection = await hook.AcceptTcpClientAsync();
                // Writing an empty string and asking for one byte just waits for the first chunk
                // from the plugin.
                var text = await Net.ExchangeAsync(connection.GetStream(), "", 1);
                var stream = connection.GetStream();
                var buffer = new byte[65536];
                // A post without Content-Length is taken to have no body.
                while (!text.Contains("\r\n\r\n") || text.Length - text.IndexOf("\r\n\r\n") - 4 < int.Parse(System.Text.RegularExpressions.Regex.Match(text, "Content-Length: (\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value is { Length: > 0 } n ? n : "0"))
                {
                    text += System.Text.Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer));
                }
                // Locked because the polling below reads the same list from the test thread.
                lock (posts) { posts.Add(text); }
                await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });

        var plugin = AddPlugin(client, "NetProxy.Plugins.Alerts", "Alerts", new()
        {
            ["NotifyOnStart"] = "true",
            ["Webhook.Url"] = $"http://127.0.0.1:{((System.Net.IPEndPoint)hook.LocalEndpoint).Port}/hook",
            ["FailuresBeforeDown"] = "2",
        });
        Assert.Contains("NetProxy started", Until(() => { lock (posts) { return string.Join("\n", posts); } }, o => o.Contains("NetProxy started")));

        // The proxy's only endpoint is an unused port, so each of the two requests fails to reach
        // it; asking for one byte ends each exchange at the first answer or the close.
        var proxy = HttpProxy(client, plugin, ManagementTests.FreePort());
        for (int i = 0; i < 2; i++)
        {
            await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"), 1);
        }
        Assert.Contains("Endpoint down", Until(() => { lock (posts) { return string.Join("\n", posts); } }, o => o.Contains("Endpoint down")));
    }
}

/// <summary>
/// Writes the smallest MaxMind DB (format 2.0, IPv4, 24-bit records) that places 127.0.0.0/8 in one country.
/// </summary>
internal static class Mmdb
{
    public static byte[] LoopbackIn(string country)
    {
        // The tree has eight nodes, one per bit of the loopback prefix, each holding two 24-bit
        // records of three big-endian bytes, left then right.
        const int nodes = 8;
        var output = new List<byte>();
        for (int node = 0; node < nodes; node++)
        {
            // The path follows the bits of 127 (0111 1111); the other branch of each node holds no data.
            int onPath = node == nodes - 1 ? nodes + 16 : node + 1;
            bool one = node > 0;
            int left = one ? nodes : onPath, right = one ? onPath : nodes;
            output.AddRange([(byte)(left >> 16), (byte)(left >> 8), (byte)left, (byte)(right >> 16), (byte)(right >> 8), (byte)right]);
        }
        // These 16 zero bytes separate the search tree from the data section, which is why the
        // on-path pointer adds 16.
        output.AddRange(new byte[16]);
        output.AddRange(Map(("country", Map(("iso_code", Text(country))))));
        // The metadata map must follow this marker, and its node count and record size must agree
        // with the tree above.
        output.AddRange([0xAB, 0xCD, 0xEF, .. "MaxMind.com"u8.ToArray()]);
        output.AddRange(Map(
            ("node_count", Unsigned(6, nodes)), ("record_size", Unsigned(5, 24)), ("ip_version", Unsigned(5, 4)),
            ("database_type", Text("Test-Country")), ("languages", [0x00, 0x04]), ("description", Map()),
            ("binary_format_major_version", Unsigned(5, 2)), ("binary_format_minor_version", Unsigned(5, 0)),
            ("build_epoch", [0x08, 0x02, .. BitConverter.GetBytes((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()).Reverse()])));
        return [.. output];
    }

    /// <summary>
    /// The control byte holds the type in its top three bits and the length in the low five, which
    /// the short strings written here fit.
    /// </summary>
    private static byte[] Text(string text) => [(byte)(2 << 5 | text.Length), .. System.Text.Encoding.UTF8.GetBytes(text)];

    private static byte[] Unsigned(int type, uint value)
    {
        // Leading zero bytes are dropped: 24 becomes the single byte 0x18, and 0 becomes no bytes
        // at all, a zero-length value.
        var bytes = BitConverter.GetBytes(value).Reverse().SkipWhile(o => o == 0).ToArray();
        return [(byte)(type << 5 | bytes.Length), .. bytes];
    }

    private static byte[] Map(params (string Key, byte[] Value)[] pairs)
        => [(byte)(7 << 5 | pairs.Length), .. pairs.SelectMany(o => Text(o.Key).Concat(o.Value))];
}

public class AddressRangeTests
{
    [Fact]
    public void RangesMatchByPrefixAndKeysGroupAnIpv6Network()
    {
        // A /17 prefix fixes the top bit of the third byte, so a third byte of 127 lies inside the
        // range and 128 outside.
        Assert.True(NetProxy.Plugins.Common.AddressRange.TryParse("10.1.0.0/17", out var range));
        Assert.True(range.Contains(System.Net.IPAddress.Parse("10.1.127.255")));
        Assert.False(range.Contains(System.Net.IPAddress.Parse("10.1.128.0")));
        // An IPv4-mapped IPv6 address matches the IPv4 range, a native IPv6 address does not, and
        // a default range matches nothing.
        Assert.True(range.Contains(System.Net.IPAddress.Parse("::ffff:10.1.0.1")));
        Assert.False(range.Contains(System.Net.IPAddress.Parse("::1")));
        Assert.False(default(NetProxy.Plugins.Common.AddressRange).Contains(System.Net.IPAddress.Loopback));

        // A prefix longer than 32 bits, or a host name, fails to parse.
        Assert.False(NetProxy.Plugins.Common.AddressRange.TryParse("10.0.0.0/33", out _));
        Assert.False(NetProxy.Plugins.Common.AddressRange.TryParse("host.example", out _));
        // Brackets are stripped and a mapped address comes back as plain IPv4.
        Assert.True(NetProxy.Plugins.Common.AddressRange.TryParseAddress("[::ffff:1.2.3.4]", out var mapped));
        Assert.Equal("1.2.3.4", mapped.ToString());

        Assert.Contains(NetProxy.Plugins.Common.AddressRange.Private, o => o.Contains(System.Net.IPAddress.Loopback));
        Assert.Contains(NetProxy.Plugins.Common.AddressRange.Cloudflare, o => o.Contains(System.Net.IPAddress.Parse("104.16.1.1")));

        // Two IPv6 addresses that agree in their first four groups get the same key, and a mapped
        // IPv4 address keys as plain IPv4 text.
        var key = NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("2001:db8:1:2:aaaa::1"));
        Assert.Equal(key, NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("2001:db8:1:2:bbbb::9")));
        Assert.DoesNotContain('|', key);
        Assert.Equal("1.2.3.4", NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("::ffff:1.2.3.4")));
    }
}
