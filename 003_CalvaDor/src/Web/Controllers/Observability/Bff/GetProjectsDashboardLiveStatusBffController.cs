using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Observability.Bff;

/// <summary>
/// Backend-for-frontend endpoint listing live status for the projects the caller can see, passed
/// through the mediator.
/// </summary>
public class GetProjectsDashboardLiveStatusBffController : SpaceScopedBffController
{
    private readonly IMediator mediator;

    public GetProjectsDashboardLiveStatusBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Gets the live status of projects that have team visibility for kubernetes resources across a project
    /// </summary>
    [HttpGet("projects/livestatus")]
    public async Task<GetProjectsDashboardLiveStatusBffResponse> GetProjectsDashboardLiveStatusBff(GetProjectsDashboardLiveStatusBffRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
