/*
 * Previews a project import by sending a command to the mediator and returning the response
 * unchanged. Despite the Get prefix, it is a POST carrying a command, so it goes through Do rather
 * than Request.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects;

[ExperimentalApi]
public class GetProjectsImportPreviewController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetProjectsImportPreviewController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/import-export/import/preview")]
    public async Task<GetProjectsImportPreviewResponse> GetProjectsImportPreview(GetProjectsImportPreviewCommand command, CancellationToken cancellationToken)
        => await mediator.Do<GetProjectsImportPreviewCommand, GetProjectsImportPreviewResponse>(command, cancellationToken);
}
