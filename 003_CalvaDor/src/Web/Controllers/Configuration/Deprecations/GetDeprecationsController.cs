/*
 * Returns deprecation information to the BFF surface by awaiting the mediator and passing its
 * response straight back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deprecations.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Configuration.Deprecations;

public class GetDeprecationsController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetDeprecationsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("deprecations")]
    public async Task<GetDeprecationsResponse> GetDeprecations(GetDeprecationsRequest request, CancellationToken cancellationToken)
    {
        // The whole GetDeprecationsResponse becomes the body, and nothing is unwrapped from it.
        return await mediator.Request(request, cancellationToken);
    }
}
