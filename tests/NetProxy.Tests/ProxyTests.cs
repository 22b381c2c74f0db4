/*
 * Integration tests that drive the running service through its management client and real sockets.
 * Each test builds a configuration with Proxy, sends it through Apply, then pushes traffic through
 * the listen port to local backends. The reply text shows which backend answered and what the
 * proxy changed on the way. The "Service" collection gives all these tests one shared
 * ServiceFixture, and with it one running service.
 */
using NetProxy.ClientApi;
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NetProxy.Tests;

/// <summary>
/// xUnit hands every class in the "Service" collection the same ServiceFixture instance.
/// </summary>
[Collection("Service")]
public class ProxyTests(ServiceFixture service)
{
    /// <summary>
    /// A GUID in the name keeps each test's proxy distinct within the shared service. The FreePort
    /// flag is true only for UDP. Endpoints are loopback addresses in the order the ports are
    /// given, which is the order FailOver and RoundRobin use.
    /// </summary>
    internal static NpProxyConfiguration Proxy(TrafficType type, ConnectionPattern pattern, params int[] endpointPorts) => new()
    {
        Name = $"proxy-{Guid.NewGuid():N}",
        TrafficType = type,
        ListenPort = ManagementTests.FreePort(type == TrafficType.Udp),
        Endpoints = new() { ConnectionPattern = pattern, Collection = endpointPorts.Select(o => new NpEndpoint { Address = "127.0.0.1", Port = o }).ToList() }
    };

    /// <summary>
    /// Returns the configuration it was given, so a test can build and apply in one expression. The
    /// second assertion fails a proxy that was accepted but could not start.
    /// </summary>
    internal static NpProxyConfiguration Apply(NpServiceClient client, NpProxyConfiguration configuration)
    {
        var result = client.ApplyProxy(configuration);
        Assert.True(result.Success, string.Join("; ", result.Problems) + result.StartError);
        Assert.Null(result.StartError);
        return configuration;
    }

    [Fact]
    public async Task TcpFailsOverToTheNextEndpoint()
    {
        using var client = service.Connect();
        using var a = new Backend("A");
        // The first endpoint is a free port with nothing listening, so the proxy has to move on to
        // a. The 7 is the length of the expected reply "A:hello".
        var proxy = Apply(client, Proxy(TrafficType.Tcp, ConnectionPattern.FailOver, ManagementTests.FreePort(), a.Port));

        Assert.Equal("A:hello", await Net.ExchangeAsync(proxy.ListenPort, "hello", 7));
    }

    [Fact]
    public async Task TcpRoundRobinTakesTheEndpointsInTurn()
    {
        using var client = service.Connect();
        using var a = new Backend("A");
        using var b = new Backend("B");
        var proxy = Apply(client, Proxy(TrafficType.Tcp, ConnectionPattern.RoundRobin, a.Port, b.Port));

        var replies = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            // Each exchange opens a new connection. The slice keeps only the letter of the backend
            // that answered.
            replies.Add((await Net.ExchangeAsync(proxy.ListenPort, "x", 3))[..1]);
        }
        // Four connections over two endpoints taken in turn give A exactly twice. Unequal first
        // and second replies rule out an order such as AABB.
        Assert.Equal(2, replies.Count(o => o == "A"));
        Assert.NotEqual(replies[0], replies[1]);
    }

    [Fact]
    public async Task TcpLeastConnectionsAvoidsTheBusyEndpoint()
    {
        using var client = service.Connect();
        using var a = new Backend("A");
        using var b = new Backend("B");
        var proxy = Apply(client, Proxy(TrafficType.Tcp, ConnectionPattern.LessConnections, a.Port, b.Port));

        using var held = new TcpClient();
        await held.ConnectAsync(IPAddress.Loopback, proxy.ListenPort);
        // The exchange finishes before the second connection opens, so the proxy already holds a
        // connection to one backend when it picks for the second.
        var first = (await Net.ExchangeAsync(held.GetStream(), "x", 3))[..1];
        var second = (await Net.ExchangeAsync(proxy.ListenPort, "y", 3))[..1];
        Assert.NotEqual(first, second);
    }

    [Fact]
    public async Task TcpKeepsToItsConnectionLimitAndIdleTimeout()
    {
        using var client = service.Connect();
        using var a = new Backend("A");
        var configuration = Proxy(TrafficType.Tcp, ConnectionPattern.FailOver, a.Port);
        // With a limit of one, the held connection fills the proxy, and one second without traffic
        // is enough to close it.
        configuration.MaxConnections = 1;
        configuration.IdleTimeoutSeconds = 1;
        var proxy = Apply(client, configuration);

        using var held = new TcpClient();
        await held.ConnectAsync(IPAddress.Loopback, proxy.ListenPort);
        Assert.Equal("A:x", await Net.ExchangeAsync(held.GetStream(), "x", 3));

        // A second client arriving while the held connection is open should be closed at once.
        Assert.True(await Net.IsClosedAsync(proxy.ListenPort));

        var started = DateTime.UtcNow;
        Assert.True(await Net.IsClosedAsync(held.GetStream()));
        // The lower bound rejects a close that comes before the idle timeout could have run out.
        // The upper bound leaves room for a slow sweep.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task HttpAppliesHeaderRulesAndForwardedHeaders()
    {
        using var client = service.Connect();
        using var a = new Backend("A", http: true);
        var configuration = Proxy(TrafficType.Http, ConnectionPattern.FailOver, a.Port);
        configuration.ForwardedHeaders = ForwardedHeadersMode.Append;
        // Request rules act on what reaches the backend, yet they are checked in the response
        // text. That works only because the http backend sends the request headers back.
        configuration.HttpHeaderRules.Collection =
        [
            new() { HeaderType = HttpHeaderType.Request, Action = HttpHeaderAction.Add, Name = "X-Added", Value = "yes" },
            new() { HeaderType = HttpHeaderType.Request, Action = HttpHeaderAction.Remove, Name = "X-Secret" },
            new() { HeaderType = HttpHeaderType.Response, Action = HttpHeaderAction.Upsert, Name = "X-Backend", Value = "hidden" },
        ];
        var proxy = Apply(client, configuration);

        var response = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", extra: "X-Secret: 1\r\nX-Forwarded-For: 10.1.1.1\r\n"));
        Assert.Contains("X-Backend: hidden", response);
        Assert.Contains("X-Added: yes", response);
        Assert.DoesNotContain("X-Secret", response);
        Assert.Contains("X-Forwarded-For: 10.1.1.1, 127.0.0.1", response);
        // The listener is plain HTTP, so the proto header says http.
        Assert.Contains("X-Forwarded-Proto: http", response);

        // A response to HEAD states a length but carries no body, so the next response on the connection is read as a
        // response and gets the rules too.
        using (var http = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = 1 }))
        {
            var url = $"http://127.0.0.1:{proxy.ListenPort}/";
            Assert.Equal("hidden", (await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url))).Headers.GetValues("X-Backend").Single());
            Assert.Equal("hidden", (await http.GetAsync(url)).Headers.GetValues("X-Backend").Single());
        }

        // Applying again under the same Id and port updates the live proxy. Replace drops the
        // client's value, and the trailing CRLF in the assertion proves nothing was appended.
        configuration.ForwardedHeaders = ForwardedHeadersMode.Replace;
        Apply(client, configuration);
        response = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site", extra: "X-Forwarded-For: 10.1.1.1\r\n"));
        Assert.Contains("X-Forwarded-For: 127.0.0.1\r\n", response);
    }

    [Fact]
    public async Task HttpProxiesShareAPortByHostName()
    {
        using var client = service.Connect();
        using var a = new Backend("A", http: true);
        using var b = new Backend("B", http: true);
        var first = Proxy(TrafficType.Http, ConnectionPattern.FailOver, a.Port);
        first.HostNames = [new() { Host = "a.test" }];
        var second = Proxy(TrafficType.Http, ConnectionPattern.FailOver, b.Port);
        second.HostNames = [new() { Host = "*.b.test" }];
        // Both proxies sit on one listen port and are told apart only by the Host header.
        second.ListenPort = first.ListenPort;
        Apply(client, first);
        Apply(client, second);

        // "A.test:80" checks that the host match ignores case and drops the port.
        Assert.Contains("X-Backend: A", await Net.ExchangeAsync(first.ListenPort, Net.Get("A.test:80")));
        Assert.Contains("X-Backend: B", await Net.ExchangeAsync(first.ListenPort, Net.Get("www.b.test")));
        // A host that matches no proxy on the port gets a 404 instead of a connection to some
        // backend.
        Assert.StartsWith("HTTP/1.1 404", await Net.ExchangeAsync(first.ListenPort, Net.Get("c.test")));
    }

    [Fact]
    public async Task HttpStickySessionsKeepAClientOnItsEndpoint()
    {
        using var client = service.Connect();
        using var a = new Backend("A", http: true);
        using var b = new Backend("B", http: true);
        var configuration = Proxy(TrafficType.Http, ConnectionPattern.RoundRobin, a.Port, b.Port);
        // Without sticky sessions, round robin would spread the four requests over A and B. With
        // it, every request from this client must land on one backend.
        configuration.UseStickySessions = true;
        var proxy = Apply(client, configuration);

        var backends = new HashSet<string>();
        for (int i = 0; i < 4; i++)
        {
            var response = await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site"));
            backends.Add(response.Contains("X-Backend: A") ? "A" : "B");
        }
        Assert.Single(backends);
    }

    /// <summary>
    /// Builds an HTTP/2 frame header: a 24-bit big-endian payload length, then the type, the flags
    /// and the 32-bit big-endian stream id, followed by the payload. For example, a 5-byte payload
    /// on stream 1 starts 00 00 05 and carries 00 00 00 01 as its stream id.
    /// </summary>
    private static byte[] Frame(byte type, byte flags, int stream, byte[] payload)
        => [(byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length, type, flags,
            (byte)(stream >> 24), (byte)(stream >> 16), (byte)(stream >> 8), (byte)stream, .. payload];

    [Fact]
    public async Task Http2PriorKnowledgeGetsItsHeaderRules()
    {
        using var client = service.Connect();
        // A raw listener on port 0 lets the operating system pick a port, and lets the test read
        // the exact bytes the proxy forwards.
        using var backend = new TcpListener(IPAddress.Loopback, 0);
        backend.Start();
        var configuration = Proxy(TrafficType.Http, ConnectionPattern.FailOver, ((IPEndPoint)backend.LocalEndpoint).Port);
        configuration.HttpHeaderRules.Collection = [new() { HeaderType = HttpHeaderType.Request, Action = HttpHeaderAction.Add, Name = "X-Added", Value = "h2" }];
        configuration.AllowHttp2 = true;
        var proxy = Apply(client, configuration);

        using var h2 = new TcpClient();
        await h2.ConnectAsync(IPAddress.Loopback, proxy.ListenPort);
        var block = NetProxy.Service.Http.Http2.HpackEncoder.Encode(
            [new(":method", "GET"), new(":scheme", "http"), new(":path", "/"), new(":authority", "site")]);
        // Sends the client preface, an empty SETTINGS frame (type 4) on stream 0, and a HEADERS
        // frame (type 1) with flags 5 (END_STREAM and END_HEADERS) on stream 1. There is no
        // upgrade, so the proxy must recognise HTTP/2 from the preface alone.
        await h2.GetStream().WriteAsync((byte[])[.. NetProxy.Service.Http.Http2.Http2StreamParser.ClientPrefaceBytes, .. Frame(4, 0, 0, []), .. Frame(1, 5, 1, block)]);

        using var accepted = await backend.AcceptTcpClientAsync().WaitAsync(Net.Timeout);
        var stream = accepted.GetStream();
        var preface = new byte[24];
        await stream.ReadExactlyAsync(preface).AsTask().WaitAsync(Net.Timeout);
        Assert.Equal(NetProxy.Service.Http.Http2.Http2StreamParser.ClientPrefaceBytes, preface);
        // Frames are read and skipped until the first HEADERS frame arrives. Every read has a
        // timeout, so if no HEADERS frame comes the loop ends in an exception.
        while (true)
        {
            var head = new byte[9];
            await stream.ReadExactlyAsync(head).AsTask().WaitAsync(Net.Timeout);
            var payload = new byte[(head[0] << 16) | (head[1] << 8) | head[2]];
            await stream.ReadExactlyAsync(payload).AsTask().WaitAsync(Net.Timeout);
            if (head[3] == 1)
            {
                // A fresh decoder is enough because this is the first header block on the
                // connection. HTTP/2 header names are lowercase, so the "X-Added" rule arrives as
                // "x-added".
                var fields = new NetProxy.Service.Http.Http2.HpackDecoder().Decode(payload).ToDictionary(o => o.NameText, o => o.ValueText);
                Assert.Equal("h2", fields["x-added"]);
                Assert.Equal("/", fields[":path"]);
                return;
            }
        }
    }

    /// <summary>
    /// Makes a self-signed RSA certificate with the first host as the subject CN and every host as
    /// a DNS subject alternative name. Validity starts a day back, so the certificate is already
    /// valid when used. The PFX goes to path for the service to load, and the caller gets a
    /// separate copy loaded from the same bytes.
    /// </summary>
    internal static X509Certificate2 MakeCertificate(string path, string password, params string[] hosts)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={hosts[0]}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in hosts)
        {
            names.AddDnsName(host);
        }
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pfx = certificate.Export(X509ContentType.Pfx, password);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, password);
    }

    private static async Task<string> HttpsGetAsync(int port, string host)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        // The certificate is self-signed, so default validation would fail. The callback instead
        // accepts the shared certificate, whose subject is the first host, a.test.
        using var ssl = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) => certificate!.Subject == "CN=a.test");
        // The host passed here is sent as the SNI name, which is what the proxy routes on.
        await ssl.AuthenticateAsClientAsync(host).WaitAsync(Net.Timeout);
        return await Net.ExchangeAsync(ssl, Net.Get(host));
    }

    [Fact]
    public async Task HttpsIsTerminatedAndRoutedBySniName()
    {
        using var client = service.Connect();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sites.pfx");
        using var _ = MakeCertificate(path, "secret", "a.test", "b.test");
        // The certificate is registered under the name "sites", the name the host entries below
        // refer to.
        var certificate = client.ApplyCertificate(new NpCertificateConfiguration { Name = "sites", Path = path, Password = "secret" });
        Assert.True(certificate.Success && certificate.LoadError == null, certificate.Message + certificate.LoadError);

        using var a = new Backend("A", http: true);
        using var b = new Backend("B", http: true);
        var first = Proxy(TrafficType.Https, ConnectionPattern.FailOver, a.Port);
        first.HostNames = [new() { Host = "a.test", TlsCertificate = "sites" }];
        first.ForwardedHeaders = ForwardedHeadersMode.Replace;
        var second = Proxy(TrafficType.Https, ConnectionPattern.FailOver, b.Port);
        second.HostNames = [new() { Host = "b.test", TlsCertificate = "sites" }];
        second.ListenPort = first.ListenPort;
        Apply(client, first);
        Apply(client, second);

        var response = await HttpsGetAsync(first.ListenPort, "a.test");
        Assert.Contains("X-Backend: A", response);
        // TLS ends at the proxy, so the forwarded proto is https even though the backend is
        // reached in plain HTTP.
        Assert.Contains("X-Forwarded-Proto: https", response);
        Assert.Contains("X-Backend: B", await HttpsGetAsync(first.ListenPort, "b.test"));
    }

    [Fact]
    public async Task TlsIsSpokenToAnEndpoint()
    {
        using var client = service.Connect();
        using var certificate = MakeCertificate(Path.GetTempFileName(), "x", "a.test");
        // A backend given a certificate speaks TLS, so the proxy has to open TLS toward it.
        using var backend = new Backend("T", http: true, certificate);
        var configuration = Proxy(TrafficType.Http, ConnectionPattern.FailOver, backend.Port);
        configuration.Endpoints.Collection[0].TrafficType = TrafficType.Https;
        // The listener stays plain HTTP while this endpoint alone uses TLS. Validation is off
        // because the backend's certificate is self-signed.
        configuration.Endpoints.Collection[0].TlsValidateSSLCertificate = false;
        var proxy = Apply(client, configuration);

        Assert.Contains("X-Backend: T", await Net.ExchangeAsync(proxy.ListenPort, Net.Get("site")));
    }

    [Fact]
    public async Task UdpDatagramsAreRelayedBothWays()
    {
        using var client = service.Connect();
        using var backend = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The echo task starts before the proxy exists and answers one datagram. It replies to the
        // sender's address, which is the proxy's outbound socket, so the reply reaches the client
        // only if the proxy relays it back.
        var echo = Task.Run(async () =>
        {
            var received = await backend.ReceiveAsync().WaitAsync(Net.Timeout);
            byte[] answer = [.. "echo:"u8.ToArray(), .. received.Buffer];
            await backend.SendAsync(answer, answer.Length, received.RemoteEndPoint);
        });
        var proxy = Apply(client, Proxy(TrafficType.Udp, ConnectionPattern.FailOver, ((IPEndPoint)backend.Client.LocalEndPoint!).Port));

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await udp.SendAsync("ping"u8.ToArray(), 4, new IPEndPoint(IPAddress.Loopback, proxy.ListenPort));
        var reply = await udp.ReceiveAsync().WaitAsync(Net.Timeout);
        Assert.Equal("echo:ping", System.Text.Encoding.ASCII.GetString(reply.Buffer));
        // Awaiting the echo task surfaces any exception or timeout it hit.
        await echo;
    }
}
