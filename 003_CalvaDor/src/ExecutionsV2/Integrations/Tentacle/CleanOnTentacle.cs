/*
 * Applies a retention policy to one deployment target and reports the result as a bus event. The
 * handler loads the target document by id and maps it into the executions model with the endpoint
 * service. It then passes the target and the message's retention settings to the retention-policy
 * cleaner, which writes its progress into a RemoteTaskLog. Loading, mapping, cleaning and the
 * success publish all sit in one try block, so an exception in any of them produces a
 * cleaning-failed event instead. Both outcomes include the flushed log lines.
 */
using System;
using System.Threading.Tasks;
using NodaTime;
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
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    [Endpoint("ExecutionsEndpoint")]
    public class CleanOnTentacle : IHandleSideEffect<CleanDeploymentTargetSideEffect>
    {
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IEndpointService endpointService;
        private readonly AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner;

        public CleanOnTentacle(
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
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CleanDeploymentTargetSideEffect");

            // This is created outside the try, so the catch can flush the lines written before a
            // failure.
            var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
            
            try
            {
                // The target is read from the store while the message is handled; the message
                // itself carries only the id.
                var deploymentTarget = await deploymentTargetDocumentStore.GetAsync(message.DeploymentTargetId.Value, context.CancellationToken);

                // The policy set, period unit and quantity to keep are passed through unchanged;
                // the cleaner applies them to the mapped target and logs into taskLog.
                await adHocActionDispatcherRetentionPolicyCleaner.CleanDeploymentTarget(
                    MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointService),
                    message.RetentionPolicySet,
                    message.RetentionPeriodUnit,
                    message.RetentionPeriodQuantityToKeep,
                    taskLog,
                    context.CancellationToken);
                
                // The log is flushed only after the clean has finished, so this event holds the
                // full log.
                var succeededEvent = new DeploymentTargetCleanedServiceBusEvent(
                    message.ProcessExecutionId,
                    message.RetentionPolicyExecutionId,
                    message.StepExecutionId,
                    taskLog.FlushToDtos()
                    );
                await context.Publish(succeededEvent);
            }
            catch (Exception ex)
            {
                // The error details are mapped from the exception, and the log lines written
                // before the failure are added.
                var failedEvent = new DeploymentTargetCleaningFailedServiceBusEvent(
                    message.ProcessExecutionId,
                    message.RetentionPolicyExecutionId,
                    message.StepExecutionId,
                    KnownExecutionErrorDtoMapper.FromException(ex),
                    taskLog.FlushToDtos()
                    );
                await context.Publish(failedEvent);
            }
        }
    }
}
