using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetProxy.Plugins.TrafficTracker.Ingestion.Commands;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Retention;

/// <summary>
/// The removal of the old requests. Requests which are older than the
/// configured number of days are removed right after the start of the
/// service and then hourly.
/// </summary>
public sealed class RetentionService(
	IOptions<IngestionOptions> options,
	ICommandDispatcher commands,
	ILogger<RetentionService> logger) : BackgroundService
{
	/// <summary>
	/// The interval of the removal. The setting is in days, but the
	/// removal runs hourly.
	/// </summary>
	private static readonly TimeSpan _interval = TimeSpan.FromHours(1);

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		if (options.Value.RetentionDays <= 0) return;

		logger.LogInformation(
			"Requests older than {Days} days are removed.",
			options.Value.RetentionDays);

		using PeriodicTimer timer = new(_interval);

		try
		{
			do
			{
				try
				{
					await commands.SendAsync(
						new PurgeOldRequests(DateTime.UtcNow.AddDays(-options.Value.RetentionDays)),
						stoppingToken);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					logger.LogWarning("The old requests could not be removed ({Reason}). It is tried again in an hour.",
						exception.GetBaseException().Message);
				}
			}
			while (await timer.WaitForNextTickAsync(stoppingToken));
		}
		catch (OperationCanceledException)
		{
			//	The service stops.
		}
	}
}
