/*
 * Entity Framework Core migration that reshapes the Executions schema: Up removes the direct link
 * from StepExecutionBase rows to ProcessExecutions and creates three new tables
 * (CurrentlyExecutingStepsExecution, PlannedExecution<StepExecutionBase>,
 * StepsExecutionParallelSlot). ProcessExecutions and KnownExecutionError gain a nullable reference
 * to the CurrentlyExecutingStepsExecution table. Every new foreign key column gets its own index.
 * Up creates principal tables before the tables that reference them, and Down undoes everything in
 * reverse order so no constraint is ever left pointing at a missing table or column.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddingCurrentlyRunningStepsExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first: SQL Server refuses to drop the index or the
            // ProcessExecutionId column while this constraint still uses them.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase");

            // The index is dropped before its column for the same reason, since a column covered
            // by an index cannot be dropped.
            migrationBuilder.DropIndex(
                name: "IX_StepExecutionBase_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase");

            // Dropping these columns discards their stored values; Down recreates the columns but
            // cannot bring the old data back.
            migrationBuilder.DropColumn(
                name: "HasFinalisedCompletedStep",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase");

            // Added as nullable so existing ProcessExecutions rows can be filled with null and no
            // default value is needed; the same applies to KnownExecutionError below.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            // Created before the other two new tables because both declare foreign keys to its Id,
            // and the principal table must exist first.
            migrationBuilder.CreateTable(
                schema: "Executions",
                name: "CurrentlyExecutingStepsExecution",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    OnTaskFailure = table.Column<int>(type: "int", nullable: false),
                    IsCancelled = table.Column<bool>(type: "bit", nullable: false),
                    ShortCircuitOctoParallelExecution = table.Column<bool>(type: "bit", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CurrentlyExecutingStepsExecution", x => x.Id);
                });

            // The angle brackets are part of the literal table name; EF quotes identifiers in the
            // SQL it generates, so the name is accepted as is.
            migrationBuilder.CreateTable(
                schema: "Executions",
                name: "PlannedExecution<StepExecutionBase>",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkItemId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    CorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    CurrentlyExecutingStepsExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlannedExecution<StepExecutionBase>", x => x.Id);
                    // No onDelete action is given, so EF's default of no action applies: deleting
                    // a CurrentlyExecutingStepsExecution row fails while planned executions still
                    // point at it. The same holds for every foreign key in this migration.
                    table.ForeignKey(
                        name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                        column: x => x.CurrentlyExecutingStepsExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CurrentlyExecutingStepsExecution",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                        column: x => x.WorkItemId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id");
                });

            // Created last among the new tables because it references both
            // CurrentlyExecutingStepsExecution and PlannedExecution<StepExecutionBase>.
            migrationBuilder.CreateTable(
                schema: "Executions",
                name: "StepsExecutionParallelSlot",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CurrentlyExecutingStepsExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CurrentExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StepsExecutionParallelSlot", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                        column: x => x.CurrentlyExecutingStepsExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CurrentlyExecutingStepsExecution",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                        column: x => x.CurrentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "PlannedExecution<StepExecutionBase>",
                        principalColumn: "Id");
                });

            // Each foreign key column gets a non-unique index so joins and the database's
            // referential checks on deletes of the principal row do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "WorkItemId");

            migrationBuilder.CreateIndex(
                name: "IX_StepsExecutionParallelSlot_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentlyExecutingStepsExecutionId");

            // Foreign keys on the existing tables are added only at the end, after the principal
            // table exists and the referencing columns have been created and indexed.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These two constraints reference CurrentlyExecutingStepsExecution, so they have to be
            // removed before that table is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            // Tables are dropped in the reverse of their creation order. The slot table references
            // PlannedExecution<StepExecutionBase>, which in turn references
            // CurrentlyExecutingStepsExecution, so each table is dropped only after every table
            // that points at it.
            migrationBuilder.DropTable(
                name: "StepsExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "CurrentlyExecutingStepsExecution",
                schema: "Executions");

            // Dropping the indexes on the existing tables before their columns mirrors the order
            // in Up, because SQL Server will not drop an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Because the restored column is not nullable, it needs a default to fill existing
            // rows; every row gets false rather than its value before Up ran.
            migrationBuilder.AddColumn<bool>(
                name: "HasFinalisedCompletedStep",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The restored ProcessExecutionId is nullable, so existing StepExecutionBase rows come
            // back with null and are no longer linked to any ProcessExecutions row.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(450)",
                nullable: true);

            // The index is recreated before the foreign key, matching the state Up started from.
            migrationBuilder.CreateIndex(
                name: "IX_StepExecutionBase_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionId");

            // Restores the original constraint last, once the column and its index exist again; it
            // succeeds on existing rows because their ProcessExecutionId values are all null.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id");
        }
    }
}
