/*
 * Backs a mixed-scoped BFF lookup of teams at GET teams/lookup. The binder attribute lets the Ids
 * filter arrive as one comma-delimited string. The mediator's response is returned whole rather
 * than unwrapped.
 */
using Octopus.Core.Features.Teams.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Teams;

public class GetTeamsLookupBffController : MixedScopedBffController
{
    readonly IMediator mediator;
    public GetTeamsLookupBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
        
    [HttpGet("teams/lookup")]
    public async Task<GetTeamsLookupBffResponse> GetTeamsLookupBff([StringDelimitedByCommaSupportEnabled(nameof(GetTeamsLookupBffRequest.Ids))] GetTeamsLookupBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetTeamsLookupBffRequest, GetTeamsLookupBffResponse>(request, cancellationToken);
    }
}
