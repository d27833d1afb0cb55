/*
 * Handles a ProcessScriptOutputActionsSideEffect message by running the message's script output
 * actions inside a system-scoped unit of work for the message's space. The scope gets singleton
 * registrations for a task context, the server task id and a task log stack and factory before the
 * processor and its helpers are resolved. A task log keyed by the correlation id is created and
 * given the manifest's sensitive values. The actions are then processed, and the outcome is
 * published as either a processed event or a failure event carrying a mapped error.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch.WhenProcessScriptOutputActionsIsRequested;

[Endpoint(EndpointNames.CoreEndpoint)]
public class ProcessScriptOutputActions : IHandleMessages<ProcessScriptOutputActionsSideEffect>
{
    readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;

    public ProcessScriptOutputActions(ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider)
    {
        this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
    }

    public async Task Handle(ProcessScriptOutputActionsSideEffect message, IMessageHandlerContext context)
    {
        // The tracing activity spans the whole unit of work and is disposed when Handle returns.
        using var activity = ActivitySources.Default.BeginTracingForMessageWithContext(message, context);
        // The id is read into a local so that the registration lambdas can capture it.
        var serverTaskId = message.ServerTaskId;
        await systemScopedUnitOfWorkExecutorProvider.GetExecutor()
            .ForSpace(message.SpaceId)
            .WithAdditionalConfiguration(builder =>
            {
                // The task context uses CancellationToken.None and no-op cancel and pause methods,
                // so services in this scope that consult ITaskContext cannot cancel or pause the
                // work through it.
                builder.Register(_ => new ProcessScriptOutputActionsTaskContext(serverTaskId.Value))
                    .As<ITaskContext>()
                    .SingleInstance();
                builder.Register(_ => serverTaskId)
                    .SingleInstance();
                builder.RegisterType<TaskLogStack>().As<ITaskLogStack>().SingleInstance();
                builder.RegisterType<TaskLogStackFactory>().As<ITaskLogStackFactory>().SingleInstance();
            })
            .Execute<IActionCommandServiceMessageProcessor, IMapToKnownExecutionErrorDtoFromException, ITaskLogStack, ITaskLogFactory>(
                async (actionCommandServiceMessageProcessor, mapToKnownExecutionErrorDtoFromException, taskLogStack, taskLogFactory, ct) =>
                {
                    // Both the log and the scope use the message's correlation id, so output from
                    // this processing is grouped under that id.
                    var taskLog = taskLogFactory.Create(message.CorrelationId);
                    var taskLogScope = taskLogStack.BeginScope(message.CorrelationId);
                    try
                    {
                        taskLog.WithSensitiveValues(message.TargetManifestVariables.GetSensitiveValues());
                        await HandleInSpace(message, context, taskLog, actionCommandServiceMessageProcessor, mapToKnownExecutionErrorDtoFromException, ct);
                    }
                    finally
                    {
                        // Ends the log scope even when processing throws.
                        taskLogScope?.Dispose();
                    }
                }, context.CancellationToken);
    }

    /// <summary>
    /// Any exception is turned into a published failure event rather than rethrown, including one
    /// raised while publishing the success event; only an exception while publishing the failure
    /// event escapes to the message pipeline.
    /// </summary>
    static async Task HandleInSpace(
        ProcessScriptOutputActionsSideEffect message,
        IMessageHandlerContext context,
        ITaskLog taskLog,
        IActionCommandServiceMessageProcessor actionCommandServiceMessageProcessor,
        IMapToKnownExecutionErrorDtoFromException mapToKnownExecutionErrorDtoFromException,
        CancellationToken cancellationToken)
        {
            try
            {
                // The connectivity policy is mapped from the core DTO shape into the shape the
                // processor expects before the call.
                var result = await actionCommandServiceMessageProcessor.Process(message.ScriptOutputActions, message.TargetManifestVariables,
                    message.UserId, MapFromCoreDeploymentConnectivityPolicyDtoToDeploymentConnectivityPolicyDto.Map(message.ConnectivityPolicy), message.ManifestVariableSetId, taskLog,
                    cancellationToken);

                var processedEvent = new ScriptOutputActionsProcessedEvent(message.ProcessExecutionId, result, message.SpaceId, message.ServerTaskId,
                    message.ScriptOutputActionSetId);
                await context.Publish(processedEvent);
            }
            catch (Exception ex)
            {
                var failedEvent = new ScriptOutputActionsProcessingFailedEvent(message.ProcessExecutionId,
                    mapToKnownExecutionErrorDtoFromException.Map(ex),
                    message.SpaceId, message.ServerTaskId, message.ScriptOutputActionSetId);
                await context.Publish(failedEvent);
            }
        }

    /// <summary>
    /// Minimal ITaskContext carrying only the server task id for this processing; Cancel, Pause and
    /// IsPaused have no effect.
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
