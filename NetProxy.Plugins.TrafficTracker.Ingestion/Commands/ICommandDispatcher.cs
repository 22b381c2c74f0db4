/*
 * Defines how commands reach their handlers: a dispatcher accepts any ICommand, and each handler
 * takes one command type.
 */
namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands
{
    /// <summary>
    /// Sends commands to their handlers.
    /// </summary>
    public interface ICommandDispatcher
    {
        Task SendAsync<TCommand>(TCommand command, CancellationToken cancellationToken = default)
            where TCommand : ICommand;
    }

    /// <summary>
    /// The in modifier lets a handler of a base command type also handle derived commands.
    /// </summary>
    public interface ICommandHandler<in TCommand>
        where TCommand : ICommand
    {
        Task HandleAsync(TCommand command, CancellationToken cancellationToken);
    }
}
