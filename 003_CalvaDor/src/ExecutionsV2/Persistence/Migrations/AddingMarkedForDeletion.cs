/*
 * Entity Framework Core migration that adds a non-nullable MarkedForDeletion boolean column to
 * Executions.ProcessExecutions on upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250925011431_AddingMarkedForDeletion")]
public partial class AddingMarkedForDeletion : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The false default fills rows that already exist, which a non-nullable column needs when
        // the table already holds data.
        migrationBuilder.AddColumn<bool>(
            name: "MarkedForDeletion",
            schema: "Executions",
            table: "ProcessExecutions",
            type: "bit",
            nullable: false,
            defaultValue: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored flag value.
        migrationBuilder.DropColumn(
            name: "MarkedForDeletion",
            schema: "Executions",
            table: "ProcessExecutions");
    }
}
