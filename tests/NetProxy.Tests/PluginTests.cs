using NetProxy.ClientApi;
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;

namespace NetProxy.Tests;

/// <summary>
/// Each plugin loaded by the service from its own build output, given to a real HTTP proxy through the management
/// interface, and seen at work on requests.
/// </summary>
[Collection("Service")]
public class PluginTests(ServiceFixture service)
{
    private static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "NetProxy.sln")))
        {
            folder = folder.Parent!;
        }
        return folder.FullName;
    }

    /// <summary>The plugin's assembly, built in the same configuration as the tests.</summary>
    internal static string PluginPath(string folder, string name)
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(Root, folder, "bin", configuration, "net10.0", $"NetProxy.Plugins.{name}.dll");
    }

    internal static NpPluginGridItem AddPlugin(NpServiceClient client, string folder, string name, Dictionary<string, string> settings)
    {
        var reply = client.ApplyPlugin(new NpPluginConfiguration { Name = $"{name}-{Guid.NewGuid():N}", AssemblyPath = PluginPath(folder, name), Settings = settings });
        Assert.True(reply.Success, reply.Message);
        Assert.True(string.IsNullOrEmpty(reply.LoadError), reply.LoadError);
        return client.ListPlugins().Single(o => o.AssemblyPath.EndsWith($"{name}.dll") && o.Settings.SequenceEqual(settings));
    }

    internal static NpProxyConfiguration HttpProxy(NpServiceClient client, NpPluginGridItem plugin, params int[] endpoints)
    {
        var configuration = ProxyTests.Proxy(TrafficType.Http, ConnectionPattern.FailOver, endpoints);
        configuration.PluginIds = [plugin.Id];
        return ProxyTests.Apply(client, configuration);
    }

    internal static string Until(Func<string?> read, Func<string, bool> done)
    {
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
        var plugin = AddPlugin(client, "003_NetProxyPluginsAccessLog", "AccessLog", new() { ["Directory"] = directory });
        var proxy = HttpProxy(client, plugin, backend.Port);

        await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/page?x=1", "User-Agent: tester\r\nReferer: http://from/\r\n"));

        var line = Until(() => Directory.GetFiles(directory).Select(File.ReadAllText).FirstOrDefault(), o => o.Contains('\n'));
        Assert.Matches("""^127\.0\.0\.1 - - \[[^\]]+\] "GET /page\?x=1 HTTP/1\.1" 200 \d+ "http://from/" "tester"\r?\n$""", line);
    }

    [Fact]
    public async Task CacheAnswersTheSecondRequestItself()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var plugin = AddPlugin(client, "006_NetProxyPluginsCache", "Cache", new());
        var proxy = HttpProxy(client, plugin, backend.Port);

        var first = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/cached"));
        var second = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", "/cached"));

        Assert.DoesNotContain("X-Cache: HIT", first);
        Assert.Contains("X-Cache: HIT", second);
        Assert.Equal(first[first.IndexOf("\r\n\r\n")..], second[second.IndexOf("\r\n\r\n")..]);
        Assert.Single(backend.Requests);
    }

    [Fact]
    public async Task SecurityHeadersAreAddedAndServerRemoved()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var plugin = AddPlugin(client, "008_NetProxyPluginsSecurityHeaders", "SecurityHeaders", new());
        var proxy = HttpProxy(client, plugin, backend.Port);

        var response = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"));
        var head = response[..response.IndexOf("\r\n\r\n")];
        Assert.Contains("X-Content-Type-Options: nosniff", head);
        Assert.Contains("Referrer-Policy: strict-origin-when-cross-origin", head);
        Assert.DoesNotContain("Server:", head);
    }

    [Fact]
    public async Task MaintenanceAnswersWhenForcedAndWhenEveryEndpointIsDown()
    {
        using var client = service.Connect();
        using var backend = new Backend("A", http: true);
        var forced = HttpProxy(client, AddPlugin(client, "013_NetProxyPluginsMaintenance", "Maintenance", new() { ["Force"] = "true" }), backend.Port);

        var response = await Net.ExchangeAsync(forced.ListenPort, Net.Get("site"));
        Assert.StartsWith("HTTP/1.1 503 Service Unavailable", response);
        Assert.Contains("Retry-After: 120", response);
        Assert.Empty(backend.Requests);

        var down = HttpProxy(client, AddPlugin(client, "013_NetProxyPluginsMaintenance", "Maintenance", new() { ["Title"] = "Back soon" }), ManagementTests.FreePort());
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
        var plugin = AddPlugin(client, "012_NetProxyPluginsMetrics", "Metrics", new() { ["Listen"] = $"127.0.0.1:{port}" });
        var proxy = HttpProxy(client, plugin, backend.Port);

        await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"));

        var metrics = Until(() => Net.ExchangeAsync(port, Net.Get("127.0.0.1", "/metrics")).Result, o => o.Contains("netproxy_http_requests_total"));
        Assert.StartsWith("HTTP/1.1 200 OK", metrics);
        Assert.Contains($"netproxy_proxy_up{{proxy=\"{proxy.Name}\"", metrics);
        Assert.Matches($"netproxy_http_requests_total\\{{[^}}]*proxy=\"{proxy.Name}\"[^}}]*code=\"2xx\"[^}}]*\\}} 1", metrics);
        Assert.StartsWith("HTTP/1.1 404", await Net.ExchangeAsync(port, Net.Get("127.0.0.1", "/other")));
    }
}

public class AddressRangeTests
{
    [Fact]
    public void RangesMatchByPrefixAndKeysGroupAnIpv6Network()
    {
        Assert.True(NetProxy.Plugins.Common.AddressRange.TryParse("10.1.0.0/17", out var range));
        Assert.True(range.Contains(System.Net.IPAddress.Parse("10.1.127.255")));
        Assert.False(range.Contains(System.Net.IPAddress.Parse("10.1.128.0")));
        Assert.True(range.Contains(System.Net.IPAddress.Parse("::ffff:10.1.0.1")));
        Assert.False(range.Contains(System.Net.IPAddress.Parse("::1")));
        Assert.False(default(NetProxy.Plugins.Common.AddressRange).Contains(System.Net.IPAddress.Loopback));

        Assert.False(NetProxy.Plugins.Common.AddressRange.TryParse("10.0.0.0/33", out _));
        Assert.False(NetProxy.Plugins.Common.AddressRange.TryParse("host.example", out _));
        Assert.True(NetProxy.Plugins.Common.AddressRange.TryParseAddress("[::ffff:1.2.3.4]", out var mapped));
        Assert.Equal("1.2.3.4", mapped.ToString());

        Assert.Contains(NetProxy.Plugins.Common.AddressRange.Private, o => o.Contains(System.Net.IPAddress.Loopback));
        Assert.Contains(NetProxy.Plugins.Common.AddressRange.Cloudflare, o => o.Contains(System.Net.IPAddress.Parse("104.16.1.1")));

        var key = NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("2001:db8:1:2:aaaa::1"));
        Assert.Equal(key, NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("2001:db8:1:2:bbbb::9")));
        Assert.DoesNotContain('|', key);
        Assert.Equal("1.2.3.4", NetProxy.Plugins.Common.AddressRange.KeyOf(System.Net.IPAddress.Parse("::ffff:1.2.3.4")));
    }
}
