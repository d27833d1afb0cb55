/*
 * Reverts a schema change in the Executions schema. It first removes the
 * ProcessExecutionIdNavigation link from StepExecutionBase and the StepsOctoParallel column from
 * ProcessExecutions. It then recreates the CurrentlyExecutingStepsExecution,
 * PlannedExecution_StepExecutionBase and StepsExecutionParallelSlot tables with their keys and
 * indexes, and re-adds a nullable link from KnownExecutionError. The steps are ordered so that
 * each constraint is dropped before what it depends on, and each table exists before anything
 * references it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class RemovingOctoParallelExecution : Migration
    {
        /// <summary>
        /// EF Core calls Down when the database is migrated back past this migration, and runs the
        /// queued operations in the order written. Data in the dropped columns is lost, and the
        /// recreated tables start empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key has to go before its index and column, because SQL Server will not
            // drop a column that a constraint still references.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionIdNavigation",
                table: "StepExecutionBase",
                schema: "Executions");

            // The index is dropped before the column for the same reason, since SQL Server refuses
            // to drop a column that an index covers.
            migrationBuilder.DropIndex(
                name: "IX_StepExecutionBase_ProcessExecutionIdNavigation",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionIdNavigation",
                table: "StepExecutionBase",
                schema: "Executions");

            // Values stored in StepsOctoParallel are discarded here and nothing puts them back.
            migrationBuilder.DropColumn(
                name: "StepsOctoParallel",
                table: "ProcessExecutions",
                schema: "Executions");

            // The column is nullable, so existing KnownExecutionError rows get NULL and need no
            // default. Its foreign key is only added at the end, because the principal table does
            // not exist yet at this point.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            // This table is created first of the three because the other two tables hold foreign
            // keys to its Id.
            migrationBuilder.CreateTable(
                name: "CurrentlyExecutingStepsExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LastUpdatedTime = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    IsTerminated = table.Column<bool>(type: "bit", nullable: false),
                    SchemaVersion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCancelled = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is the key that PlannedExecution_StepExecutionBase,
                    // StepsExecutionParallelSlot and KnownExecutionError point at.
                    table.PrimaryKey("PK_CurrentlyExecutingStepsExecution", x => x.Id);
                    // No onDelete is given, so the EF Core default of no action applies, and
                    // deleting a referenced ProcessExecutions row fails while this row exists.
                    // Together with the unique index created below, each process execution has at
                    // most one row here.
                    table.ForeignKey(
                        name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
                        column: x => x.ProcessExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ProcessExecutions",
                        principalColumn: "Id");
                });

            // This table is created second: it references CurrentlyExecutingStepsExecution and
            // StepExecutionBase, and StepsExecutionParallelSlot references it in turn.
            migrationBuilder.CreateTable(
                name: "PlannedExecution_StepExecutionBase",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkItemId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Step = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CurrentlyExecutingStepsExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LastUpdatedTime = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    SchemaVersion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is what StepsExecutionParallelSlot.CurrentExecutionId points to.
                    table.PrimaryKey("PK_PlannedExecution_StepExecutionBase", x => x.Id);
                    // The link column is nullable, so a planned row can exist without belonging to
                    // any CurrentlyExecutingStepsExecution.
                    table.ForeignKey(
                        name: "FK_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                        column: x => x.CurrentlyExecutingStepsExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CurrentlyExecutingStepsExecution",
                        principalColumn: "Id");
                    // WorkItemId is a nullable reference to StepExecutionBase.Id, and it is
                    // declared as nvarchar(450) to line up with that key.
                    table.ForeignKey(
                        name: "FK_PlannedExecution_StepExecutionBase_StepExecutionBase_WorkItemId",
                        column: x => x.WorkItemId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id");
                });

            // This table is created last because its foreign keys target both tables created
            // above.
            migrationBuilder.CreateTable(
                name: "StepsExecutionParallelSlot",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CurrentlyExecutingStepsExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CurrentExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LastUpdatedTime = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StepsExecutionParallelSlot", x => x.Id);
                    // The column is nullable, so a slot may have no owning
                    // CurrentlyExecutingStepsExecution.
                    table.ForeignKey(
                        name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                        column: x => x.CurrentlyExecutingStepsExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CurrentlyExecutingStepsExecution",
                        principalColumn: "Id");
                    // A NULL CurrentExecutionId means the slot currently holds no planned
                    // execution.
                    table.ForeignKey(
                        name: "FK_StepsExecutionParallelSlot_PlannedExecution_StepExecutionBase_CurrentExecutionId",
                        column: x => x.CurrentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "PlannedExecution_StepExecutionBase",
                        principalColumn: "Id");
                });

            // The index covers the column whose foreign key is added at the end, which keeps joins
            // and delete checks on it from scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId");

            // Because this index is unique, a second row with the same ProcessExecutionId is
            // rejected, which makes the relation one-to-one.
            migrationBuilder.CreateIndex(
                name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                column: "ProcessExecutionId",
                unique: true);

            // From here on, each foreign-key or lookup column gets its own non-unique index, so
            // many rows may share a value.
            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                column: "CurrentlyExecutingStepsExecutionId");

            // Only an index is placed on ProcessExecutionId in this table. No foreign key for it
            // is declared in this method.
            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_StepExecutionBase_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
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

            // As in the previous table, ProcessExecutionId is indexed here but has no constraint
            // declared in this method.
            migrationBuilder.CreateIndex(
                name: "IX_StepsExecutionParallelSlot_ProcessExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "ProcessExecutionId");

            // This runs last so that CurrentlyExecutingStepsExecution already exists. With no
            // onDelete given, the default of no action applies, and deleting a referenced row
            // fails until the errors that point at it are cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id");
        }
    }
}
