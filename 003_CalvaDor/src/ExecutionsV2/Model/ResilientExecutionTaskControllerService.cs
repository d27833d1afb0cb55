/*
 * Supplies execution task-controller operations that work from a preloaded tenant tag list and the
 * deployment targets read model. RemoveStepsThatHaveNoTargets builds a target finder over the read
 * model, with a tag tester made from those tags. It then hands the finder, a registry and the
 * cancellation to the caller's callback, which performs the actual removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionTaskControllerService(IReadOnlyCollection<TenantTag> tags) : IExecutionTaskControllerService
{
    public async Task RemoveStepsThatHaveNoTargets(ExecutionTaskControllerServiceProps props,
        Func<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder, IExecutionCancellation, Task> removeStepsThatHaveNoTargets,
        IExecutionCancellation executionCancellation)
    {
        // A new tag tester factory is built on every call, so the tag collection is copied into an
        // array each time.
        var tagTesterFactory = PreloadedTagTesterFactory.CreateFromTags(tags);
        var targetFinder = new ResilientExecutionsDeploymentTargetFinder(props.DeploymentTargetsReadModel, tagTesterFactory);
        var deploymentActionRegistry = new PretendDeploymentActionRegistry();
        await removeStepsThatHaveNoTargets(deploymentActionRegistry, targetFinder, executionCancellation);
    }
    
    public async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(ExecutionTaskControllerServiceProps props, IReadOnlyList<string> targetIds,
        IExecutionCancellation executionCancellation)
    {
        // Every target is loaded and then filtered in memory, using the operation cancellation
        // token for the load.
        var deploymentTargets = await props.DeploymentTargetsReadModel.GetAll(executionCancellation.OperationCancellationToken);
        // Contains on the id list is a linear scan, so the cost grows with the number of targets
        // times the number of requested ids. Ids with no matching target are simply absent from
        // the result, and a repeated id does not repeat a target, because each target is tested
        // once.
        return deploymentTargets.Where(t => targetIds.Contains(t.Id)).ToList();
    }   
    
    public async Task ConfigureGuidance(bool useGuidedFailure, string deploymentId, ProjectId projectId, DeploymentEnvironmentId environmentId, ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
    }
}
