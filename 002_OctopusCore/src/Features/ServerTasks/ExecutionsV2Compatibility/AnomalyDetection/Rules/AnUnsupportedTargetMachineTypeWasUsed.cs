/*
 * Checks whether a deployment or runbook run sent work to target machines that were registered
 * while the task ran and are of a type the V2 pipeline does not support. The instance
 * DetectAnomaly finds the task's deployment or runbook run by task id and takes its machine ids,
 * space and environment. It then loads those targets and the MachineAdded events raised in the
 * task's time window. The static DetectAnomaly compares the two lists and asks
 * V2PipelineSupportedMachineTypes which of the matching targets are unsupported, with the three
 * feature toggles passed along. Any unsupported type gives one anomaly description.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection.Rules;

public class AnUnsupportedTargetMachineTypeWasUsed(
    IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
    IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
    IDocumentStore<DeploymentTarget, string> deploymentTargetStore,
    IReadOnlyDocumentStore<Event, string> eventsStore,
    AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle,
    AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle,
    UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
    : IDetectServerTaskExecutionAnomalyRule
{
    /// <summary>
    /// Keeps the primary-constructor parameter as a field, and the instance DetectAnomaly passes
    /// this field to the static overload.
    /// </summary>
    private readonly UseCommonOfflineDropFeatureToggle commonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;

    /// <summary>
    /// If no deployment or runbook run row matches the task id, or the task is neither kind, this
    /// returns NoAnomalyDetected.
    /// </summary>
    public async Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(ServerTask serverTask, CancellationToken cancellationToken)
    {
        ReferenceCollection? deployedToMachineIds = null;
        SpaceId? spaceId = null;
        DeploymentEnvironmentId? environmentId = null;

        if (serverTask.IsDeployment())
        {
            var deployment = await deploymentDocumentStore.Query().Where(d => d.TaskId == serverTask.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (deployment == null)
            {
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
            }

            deployedToMachineIds = deployment.DeployedToMachineIds;
            spaceId = deployment.SpaceId;
            environmentId = deployment.EnvironmentId;
        }

        // This check runs even after the deployment branch, so if a task passed both checks, the
        // runbook run's values would replace the deployment's.
        if (serverTask.IsRunbookRun())
        {
            var runbookRun = await runbookRunDocumentStore.Query().Where(d => d.TaskId == serverTask.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (runbookRun == null)
            {
                return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
            }

            deployedToMachineIds = runbookRun.DeployedToMachineIds;
            spaceId = runbookRun.SpaceId;
            environmentId = runbookRun.EnvironmentId;
        }

        // These stay null when neither branch ran. Without this guard, the queries below would get
        // null arguments.
        if (deployedToMachineIds is null || spaceId is null || environmentId is null)
        {
            return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
        }

        var allMachinesWeDeployedTo = await FetchAllTargetsDeployedTo(cancellationToken, deployedToMachineIds);
        var machinesAddedDuringExecution =
            await MachineCreatedEventsRelevantToTheDeployment(serverTask, cancellationToken, spaceId, environmentId);

        return await DetectAnomaly(machinesAddedDuringExecution, allMachinesWeDeployedTo,
            allowOfflineDropOnResilientPipelineFeatureToggle,
            allowSshOnResilientPipelineFeatureToggle,
            commonOfflineDropFeatureToggle, cancellationToken);
    }

    /// <summary>
    /// Static and free of stores, so callers can pass in events and targets they already hold. Only
    /// targets that appear both in the deployed-to list and in a MachineAdded event are checked.
    /// </summary>
    public static async Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(List<Event> machinesAddedDuringExecution,
        IReadOnlyList<DeploymentTarget> allMachinesWeDeployedTo,
        AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle,
        AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle,
        CancellationToken cancellationToken)
    {
        // Gathers every document id from the events into a set for lookups. For example, if the
        // task deployed to A, B and C, and the events name B and D, only B is passed on. D is
        // ignored because the task did not deploy to it.
        var relatedIdsInEvents = machinesAddedDuringExecution
            .SelectMany(e => e.RelatedDocumentIds)
            .Distinct()
            .ToHashSet();

        var unSupportedMachinesUsedInDeployment =
            await V2PipelineSupportedMachineTypes.GetUnsupportedTargetTypes(
                allMachinesWeDeployedTo
                    .Where(m => relatedIdsInEvents.Contains(m.Id))
                    .ToList(),
                allowOfflineDropOnResilientPipelineFeatureToggle,
                allowSshOnResilientPipelineFeatureToggle,
                useCommonOfflineDropFeatureToggle,
                cancellationToken);

        // The description holds the list of unsupported types returned by the check, substituted
        // for the {MachineTypes} placeholder.
        if (unSupportedMachinesUsedInDeployment.Any())
        {
            return ExecutionAnomalyDetectionRuleResult.AnomalyDetected(new[]
            {
                ExecutionAnomalyDescription.Create(
                    "The task deployed to unsupported targets types: ({MachineTypes}), that did not exist at the start of the deployment.",
                    unSupportedMachinesUsedInDeployment)
            });
        }

        return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
    }

    /// <summary>
    /// Loads only the target documents whose ids appear in the deployment or run's
    /// DeployedToMachineIds. Ids with no stored target drop out.
    /// </summary>
    private async Task<List<DeploymentTarget>> FetchAllTargetsDeployedTo(CancellationToken cancellationToken,
        ReferenceCollection deployedToMachineIds)
    {
        return await deploymentTargetStore.Query()
            .Where(m => deployedToMachineIds.Contains(m.Id))
            .ToListAsync(cancellationToken);
    }

    private async Task<List<Event>> MachineCreatedEventsRelevantToTheDeployment(ServerTask serverTask,
        CancellationToken cancellationToken, SpaceId spaceId, DeploymentEnvironmentId environmentId)
    {
        // The time window includes both ends, from task start to task completion. Events must also
        // match the task's space and environment, so a machine added in another environment during
        // the same window is not counted.
        var machinesAddedDuringDeploy = await eventsStore.Query()
            .Where(e => e.Occurred >= serverTask.StartTime)
            .Where(e => e.Occurred <= serverTask.CompletedTime)
            .Where(e => e.SpaceId != null && e.SpaceId == spaceId)
            .Where(e => e.EnvironmentId == environmentId)
            .Where(e => e.Category == EventCategory.MachineAdded)
            .ToListAsync(cancellationToken);

        return machinesAddedDuringDeploy;
    }

    /// <summary>
    /// The name this rule reports itself by, separate from the class name.
    /// </summary>
    public string RuleName()
    {
        return "UnsupportedTargetUsed";
    }
}
