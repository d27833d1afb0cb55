/*
 * Accepts a POST that creates a migration import task. The bound command runs through the
 * mediator, and only the Resource of the resulting response is returned to the caller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Migrations.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Migrations;

namespace CalvaDor.Web.Controllers.Migrations;

public class CreateMigrationImportTaskController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateMigrationImportTaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("migrations/import")]
    public async Task<MigrationImportResource> CreateMigrationImportTask(CreateMigrationImportTaskCommand command, CancellationToken cancellationToken)
    {
        // The reply is awaited before unwrapping, so a failed command surfaces here before any
        // Resource is read.
        return (await mediator.Do<CreateMigrationImportTaskCommand, CreateMigrationImportTaskResponse>(command, cancellationToken)).Resource;
    }
}
