using NetProxy.ClientApi;
using NetProxy.Service;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetProxy.Tests;

internal static class TestSetup
{
    public const string ConfigurationName = "NetProxyTests";

    /// <summary>
    /// The service reads its configuration name once, so it is set before anything touches it, and a run starts from
    /// no configuration at all.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("NETPROXY_CONFIG_NAME", ConfigurationName);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationName);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }
}

/// <summary>
/// One service for the whole run, started the way its Main starts it, on the default management port.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public NpServiceManager Manager { get; } = new();

    public ServiceFixture()
    {
        Manager.Start();
    }

    public NpServiceClient Connect(string userName = "administrator", string password = "")
        => NpServiceClient.Connect(new NpConnectionOptions { UserName = userName, PasswordHash = NpConnectionOptions.HashPassword(password) });

    public void Dispose()
    {
        Manager.Stop();
        Singletons.ShutdownLogging();
    }
}

[CollectionDefinition("Service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
