/*
 * Gives the release template of a project's deployment process through two routes, one plain and
 * one with a gitRef segment. Each route sends its V1 request type to the mediator and returns the
 * ReleaseTemplate property of the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Web.Controllers.DeploymentProcesses;

public class GetReleaseTemplateController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetReleaseTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/deploymentprocesses/template")]
    public async Task<ReleaseTemplateResource> GetReleaseTemplateInDatabase(GetReleaseTemplateInDatabaseRequestV1 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetReleaseTemplateInDatabaseRequestV1, GetReleaseTemplateInDatabaseResponseV1>(request, cancellationToken);
        return response.ReleaseTemplate;
    }

    /// <summary>
    /// Only the gitRef segment and the request and response types differ from the action above.
    /// Both actions return the same template type.
    /// </summary>
    [HttpGet("projects/{projectId}/{gitRef}/deploymentprocesses/template")]
    public async Task<ReleaseTemplateResource> GetReleaseTemplateInGit(GetReleaseTemplateInGitRequestV1 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetReleaseTemplateInGitRequestV1, GetReleaseTemplateInGitResponseV1>(request, cancellationToken);
        return response.ReleaseTemplate;
    }
}
