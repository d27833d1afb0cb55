/*
 * Undoes the split of interruption executions in the Executions schema by putting back one
 * BaseInterruptionExecution table in place of the three guidance-interruption tables. It first
 * removes the four guidance tables' foreign keys to BaseGuidanceInterruptionExecution and clears
 * their InterruptionExecutionId values. It then drops the three tables and recreates the single
 * table with its indexes. Last, it points the same four columns at that table again. Each step
 * depends on the one before it, so the order of calls must stay as it is.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddGuidanceExecutions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first because each of the four guidance tables references
            // BaseGuidanceInterruptionExecution. SQL Server will not drop a table that a foreign
            // key still references, so the DropTable call below would fail if any of these stayed.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            // The interruption rows go with the dropped tables, so the guidance rows' links to
            // them are cleared here; left in place, they would make the AddForeignKey calls at the
            // end of this method fail.
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForActionDispatcherExecution] SET InterruptionExecutionId = NULL");
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForActionResumptionExecution] SET InterruptionExecutionId = NULL");
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForMachineRetentionExecution] SET InterruptionExecutionId = NULL");
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForNewActionDispatcherExecution] SET InterruptionExecutionId = NULL");

            // Dropping this table deletes every interruption row in it. The guidance rows survive,
            // but after the updates above they no longer point at anything.
            migrationBuilder.DropTable(
                name: "BaseGuidanceInterruptionExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseGuidanceInterruptionCreationExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseWaitForGuidanceInterruptionExecution",
                schema: "Executions");

            // Recreates the single interruption table with no rows, so none of the dropped
            // interruption data comes back. Discriminator follows the EF Core table-per-hierarchy
            // pattern: it records each row's concrete type, in at most 55 characters. DataVersion
            // is a SQL Server rowversion that the server changes on every write, for concurrency
            // checks.
            migrationBuilder.CreateTable(
                name: "BaseInterruptionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    IsInterruptionOutcomeRetryExecution = table.Column<bool>(type: "bit", nullable: false),
                    ExecutionErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BaseInterruptionExecution", x => x.Id);
                    // ExecutionErrorId is not nullable, so every inserted row must name an
                    // existing KnownExecutionError. No onDelete is given, so such an error cannot
                    // be deleted while a row refers to it.
                    table.ForeignKey(
                        name: "FK_BaseInterruptionExecution_KnownExecutionError_ExecutionErrorId",
                        column: x => x.ExecutionErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                });

            // EF Core indexes foreign key columns by convention. This index serves the reference
            // check when a KnownExecutionError row is deleted, and joins on the error.
            migrationBuilder.CreateIndex(
                name: "IX_BaseInterruptionExecution_ExecutionErrorId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ExecutionErrorId");

            // ProcessExecutionId is capped at 450 two-byte characters, which keeps the key inside
            // SQL Server's 900-byte index key limit so this index can be built.
            migrationBuilder.CreateIndex(
                name: "IX_BaseInterruptionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ProcessExecutionId");

            // Restores the old constraint name and target. It succeeds only because every
            // InterruptionExecutionId is now NULL and the new table is empty. With no onDelete
            // given, the default blocks deleting a referenced interruption row instead of
            // cascading.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id");

            // The last of four identical restorations. Together they point every guidance table's
            // InterruptionExecutionId back at BaseInterruptionExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id");
        }
    }
}
