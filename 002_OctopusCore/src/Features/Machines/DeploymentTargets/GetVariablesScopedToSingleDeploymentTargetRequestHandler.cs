/*
 * Returns the variables scoped only to a single deployment target. Handle loads the target named
 * by the request's MachineId, then asks the singly scoped variable finder for variables whose
 * Machine scope is that target's Id. The finder's result is wrapped unchanged in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

public class GetVariablesScopedToSingleDeploymentTargetRequestHandler : IHandleRequest<GetVariablesScopedToSingleDeploymentTargetRequest, GetVariablesScopedToSingleDeploymentTargetResponse>
{
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly ISinglyScopedVariableFinder singlyScopedVariableFinder;

    public GetVariablesScopedToSingleDeploymentTargetRequestHandler(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        ISinglyScopedVariableFinder singlyScopedVariableFinder)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.singlyScopedVariableFinder = singlyScopedVariableFinder;
    }

    public async Task<GetVariablesScopedToSingleDeploymentTargetResponse> Handle(GetVariablesScopedToSingleDeploymentTargetRequest request, CancellationToken cancellationToken)
    {
        // The target is loaded first, so the finder receives the stored target's Id rather than
        // the raw request value.
        var deploymentTarget = await deploymentTargetDocumentStore.GetAsync(request.MachineId.Value, cancellationToken);

        // ScopeField.Machine tells the finder which scope dimension to match the Id against.
        var singlyScopedVars = await singlyScopedVariableFinder.Find(deploymentTarget.Id, ScopeField.Machine, cancellationToken);

        return new GetVariablesScopedToSingleDeploymentTargetResponse(singlyScopedVars);
    }
}
