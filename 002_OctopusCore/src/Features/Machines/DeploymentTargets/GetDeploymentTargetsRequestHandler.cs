/*
 * Serves the original deployment-targets request by copying its filters and paging into a V2
 * request, sending that through the mediator, and wrapping the returned page of targets in a
 * paginated collection tied to the space's machines index route. The V2 handler does the actual
 * querying, and this handler only reshapes its result.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

internal class GetDeploymentTargetsRequestHandler : IHandleRequest<GetDeploymentTargetsRequest, GetDeploymentTargetsResponse>
{
    readonly IMediator mediator;

    public GetDeploymentTargetsRequestHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<GetDeploymentTargetsResponse> Handle(GetDeploymentTargetsRequest request, CancellationToken cancellationToken)
    {
        // Every filter and paging field is copied one-to-one, and null Skip or Take pass through
        // unchanged so the V2 handler applies its own defaults.
        var getDeploymentTargetsRequest = new GetDeploymentTargetsRequestV2(request.SpaceId)
        {
            Name = request.Name,
            PartialName = request.PartialName,
            Ids = request.Ids,
            EnvironmentIds = request.EnvironmentIds,
            Roles = request.Roles,
            ShellNames = request.ShellNames,
            OperatingSystemNames = request.OperatingSystemNames,
            DeploymentTargetTypes = request.DeploymentTargetTypes,
            IsDisabled = request.IsDisabled,
            HealthStatuses = request.HealthStatuses,
            CommStyles = request.CommStyles,
            TenantIds = request.TenantIds,
            TenantTags = request.TenantTags,
            TargetTags = request.TargetTags,
            Skip = request.Skip,
            Take = request.Take
        };

        var response = await mediator.Request(getDeploymentTargetsRequest, cancellationToken);

        // These defaults must match the V2 handler's 0 and 30. With Take null, V2 returns at most
        // 30 items, and the collection below is also built with take 30, so its paging stays
        // consistent with the items.
        var skip = request.Skip ?? 0;
        var take = request.Take ?? 30;

        // TotalResults is the count of all matches, not just this page, and the paginated
        // collection is built from it together with skip and take.
        return new GetDeploymentTargetsResponse(
            response.DeploymentTargets.Items.ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Machines.Index, skip, take, response.DeploymentTargets.TotalResults, request)
        );
    }
}
