/*
 * Adapts the core deployment target finder to the executions model. It runs the same criteria
 * search and maps each result, together with the endpoint service, into an
 * ExecutionsDeploymentTarget.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using IDeploymentTargetFinder = CalvaDor.Orchestration.ServerTasks.Deploy.IDeploymentTargetFinder;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;
#nullable disable

public class ExecutionsDeploymentTargetFinder : IExecutionsDeploymentTargetFinder
{
    readonly IDeploymentTargetFinder deploymentTargetFinder;
    readonly IEndpointService endpointService;
    
    public ExecutionsDeploymentTargetFinder(IDeploymentTargetFinder deploymentTargetFinder, IEndpointService endpointService)
    {
        this.deploymentTargetFinder = deploymentTargetFinder;
        this.endpointService = endpointService;
    } 
    
    /// <summary>
    /// The result keeps the order and count the underlying finder returns, with one mapped target
    /// per found target.
    /// </summary>
    public async Task<List<ExecutionsDeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken)
    {
        return (await deploymentTargetFinder.FindAll(criteria, cancellationToken))
               .Select((Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget dt) => {return MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(dt, endpointService);})
               .ToList();
    }
}
#nullable restore
