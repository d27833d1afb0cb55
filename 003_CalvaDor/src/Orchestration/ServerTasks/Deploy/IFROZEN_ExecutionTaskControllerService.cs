/*
 * Declares the operations a deployment task controller offers for running an execution plan: it
 * finds targets, sets up guided failure, moves through planned steps and releases leased workers.
 * Two members take the work itself as a delegate. The implementation calls that delegate with its
 * own dependencies: the action registry and target finder, or the handler factory, transient error
 * detection executor and guidance. The caller writes the logic, and the implementation owns the
 * services it works on. Nullable annotations are switched off for the whole interface.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.FeatureToggles;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

#nullable disable

public interface IFROZEN_ExecutionTaskControllerService
{
    /// <summary>
    /// The caller's function does the pruning. The implementation only supplies the registry, the
    /// target finder and the token it runs with.
    /// </summary>
    Task RemoveStepsThatHaveNoTargets(
        Func<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder, CancellationToken, Task> removeStepsThatHaveNoTargets, CancellationToken cancellationToken);
    Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(IReadOnlyList<string> targetIds, CancellationToken cancellationToken);

    Task ConfigureGuidance(
        bool useGuidedFailure,
        string deploymentId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    /// <summary>
    /// The caller's function receives the implementation's handler factory, error detection
    /// executor and guidance, so the resume logic stays with the caller.
    /// </summary>
    Task ResumeAnyPausedSteps(
        Func<IActionHandlerFactory, ITransientErrorDetectionExecutor, IGuidance, CancellationToken, Task> resumeAnyPausedSteps,
        CancellationToken cancellationToken);

    Task ExecuteNextSteps(
        IEnumerable<Planned<PlannedStep>> currentSteps,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        Core.Tasks.ITaskContext taskContext,
        ITaskLog taskLog,
        ITaskLogFactory taskLogFactory,
        CancellationToken cancellationToken);

    Task ReleaseWorkers(DeploymentState deploymentState, ITaskLog taskLog, IWorkerLeases workerLeasesOverride, CancellationToken cancellationToken);
}
#nullable restore
