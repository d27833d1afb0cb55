/*
 * Exposes a user's team memberships in two shapes, both built from the same mediator request type.
 * The legacy route users/{userId}/teams projects each membership into a
 * ProjectedTeamReferenceDataItem. The teammembership route returns the memberships collection
 * unchanged.
 */
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.TeamMemberships;

public class GetTeamMembershipByUserIdController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetTeamMembershipByUserIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("users/{userId}/teams")]
    public async Task<List<ProjectedTeamReferenceDataItem>> GetTeamMembershipByUserId_Legacy(GetTeamMembershipByUserIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetTeamMembershipByUserIdRequest, GetTeamMembershipByUserIdResponse>(request, cancellationToken);
        // Each membership maps one-to-one, passing team id, team name, direct-assignment flag,
        // external security groups and space id in that constructor order. An empty response
        // yields an empty list.
        return response.TeamMemberships
            .Select(m => new ProjectedTeamReferenceDataItem(m.TeamId, m.TeamName, m.IsDirectlyAssigned, m.ExternalSecurityGroups, m.SpaceId))
            .ToList();
    }
		
    [HttpGet("teammembership")]
    public async Task<IReadOnlyCollection<TeamMembership>> GetTeamMembershipByUserId(GetTeamMembershipByUserIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetTeamMembershipByUserIdRequest, GetTeamMembershipByUserIdResponse>(request, cancellationToken);
        return response.TeamMemberships;
    }
}
