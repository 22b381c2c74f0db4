using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NetProxy.Plugins.TrafficTracker.Ingestion.Commands;
using NetProxy.Plugins.TrafficTracker.Ingestion.Database;
using NetProxy.Plugins.TrafficTracker.Ingestion.Messaging;
using NetProxy.Plugins.TrafficTracker.Ingestion.Retention;
using Serilog;

namespace NetProxy.Plugins.TrafficTracker.Ingestion;

/// <summary>
/// Start of the ingestion service. The service receives traffic summaries
/// from the message queue and saves them in a relational database. It is
/// an executable of its own.
/// </summary>
internal class Program
{
	public static async Task<int> Main(string[] args)
	{
		//	A service has the directory the service is installed in as its
		//	working directory. The working directory is set to the directory
		//	the executable is in so that the configuration files and the logs
		//	are found independently of how the service is started.
		Directory.SetCurrentDirectory(AppContext.BaseDirectory);

		try
		{
			IHost host = CreateHost(args);

			IngestionOptions options = host.Services
				.GetRequiredService<IOptions<IngestionOptions>>().Value;

			if (string.IsNullOrWhiteSpace(options.ConnectionString))
			{
				Log.Fatal("The connection string ConnectionStrings:Traffic is not set "
					+ "(appsettings.json, or the environment variable "
					+ "ConnectionStrings__Traffic).");

				return 1;
			}

			await host.RunAsync();
			return 0;
		}
		catch (Exception exception)
		{
			Log.Fatal(exception, "The ingestion service stopped because it could not start.");
			return 1;
		}
		finally
		{
			await Log.CloseAndFlushAsync();
		}
	}

	/// <summary>
	/// Creates the host, and registers the services and the logging.
	/// </summary>
	private static IHost CreateHost(string[] args)
	{
		HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

		//	Logging with Serilog. The logger is configured from the
		//	configuration of the host.
		builder.Services.AddSerilog((services, configuration) => configuration
			.ReadFrom.Configuration(builder.Configuration)
			.Enrich.FromLogContext());

		//	Running as a Windows service.
		builder.Services.AddWindowsService(o => o.ServiceName = "NetProxyTrafficIngestion");

		//	Running as a systemd service.
		builder.Services.AddSystemd();

		//	The services get up to 30 seconds to finish their work when the
		//	host stops.
		builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(30));

		builder.Services.AddOptions<IngestionOptions>()
			.Configure(options => ReadOptions(builder.Configuration, options));

		builder.Services.AddSingleton<DatabaseMigrator>();

		builder.Services.AddSingleton<ICommandDispatcher, CommandDispatcher>();
		builder.Services.AddSingleton<ICommandHandler<IngestWebRequests>, IngestWebRequestsHandler>();
		builder.Services.AddSingleton<ICommandHandler<PurgeOldRequests>, PurgeOldRequestsHandler>();

		builder.Services.AddHostedService<TrafficSubscriber>();
		builder.Services.AddHostedService<RetentionService>();

		return builder.Build();
	}

	/// <summary>
	/// Reads the options of the ingestion from the configuration. Values
	/// which are missing or cannot be read keep their defaults.
	/// </summary>
	private static void ReadOptions(IConfiguration configuration, IngestionOptions options)
	{
		options.ConnectionString = configuration.GetConnectionString("Traffic") ?? string.Empty;
		options.MqHost = configuration["Mq:Host"] ?? options.MqHost;
		options.MqPort = int.TryParse(configuration["Mq:Port"], out int port) ? port : options.MqPort;
		options.Queue = configuration["Mq:Queue"] ?? options.Queue;

		options.CreateDatabaseIfMissing = bool.TryParse(
			configuration["Ingestion:CreateDatabaseIfMissing"], out bool create) && create;

		options.RetentionDays = int.TryParse(
			configuration["Ingestion:RetentionDays"], out int days) ? days : 0;

		options.PurgeBatchSize = int.TryParse(
			configuration["Ingestion:PurgeBatchSize"], out int batchSize) ? batchSize : options.PurgeBatchSize;
	}
}
