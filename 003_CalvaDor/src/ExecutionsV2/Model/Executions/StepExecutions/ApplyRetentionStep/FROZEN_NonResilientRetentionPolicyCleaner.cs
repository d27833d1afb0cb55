/*
 * Provides two retention clean-up paths, each wrapped so that its work comes back as an
 * ExecutionOutcome. Offline drop targets are cleaned by a batch created from the target ID and
 * endpoint, and the batch's Clean runs synchronously. Ordinary deployment targets are cleaned by
 * delegating to the ad hoc dispatcher cleaner.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Core.Resources;
namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class FROZEN_NonResilientRetentionPolicyCleaner(FROZEN_OfflineDropTargetFactory offlineDropTargetFactory, AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner)
{
    readonly FROZEN_OfflineDropTargetFactory offlineDropTargetFactory = offlineDropTargetFactory;
    readonly AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner = adHocActionDispatcherRetentionPolicyCleaner;
    public ExecutionOutcome CleanOfflineDropTarget(string deploymentTargetId, ExecutionsOfflineDropEndpoint offlineDropEndpoint, string retentionPolicySet, RetentionUnit retentionPeriodUnit, int retentionPeriodQuantityToKeep, TargetManifest manifest, ITaskLog taskLog, IExecutionCancellation executionCancellation)
    {
        // The synchronous wrapper turns the batch clean into an outcome. A new batch is created on
        // every call.
        return ExecutionOutcome.CreateOutcomeForNonResilientExecution(() =>
        {
            offlineDropTargetFactory.CreateBatch(deploymentTargetId, offlineDropEndpoint)
                .Clean(retentionPolicySet, retentionPeriodUnit, retentionPeriodQuantityToKeep, manifest, taskLog);
        });
    }

    public async Task<ExecutionOutcome> CleanDeploymentTarget(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, RetentionPolicyExecutionId retentionPolicyExecutionId, ExecutionsDeploymentTarget deploymentTarget, string retentionPolicySet, RetentionUnit retentionPeriodUnit, int retentionPeriodQuantityToKeep, ITaskLog taskLog, IExecutionCancellation executionCancellation)
    {
        // The wrapper is given the operation cancellation token and passes it into the lambda as
        // ct, which reaches the dispatcher.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async (ct) =>
        {
            await adHocActionDispatcherRetentionPolicyCleaner.CleanDeploymentTarget(deploymentTarget, retentionPolicySet, retentionPeriodUnit, retentionPeriodQuantityToKeep, taskLog,
                ct);
        }, executionCancellation.OperationCancellationToken);
    }
}
