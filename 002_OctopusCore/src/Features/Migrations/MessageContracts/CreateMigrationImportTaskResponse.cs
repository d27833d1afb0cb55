/*
 * Response message that wraps the MigrationImportResource built by the import handler. The null!
 * initializer covers the protected constructor, which leaves Resource unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Migrations;

namespace Octopus.Core.Features.Migrations.MessageContracts;

[MessageContract]
public class CreateMigrationImportTaskResponse
{
    public CreateMigrationImportTaskResponse(MigrationImportResource resource)
    {
        Resource = resource;
    }
    
    protected CreateMigrationImportTaskResponse()
    {
    }
    
    [Required]
    public MigrationImportResource Resource { get; set; } = null!;
}
