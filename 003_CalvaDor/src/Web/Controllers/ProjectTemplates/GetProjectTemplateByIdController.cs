/*
 * Serves a GET for one project template at a git ref and slug. The bound request is handed to the
 * mediator, and only the ProjectTemplate resource from its response goes back to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplateByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/projecttemplates/{slug}")]
    public async Task<ProjectTemplateResource> GetProjectTemplateById(GetProjectTemplateByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplateByIdRequest, GetProjectTemplateByIdResponse>(request, cancellationToken);
        // Unwraps the response so the body is the bare template resource, not the mediator's
        // response envelope.
        return response.ProjectTemplate;
    }
}
