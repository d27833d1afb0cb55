/*
 * Reverses the OctoParallel simplification on SQL Server, in the "Executions" schema. It first
 * removes MachineExecution's direct link to a step execution and the OctoParallel column on
 * StepExecutionBase. It then rebuilds the separate parallel-execution structure: a
 * ParallelMachineExecution parent, planned machine executions, and parallel slots that point at a
 * current planned execution. The steps run in dependency order, so each constraint or index is
 * removed before its column, and each principal table exists before any foreign key refers to it.
 * Values held in the dropped columns are lost, and the recreated tables start empty.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class SimplifyingMachineExecutionOctoParallel : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first, because SQL Server refuses to drop a column that a
            // constraint still references.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_ProcessStepExecutionId",
                schema: "Executions",
                table: "MachineExecution");

            // The index is dropped before its column for the same reason: a column covered by an
            // index cannot be dropped.
            migrationBuilder.DropIndex(
                name: "IX_MachineExecution_ProcessStepExecutionId",
                schema: "Executions",
                table: "MachineExecution");

            // Any OctoParallel values stored on step executions are discarded here and are not
            // carried into the recreated tables.
            migrationBuilder.DropColumn(
                name: "ProcessStepExecution_OctoParallel",
                schema: "Executions",
                table: "StepExecutionBase");

            // This runs only after the constraint and index on this column have been removed
            // above.
            migrationBuilder.DropColumn(
                name: "ProcessStepExecutionId",
                schema: "Executions",
                table: "MachineExecution");

            // The column is added as nullable, so existing StepExecutionBase rows get NULL rather
            // than needing a default value.
            migrationBuilder.AddColumn<Guid>(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "uniqueidentifier",
                nullable: true);

            // This is also nullable, so existing error rows stay valid without being linked to any
            // parallel execution.
            migrationBuilder.AddColumn<Guid>(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            // This table is created first because every other table and foreign key restored below
            // uses its Id as the principal.
            migrationBuilder.CreateTable(
                name: "ParallelMachineExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    StepName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCancelled = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The Id is a Guid with no default in the database, so each inserted row must
                    // supply its own value.
                    table.PrimaryKey("PK_ParallelMachineExecution", x => x.Id);
                });

            // The table is created after ParallelMachineExecution, which it references, and before
            // MachineExecutionParallelSlot, which references it.
            migrationBuilder.CreateTable(
                name: "PlannedExecution_MachineExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkItemId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    StepExecution_AssociatedMachine = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    StepExecution_ActionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParallelMachineExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlannedExecution_MachineExecution", x => x.Id);
                    // WorkItemId is nullable, so a planned execution may exist without a
                    // MachineExecution row. When it is set, it must match an existing
                    // MachineExecution Id.
                    table.ForeignKey(
                        name: "FK_PlannedExecution_MachineExecution_MachineExecution_WorkItemId",
                        column: x => x.WorkItemId,
                        principalSchema: "Executions",
                        principalTable: "MachineExecution",
                        principalColumn: "Id");
                    // No onDelete is given, so the default is no action: deleting a parallel
                    // execution that still has planned executions fails instead of cascading.
                    table.ForeignKey(
                        name: "FK_PlannedExecution_MachineExecution_ParallelMachineExecution_ParallelMachineExecutionId",
                        column: x => x.ParallelMachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ParallelMachineExecution",
                        principalColumn: "Id");
                });

            // The slot table comes last among the new tables because both of its foreign keys
            // point at the two tables created just before it.
            migrationBuilder.CreateTable(
                name: "MachineExecutionParallelSlot",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParallelMachineExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    CurrentExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MachineExecutionParallelSlot", x => x.Id);
                    // A slot may be unowned (NULL). When it is set, the parent must exist, and
                    // that parent cannot be deleted while the slot refers to it.
                    table.ForeignKey(
                        name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                        column: x => x.ParallelMachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ParallelMachineExecution",
                        principalColumn: "Id");
                    // CurrentExecutionId is nullable, so an empty slot is stored as NULL.
                    // Otherwise it names one planned execution, and that row cannot be deleted
                    // while a slot points to it.
                    table.ForeignKey(
                        name: "FK_MachineExecutionParallelSlot_PlannedExecution_MachineExecution_CurrentExecutionId",
                        column: x => x.CurrentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "PlannedExecution_MachineExecution",
                        principalColumn: "Id");
                });

            // These indexes cover the foreign-key columns. Joins, and the checks SQL Server makes
            // when principal rows are deleted, can then avoid full scans.
            migrationBuilder.CreateIndex(
                name: "IX_StepExecutionBase_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ParallelMachineExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_MachineExecutionParallelSlot_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_MachineExecutionParallelSlot_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "ParallelMachineExecutionId");

            // ProcessExecutionId is not a foreign key but is indexed for lookups by process. Its
            // nvarchar(450) size keeps the key within SQL Server's 900-byte index limit.
            migrationBuilder.CreateIndex(
                name: "IX_MachineExecutionParallelSlot_ProcessExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ParallelMachineExecution_ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_MachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "ParallelMachineExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_MachineExecution_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "WorkItemId");

            // These two foreign keys are added last, once the principal table and the nullable
            // columns both exist. Existing NULL values satisfy the constraint.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id");

            // Adding the constraint makes SQL Server check every existing row. Since all new
            // values are NULL, no check can fail while this migration runs.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id");
        }
    }
}
