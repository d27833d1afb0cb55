/*
 * Collects the settings a MessageBus needs through chained With and Use calls, each storing one
 * value and returning the builder. Build checks the six required settings in a fixed order and
 * throws InvalidOperationException naming the first one missing. It then scans the handler
 * assemblies, composes the pipeline, retry policy and pump factory, and returns a MessageBus.
 * Middleware and the scope factory are optional. The calls can come in any order, and a repeated
 * call replaces the earlier value, except UseMiddleware, which appends.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using Autofac;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.MessageBus.Middleware;
using Octopus.Core.Infrastructure.MessageBus.Transports;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus;

public class MessageBusBuilder
{
    /// <summary>
    /// Kept in the order UseMiddleware was called, and Build passes that order to PipelineFactory.
    /// </summary>
    readonly List<Type> middlewareTypes = [];
    /// <summary>
    /// Used when WithScopeFactory is never called: it begins a child lifetime scope of the scope it
    /// is given.
    /// </summary>
    Func<ILifetimeScope, ILifetimeScope> scopeFactory = s => s.BeginLifetimeScope();
    ILifetimeScope? rootLifetimeScope;
    Assembly[]? handlerAssemblies;
    ILogger? logger;
    IMessageBusTransport? transport;
    IServerNodeName? serverNodeName;

    IMessageBusMetricProducer? messageBusMetricProducer;

    public MessageBusBuilder WithRootContainerScope(ILifetimeScope scope)
    {
        rootLifetimeScope = scope;
        return this;
    }

    public MessageBusBuilder WithHandlersFromAssemblies(params Assembly[] assemblies)
    {
        // Replaces any assemblies from an earlier call rather than adding to them. An empty array
        // passes the null check in Build and yields no handler types.
        handlerAssemblies = assemblies;
        return this;
    }

    public MessageBusBuilder UseMiddleware<TMiddleware>() where TMiddleware : IMessageBusMiddleware
    {
        middlewareTypes.Add(typeof(TMiddleware));
        return this;
    }

    public MessageBusBuilder WithScopeFactory(Func<ILifetimeScope, ILifetimeScope> factory)
    {
        scopeFactory = factory;
        return this;
    }

    public MessageBusBuilder WithServerNodeName(IServerNodeName serverNodeName)
    {
        this.serverNodeName = serverNodeName;
        return this;
    }

    public MessageBusBuilder WithTransport(IMessageBusTransport transport)
    {
        this.transport = transport;
        return this;
    }

    public MessageBusBuilder WithLogger(ILogger logger)
    {
        this.logger = logger;
        return this;
    }

    public MessageBusBuilder WithMessageBusMetricProducer(IMessageBusMetricProducer messageBusMetricProducer)
    {
        this.messageBusMetricProducer = messageBusMetricProducer;
        return this;
    }

    public IMessageBus Build()
    {
        if (rootLifetimeScope == null)
        {
            throw new InvalidOperationException("WithRootContainerScope must be called to provide an Autofac root lifetime scope.");
        }

        if (handlerAssemblies == null)
        {
            throw new InvalidOperationException("WithHandlersFromAssemblies must be called to provide handler assemblies.");
        }

        if (logger == null)
        {
            throw new InvalidOperationException("WithLogger must be called to provide a logger.");
        }

        if (transport == null)
        {
            throw new InvalidOperationException("WithTransport must be called to provide a message bus transport.");
        }

        if (serverNodeName == null)
        {
            throw new InvalidOperationException("WithServerNodeName must be called to provide a server node name.");
        }

        if (messageBusMetricProducer == null)
        {
            throw new InvalidOperationException("WithMessageBusMetricProducer must be called to provide a metric producer.");
        }

        // Keeps concrete closed implementations of either handler interface. A type implementing
        // both appears once, because Where filters one sequence rather than joining two.
        var handlerTypes = AppDomainScanner.AllTypesInAssemblies(handlerAssemblies)
            .Where(t => t.IsClosedTypeOf(typeof(IEventuallyHandleEvent<>)) || t.IsClosedTypeOf(typeof(IEventuallyHandleEventOnEveryNode<>)))
            .Where(t => !t.IsAbstract)
            .ToArray();

        var pipelineFactory = new PipelineFactory(rootLifetimeScope, scopeFactory, middlewareTypes.ToArray());
        // The policy retries forever with exponential backoff, and this one instance is handed to
        // the pump factory.
        var retryPolicy = new ExecutorWithBackoffPolicy(new RetryForeverWithExponentialBackoffPolicy(logger));
        var messagePumpFactory = new MessagePumpFactory(transport, logger, pipelineFactory, serverNodeName, retryPolicy, messageBusMetricProducer);
        return new MessageBus(transport, handlerTypes, messagePumpFactory);
    }
}
