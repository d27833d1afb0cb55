/*
 * Re-links each dispatcher row from an action executor to a new guidance record and puts a retry
 * record between guidance and executor. The chain becomes dispatcher →
 * GuidanceForNewActionDispatcherExecution → ActionRetryExecution → BaseActionExecutorExecution. Up
 * frees and renames the old link column and adds a nullable handler-name column. It then creates
 * the two new tables, runs a data migration, builds the indexes and re-adds the dispatcher
 * constraint against the new table. Down undoes the schema steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class GuidanceWithActionRetryExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint ties the column to BaseActionExecutorExecution. The column is
            // about to point at the guidance table instead, so the constraint has to go before the
            // rename.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_BaseActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // A rename keeps the values already in the column, where a drop followed by an add
            // would lose them.
            migrationBuilder.RenameColumn(
                name: "ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                newName: "GuidanceForNewActionDispatcherExecutionId");

            // The index is renamed to the IX_{table}_{column} form so it matches the name the
            // model snapshot expects for the renamed column.
            migrationBuilder.RenameIndex(
                name: "IX_BaseDispatcherExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                newName: "IX_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecutionId");

            // BaseActionExecutorExecution is a shared TPH table, so existing rows of every
            // discriminator need a nullable column. Only EventBasedActionExecutorExecution treats
            // the value as required, in the model rather than in the database.
            migrationBuilder.AddColumn<string>(
                name: "ActionHandlerName",
                schema: "Executions",
                table: "BaseActionExecutorExecution",
                type: "nvarchar(max)",
                nullable: true);

            // Each row holds a retry counter, a retry limit and a minimum back-off in seconds,
            // plus an optional link to one action executor.
            migrationBuilder.CreateTable(
                name: "ActionRetryExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RetryAttempts = table.Column<int>(type: "int", nullable: false),
                    MinimumBackOffInSeconds = table.Column<int>(type: "int", nullable: false),
                    ActionExecutorExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    MaximumRetries = table.Column<int>(type: "int", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActionRetryExecution", x => x.Id);
                    // No delete behaviour is given, so it defaults to no action. Deleting an
                    // executor that a retry row still references is rejected by the database.
                    table.ForeignKey(
                        name: "FK_ActionRetryExecution_BaseActionExecutorExecution_ActionExecutorExecutionId",
                        column: x => x.ActionExecutorExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseActionExecutorExecution",
                        principalColumn: "Id");
                });

            // The columns match GuidanceForActionDispatcherExecution. Here, though, ExecutionId
            // refers to ActionRetryExecution rather than BaseDispatcherExecution.
            migrationBuilder.CreateTable(
                name: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsGuidanceEnabled = table.Column<bool>(type: "bit", nullable: false),
                    TaskLogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActionIsRequiredToRun = table.Column<bool>(type: "bit", nullable: false),
                    ExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActionName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RelatedDocumentIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RetryCount = table.Column<int>(type: "int", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GuidanceForNewActionDispatcherExecution", x => x.Id);
                    // ExecutionId is nullable, so a guidance row can exist before a retry record
                    // is attached to it.
                    table.ForeignKey(
                        name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
                        column: x => x.ExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ActionRetryExecution",
                        principalColumn: "Id");
                    // Links to the interruption record. This is nullable and has no cascade,
                    // matching the ExecutionId link.
                    table.ForeignKey(
                        name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                        column: x => x.InterruptionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseInterruptionExecution",
                        principalColumn: "Id");
                });

            // This runs only after both new tables exist and before the dispatcher constraint is
            // added. Any rows it writes are therefore present when that constraint checks existing
            // data.
            MigrationHelper.DataMigrationForGuidanceWithActionRetryExecution(migrationBuilder);

            // Each foreign-key column gets a non-unique index, matching the HasIndex calls in the
            // model snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_ActionRetryExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution",
                column: "ActionExecutorExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForNewActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "ExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForNewActionDispatcherExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "InterruptionExecutionId");

            // This is added last. When it is created, every non-null
            // GuidanceForNewActionDispatcherExecutionId already in BaseDispatcherExecution has to
            // match an Id in the guidance table.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "GuidanceForNewActionDispatcherExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForNewActionDispatcherExecution",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The guidance table cannot be dropped while this constraint still references it, so
            // the constraint is dropped first.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // The guidance table is dropped before ActionRetryExecution because its ExecutionId
            // constraint points at that table.
            migrationBuilder.DropTable(
                name: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            // Any retry counts and back-off settings stored here are lost.
            migrationBuilder.DropTable(
                name: "ActionRetryExecution",
                schema: "Executions");

            // Handler names stored on executor rows are discarded.
            migrationBuilder.DropColumn(
                name: "ActionHandlerName",
                schema: "Executions",
                table: "BaseActionExecutorExecution");

            // The column keeps whatever values it holds while it is renamed back to its old name.
            migrationBuilder.RenameColumn(
                name: "GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                newName: "ActionExecutorExecutionId");

            // The index name is restored so it follows the column name again.
            migrationBuilder.RenameIndex(
                name: "IX_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                newName: "IX_BaseDispatcherExecution_ActionExecutorExecutionId");

            // Adding this constraint checks existing rows. Each non-null ActionExecutorExecutionId
            // has to match a BaseActionExecutorExecution Id when this step runs.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_BaseActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ActionExecutorExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseActionExecutorExecution",
                principalColumn: "Id");
        }
    }
}
