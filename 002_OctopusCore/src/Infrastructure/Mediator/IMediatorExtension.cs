/*
 * Declares optional hooks that run before and after mediator requests, commands, broadcast
 * requests and event publishing. Each hook gets the message, the Autofac lifetime scope in use and
 * a cancellation token, and the after-hooks for requests, commands and broadcast requests also get
 * the response. Every hook has a default body that returns a completed task, so an implementer
 * overrides only the hooks it needs.
 */
using Autofac;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.Mediator;

/// <summary>
/// With no access modifier the interface is internal to its assembly, and because every member has
/// a body, an implementing class need not declare any of them.
/// </summary>
interface IMediatorExtension
{
    public Task BeforeRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        return Task.CompletedTask;
    }

    public Task AfterRequest<TRequest, TResponse>(IRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IRequest<TRequest, TResponse>
    {
        return Task.CompletedTask;
    }

    public Task BeforeCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command, ILifetimeScope scope, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>
    {
        return Task.CompletedTask;
    }

    public Task AfterCommand<TCommand, TResponse>(ICommand<TCommand, TResponse> command, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken)
        where TCommand : ICommand<TCommand, TResponse>
    {
        return Task.CompletedTask;
    }

    public Task BeforeBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other broadcast hook, this one receives a response, and a single TResponse rather
    /// than a collection.
    /// </summary>
    public Task AfterEachBroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, TResponse response, ILifetimeScope scope, CancellationToken cancellationToken)
        where TRequest : IBroadcastRequest<TRequest, TResponse>
    {
        return Task.CompletedTask;
    }

    public Task BeforePublish<TEvent>(TEvent @event, ILifetimeScope scope, CancellationToken cancellationToken)
        where TEvent : IEvent
    {
        return Task.CompletedTask;
    }

    public Task AfterPublish<TEvent>(TEvent @event, ILifetimeScope scope, CancellationToken cancellationToken) 
        where TEvent : IEvent
    {
        return Task.CompletedTask;
    }
}
