/*
 * Previews team memberships via POST teammembership/previewteam and returns the mediator's list of
 * TeamMembershipPreview items. The request is sent as a query although the verb is POST. The
 * AllowGuest attribute from the web security infrastructure is applied to this action.
 */
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Security;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.TeamMemberships;

public class GetTeamMembershipPreviewController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetTeamMembershipPreviewController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("teammembership/previewteam")]
    [AllowGuest]
    public async Task<IReadOnlyList<TeamMembershipPreview>> GetTeamMembershipPreview(GetTeamMembershipPreviewRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetTeamMembershipPreviewRequest, GetTeamMembershipPreviewResponse>(request, cancellationToken);
        return response.TeamMemberships;
    }
}
