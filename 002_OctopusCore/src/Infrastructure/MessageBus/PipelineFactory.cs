/*
 * Runs one incoming event or command through a per-message Autofac lifetime scope, a chain of
 * middleware and then its handler. Each call creates its own child scope from the root scope and
 * resolves the handler and every middleware type from it. The scope is disposed when the run
 * completes or throws. The middleware instances are folded into nested delegates around the
 * handler call, so the first type in the configured list runs outermost. Before the chain runs,
 * the handler's runtime type name is written into the execution context if a provider for it is
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Infrastructure.MessageBus.Middleware;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus;

public class PipelineFactory : IPipelineFactory
{
    readonly ILifetimeScope rootScope;
    readonly Func<ILifetimeScope, ILifetimeScope> scopeFactory;
    /// <summary>
    /// Middleware types in the order they should run, outermost first; each must resolve to an
    /// IMessageBusMiddleware.
    /// </summary>
    readonly Type[] middlewareConcreteTypes;

    public PipelineFactory(ILifetimeScope rootScope, Func<ILifetimeScope, ILifetimeScope> scopeFactory, Type[] middlewareConcreteTypes)
    {
        this.rootScope = rootScope;
        this.scopeFactory = scopeFactory;
        this.middlewareConcreteTypes = middlewareConcreteTypes;
    }

    public async Task BuildAndRun<TEvent>(long sequenceNumber, TEvent e, IReadOnlyDictionary<string, object> metadata, string consumerGroupId, Type handlerType, CancellationToken cancellationToken)
        where TEvent : IEvent
    {
        // `await using` disposes this per-message scope, and everything resolved from it, only
        // after the whole pipeline has finished.
        await using var scope = scopeFactory(rootScope);
        var context = MessageContext.Create(sequenceNumber, e, metadata, consumerGroupId, handlerType);
        var handler = scope.Resolve(handlerType) ?? throw new InvalidOperationException($"Could not resolve event handler of type {handlerType.Name}");

        // Reversing lets the wrapping loop below finish with the first listed middleware as the
        // outermost stage.
        var pipeline = middlewareConcreteTypes
            .Select(t => (IMessageBusMiddleware)scope.Resolve(t))
            .Reverse()
            .ToArray();

        // Ensure the execution context contains the handler name
        SetContext(handler.GetType(), scope);

        Func<CancellationToken, Task> handle = ct =>
        {
            // A handler implementing both interfaces is treated as IEventuallyHandleEvent, because
            // the first matching case wins.
            return handler switch
            {
                IEventuallyHandleEvent<TEvent> single => single.Handle(e, ct),
                IEventuallyHandleEventOnEveryNode<TEvent> multi => multi.Handle(e, ct),
                _ => throw new InvalidOperationException($"Unexpected handler type {handler.GetType()}")
            };
        };

        // For types [A, B, C], the reversed array is [C, B, A], which wraps as C(handler), then
        // B(C), then A(B(C)), so A runs first.
        foreach (var pipelineStage in pipeline)
        {
            // Copying to a local makes each lambda capture the current delegate; capturing
            // `handle` itself would make the stage call itself.
            var innerPipeline = handle;
            handle = ct => pipelineStage.Invoke(context, innerPipeline, ct);
        }

        await handle(cancellationToken);
    }
    
    /// <summary>
    /// Same scope, context and wrapping steps as the event overload, but for a command handler
    /// whose typed response is not returned here.
    /// </summary>
    public async Task BuildAndRun<TCommand, TResponse>(long sequenceNumber, ICommand<TCommand, TResponse> command, IReadOnlyDictionary<string, object> metadata, string consumerGroupId, Type handlerType, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>
        where TResponse : IResponse
    {
        await using var scope = scopeFactory(rootScope);
        var context = MessageContext.Create(sequenceNumber, command, metadata, consumerGroupId, handlerType);
        // An explicit cast, so a handler type that does not implement IHandleCommand fails here
        // with an InvalidCastException.
        var handler = (IHandleCommand<TCommand, TResponse>)scope.Resolve(handlerType);

        var pipeline = middlewareConcreteTypes
            .Select(t => (IMessageBusMiddleware)scope.Resolve(t))
            .Reverse()
            .ToArray();

        // Ensure the execution context contains the handler name
        SetContext(handler.GetType(), scope);

        Func<CancellationToken, Task> handle = async ct =>
        {
            await handler.Handle((TCommand)command, ct);
        };

        foreach (var pipelineStage in pipeline)
        {
            var innerPipeline = handle;
            handle = ct => pipelineStage.Invoke(context, innerPipeline, ct);
        }

        await handle(cancellationToken);
    }

    void SetContext(Type type, ILifetimeScope scope)
    {
        // ResolveOptional returns null when no provider is registered, and then the context is
        // simply left unset.
        var executionContextSetter = scope.ResolveOptional<IExecutionContextProvider>();
        executionContextSetter?.SetContext(type.Name);
    }
}
