namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands;

/// <summary>
/// A command the dispatcher hands to its handler.
/// </summary>
public interface ICommand
{
}
