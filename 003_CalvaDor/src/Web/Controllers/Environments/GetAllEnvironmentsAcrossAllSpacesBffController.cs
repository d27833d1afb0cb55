/*
 * Serves an HTTP GET for environments across all spaces, passing the bound request to the mediator
 * and returning its response unchanged. Unlike the other environment controllers here, it derives
 * from a system-scoped BFF base.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Environments;

public class GetAllEnvironmentsAcrossAllSpacesBffController : SystemScopedBffController
{
    private readonly IMediator mediator;

    public GetAllEnvironmentsAcrossAllSpacesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("environments/acrossallspaces")]
    public async Task<GetAllEnvironmentsAcrossAllSpacesBffResponse> GetAllEnvironmentsAcrossAllSpacesBff(GetAllEnvironmentsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetAllEnvironmentsAcrossAllSpacesBffRequest, GetAllEnvironmentsAcrossAllSpacesBffResponse>(request, cancellationToken);
    }
}
