/*
 * Up swaps the ActionExecution HasIFailed bit for nullable links to a new KnownExecutionError
 * table, which it adds to both ActionExecution and StepExecutionBase, and also adds
 * InContextTargetName to ActionExecution. A KnownExecutionError row can point at another row
 * through InnerErrorId, so errors can form a chain. Down undoes the steps in reverse dependency
 * order: foreign keys go first, then the table, indexes and columns, and HasIFailed comes back
 * last. The partial designer class holds the model snapshot this migration targets.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddingKnownExecutionErrorToStepExecutionAndActionExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping this column discards its stored values; Down re-adds it but cannot restore
            // them.
            migrationBuilder.DropColumn(
                name: "HasIFailed",
                schema: "Executions",
                table: "ActionExecution");

            // Nullable, so existing step rows stay valid with no error attached; StepExecutionBase
            // is the shared table for every step subtype, so all of them get this column.
            migrationBuilder.AddColumn<Guid>(
                name: "KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InContextTargetName",
                schema: "Executions",
                table: "ActionExecution",
                type: "nvarchar(max)",
                nullable: true);

            // Nullable for the same reason: action rows that never failed with a known error keep
            // null here.
            migrationBuilder.AddColumn<Guid>(
                name: "KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution",
                type: "uniqueidentifier",
                nullable: true);

            // Only OriginalErrorAsString and Message are required; type name, stack trace and
            // inner error may be absent.
            migrationBuilder.CreateTable(
                name: "KnownExecutionError",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ErrorType = table.Column<int>(type: "int", nullable: false),
                    ExceptionTypeFullName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OriginalErrorAsString = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    StackTrace = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InnerErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KnownExecutionError", x => x.Id);
                    // Self-reference: InnerErrorId points at another row in this same table. With
                    // no delete action given, the database rejects deleting an error that another
                    // row still uses as its inner error.
                    table.ForeignKey(
                        name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
                        column: x => x.InnerErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                });

            // Each new foreign key column gets its own index so lookups and joins on it avoid full
            // table scans.
            migrationBuilder.CreateIndex(
                name: "IX_StepExecutionBase_KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "KnownExecutionErrorId");

            migrationBuilder.CreateIndex(
                name: "IX_ActionExecution_KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution",
                column: "KnownExecutionErrorId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_InnerErrorId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "InnerErrorId");

            // These keys are added only after CreateTable, because their principal table must
            // already exist.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution",
                column: "KnownExecutionErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "KnownExecutionErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both incoming foreign keys must go before DropTable below, since SQL Server will not
            // drop a table that other tables still reference. The table's own self-referencing key
            // is dropped along with it.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropTable(
                name: "KnownExecutionError",
                schema: "Executions");

            // These indexes sit on the referencing tables, so dropping the error table does not
            // remove them.
            migrationBuilder.DropIndex(
                name: "IX_StepExecutionBase_KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropIndex(
                name: "IX_ActionExecution_KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution");

            // Index and foreign key removal comes before these column drops because SQL Server
            // refuses to drop a column that an index or constraint still depends on.
            migrationBuilder.DropColumn(
                name: "KnownExecutionErrorId",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropColumn(
                name: "InContextTargetName",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropColumn(
                name: "KnownExecutionErrorId",
                schema: "Executions",
                table: "ActionExecution");

            // The column is non-nullable, so the default of false fills every existing row,
            // whatever its earlier value was.
            migrationBuilder.AddColumn<bool>(
                name: "HasIFailed",
                schema: "Executions",
                table: "ActionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }
    }
}
