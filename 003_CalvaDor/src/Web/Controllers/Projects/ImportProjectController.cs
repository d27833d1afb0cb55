/*
 * Imports a project by sending the bound ImportProjectCommand through the mediator's Do path and
 * returning its response as is. With the upload, file-list and preview controllers, it makes up
 * the experimental endpoints under projects/import-export.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects;

[ExperimentalApi]
public class ImportProjectController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public ImportProjectController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/import-export/import")]
    public async Task<ImportProjectResponse> ImportProject(ImportProjectCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ImportProjectCommand, ImportProjectResponse>(command, cancellationToken);
}
