/*
 * Splits NServiceBus handler invocation so that each handler of an incoming message runs in its
 * own unit of work through IUnitOfWorkExecutor. It first rejects a transport that supplies a SQL
 * or ambient transaction, then looks up the handlers, logs them and tags the metrics with their
 * types. For each handler it resolves the instance from the unit of work's lifetime scope, builds
 * an invoke-handler context and calls the next stage inside an OpenTelemetry activity. A failing
 * handler does not stop later ones: the failures are collected, one is rethrown with its original
 * stack and several become an AggregateException, and only a run with no failures marks the
 * message handled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Extensibility;
using NServiceBus.Pipeline;
using NServiceBus.Transport;
using NServiceBus.Unicast;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class UnitOfWorkPerHandlerStageConnector : StageConnector<IIncomingLogicalMessageContext, IInvokeHandlerContext>
{
    private readonly MessageHandlerRegistry messageHandlerRegistry;
    private readonly ILogger logger;

    public UnitOfWorkPerHandlerStageConnector(MessageHandlerRegistry messageHandlerRegistry, ILogger logger)
    {
        this.messageHandlerRegistry = messageHandlerRegistry;
        this.logger = logger;
    }

    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<IInvokeHandlerContext, Task> stage)
    {
        // Runs first, so a transport transaction is rejected before any handler executes.
        ValidateTransactionMode(context);

        var handlersToInvoke = messageHandlerRegistry.GetHandlersFor(context.Message.MessageType);

        // With no handlers the method returns early and MessageHandled stays unset.
        if (handlersToInvoke.Count == 0)
        {
            logger.Verbose("No message handlers registered for message type {MessageType}. Skipping processing.", context.Message.MessageType);
            return;
        }

        LogHandlersInvocation(context, handlersToInvoke);
        
        // Records the handler types in the service bus OpenTelemetry metric tags.
        context.Extensions.Get<IncomingPipelineMetricTags>()
            .Add(
                "nservicebus.message_handler_types",
                string.Join(';', handlersToInvoke.Select(x => x.HandlerType.FullName))
            );

        // ExceptionDispatchInfo keeps each original stack trace so a single failure can be
        // rethrown unchanged.
        var exceptions = new List<ExceptionDispatchInfo>();
        // Resolved once from the message's builder and reused for every handler.
        var unitOfWorkExecutor = context.Builder.GetRequiredService<IUnitOfWorkExecutor>();

        foreach (var messageHandler in handlersToInvoke)
        {
            // The local function captures the current messageHandler and ignores the token it is
            // given; the next stage gets its cancellation from the invoke context built from the
            // incoming context.
            async Task ExecuteHandler(ILifetimeScope lifetimeScope, CancellationToken _)
            {
                // Resolving from the unit of work's scope gives the handler dependencies that
                // share that scope.
                messageHandler.Instance = lifetimeScope.Resolve(messageHandler.HandlerType);

                var invokeContext = this.CreateInvokeHandlerContext(
                    messageHandler,
                    NoOpCompletableSynchronizedStorageSession.Instance, //this is a way to disable SqlPersistence-specific synchronized storage.
                    context
                );

                // Stores the unit of work's service provider in the invoke context so later
                // pipeline steps can resolve from the same scope.
                var serviceProvider = lifetimeScope.Resolve<IServiceProvider>();
                invokeContext.Extensions.Set(serviceProvider);

                // The activity is null when nothing listens to the source, hence the
                // null-conditional calls below.
                var activity = StartInvokeHandlerActivity(messageHandler);

                try
                {
                    await stage(invokeContext).ConfigureAwait(false);
                    activity?.SetStatus(ActivityStatusCode.Ok);
                }
                catch (Exception exception)
                {
                    if (activity != null) SetErrorStatus(activity, exception);

                    // Rethrown after recording, so the executor call and the catch around it both
                    // see the failure.
                    throw;
                }
                finally
                {
                    activity?.Dispose();
                }
            }

            try
            {
                await unitOfWorkExecutor.Execute<ILifetimeScope>(ExecuteHandler, context.CancellationToken, "Invoke").ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                var messageHandlerName = messageHandler.HandlerType.Name;
                var messageTypeName = context.Message.MessageType.Name;
                logger.Error(exception, "An error occurred while executing {HandlerType} for message {MessageType}", messageHandlerName, messageTypeName);
                exceptions.Add(ExceptionDispatchInfo.Capture(exception));
            }
        }

        if (exceptions.Count == 1)
        {
            // Throw rethrows the captured exception with its original stack trace rather than
            // wrapping it.
            exceptions.Single().Throw();
        }

        if (exceptions.Count > 1)
        {
            // With two failing handlers, both original exceptions become inner exceptions of one
            // AggregateException.
            throw new AggregateException(exceptions.Select(e => e.SourceException));
        }

        // Reached only when every handler succeeded.
        context.MessageHandled = true;
    }

    /// <summary>
    /// Throws when the transport transaction carries either a SqlTransaction or a
    /// System.Transactions.Transaction under the given keys.
    /// </summary>
    private static void ValidateTransactionMode(IIncomingLogicalMessageContext context)
    {
        var contextBag = context.Extensions.Get<TransportTransaction>();
        var sqlConnectionAvailable = contextBag.TryGet("System.Data.SqlClient.SqlTransaction", out SqlTransaction _);
        var sbSqlConnectionAvailable = contextBag.TryGet("System.Transactions.Transaction", out System.Transactions.Transaction _);

        if (sqlConnectionAvailable || sbSqlConnectionAvailable)
            throw new Exception($"{nameof(UnitOfWorkPerHandlerStageConnector)} can only be used with {nameof(TransportTransactionMode)}.{TransportTransactionMode.None}.");
    }

    /// <summary>
    /// Logs at Debug the message type, each header as "key = value" and the handler type names,
    /// each list joined with "; ".
    /// </summary>
    private void LogHandlersInvocation(IIncomingLogicalMessageContext context, List<MessageHandler> handlersToInvoke)
    {
        var headers = context.Headers
            .Select(kvp => kvp.Key + " = " + kvp.Value)
            .ToList();

        var handlers = handlersToInvoke.Select(messageHandler => messageHandler.HandlerType.FullName).ToList();

        logger.Debug(
            "Processing message type: {MessageType}. Message headers: {Headers}. Handlers to invoke: {HandlersToInvoke}",
            context.Message.MessageType,
            string.Join("; ", headers),
            string.Join("; ", handlers)
        );
    }

    private Activity? StartInvokeHandlerActivity(MessageHandler messageHandler)
    {
        var activity = ServiceBusActivitySource.Source.StartActivity("NServiceBus.Diagnostics.InvokeHandler", ActivityKind.Internal);

        activity?.AddTag("nservicebus.handler.handler_type", messageHandler.HandlerType.FullName);

        return activity;
    }

    /// <summary>
    /// Records the failure three ways: the activity status, the otel status tags and an "exception"
    /// event with escaped set to true, since the exception is rethrown.
    /// </summary>
    private void SetErrorStatus(Activity activity, Exception exception)
    {
        activity.SetStatus(ActivityStatusCode.Error, exception.Message);
        
        activity.SetTag("otel.status_code", "ERROR");
        activity.SetTag("otel.status_description", exception.Message);

        activity.AddEvent(
            new ActivityEvent("exception",
                DateTimeOffset.UtcNow,
                new ActivityTagsCollection
                {
                    { "exception.escaped", true },
                    { "exception.type", exception.GetType() },
                    { "exception.message", exception.Message },
                    { "exception.stacktrace", exception.ToString() }
                }
            )
        );

        // Only TaskCanceledException and its subclasses add the cancelled tag; other
        // OperationCanceledException types do not.
        if (exception is TaskCanceledException)
        {
            activity.SetTag("nservicebus.cancelled", true);
        }
    }
}
