/*
 * Runs the EF Core Up step that replaces the Executions.BaseInterruptionExecution table with three
 * tables for guidance interruptions and repoints the four guidance tables at one of them. The
 * order matters: the old foreign keys are dropped and the guidance rows' InterruptionExecutionId
 * values are set to NULL before the old table is dropped. The new tables and their indexes are
 * created next. The guidance foreign keys are added last, once their principal table exists.
 * Nothing from the dropped table is carried over, so the new tables start empty.
 */
#pragma warning disable
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251117035759_AddGuidanceExecutions")]
    public partial class AddGuidanceExecutions : Migration
    {
        /// <summary>
        /// The steps run in the order written. Later steps rely on what earlier ones removed or
        /// created, so moving a step can make the migration fail partway.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not drop a table while a foreign key constraint still references it.
            // This drop and the next three must therefore come before the DropTable call below.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            // The interruption rows below are discarded, not copied to the new tables, so the
            // guidance rows' links to them are cleared here; left in place, they would make the
            // AddForeignKey calls at the end of this method fail.
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForActionDispatcherExecution] SET InterruptionExecutionId = NULL");
            // The UPDATE statements have no WHERE clause, so every row in each guidance table
            // loses its link. They also succeed only if InterruptionExecutionId allows NULL in
            // that table; AddForeignKey later leaves the column's nullability as it is.
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForActionResumptionExecution] SET InterruptionExecutionId = NULL");
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForMachineRetentionExecution] SET InterruptionExecutionId = NULL");
            migrationBuilder.Sql(@"UPDATE Executions.[GuidanceForNewActionDispatcherExecution] SET InterruptionExecutionId = NULL");

            // Its rows are deleted with it. Nothing in this method reads them first, so no
            // interruption data survives into the new tables.
            migrationBuilder.DropTable(
                name: "BaseInterruptionExecution",
                schema: "Executions");

            // ProcessExecutionId is capped at 450 characters so that it fits the 900-byte SQL
            // Server index key limit (450 × 2 bytes) and can carry the index created below.
            // CreatedInterruptionId is nvarchar(max) and cannot be an index key.
            migrationBuilder.CreateTable(
                name: "BaseGuidanceInterruptionCreationExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    CreatedInterruptionId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Id has no default value in this schema, so every insert must supply the Guid
                    // itself. The key is not marked nonclustered, so SQL Server makes it the
                    // clustered index by default.
                    table.PrimaryKey("PK_BaseGuidanceInterruptionCreationExecution", x => x.Id);
                });

            // This table has no foreign keys, so it could be created before or after the
            // creation-execution table. Compared with that table, it lacks CreatedInterruptionId
            // and adds a nullable Outcome column.
            migrationBuilder.CreateTable(
                name: "BaseWaitForGuidanceInterruptionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    Outcome = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BaseWaitForGuidanceInterruptionExecution", x => x.Id);
                });

            // Created last of the three because two of its foreign keys point at the tables above.
            // KnownExecutionError must already exist in the Executions schema. Its
            // Discriminator holds at most 34 characters, against 55 in the other two tables,
            // so a type name that fits there can be rejected here.
            migrationBuilder.CreateTable(
                name: "BaseGuidanceInterruptionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExecutionErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Result = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(34)", maxLength: 34, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    InterruptionCreationExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    WaitForInterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // DataVersion is the only rowversion column among the three tables. SQL Server
                    // assigns it a new value on every insert and update, and rowVersion: true
                    // marks it as the row's version for EF Core.
                    table.PrimaryKey("PK_BaseGuidanceInterruptionExecution", x => x.Id);
                    // InterruptionCreationExecutionId is nullable, so a row may exist before its
                    // creation execution does. Once set, it must match an existing Id. With no
                    // onDelete given, the action is NoAction, so deleting a referenced
                    // creation-execution row fails.
                    table.ForeignKey(
                        name: "FK_BaseGuidanceInterruptionExecution_BaseGuidanceInterruptionCreationExecution_InterruptionCreationExecutionId",
                        column: x => x.InterruptionCreationExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseGuidanceInterruptionCreationExecution",
                        principalColumn: "Id");
                    // Same rule as the key above: the link is optional, but a set value must exist
                    // in BaseWaitForGuidanceInterruptionExecution. Deleting a referenced row there
                    // is rejected.
                    table.ForeignKey(
                        name: "FK_BaseGuidanceInterruptionExecution_BaseWaitForGuidanceInterruptionExecution_WaitForInterruptionExecutionId",
                        column: x => x.WaitForInterruptionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseWaitForGuidanceInterruptionExecution",
                        principalColumn: "Id");
                    // ExecutionErrorId is not nullable, so every interruption row must point at an
                    // existing KnownExecutionError. An insert with an unknown id fails, and so
                    // does deleting an error that is still referenced.
                    table.ForeignKey(
                        name: "FK_BaseGuidanceInterruptionExecution_KnownExecutionError_ExecutionErrorId",
                        column: x => x.ExecutionErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                });

            // The ProcessExecutionId indexes, here and on the other two tables, are not unique, so
            // many executions may share one process execution id. Each index speeds up lookups by
            // that id.
            migrationBuilder.CreateIndex(
                name: "IX_BaseGuidanceInterruptionCreationExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseGuidanceInterruptionCreationExecution",
                column: "ProcessExecutionId");

            // SQL Server does not index foreign key columns by itself. This index and the two on
            // the other foreign key columns support joins and the check SQL Server makes when a
            // referenced row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_BaseGuidanceInterruptionExecution_ExecutionErrorId",
                schema: "Executions",
                table: "BaseGuidanceInterruptionExecution",
                column: "ExecutionErrorId");

            // Because the column is nullable, rows without a creation execution are stored in this
            // index under NULL.
            migrationBuilder.CreateIndex(
                name: "IX_BaseGuidanceInterruptionExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "BaseGuidanceInterruptionExecution",
                column: "InterruptionCreationExecutionId");

            // Lookups of guidance interruptions by process execution use this index; like the
            // other ProcessExecutionId indexes, it works because the column is capped at 450
            // characters.
            migrationBuilder.CreateIndex(
                name: "IX_BaseGuidanceInterruptionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseGuidanceInterruptionExecution",
                column: "ProcessExecutionId");

            // Like the creation-execution index, this one also holds NULL keys for rows that do
            // not yet have a wait execution.
            migrationBuilder.CreateIndex(
                name: "IX_BaseGuidanceInterruptionExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "BaseGuidanceInterruptionExecution",
                column: "WaitForInterruptionExecutionId");

            // This is the last index created, and it completes the ProcessExecutionId indexes on
            // all three new tables.
            migrationBuilder.CreateIndex(
                name: "IX_BaseWaitForGuidanceInterruptionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWaitForGuidanceInterruptionExecution",
                column: "ProcessExecutionId");

            // Adding a foreign key checks the rows already in the table; the links cleared above
            // leave no InterruptionExecutionId here without a matching Id in the new, empty
            // BaseGuidanceInterruptionExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseGuidanceInterruptionExecution",
                principalColumn: "Id");

            // No onDelete is given for these guidance keys either, so a
            // BaseGuidanceInterruptionExecution row cannot be deleted while any of the four
            // guidance tables still references it.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseGuidanceInterruptionExecution",
                principalColumn: "Id");

            // Each of the four keys targets the same principal column, so one interruption row may
            // be referenced from several guidance tables at once.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseGuidanceInterruptionExecution",
                principalColumn: "Id");

            // This final key closes the sequence. After it, all four guidance tables that lost
            // their constraints at the top of the method reference the new table again.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseGuidanceInterruptionExecution",
                principalColumn: "Id");
        }
    }
}
