/*
 * Holds deploy server tasks back while a deployment freeze is active. AppliesTo limits the check
 * to tasks named "Deploy" when the precondition toggle is on and the task's deployment has active
 * freezes. Check repeats that gate, then decides: an autoscale override lets the task run, manual
 * overrides are logged, and any active freeze not covered by a manual override fails the
 * precondition. Check creates the task log for the task's correlation id, and the private log
 * helpers fetch that same log with Get, so they rely on Create having run first.
 */
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart;

class DeploymentFreezeServerTaskPrecondition : ITaskPrecondition
{
    readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deployments;
    readonly DeploymentFreezePreconditionFeatureToggle deploymentFreezePreconditionFeatureToggle;
    readonly ITaskLogFactory taskLogFactory;
    readonly IDeploymentFreezeChecker deploymentFreezeChecker;

    public DeploymentFreezeServerTaskPrecondition(IReadOnlyDocumentStore<Deployment, DeploymentId> deployments, DeploymentFreezePreconditionFeatureToggle deploymentFreezePreconditionFeatureToggle, ITaskLogFactory taskLogFactory, IDeploymentFreezeChecker deploymentFreezeChecker)
    {
        this.deployments = deployments;
        this.deploymentFreezePreconditionFeatureToggle = deploymentFreezePreconditionFeatureToggle;
        this.taskLogFactory = taskLogFactory;
        this.deploymentFreezeChecker = deploymentFreezeChecker;
    }

    public string PreconditionName => "Deployment Freeze Precondition";

    public async Task<bool> AppliesTo(ServerTask task, CancellationToken cancellationToken)
    {
        // The && chain short-circuits, so the toggle is read only for deploy tasks and the
        // deployment is fetched and checked only when the toggle is on; the freeze list is
        // discarded here.
        return task.Name == "Deploy" &&
               await deploymentFreezePreconditionFeatureToggle.IsEnabled(cancellationToken) &&
               deploymentFreezeChecker.HasActiveDeploymentFreezes(await deployments.GetAsync(task.GetDeploymentId(), cancellationToken), out var _);
    }

    public async Task<TaskPreconditionCheckResult> Check(ServerTask task, CancellationToken cancellationToken)
    {
        if (!await AppliesTo(task, cancellationToken))
        {
            return TaskPreconditionCheckResult.RunNow(PreconditionName);
        }

        // The deployment is loaded again because AppliesTo does not hand back the active freezes
        // that Check needs for logging and for the override comparison.
        var deployment = await deployments.GetAsync(task.GetDeploymentId(), cancellationToken);
        if (!deploymentFreezeChecker.HasActiveDeploymentFreezes(deployment, out var activeFreezes))
        {
            return TaskPreconditionCheckResult.RunNow(PreconditionName);
        }
        var correlationId = task.GetCorrelationId();
        var taskLog = taskLogFactory.Create(correlationId);
        taskLog.Info("Deployment freeze precondition check");

        // Check for autoscale override first - it allows the deployment regardless of manual overrides
        if (deploymentFreezeChecker.HasAutoscaleDeploymentFreezeOverride(deployment, out var autoscaleOverride))
        {
            LogAutoScaleOverride(activeFreezes, correlationId, autoscaleOverride!.Reason);

            return TaskPreconditionCheckResult.RunNow(PreconditionName);
        }

        // This step only logs; even when it returns false the out list is set, possibly empty, so
        // the next step still gets a collection.
        if (deploymentFreezeChecker.HasManualDeploymentFreezeOverrides(deployment, out var manualDeploymentFreezeOverrides))
        {
            LogOverrides(activeFreezes, manualDeploymentFreezeOverrides, correlationId);
        }

        // With no manual overrides every active freeze remains, so the task fails whenever freezes
        // are active and there is no autoscale override.
        if (deploymentFreezeChecker.HasActiveFreezesWithoutManualOverrides(activeFreezes, manualDeploymentFreezeOverrides, out var activeFreezesWithoutOverrides))
        {
            LogFreezes(activeFreezesWithoutOverrides, correlationId);
            return TaskPreconditionCheckResult.Fail("Deployment freeze", PreconditionName);
        }
        taskLogFactory.Finish(taskLog);

        return TaskPreconditionCheckResult.RunNow(PreconditionName);
    }

    void LogAutoScaleOverride(IReadOnlyCollection<DeploymentFreeze> activeFreezes, CorrelationId correlationId, string reason)
    {
        if(!activeFreezes.Any())
        {
            return;
        }
        var taskLog = taskLogFactory.Get(correlationId);
        taskLog.Info(reason);
    }

    void LogOverrides(IReadOnlyCollection<DeploymentFreeze> activeFreezes, IReadOnlyCollection<ManualDeploymentFreezeOverride> overrides, CorrelationId correlationId)
    {
        foreach (var o in overrides)
        {
            // For each override, picks the active freezes it names; e.g. an override listing {A,
            // D} against active A and B yields [A], because ids of inactive freezes are ignored.
            var overridenFreezes = activeFreezes.Where(f => o.FreezeIds.Contains(f.Id)).ToList();
            LogOverride(overridenFreezes, o.Reason, correlationId);
        }
    }

    void LogOverride(IReadOnlyCollection<DeploymentFreeze> overridenFreezes, string reason, CorrelationId correlationId)
    {
        // An override that names no active freeze writes nothing.
        if(overridenFreezes.Count == 0)
        {
            return;
        }
        var taskLog = taskLogFactory.Get(correlationId);
        // Plural and ReadableJoin build the noun from the freeze count and join the names with
        // "and", and the override's reason follows.
        taskLog.Info($"Overriding deployment {"freeze".Plural(overridenFreezes.Count)} {overridenFreezes.Select(f => f.Name).ReadableJoin("and")}: {reason}.");
    }

    void LogFreezes(IReadOnlyCollection<DeploymentFreeze> freezes, CorrelationId correlationId)
    {
        if(freezes.Count == 0)
        {
            return;
        }
        var taskLog = taskLogFactory.Get(correlationId);
        // The blocking freezes are written as an error, so they are named in the task log before
        // Check returns Fail.
        taskLog.Error($"Active deployment {"freeze".Plural(freezes.Count)} {freezes.Select(f => f.Name).ReadableJoin("and")}.");
    }
}
