/*
 * Handles a service bus request to process script output actions. It opens a system-scoped unit of
 * work for the message's space and registers a task context, the server task id and task log stack
 * types into that scope. It then resolves the action processor, error mapper, log stack and log
 * factory, creates a task log keyed by the message's correlation id and runs the actions. If
 * Process or publishing the success event throws, the exception is caught and published as a
 * failed event instead of leaving Handle. Either event carries the process execution id, space,
 * server task and action set id, so the receiver can match it to the request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.ServiceBus.Abstractions;
using CalvaDor.MessageContracts;
using static Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromCoreDeploymentConnectivityPolicyDtoToDeploymentConnectivityPolicyDto;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenProcessScriptOutputActionsIsRequested;

public class ProcessScriptOutputActions : IHandleMessages<ProcessScriptOutputActionsSideEffect>
{
    readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;

    public ProcessScriptOutputActions(ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider)
    {
        this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
    }

    public async Task Handle(ProcessScriptOutputActionsSideEffect message, IMessageHandlerContext context)
    {
        // The tracing activity covers the whole handler and is disposed when Handle returns,
        // whether it succeeds or throws.
        using var _ = ActivitySources.Tasks.BeginTracingForMessageWithContext(message, context);
        var serverTaskId = message.ServerTaskId;
        await systemScopedUnitOfWorkExecutorProvider
                .GetExecutor()
                .ForSpace(message.SpaceId)
            .WithAdditionalConfiguration(
                builder =>
                {
                    // The task context is built with the one-argument constructor, so it reports
                    // CancellationToken.None; cancellation for the work itself comes from the
                    // token passed to Execute.
                    builder
                        .Register(_ => new ProcessScriptOutputActionsTaskContext(serverTaskId.Value))
                        .As<ITaskContext>()
                        .SingleInstance();
                    // Registers the message's server task id as a singleton in this scope, so any
                    // component in the unit of work that resolves it gets this task's id.
                    builder.Register(_ => serverTaskId).SingleInstance();
                    // SingleInstance makes the ITaskLogStack resolved in Execute the same instance
                    // that every other component in this scope receives.
                    builder.RegisterType<TaskLogStack>().As<ITaskLogStack>().SingleInstance();
                    builder.RegisterType<TaskLogStackFactory>().As<ITaskLogStackFactory>().SingleInstance();
                })
            .Execute(async (IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor, IMapToKnownExecutionErrorDtoFromException mapToKnownExecutionErrorDtoFromException, ITaskLogStack taskLogStack, ITaskLogFactory taskLogFactory, CancellationToken ct) =>
                {
                    // The log and its stack scope use the same correlation id, so log output from
                    // processing is grouped under this request.
                    var taskLog = taskLogFactory.Create(message.CorrelationId);
                    var taskLogScope = taskLogStack.BeginScope(message.CorrelationId);
                    try
                    {
                        // Sensitive values from the manifest variables are registered on the log
                        // before processing starts, so they are in place for everything logged
                        // during the run.
                        taskLog.WithSensitiveValues(message.TargetManifestVariables.GetSensitiveValues());
                        await HandleInSpace(message, context, taskLog, actionCommandServiceMessageProcessor, mapToKnownExecutionErrorDtoFromException, ct);
                    }
                    finally
                    {
                        // BeginScope may return null, hence the null-conditional call; the finally
                        // block ends the scope even when processing throws.
                        taskLogScope?.Dispose();
                    }
                }, context.CancellationToken);
    }

    private static async Task HandleInSpace(ProcessScriptOutputActionsSideEffect message, IMessageHandlerContext context, ITaskLog taskLog, IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor, IMapToKnownExecutionErrorDtoFromException mapToKnownExecutionErrorDtoFromException, CancellationToken cancellationToken)
    {
        try
        {
            // The connectivity policy is converted with the statically imported Map before it
            // reaches the processor.
            var actionsProcessResult = await actionCommandServiceMessageProcessor.Process(
                message.ScriptOutputActions,
                message.TargetManifestVariables,
                message.UserId,
                message.ConnectivityPolicy.Map(),
                message.ManifestVariableSetId,
                taskLog,
                cancellationToken);

            var processedEvent = new ScriptOutputActionsProcessedEvent(
                message.ProcessExecutionId,
                actionsProcessResult,
                message.SpaceId,
                message.ServerTaskId,
                message.ScriptOutputActionSetId);
            // Published only after Process completes, carrying its result; if this publish throws,
            // the catch below publishes a failed event.
            await context.Publish(processedEvent);
        }
        catch (Exception ex)
        {
            // The exception is converted into a known execution error DTO, so the failure is
            // reported as an event rather than by rethrowing.
            var failedEvent = new ScriptOutputActionsProcessingFailedEvent(
                message.ProcessExecutionId,
                mapToKnownExecutionErrorDtoFromException.Map(ex),
                message.SpaceId,
                message.ServerTaskId,
                message.ScriptOutputActionSetId);
            await context.Publish(failedEvent);
        }
    }

    /// <summary>
    /// Minimal task context for this handler: Cancel, Cancel(reason) and Pause do nothing, and
    /// IsPaused always returns false.
    /// </summary>
    class ProcessScriptOutputActionsTaskContext : ITaskContext
    {
        public ProcessScriptOutputActionsTaskContext(string taskId, CancellationToken cancellationToken)
        {
            TaskId = taskId;
            CancellationToken = cancellationToken;
        }

        public ProcessScriptOutputActionsTaskContext(string taskId) : this(taskId, CancellationToken.None)
        {
        }

        public string TaskId { get; }
        public CancellationToken CancellationToken { get; }
        public void Cancel()
        {
        }

        public void Cancel(string reason)
        {
        }

        public void Pause()
        {
        }

        public bool IsPaused()
        {
            return false;
        }
    }
}
