/*
 * Returns the release template for a given deployment process id. It sends the bound request
 * through the mediator and hands back only the template resource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class GetReleaseSnapshotTemplateController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetReleaseSnapshotTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route is keyed by deploymentProcessId alone, with no project or gitRef segment.
    /// </summary>
    [HttpGet("deploymentprocesses/{deploymentProcessId}/template")]
    public async Task<ReleaseTemplateResource> GetReleaseSnapshotTemplate(GetReleaseSnapshotTemplateRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetReleaseSnapshotTemplateRequest, GetReleaseSnapshotTemplateResponse>(request, cancellationToken);
        return response.ReleaseTemplateResource;
    }
}
