using NetProxy.ClientApi;

// Connects to a NetProxy service, lists its proxies and prints its configuration.
// Arguments: [server] [port] [user] [password]; the defaults are those of a new service.
var options = new NpConnectionOptions
{
    Server = args.Length > 0 ? args[0] : "localhost",
    Port = args.Length > 1 ? int.Parse(args[1]) : 5854,
    UserName = args.Length > 2 ? args[2] : "administrator",
    PasswordHash = NpConnectionOptions.HashPassword(args.Length > 3 ? args[3] : string.Empty)
};

using var client = NpServiceClient.Connect(options);

var proxies = client.ListProxies();
Console.WriteLine($"{proxies.Count} proxies:");
foreach (var proxy in proxies)
{
    Console.WriteLine($"  {proxy.Name}: {proxy.TrafficType} on port {proxy.ListenPort}");
}

Console.WriteLine(client.ExportConfiguration());
