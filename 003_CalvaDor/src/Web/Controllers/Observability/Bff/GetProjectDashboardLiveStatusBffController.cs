using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Observability.Bff;

/// <summary>
/// Backend-for-frontend endpoint that forwards the request unchanged to the mediator and returns
/// its response.
/// </summary>
public class GetProjectDashboardLiveStatusBffController : SpaceScopedBffController
{
    private readonly IMediator mediator;

    public GetProjectDashboardLiveStatusBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Gets the latest status of kubernetes resources across a project
    /// </summary>
    /// <param name="request">Identifies the Project and Space to get the status for</param>
    [HttpGet("projects/{projectId}/livestatus")]
    public async Task<GetProjectDashboardLiveStatusBffResponse> GetProjectDashboardLiveStatusBff(GetProjectDashboardLiveStatusBffRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
