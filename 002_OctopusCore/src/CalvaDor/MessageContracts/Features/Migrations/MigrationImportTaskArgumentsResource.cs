namespace CalvaDor.MessageContracts.Features.Migrations;

/// <summary>
/// The arguments of a migration import task as the task resource shows them, without the password.
/// </summary>
public class MigrationImportTaskArgumentsResource
{
    public MigrationImportResource MigrationResource { get; set; } = default!;
}
