/*
 * Response message that wraps the MigrationPartialExportResource returned by the export handler.
 * The null! initializer covers the protected constructor, which leaves Resource unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Migrations;

namespace Octopus.Core.Features.Migrations.MessageContracts;

[MessageContract]
public class CreateMigrationPartialExportTaskResponse
{
    public CreateMigrationPartialExportTaskResponse(MigrationPartialExportResource resource)
    {
        Resource = resource;
    }

    protected CreateMigrationPartialExportTaskResponse()
    {
    }

    [Required]
    public MigrationPartialExportResource Resource { get; set; } = null!;
}
