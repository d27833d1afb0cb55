namespace CalvaDor.MessageContracts.Features.Migrations;

/// <summary>
/// The arguments of a partial export task as the task resource shows them, without the password or API key.
/// </summary>
public class MigrationPartialExportTaskArgumentsResource
{
    public MigrationPartialExportResource MigrationResource { get; set; } = default!;
}
