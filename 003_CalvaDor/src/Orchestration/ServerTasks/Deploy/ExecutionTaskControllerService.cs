/*
 * Runs each execution controller step inside its own unit of work, through IUnitOfWorkExecutor.
 * The executor resolves the services each callback needs: the action registry and target finder,
 * the target store and endpoint service, the guidance state, or the action handler factory,
 * transient error executor and guidance. The caller's callback then does the real work with those
 * services. Each call passes the operation cancellation token from IExecutionCancellation and its
 * own method name to the executor.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Extensions;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ExecutionTaskControllerService : IExecutionTaskControllerService
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ExecutionTaskControllerService(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
    public async Task RemoveStepsThatHaveNoTargets(
        ExecutionTaskControllerServiceProps props, 
        Func<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder, IExecutionCancellation, Task> removeStepsThatHaveNoTargets, 
        IExecutionCancellation executionCancellation)
    {
        // The caller's callback receives the caller's executionCancellation object rather than the
        // token the executor supplies, which is discarded.
        await unitOfWorkExecutor.Execute<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder>(
            async (deploymentActionRegistry, machineFinder, _) => 
                await removeStepsThatHaveNoTargets(deploymentActionRegistry, machineFinder, executionCancellation),
            executionCancellation.OperationCancellationToken,
            nameof(RemoveStepsThatHaveNoTargets));
    }

    /// <summary>
    /// Reads the listed targets through a full-table cache and maps each one with the endpoint
    /// service into the executions model. Ids that match no target simply produce no entry.
    /// </summary>
    public async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(
        ExecutionTaskControllerServiceProps props, 
        IReadOnlyList<string> targetIds, 
        IExecutionCancellation executionCancellation)
    {
        return await unitOfWorkExecutor.Execute(
            async (IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, IEndpointService endpointService, CancellationToken ct) =>
                (await deploymentTargetDocumentStore
                        .WithFullTableCache()
                        .Query()
                        .FilterByIds(targetIds.ToReferenceCollection())
                        .ToListAsync(ct))
                        .Select(t => MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(t, endpointService))
                        .ToList(),
            executionCancellation.OperationCancellationToken,
            nameof(GetTargetsForReadingOnly));
    }

    /// <summary>
    /// Enables or disables maintenance mode on the guidance state according to useGuidedFailure,
    /// and links it to the deployment, project and environment ids, in that order.
    /// </summary>
    public async Task ConfigureGuidance(
        bool useGuidedFailure, 
        string deploymentId, 
        ProjectId projectId, 
        DeploymentEnvironmentId environmentId, 
        ITaskLog taskLog, 
        IExecutionCancellation executionCancellation)
    {
        await unitOfWorkExecutor.Execute<IGuidanceState>(
            async (guidanceState, _) => {
                // The body is entirely synchronous. This await only lets the lambda be written as
                // async.
                await Task.CompletedTask;    
                guidanceState.SetMaintenanceModeIsEnabled(useGuidedFailure, taskLog);
                guidanceState.SetRelatedTo(new[] { deploymentId, projectId.Value, environmentId.Value });
            },
            executionCancellation.OperationCancellationToken,
            nameof(ConfigureGuidance));
    }

    /// <summary>
    /// Resumes paused steps inside a unit of work and wraps the result as an ExecutionOutcome.
    /// </summary>
    public async Task<ExecutionOutcome> ResumeAnyPausedSteps(
        Func<IActionHandlerFactory, ITransientErrorDetectionExecutor, IGuidance, 
            IExecutionCancellation, Task> resumeAnyPausedSteps, 
        IExecutionCancellation executionCancellation)
    {
        // CreateOutcomeForNonResilientExecutionAsync supplies its own token, ct, to the unit of
        // work. The callback itself still receives the caller's executionCancellation.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
            {
                await unitOfWorkExecutor.Execute((
                        IActionHandlerFactory actionHandlers,
                        ITransientErrorDetectionExecutor transientErrorDetectionExecutor, IGuidance guidance, CancellationToken _) =>
                        resumeAnyPausedSteps(
                            actionHandlers, transientErrorDetectionExecutor, guidance, executionCancellation),
                    ct,
                    nameof(ResumeAnyPausedSteps));
            },
            executionCancellation.OperationCancellationToken);
    }
}
#nullable restore
