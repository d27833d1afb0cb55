/*
 * Returns spaces as a ResourceCollection taken from the mediator's response to the bound
 * GetSpacesRequest. The binder attribute names the request's Ids property through nameof, so the
 * attribute's target name is checked against that type at compile time.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetSpacesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetSpacesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("spaces")]
    public async Task<ResourceCollection<SpaceResource>> GetSpaces([StringDelimitedByCommaSupportEnabled(nameof(GetSpacesRequest.Ids))] GetSpacesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.Resources;
    }
}
