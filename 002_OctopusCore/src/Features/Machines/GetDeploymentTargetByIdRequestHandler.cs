/*
 * Answers a lookup of one deployment target by id. The handler reads the stored target by the id's
 * string value and fails with EntityNotFoundException when nothing is stored under it. Otherwise
 * it hands the entity to the injected resource creator and wraps the resulting machine resource in
 * the response.
 */
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using DeploymentTargetMappings = Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Machines;

public class GetDeploymentTargetByIdRequestHandler : IHandleRequest<GetDeploymentTargetByIdRequest, GetDeploymentTargetByIdResponse>
{
    private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore;
    private readonly DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget resourceCreator;

    public GetDeploymentTargetByIdRequestHandler(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore,
        DeploymentTargetMappings.ICreateMachineResourceFromDeploymentTarget resourceCreator)
    {
        this.deploymentTargetStore = deploymentTargetStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetDeploymentTargetByIdResponse> Handle(GetDeploymentTargetByIdRequest request, CancellationToken cancellationToken)
    {
        // Uses the null-returning lookup so that a missing id can be turned into the domain's
        // not-found exception.
        var target = await deploymentTargetStore.GetOrNullAsync(request.Id.Value, cancellationToken);

        // The pattern matches only a null reference, so any loaded target continues to mapping.
        if (target is not { })
            throw new EntityNotFoundException();

        // Mapping is asynchronous and receives the same cancellation token as the read.
        return new GetDeploymentTargetByIdResponse(await resourceCreator.Create(target, cancellationToken));
    }
}
