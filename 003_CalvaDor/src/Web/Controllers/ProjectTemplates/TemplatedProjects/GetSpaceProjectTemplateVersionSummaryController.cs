/*
 * Returns the template summary for one project, keyed by project id under the space-scoped base.
 * It sends the bound request through the mediator and returns the ProjectTemplateSummary property
 * of the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates.TemplatedProjects;

[ExperimentalApi]
public class GetSpaceProjectTemplateVersionSummaryController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetSpaceProjectTemplateVersionSummaryController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route is keyed by {projectId}, not by template slug as the platformhub routes are.
    /// </summary>
    [HttpGet("projects/{projectId}/template/summary")]
    public async Task<SpaceProjectTemplateSummary?> GetSpaceProjectTemplateVersionSummary(GetSpaceProjectTemplateVersionSummaryRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetSpaceProjectTemplateVersionSummaryRequest, GetSpaceProjectTemplateVersionSummaryResponse>(request, cancellationToken);
        // A null summary passes through unchanged, which the nullable return type allows.
        return response.ProjectTemplateSummary;
    }
}
