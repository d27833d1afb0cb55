/*
 * Narrows ServerTaskId in Executions.ProcessExecutions from nvarchar(max) to nvarchar(50) and adds
 * a non-unique index on it, and Down undoes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
public partial class ProcessExecutionServerTaskIdIndex : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Narrowing must come first because SQL Server cannot use an nvarchar(max) column as an
        // index key, and any stored value longer than 50 characters makes this alter fail.
        migrationBuilder.AlterColumn<string>(
                name: "ServerTaskId",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "nvarchar(50)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

        migrationBuilder.CreateIndex(
            name: "IX_ServerTaskId",
            schema: "Executions",
            table: "ProcessExecutions",
            column: "ServerTaskId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because SQL Server refuses to alter a column that an index
        // depends on.
        migrationBuilder.DropIndex(
            name: "IX_ServerTaskId",
            schema: "Executions",
            table: "ProcessExecutions");

        migrationBuilder.AlterColumn<string>(
                name: "ServerTaskId",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(50)");
    }
}
