/*
 * Answers onboarding status for a project named in the route, passing the bound request to the
 * mediator and returning its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserOnboarding.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.UserOnboarding;

public class GetProjectStatusController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetProjectStatusController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The trailing ? makes gitRef optional, so one action matches both with and without a git
    /// reference segment.
    /// </summary>
    [HttpGet("useronboarding/{projectName}/{gitRef?}")]
    public async Task<GetProjectStatusResponse> GetProjectStatus(GetProjectStatusRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
