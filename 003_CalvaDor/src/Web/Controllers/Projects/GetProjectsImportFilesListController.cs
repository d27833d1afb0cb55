/*
 * Lists project import files through the mediator and returns its response unchanged. This GET
 * shares projects/import-export/import-files with the upload controller's POST, so the HTTP method
 * alone decides which action runs.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects;

[ExperimentalApi]
public class GetProjectsImportFilesListController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetProjectsImportFilesListController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/import-export/import-files")]
    public async Task<GetProjectsImportFilesListResponse> GetProjectsImportFilesList(GetProjectsImportFilesListRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetProjectsImportFilesListRequest, GetProjectsImportFilesListResponse>(request, cancellationToken);
}
