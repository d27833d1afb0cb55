/*
 * Applies a step template version to the deployment and runbook process actions listed in the task
 * arguments. Execute handles deployment processes first and runbooks second. Each pass opens a
 * task log block, keys the matching entries by process id and calls UpdateActions. UpdateActions
 * updates each process in its own unit of work through ActionTemplateActionsUpdater, so a rejected
 * or failing process is logged as an error while the rest still run. The task completes normally
 * even when processes fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.UpdateStepTemplateUsage;

public class UpdateStepTemplateUsageTaskArguments
{
    public ActionTemplateId ActionTemplateId { get; set; }
    public int ActionTemplateVersion { get; set; }
    /// <summary>
    /// Each entry gives a process id, its process type, an optional GitRef and the action ids to
    /// update; process ids must be unique within a type because each pass keys a dictionary on
    /// them.
    /// </summary>
    public ActionsUpdateProcessResource[] ActionsToUpdate { get; set; }
    /// <summary>
    /// Both dictionaries start empty, and UpdateAction also substitutes empty ones when a caller
    /// sets them to null.
    /// </summary>
    public IDictionary<string, PropertyValueResource> DefaultPropertyValues { get; set; } = new Dictionary<string, PropertyValueResource>();
    public IDictionary<string, PropertyValueResource> Overrides { get; set; } = new Dictionary<string, PropertyValueResource>();
}

[TaskController("UpdateStepTemplateUsages", typeof(UpdateStepTemplateUsageTaskArguments))]
public class UpdateStepTemplateUsageTaskController : ITaskController
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly Lazy<ISpecificSpacePartition> spacePartition;
    private readonly UpdateStepTemplateUsageTaskArguments taskArgs;
    private readonly ITaskLogFactory taskLogFactory;
    private readonly ITaskLog taskLog;
    private readonly ILogger logger;
    /// <summary>
    /// Each pass assigns its block logger here before use and finishes it at the end of that pass.
    /// </summary>
    private ITaskLog updatingDeploymentProcessActionsCorrelator;
    private ITaskLog updatingRunbookActionsCorrelator;

    public UpdateStepTemplateUsageTaskController(IUnitOfWorkExecutor unitOfWorkExecutor, UpdateStepTemplateUsageTaskArguments taskArgs, ITaskLog taskLog, ILogger logger, ITaskLogFactory taskLogFactory, Lazy<ISpecificSpacePartition> spacePartition)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskArgs = taskArgs;
        this.taskLog = taskLog;
        this.logger = logger;
        this.taskLogFactory = taskLogFactory;
        this.spacePartition = spacePartition;
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        taskLog.Info($"Begin usage update for actions using step template {taskArgs.ActionTemplateId}");
        // ActionsToUpdate must be non-null, because its Length is read here before either pass
        // runs.
        taskLog.Info($"Starting update for {taskArgs.ActionsToUpdate.Length} actions");

        await UpdateDeploymentProcesses(cancellationToken);
        await UpdateRunbookProcesses(cancellationToken);

        taskLog.Info($"Update for actions using {taskArgs.ActionTemplateId} has completed");
    }

    private async Task UpdateDeploymentProcesses(CancellationToken cancellationToken)
    {
        updatingDeploymentProcessActionsCorrelator = taskLogFactory.CreateBlock(taskLog, "Update deployment process actions");
        // Only deployment entries with no GitRef are taken, so a deployment entry with a GitRef is
        // updated by neither pass.
        var deploymentActionResources = taskArgs.ActionsToUpdate
            .Where(a => a.ProcessType == ProcessType.Deployment && string.IsNullOrEmpty(a.GitRef))
            .ToDictionary(a => a.ProcessId);
        await UpdateActions(updatingDeploymentProcessActionsCorrelator, deploymentActionResources, cancellationToken);
        updatingDeploymentProcessActionsCorrelator.Info("Deployment process actions update completed");
        taskLogFactory.Finish(updatingDeploymentProcessActionsCorrelator);
    }

    private async Task UpdateRunbookProcesses(CancellationToken cancellationToken)
    {
        updatingRunbookActionsCorrelator = taskLogFactory.CreateBlock(taskLog, "Update runbook actions");
        // Runbook entries are taken whatever their GitRef; entries of any other ProcessType match
        // neither pass.
        var runbookActionResources = taskArgs.ActionsToUpdate
            .Where(a => a.ProcessType == ProcessType.Runbook)
            .ToDictionary(a => a.ProcessId);
        await UpdateActions(updatingRunbookActionsCorrelator, runbookActionResources, cancellationToken);
        updatingRunbookActionsCorrelator.Info("Runbook actions update completed");
        taskLogFactory.Finish(updatingRunbookActionsCorrelator);
    }

    private async Task UpdateActions(ILog taskCorrelator, Dictionary<string, ActionsUpdateProcessResource> actionResources, CancellationToken cancellationToken)
    {
        // Every process runs in its own unit of work, so an error in one process does not stop
        // later processes from being attempted.
        foreach (var (processId, actionsUpdateResource) in actionResources)
        {
            // For ActionIds A1 and A2 the log reads "Updating actions [A1,A2] for" followed by the
            // process id; a single id drops the "s".
            var extraS = actionsUpdateResource.ActionIds.Length > 1 ? "s" : "";
            var actionIds = '[' + string.Join(',', actionsUpdateResource.ActionIds) + ']';
            taskCorrelator.Info($"Updating action{extraS} {actionIds} for {processId}");
            try
            {
                await unitOfWorkExecutor.Execute<ActionTemplateActionsUpdater>(async (actionsUpdater, ct) =>
                {
                    var updateResult = await UpdateAction(actionsUpdater, actionsUpdateResource, ct);
                    // A non-success outcome is only logged by name; nothing is thrown, so the unit
                    // of work callback finishes normally.
                    if (updateResult != ActionTemplateActionsUpdateOutcome.Success)
                        taskCorrelator.Error(processId + " could not be updated: " + updateResult + ". Please manually update to resolve.");
                    else
                        taskCorrelator.Info(processId + " updated successfully");
                }, cancellationToken, nameof(UpdateActions));
            }
            catch (Exception ex)
            {
                // Exceptions from the unit of work or the updater are reduced to their message,
                // and the loop moves on to the next process.
                taskCorrelator.Error(processId + " could not be updated: " + ex.Message);
            }
        }
    }

    private async Task<ActionTemplateActionsUpdateOutcome> UpdateAction(ActionTemplateActionsUpdater actionsUpdater, ActionsUpdateProcessResource actionsUpdateResource, CancellationToken ct)
    {
        // The request covers one process and carries the space id, template id, version, defaults
        // and overrides. The lazy space partition is first resolved here on the first update.
        // Item1 of the updater's tuple is the outcome that UpdateActions checks.
        var updateRequest = new ActionTemplateActionsUpdaterRequest(spacePartition.Value.SpaceId, taskArgs.ActionTemplateId, taskArgs.ActionTemplateVersion, taskArgs.DefaultPropertyValues ?? new Dictionary<string, PropertyValueResource>(), taskArgs.Overrides ?? new Dictionary<string, PropertyValueResource>(), [actionsUpdateResource]);
        var result = await actionsUpdater.Update(updateRequest, logger, ct);
        return result.Item1;
    }
}
