/*
 * Implements the mediator for the migrator so that messaging is switched off: commands, requests
 * and events fail with NotImplementedException, while broadcast requests return an empty stream,
 * so callers see no responders rather than an error. The class holds no state, so one instance can
 * serve any caller.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Migrator.Cli
{
    public class MigratorMediator : IMediator
    {
        public async Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command, CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
        {
            // Because this is an async method, the exception below reaches the caller through the
            // returned task when it is awaited, not at call time.
            await Task.CompletedTask;
            throw new System.NotImplementedException("Migrator should never be issuing commands");
        }

        public async Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request, CancellationToken cancellationToken) where TRequest : IRequest<TRequest, TResponse>
        {
            await Task.CompletedTask;
            throw new System.NotImplementedException("Migrator should never be making API style requests");
        }

        public async IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
        {
            // Ends the stream at once, so an await foreach over it runs zero iterations.
            await Task.CompletedTask;
            yield break;
        }

        public async Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : IEvent
        {
            await Task.CompletedTask;
            throw new System.NotImplementedException("Migrator should never be publishing events");
        }
    }
}
