/*
 * Handles a SCIM get-group request: it counts the request, refuses the everyone team, fetches the
 * team by id through the mediator and maps it to a SCIM group response.
 */
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources.Teams;
using CalvaDor.Extensibility.Mediator;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;

internal class GetGroupCommandHandler : ScimHandleCommand<GetGroupCommand, GetGroupResponse>
{
    readonly IMediator mediator;
    readonly MetricsScimApiMetricCollector apiMetricCollector;

    public GetGroupCommandHandler(IMediator mediator, IScimProviderConfiguration scimProviderConfiguration, MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.mediator = mediator;
        this.apiMetricCollector = apiMetricCollector;
    }

    public override async Task<GetGroupResponse> HandleCore(GetGroupCommand request, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementGetRequestCount();

        // This check runs before the lookup, so a case-insensitive match on Team.EveryoneTeamId
        // always gives not-found. The delete and list handlers hide this team the same way.
        if (request.GroupId.Equals(Team.EveryoneTeamId, StringComparison.OrdinalIgnoreCase))
        {
            throw new EntityNotFoundException();
        }

        var getByIdResponse = await mediator.Request<GetTeamByIdRequest, GetTeamByIdResponse>(new GetTeamByIdRequest(request.GroupId), cancellationToken);
        var getByIdResource = getByIdResponse.Team;

        // Only last-modified is filled from the fetched team. The created timestamp is left null.
        var scimGroupMeta = new ScimMeta(
            ScimGroup.ResourceType,
            null,
            getByIdResource.LastModifiedOn,
            ScimV2Uris.Group(request.IdentityProvider, getByIdResource.Id));
        // When IncludeMembers is false, Members is null, not an empty list. Otherwise the member
        // user ids are sorted, so repeated reads list them in the same order.
        var getResponse = new GetGroupResponse(getByIdResource.Id, getByIdResource.Name, scimGroupMeta)
        {
            Members = request.IncludeMembers() ? getByIdResource.MemberUserIds.Order().Select(x => new ScimUserWithIdOnly(x.Value)).ToList() : null
        };
        return getResponse;
    }
}
