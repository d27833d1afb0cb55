/*
 * Returns a version summary for a project template by slug under the space-scoped base. The
 * mediator answers the bound request, and its ProjectTemplateVersionSummary property is handed
 * back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates.TemplatedProjects;

[ExperimentalApi]
public class GetProjectTemplateVersionSummaryController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateVersionSummaryController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no platformhub or {gitRef} segment; the template is addressed by slug alone.
    /// </summary>
    [HttpGet("projecttemplates/{slug}/versionsummary")]
    public async Task<ProjectTemplateVersionSummary?> GetProjectTemplateVersionSummary(GetProjectTemplateVersionSummaryRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateVersionSummaryRequest, GetProjectTemplateVersionSummaryResponse>(request, cancellationToken);
        // The summary may be null, and a null is passed through unchanged.
        return response.ProjectTemplateVersionSummary;
    }
}
