/*
 * Adds the tracing columns SpanId, StartTime and TraceParent to the Executions.MachineExecution
 * table when the migration is applied, and drops the same three columns when it is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class AddTracingPropertiesToMachineExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SpanId is non-nullable, so existing rows must take the supplied default when the
            // column is added; char(16) is fixed width.
            migrationBuilder.AddColumn<string>(
                name: "SpanId",
                schema: "Executions",
                table: "MachineExecution",
                type: "char(16)",
                nullable: false,
                defaultValue: "");

            // StartTime is nullable, so existing rows simply hold null and no default is needed.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "StartTime",
                schema: "Executions",
                table: "MachineExecution",
                type: "datetimeoffset",
                nullable: true);

            // TraceParent follows the same non-nullable, defaulted pattern as SpanId, at a fixed
            // width of 55.
            migrationBuilder.AddColumn<string>(
                name: "TraceParent",
                schema: "Executions",
                table: "MachineExecution",
                type: "char(55)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any tracing values already stored in them, while the
            // rows themselves are kept.
            migrationBuilder.DropColumn(
                name: "SpanId",
                schema: "Executions",
                table: "MachineExecution");

            migrationBuilder.DropColumn(
                name: "StartTime",
                schema: "Executions",
                table: "MachineExecution");

            migrationBuilder.DropColumn(
                name: "TraceParent",
                schema: "Executions",
                table: "MachineExecution");
        }
    }
}
