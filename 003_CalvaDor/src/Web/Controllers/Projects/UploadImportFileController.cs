/*
 * Accepts a multipart form upload of a project import file and sends the bound command through the
 * mediator's Do path. Only the ProjectImportFile from the response is returned. A GET on the same
 * template, in a separate controller, lists import files.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects;

[ExperimentalApi]
public class UploadImportFileController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public UploadImportFileController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/import-export/import-files")]
    [Consumes("multipart/form-data")]
    public async Task<ProjectImportFile> UploadImportFile(UploadImportFileCommand command, CancellationToken cancellationToken)
        => (await mediator.Do<UploadImportFileCommand, UploadImportFileResponse>(command, cancellationToken)).ProjectImportFile;
}
