/*
 * Runs the service as a separate dotnet process under its own configuration name and management
 * port, the way a system would run it. It stops the process with TERM, starts it again, and checks
 * that traffic statistics survived. It then edits the saved proxy list on disk and sends HUP to
 * check the live service picks up the change.
 */
using NetProxy.ClientApi;
using NetProxy.Library;
using NetProxy.Library.Payloads.Routing;
using NetProxy.Service;
using Newtonsoft.Json.Linq;
using NTDLS.Persistence;
using System.Diagnostics;
using System.Net.Sockets;

namespace NetProxy.Tests;

/// <summary>
/// The service program itself, started and signalled as a system would.
/// </summary>
public class RestartTests
{
    private const string Name = "NetProxyTestsRestart";
    private readonly int _port = ManagementTests.FreePort();
    /// <summary>
    /// The same name selects the service's configuration through the environment variable and also
    /// names this folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);

    /// <summary>
    /// The service counts as up once its management port accepts a connection. The port is polled
    /// every 200 ms, and after 30 seconds the filter stops matching and the SocketException
    /// escapes. Standard output is redirected and read asynchronously so the child never blocks
    /// writing to it.
    /// </summary>
    private Process StartService()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NetProxy.Service.dll")) { RedirectStandardOutput = true };
        start.Environment["NETPROXY_CONFIG_NAME"] = Name;
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", _port);
                return process;
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Sends the signal with the kill command, so this test needs a system that has one.
    /// </summary>
    private static void Signal(Process process, string signal)
        => Process.Start("kill", $"-{signal} {process.Id}")!.WaitForExit();

    private NpServiceClient Connect()
        => NpServiceClient.Connect(new NpConnectionOptions { Port = _port, UserName = "administrator", PasswordHash = NpConnectionOptions.HashPassword("") });

    [Fact]
    public async Task StatisticsOutliveARestartAndSighupReloadsAFileEditedByHand()
    {
        // Starts from an empty folder, then saves a configuration with this test's port and an
        // administrator whose hash is that of the empty password used by Connect.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
        var configuration = new NpConfiguration { ManagementPort = _port };
        configuration.Users.Add(new() { UserName = "administrator", PasswordHash = NetProxy.Library.Utilities.NpUtility.Sha256("") });
        CommonApplicationData.SaveToDisk(Name, configuration);

        using var backend = new Backend("A");
        var proxy = ProxyTests.Proxy(TrafficType.Tcp, ConnectionPattern.FailOver, backend.Port);

        var service = StartService();
        try
        {
            using (var client = Connect())
            {
                ProxyTests.Apply(client, proxy);
            }
            // "counted" is 7 bytes in from the client and "A:counted" is 9 bytes back, the two
            // figures checked after the restart.
            Assert.Equal("A:counted", await Net.ExchangeAsync(proxy.ListenPort, "counted", 9));
            Thread.Sleep(500);
            Signal(service, "TERM");
            Assert.True(service.WaitForExit(20000));

            service = StartService();
            using var again = Connect();
            // Statistics are keyed by the proxy's Id, which the restarted service must bring back
            // from disk.
            var statistics = again.GetStatistics()[proxy.Id];
            Assert.Equal(7UL, statistics.BytesRead);
            Assert.Equal(9UL, statistics.BytesWritten);

            // The file is edited outside the service, so only the HUP reload can bring the new
            // name into the running proxy list.
            var file = Path.Combine(_folder, "List-NpProxyConfiguration.json");
            var proxies = JArray.Parse(File.ReadAllText(file));
            proxies[0]["Name"] = "edited by hand";
            File.WriteAllText(file, proxies.ToString());
            Signal(service, "HUP");

            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to ten seconds. Single also asserts that the reload neither dropped the
            // proxy nor added a second one.
            while (again.ListProxies().Single().Name != "edited by hand" && DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
            }
            Assert.Equal("edited by hand", again.ListProxies().Single().Name);
            Assert.False(service.HasExited);
        }
        finally
        {
            // Stops whichever process is current, including one started by the restart.
            Signal(service, "TERM");
            service.WaitForExit(20000);
        }
    }
}
