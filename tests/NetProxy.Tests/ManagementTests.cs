/*
 * Drives the running service through its management client: proxies, users, settings,
 * whole-configuration export, import and reload, hand-edited data files, certificates, plugins and
 * file browsing. The tests share the service fixture through the "Service" collection, which xUnit
 * runs one test at a time, so changes one test makes to that service are seen by later ones.
 * Several calls return null on success and a message on failure, which the asserts rely on.
 */
using NetProxy.ClientApi;
using NetProxy.Library;
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.ReliableMessages.Queries;
using NetProxy.Library.Payloads.Routing;
using System.Net;
using System.Net.Sockets;

namespace NetProxy.Tests;

[Collection("Service")]
public class ManagementTests(ServiceFixture service)
{
    /// <summary>
    /// Binds to port 0 so the system picks an unused loopback port, then closes the socket on
    /// return and hands back only the number; udp picks a datagram socket.
    /// </summary>
    public static int FreePort(bool udp = false)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// A TCP proxy on one free port whose only endpoint is another free port with nothing
    /// listening, which is enough for the service to accept and start it.
    /// </summary>
    private static NpProxyConfiguration Proxy(string name) => new()
    {
        Name = name,
        TrafficType = TrafficType.Tcp,
        ListenPort = FreePort(),
        Endpoints = new() { Collection = [new() { Address = "127.0.0.1", Port = FreePort() }] }
    };

    [Fact]
    public void ProxiesAreCreatedListedChangedAndDeleted()
    {
        using var client = service.Connect();
        var configuration = Proxy("managed");

        // A dry run of a proxy without endpoints lists a problem naming them.
        Assert.Contains(client.ApplyProxy(new NpProxyConfiguration { Name = "managed" }, dryRun: true).Problems, o => o.Contains("endpoint"));

        var created = client.ApplyProxy(configuration);
        Assert.True(created.Success, string.Join("; ", created.Problems) + created.StartError);
        // Applying the same configuration again is reported as unchanged.
        Assert.Equal("unchanged", client.ApplyProxy(configuration).Action);

        var item = Assert.Single(client.ListProxies(), o => o.Name == "managed");
        Assert.Equal(configuration.ListenPort, item.ListenPort);
        Assert.Equal(configuration.ListenPort, client.GetProxy("managed")!.ListenPort);
        // Statistics are keyed by proxy id, and a proxy nobody has connected to has no connections
        // to list or close.
        Assert.True(client.GetStatistics().ContainsKey(item.Id));
        Assert.Empty(client.GetConnections(item.Id));
        Assert.Equal(0, client.CloseConnections(null, "managed"));

        foreach (var action in new[] { NpProxyAction.Stop, NpProxyAction.Start, NpProxyAction.Restart, NpProxyAction.ClearStatistics })
        {
            // Null means each action succeeded; an unknown proxy name gives a message instead.
            Assert.Null(client.ProxyAction("managed", action));
        }
        Assert.NotNull(client.ProxyAction("no such proxy", NpProxyAction.Start));

        Assert.Null(client.ProxyAction("managed", NpProxyAction.Delete));
        Assert.DoesNotContain(client.ListProxies(), o => o.Name == "managed");
    }

    [Fact]
    public void UsersAreAddedGivenPasswordsAndRemoved()
    {
        using var client = service.Connect();
        Assert.Null(client.AddUser("operator", "first"));
        // User names compare without case, so adding the same name in capitals fails.
        Assert.NotNull(client.AddUser("OPERATOR", "again"));
        // Opening and disposing a connection as the new user shows the password logs in.
        using (service.Connect("operator", "first")) { }
        // What the service keeps is not the hash that logs in.
        Assert.NotEqual(NpConnectionOptions.HashPassword("first"), client.ListUsers().Single(o => o.UserName == "operator").PasswordHash, StringComparer.OrdinalIgnoreCase);

        Assert.Null(client.SetPassword("operator", "second"));
        // After the change the old password is refused and the new one accepted.
        Assert.ThrowsAny<Exception>(() => service.Connect("operator", "first"));
        using (service.Connect("operator", "second")) { }

        Assert.Null(client.RemoveUser("operator"));
        Assert.DoesNotContain(client.ListUsers(), o => o.UserName == "operator");
    }

    [Fact]
    public void SettingsAreReadAndPersisted()
    {
        using var client = service.Connect();
        var settings = client.GetSettings();
        settings.LogFileRetainedCount = 7;
        // SetSettings answers with the stored settings, so the changed count coming back shows it
        // was kept.
        Assert.Equal(7, client.SetSettings(settings).LogFileRetainedCount);
    }

    [Fact]
    public void ConfigurationIsExportedImportedAndReloaded()
    {
        using var client = service.Connect();
        var document = client.ExportConfiguration();
        Assert.Contains("\"ManagementPort\": 5854", document);
        Assert.NotNull(client.Export().Settings);

        // The dry run checks the exported document and counts its single user.
        var dryRun = client.ImportConfiguration(document, dryRun: true);
        Assert.True(dryRun.Success, string.Join("; ", dryRun.Problems));
        Assert.Equal(1, dryRun.Users);

        // Only the format version is changed, so the refusal comes from the version.
        var wrongVersion = client.ImportConfiguration(document.Replace("\"FormatVersion\": 1", "\"FormatVersion\": 2"), dryRun: true);
        Assert.False(wrongVersion.Success);
        Assert.NotEmpty(wrongVersion.Problems);

        // The copy kept before a real import holds the password hashes protected, and can be imported to undo it.
        var imported = client.ImportConfiguration(document);
        Assert.True(imported.Success, string.Join("; ", imported.Problems));
        // The real import names the file where the previous configuration was kept.
        var kept = File.ReadAllText(imported.PreviousConfigurationFile!);
        // That file must not hold the plain login hash of the empty password, and importing it
        // again must still succeed.
        Assert.DoesNotContain(NpConnectionOptions.HashPassword(string.Empty), kept);
        Assert.True(client.ImportConfiguration(kept).Success);
        // Connecting once more shows the fixture's own login survived the round trip.
        service.Connect().Dispose();

        var reload = client.Reload(dryRun: true);
        Assert.True(reload.Success, string.Join("; ", reload.Problems));
    }

    [Fact]
    public void HandEditedPluginAndCertificateFilesAreReloaded()
    {
        using var client = service.Connect();
        // The service keeps its lists as JSON files in a folder under the common application data
        // folder, named after the test configuration.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TestSetup.ConfigurationName);
        var certificateFile = Path.Combine(folder, "List-NpCertificateConfiguration.json");
        var pluginFile = Path.Combine(folder, "List-NpPluginConfiguration.json");
        // Adding a plugin makes sure the plugin list file exists before it is read, while the
        // certificate file may be absent and defaults to an empty list.
        Assert.True(client.ApplyPlugin(new NpPluginConfiguration { Name = "kept", AssemblyPath = "/no/such/kept.dll" }).Success);
        var certificates = File.Exists(certificateFile) ? File.ReadAllText(certificateFile) : "[]";
        var plugins = File.ReadAllText(pluginFile);

        // An entry without a name, beside one with a name, is reported rather than thrown.
        File.WriteAllText(certificateFile, "[{\"Name\": \"a\", \"Path\": \"a.pfx\"}, {\"Name\": null, \"Path\": \"b.pfx\"}]");
        // The dry run reports the nameless entry; the original text is written back right after.
        var reload = client.Reload(dryRun: true);
        Assert.Contains(reload.Problems, o => o.StartsWith("Certificate '': it needs a name"));
        File.WriteAllText(certificateFile, certificates);

        // Two added entries that share an id each keep their own plugin.
        var entries = System.Text.Json.Nodes.JsonNode.Parse(plugins)!.AsArray();
        var id = Guid.NewGuid();
        entries.Add(new System.Text.Json.Nodes.JsonObject { ["Id"] = id, ["Name"] = "twin 1", ["AssemblyPath"] = "/no/such/1.dll" });
        entries.Add(new System.Text.Json.Nodes.JsonObject { ["Id"] = id, ["Name"] = "twin 2", ["AssemblyPath"] = "/no/such/2.dll" });
        File.WriteAllText(pluginFile, entries.ToJsonString());
        reload = client.Reload();
        Assert.True(reload.Success, string.Join("; ", reload.Problems));
        // Both survive the reload under that id, each with its own assembly path, in file order.
        Assert.Equal(["/no/such/1.dll", "/no/such/2.dll"], client.ListPlugins().Where(o => o.Id == id).Select(o => o.AssemblyPath));

        // The original file is restored and reloaded before the helper plugin is deleted.
        File.WriteAllText(pluginFile, plugins);
        Assert.True(client.Reload().Success);
        Assert.Null(client.PluginAction("kept", NpPluginAction.Delete));
    }

    [Fact]
    public void CertificatesArePutAndDeleted()
    {
        using var client = service.Connect();
        var missing = Path.Combine(Path.GetTempPath(), "no-such-certificate.pfx");
        var reply = client.ApplyCertificate(new NpCertificateConfiguration { Name = "broken", Path = missing, Password = "x" });
        // A certificate whose file is missing is still stored; the failure comes back as LoadError
        // rather than as a refusal.
        Assert.True(reply.Success, reply.Message);
        Assert.NotNull(reply.LoadError);

        var item = Assert.Single(client.GetCertificates(), o => o.Name == "broken");
        Assert.False(item.IsLoaded);
        // The password is kept as given and listed back.
        Assert.Equal("x", item.Password);

        Assert.Null(client.DeleteCertificate("broken"));
        // The second delete finds nothing and returns a message.
        Assert.NotNull(client.DeleteCertificate("broken"));
    }

    [Fact]
    public void PluginsAreListedPutAndDeleted()
    {
        using var client = service.Connect();
        // A plugin whose assembly does not exist is still stored, with its load error reported.
        Assert.NotNull(client.ApplyPlugin(new NpPluginConfiguration { Name = "absent", AssemblyPath = "/no/such/plugin.dll" }).LoadError);

        var plugin = Assert.Single(client.ListPlugins(), o => o.Name == "absent");
        Assert.True(client.ApplyProxy(Proxy("with plugin")).Success);
        var proxy = client.ListProxies().Single(o => o.Name == "with plugin");
        // The raw query ties the plugin to the proxy, and the proxy's listed PluginIds then shows
        // it.
        var reply = client.Raw.Query(new QuerySetPluginProxies { PluginId = plugin.Id, ProxyIds = [proxy.Id] });
        Assert.Empty(reply.Problems);
        Assert.Contains(plugin.Id, client.ListProxies().Single(o => o.Name == "with plugin").PluginIds);
        // The proxy is deleted before the plugin it uses.
        Assert.Null(client.ProxyAction("with plugin", NpProxyAction.Delete));

        Assert.Null(client.PluginAction("absent", NpPluginAction.Delete));
        Assert.DoesNotContain(client.ListPlugins(), o => o.Name == "absent");
    }

    [Fact]
    public void FilesOfTheServiceMachineAreBrowsed()
    {
        using var client = service.Connect();
        var folder = Directory.CreateTempSubdirectory();
        File.WriteAllText(Path.Combine(folder.FullName, "a.pfx"), "x");
        File.WriteAllText(Path.Combine(folder.FullName, "b.txt"), "x");
        Directory.CreateDirectory(Path.Combine(folder.FullName, "sub"));

        // Filtering on ".pfx" hides the text file but not the folder, and folders are listed
        // before files.
        var reply = client.Browse(folder.FullName, false, ".pfx");
        Assert.Null(reply.Message);
        Assert.Equal(["sub", "a.pfx"], reply.Entries.Select(o => o.Name));
    }
}
