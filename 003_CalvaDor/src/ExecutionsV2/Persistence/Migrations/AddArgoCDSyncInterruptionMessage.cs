/*
 * EF Core migration that adds a nullable Message text column to the
 * Executions.ExecutionsBaseInterruption table and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20260225012907_AddArgoCDSyncInterruptionMessage")]
public partial class AddArgoCDSyncInterruptionMessage : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no default and read Message as null after the upgrade.
        migrationBuilder.AddColumn<string>(
            name: "Message",
            table: "ExecutionsBaseInterruption",
            type: "nvarchar(max)",
            schema: "Executions",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes any messages already stored in this column.
        migrationBuilder.DropColumn(
            name: "Message",
            table: "ExecutionsBaseInterruption",
            schema: "Executions");
    }
}
