using System;
using System.Threading.Tasks;
using Autofac;
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Tasks;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch.WhenProcessScriptOutputActionsIsRequested;

[Endpoint("CoreEndpoint")]
public class ProcessScriptOutputActionsSideEffectHandler
    : IHandleMessages<ProcessScriptOutputActionsSideEffect>
{
    readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;

    public ProcessScriptOutputActionsSideEffectHandler(ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider)
    {
        this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
    }

    public async Task Handle(ProcessScriptOutputActionsSideEffect message, IMessageHandlerContext context)
    {
        // Tracing starts before anything else and lasts for the whole handler, so it also covers
        // the unit of work.
        using var _ = ActivitySources.Default.BeginTracingForMessageWithContext(message, context);

        // The id is copied into a local so the registration functions below return this message's
        // id.
        var serverTaskId = message.ServerTaskId;
        await systemScopedUnitOfWorkExecutorProvider.GetExecutor()
            .ForSpace(message.SpaceId)
            .WithAdditionalConfiguration(builder =>
            {
                builder.Register(_ => new ProcessScriptOutputActionsTaskContext(serverTaskId.Value))
                    .As<ITaskContext>()
                    .SingleInstance();
                builder.Register(_ => serverTaskId)
                    .SingleInstance();
                builder.RegisterType<TaskLogStack>().As<ITaskLogStack>().SingleInstance();
                builder.RegisterType<TaskLogStackFactory>().As<ITaskLogStackFactory>().SingleInstance();
            })
            .Execute<IActionCommandServiceMessageProcessor, IMapToKnownExecutionErrorDtoFromException, ITaskLogStack, ITaskLogFactory>(async (actionCommandServiceMessageProcessor, mapToKnownExecutionErrorDtoFromException, taskLogStack, taskLogFactory, ct) =>
            {
                // Sensitive values are registered and the log scope is opened before processing
                // starts, so everything written to the log during processing happens inside this
                // correlation id's scope.
                var taskLog = taskLogFactory.Create(message.CorrelationId);
                using var taskLogScope = taskLogStack.BeginScope(message.CorrelationId);
                taskLog.WithSensitiveValues(message.TargetManifestVariables.GetSensitiveValues());
                // The context's cancellation token reaches the processor through the executor's ct
                // argument.
                await HandleInSpace(message, context, taskLog, actionCommandServiceMessageProcessor, mapToKnownExecutionErrorDtoFromException, ct);
            }, context.CancellationToken);
    }

    /// <summary>
    /// Any exception from processing or from publishing the success event, cancellation included,
    /// is turned into a failure event, so processing errors do not escape this handler.
    /// </summary>
    static async Task HandleInSpace(ProcessScriptOutputActionsSideEffect message,
        IMessageHandlerContext context,
        ITaskLog taskLog,
        IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor,
        IMapToKnownExecutionErrorDtoFromException mapToKnownExecutionErrorDtoFromException,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // The connectivity policy is converted from the message's core contract type to the
            // type the processor expects before the call.
            var unchangedVariables = await actionCommandServiceMessageProcessor.Process(
                message.ScriptOutputActions,
                message.TargetManifestVariables,
                message.UserId,
                MapFromCoreDeploymentConnectivityPolicyDtoToDeploymentConnectivityPolicyDto.Map(message.ConnectivityPolicy),
                message.ManifestVariableSetId,
                taskLog,
                cancellationToken);

            var successEvent = new ScriptOutputActionsProcessedEvent(
                message.ProcessExecutionId,
                unchangedVariables,
                message.SpaceId,
                message.ServerTaskId,
                message.ScriptOutputActionSetId);

            await context.Publish(successEvent);
        }
        catch (Exception ex)
        {
            // The exception is mapped to a known execution error DTO, and the event carries the
            // same execution, space, task and action-set ids as the success event would.
            var errorEvent = new ScriptOutputActionsProcessingFailedEvent(
                message.ProcessExecutionId,
                mapToKnownExecutionErrorDtoFromException.Map(ex),
                message.SpaceId,
                message.ServerTaskId,
                message.ScriptOutputActionSetId);

            await context.Publish(errorEvent);
        }
    }
    /// <summary>
    /// A minimal task context: its Cancel and Pause methods do nothing, IsPaused is always false,
    /// and because the handler passes only the task id, its token is the default and is never
    /// cancelled.
    /// </summary>
    class ProcessScriptOutputActionsTaskContext(string taskId, System.Threading.CancellationToken cancellationToken = default) : ITaskContext
    {
        public string TaskId { get; } = taskId;
        public System.Threading.CancellationToken CancellationToken { get; } = cancellationToken;
        public void Cancel() { }
        public void Cancel(string reason) { }
        public void Pause() { }
        public bool IsPaused() => false;
    }
}
