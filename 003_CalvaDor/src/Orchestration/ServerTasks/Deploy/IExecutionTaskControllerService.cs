/*
 * Supports execution task controllers in three ways: pruning steps that have no targets, fetching
 * targets by id for read-only use, and configuring guided failure for a deployment. Every call
 * takes an execution cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExecutionTaskControllerService
{
    /// <summary>
    /// The caller supplies the pruning logic as a delegate, which is handed an action registry, a
    /// target finder and the cancellation.
    /// </summary>
    Task RemoveStepsThatHaveNoTargets(
        ExecutionTaskControllerServiceProps props,
        Func<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder, IExecutionCancellation, Task> removeStepsThatHaveNoTargets,
        IExecutionCancellation executionCancellation);

    Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(ExecutionTaskControllerServiceProps props, IReadOnlyList<string> targetIds, IExecutionCancellation executionCancellation);
    Task ConfigureGuidance(bool useGuidedFailure, string deploymentId, ProjectId projectId, DeploymentEnvironmentId environmentId, ITaskLog taskLog, IExecutionCancellation executionCancellation);
}
