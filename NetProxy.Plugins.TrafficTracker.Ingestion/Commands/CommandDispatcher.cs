/*
 * Routes a command to its handler: SendAsync asks the service provider, on every call, for the
 * ICommandHandler registered for that command type and returns the task from that handler's
 * HandleAsync.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Commands;

internal sealed class CommandDispatcher : ICommandDispatcher
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Creates the dispatcher.
    /// </summary>
    public CommandDispatcher(IServiceProvider services)
    {
        _services = services;
    }

    /// <inheritdoc />
    public Task SendAsync<TCommand>(TCommand command, CancellationToken cancellationToken = default) where TCommand : ICommand =>
        _services.GetRequiredService<ICommandHandler<TCommand>>().HandleAsync(command, cancellationToken);
}
