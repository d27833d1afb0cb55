/*
 * Accepts a POST that creates a migration partial export task. The bound command is executed
 * through the mediator, and the caller receives just the Resource from its response, not the
 * response object itself.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Migrations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Migrations;

namespace CalvaDor.Web.Controllers.Migrations;

public class CreateMigrationPartialExportTaskController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateMigrationPartialExportTaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("migrations/partialexport")]
    public async Task<MigrationPartialExportResource> CreateMigrationPartialExportTask(CreateMigrationPartialExportTaskCommand command,
        CancellationToken cancellationToken)
    {
        return (await mediator.Do<CreateMigrationPartialExportTaskCommand, CreateMigrationPartialExportTaskResponse>(command, cancellationToken))
            .Resource;
    }
}
