/*
 * Answers the older database and Git deployment process requests by forwarding each one through
 * the mediator to its V2 counterpart and converting the V2 resource back into a
 * DeploymentProcessResource. Both Handle methods take the same steps in the same order: build the
 * V2 request from the space, project and (for Git) ref, await the reply, convert the steps, copy
 * the header fields, then swap in the converted steps. The class holds no state beyond the
 * mediator, so it depends on a V2 handler being registered there.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace Octopus.Core.Features.Projects.DeploymentProcesses;

public class GetDeploymentProcessRequestHandler : IHandleRequest<GetDeploymentProcessInDatabaseRequest, GetDeploymentProcessInDatabaseResponse>, IHandleRequest<GetDeploymentProcessInGitRequest, GetDeploymentProcessInGitResponse>
{
    readonly IMediator mediator;

    public GetDeploymentProcessRequestHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<GetDeploymentProcessInDatabaseResponse> Handle(GetDeploymentProcessInDatabaseRequest request, CancellationToken cancellationToken)
    {
        var v2Request = new GetDeploymentProcessInDatabaseRequestV2(request.SpaceId, request.ProjectId);
        var v2Response = await mediator.Request(v2Request, cancellationToken);
        // A step that is a ProcessTemplateUsageResource is rewritten by ProcessStepMapper into a
        // DeploymentStepResource. Every other step is cast directly, so it must already be a
        // DeploymentStepResource. ToList runs the conversion before the new resource is built.
        var steps = v2Response.DeploymentProcessResource.Steps.Select(step => step is ProcessTemplateUsageResource processTemplateUsage ? Model.Projects.ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateUsage) : (DeploymentStepResource)step).ToList();

        // Only these header fields are copied from the V2 resource; steps are not part of the
        // initializer and are filled in afterwards.
        var deploymentProcessResource = new DeploymentProcessResource
        {
            Id = v2Response.DeploymentProcessResource.Id,
            SpaceId = v2Response.DeploymentProcessResource.SpaceId,
            ProjectId = v2Response.DeploymentProcessResource.ProjectId,
            Version = v2Response.DeploymentProcessResource.Version,
            LastSnapshotId = v2Response.DeploymentProcessResource.LastSnapshotId,
            LastModifiedOn = v2Response.DeploymentProcessResource.LastModifiedOn,
            Links = v2Response.DeploymentProcessResource.Links,
            LastModifiedBy = v2Response.DeploymentProcessResource.LastModifiedBy
        };
        // Clearing first ensures the resource ends up holding exactly the converted steps, in the
        // V2 order, whatever Steps held after construction.
        deploymentProcessResource.Steps.Clear();
        deploymentProcessResource.Steps.AddRange(steps);
        return new GetDeploymentProcessInDatabaseResponse(deploymentProcessResource);
    }

    public async Task<GetDeploymentProcessInGitResponse> Handle(GetDeploymentProcessInGitRequest request, CancellationToken cancellationToken)
    {
        // The Git ref is passed through unchanged; it is resolved by whichever handler serves the
        // V2 request.
        var v2Request = new GetDeploymentProcessInGitRequestV2(request.SpaceId, request.ProjectId, request.GitRef);
        var v2Response = await mediator.Request(v2Request, cancellationToken);
        // This is the same step conversion as the database path, so Git and database responses
        // carry step lists of the same shape.
        var steps = v2Response.DeploymentProcessResource.Steps.Select(step => step is ProcessTemplateUsageResource processTemplateUsage ? Model.Projects.ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateUsage) : (DeploymentStepResource)step).ToList();

        var deploymentProcessResource = new DeploymentProcessResource
        {
            Id = v2Response.DeploymentProcessResource.Id,
            SpaceId = v2Response.DeploymentProcessResource.SpaceId,
            ProjectId = v2Response.DeploymentProcessResource.ProjectId,
            Version = v2Response.DeploymentProcessResource.Version,
            LastSnapshotId = v2Response.DeploymentProcessResource.LastSnapshotId,
            LastModifiedOn = v2Response.DeploymentProcessResource.LastModifiedOn,
            Links = v2Response.DeploymentProcessResource.Links,
            LastModifiedBy = v2Response.DeploymentProcessResource.LastModifiedBy
        };
        deploymentProcessResource.Steps.Clear();
        deploymentProcessResource.Steps.AddRange(steps);
        return new GetDeploymentProcessInGitResponse(deploymentProcessResource);
    }
}
