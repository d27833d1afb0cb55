/*
 * Applies a retention policy to one deployment target and reports the outcome as a published
 * event. The handler loads the target by id and maps it, with the endpoint service, into the
 * executions model. It then hands the target to the retention cleaner together with the policy
 * set, period unit and quantity to keep. Whether cleaning succeeds or fails, the log entries
 * gathered in the task log travel back on the event, alongside the process, retention policy and
 * step execution ids.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CleanDeploymentTargetSideEffectHandler : IHandleSideEffect<CleanDeploymentTargetSideEffect>
{
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly IEndpointService endpointService;
    readonly AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner;

    public CleanDeploymentTargetSideEffectHandler(
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IEndpointService endpointService,
        AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.endpointService = endpointService;
        this.adHocActionDispatcherRetentionPolicyCleaner = adHocActionDispatcherRetentionPolicyCleaner;
    }

    public async Task Handle(CleanDeploymentTargetSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CleanDeploymentTargetSideEffect");
        // Created before the try so that the catch block can still flush whatever was logged
        // before a failure.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        try
        {
            // A failed lookup throws into the catch below, so a target that cannot be loaded
            // becomes a cleaning-failed event rather than an exception escaping the handler.
            var deploymentTarget = await deploymentTargetDocumentStore.GetAsync(message.DeploymentTargetId.Value, context.CancellationToken);
            await adHocActionDispatcherRetentionPolicyCleaner.CleanDeploymentTarget(
                MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointService),
                message.RetentionPolicySet,
                message.RetentionPeriodUnit,
                message.RetentionPeriodQuantityToKeep,
                taskLog,
                context.CancellationToken);

            var result = new DeploymentTargetCleanedServiceBusEvent(message.ProcessExecutionId, message.RetentionPolicyExecutionId, message.StepExecutionId, taskLog.FlushToDtos());
            await context.Publish(result);
        }
        catch (Exception e)
        {
            // Every exception, cancellation included, is turned into a known error DTO and
            // published. Nothing is rethrown, so Handle itself completes normally on this path.
            var result = new DeploymentTargetCleaningFailedServiceBusEvent(message.ProcessExecutionId, message.RetentionPolicyExecutionId, message.StepExecutionId, KnownExecutionErrorDtoMapper.FromException(e), taskLog.FlushToDtos());
            await context.Publish(result);
        }
    }
}
