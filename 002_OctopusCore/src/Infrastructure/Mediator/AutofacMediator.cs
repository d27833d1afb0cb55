/*
 * Dispatches commands, requests, broadcast requests and events to handlers resolved from an
 * Autofac lifetime scope, and wraps each dispatch in an ActivitySource span. Every dispatch runs
 * the same pipeline: each extension's Before hook in array order, then the handler or handlers,
 * then the After hooks in reverse order, so the first extension wraps all the others. Commands and
 * requests resolve exactly one handler. Broadcasts and events resolve an array of handlers and run
 * them one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Versioning;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.Mediator
{
    internal class AutofacMediator : IMediator
    {
        /// <summary>
        /// StartActivity returns null when no listener samples the source, which is why every tag
        /// call below uses the null-conditional operator.
        /// </summary>
        private static readonly ActivitySource ActivitySource = new(
            "Octopus.Mediator",
            typeof(AutofacMediator).Assembly.GetInformationalVersion());

        private readonly ILifetimeScope lifetimeScope;
        /// <summary>
        /// Array order matters: Before hooks walk it forward and After hooks walk it backward, so
        /// the extension at index 0 runs first and finishes last.
        /// </summary>
        private readonly IMediatorExtension[] extensions;

        public AutofacMediator(ILifetimeScope lifetimeScope, IMediatorExtension[] extensions)
        {
            this.lifetimeScope = lifetimeScope;
            this.extensions = extensions;
        }

        public async Task<TResponse> Do<TCommand, TResponse>(ICommand<TCommand, TResponse> command,
            CancellationToken cancellationToken) where TCommand : ICommand<TCommand, TResponse>
        {
            // The using declaration disposes the span when the method ends, so its duration covers
            // the hooks as well as the handler.
            using var activity = ActivitySource.StartActivity("Mediator.Do " + typeof(TCommand).Name);
            activity?.SetTag("octopus.mediator.type", typeof(TCommand).Name);
            // Hooks are awaited one at a time; if one throws, the handler is never called.
            foreach (var ext in extensions) await ext.BeforeCommand(command, lifetimeScope, cancellationToken);
            // If the handler throws, none of the After hooks run, because nothing here catches or
            // uses finally.
            var response = await lifetimeScope.Resolve<IHandleCommand<TCommand, TResponse>>().Handle((TCommand)command, cancellationToken);
            foreach (var ext in extensions.Reverse()) await ext.AfterCommand(command, response, lifetimeScope, cancellationToken);
            return response;
        }

        public async Task<TResponse> Request<TRequest, TResponse>(IRequest<TRequest, TResponse> request,
            CancellationToken cancellationToken) where TRequest : IRequest<TRequest, TResponse>
        {
            using var activity = ActivitySource.StartActivity("Mediator.Request " + typeof(TRequest).Name);
            activity?.SetTag("octopus.mediator.type", typeof(TRequest).Name);
            foreach (var ext in extensions) await ext.BeforeRequest(request, lifetimeScope, cancellationToken);
            var response = await lifetimeScope.Resolve<IHandleRequest<TRequest, TResponse>>().Handle((TRequest)request, cancellationToken);
            foreach (var ext in extensions.Reverse()) await ext.AfterRequest(request, response, lifetimeScope, cancellationToken);
            return response;
        }

        /// <summary>
        /// This is an async iterator, so nothing in it runs until the caller starts enumerating,
        /// not even the Before hooks or the span. The span stays open until enumeration finishes or
        /// the enumerator is disposed.
        /// </summary>
        public async IAsyncEnumerable<TResponse> BroadcastRequest<TRequest, TResponse>(IBroadcastRequest<TRequest, TResponse> request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) where TRequest : IBroadcastRequest<TRequest, TResponse>
        {
            using var activity = ActivitySource.StartActivity("Broadcast " + typeof(TRequest).Name);
            
            activity?.SetTag("octopus.mediator.type", typeof(TRequest).Name);
            foreach (var ext in extensions) await ext.BeforeBroadcastRequest(request, lifetimeScope, cancellationToken);
            // Handlers are drained one at a time, so responses arrive grouped by handler. An empty
            // array yields nothing, but the Before hooks have still run.
            var handlers = lifetimeScope.Resolve<IHandleBroadcastRequest<TRequest, TResponse>[]>();
            foreach (var handler in handlers)
            {
                await foreach (var response in handler.Handle((TRequest)request, cancellationToken).WithCancellation(cancellationToken))
                {
                    // After hooks run for each response before that response reaches the caller.
                    foreach (var ext in extensions.Reverse()) await ext.AfterEachBroadcastRequest(request, response, lifetimeScope, cancellationToken);

                    yield return response;
                }
            }
        }

        public async Task Publish<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : IEvent
        {
            var eventType = typeof(TEvent).FriendlyName();
            using var activity = ActivitySource.StartActivity($"Publish Api Event {eventType}");
            activity?.SetTag("octopus.mediator.type", eventType);

            foreach (var ext in extensions) await ext.BeforePublish(@event, lifetimeScope, cancellationToken);
            var handlers = lifetimeScope.Resolve<IHandleEvent<TEvent>[]>();
            if (handlers.Length > 0)
            {
                foreach (var handler in handlers)
                {
                    // Each handler gets its own child span, which is disposed at the end of its
                    // loop iteration.
                    using var handlerActivity = ActivitySource.StartActivity($"Invoking Api event handler {handler.GetType().Name}");
                    handlerActivity?.SetTag("octopus.event.type.name", eventType);
                    handlerActivity?.SetTag("octopus.event_handler.type.name", handler.GetType().Name);
                    await handler.Handle(@event, cancellationToken);
                }
            }
            else
            {
                if (activity is not null)
                {
                    // When no handler exists, clearing the Recorded flag marks the span as not
                    // recorded, so tracing exporters that honour the flag drop it.
                    activity.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
                }
            }

            // After hooks run whether or not any handler was found.
            foreach (var ext in extensions.Reverse()) await ext.AfterPublish(@event, lifetimeScope, cancellationToken);
        }
    }
}
