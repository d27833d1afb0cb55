/*
 * Lists the versions of a project template: the mediator answers the bound request, and the whole
 * response object is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplateVersionsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateVersionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The template is addressed by slug alone, with no {gitRef} segment, so the route does not tie
    /// the listing to one ref.
    /// </summary>
    [HttpGet("platformhub/projecttemplates/{slug}/versions")]
    public async Task<GetProjectTemplateVersionsResponse> GetProjectTemplateVersions(GetProjectTemplateVersionsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetProjectTemplateVersionsRequest, GetProjectTemplateVersionsResponse>(request, cancellationToken);
    }
}
