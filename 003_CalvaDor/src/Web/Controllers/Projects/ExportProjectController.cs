/*
 * Runs a project export: a POST to the import-export path binds an ExportProjectCommand, which the
 * mediator handles. The mediator's ExportProjectResponse is returned unchanged as the body, and
 * the request's cancellation token is passed along.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects;

[ExperimentalApi]
public class ExportProjectController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public ExportProjectController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/import-export/export")]
    public async Task<ExportProjectResponse> ExportProject(ExportProjectCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
