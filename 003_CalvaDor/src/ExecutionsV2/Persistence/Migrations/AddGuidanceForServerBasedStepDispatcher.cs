/*
 * Repoints dispatcher executions from server action handler executions to a new guidance table,
 * GuidanceForOldActionDispatcherExecution. Up first drops the old dispatcher foreign key and
 * strips six step fields from each of six existing guidance tables. It then renames the
 * dispatcher's reference column and its index, creates the new table, and hands off to
 * MigrationHelper for the data copy. Indexes and the new dispatcher foreign key are added only
 * after that copy. The order matters: the table must exist before the helper fills it, and the
 * closing constraint checks whatever values the helper has left in BaseDispatcherExecution.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260121235731_AddGuidanceForServerBasedStepDispatcher")]
    public partial class AddGuidanceForServerBasedStepDispatcher : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This constraint still ties the column to ServerActionHandlerExecution. It has to go
            // before the column is renamed and repointed at the new guidance table, or every value
            // would still have to match a handler execution Id.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                table: "BaseDispatcherExecution",
                schema: "Executions");

            // From here down, the same six step fields are dropped from each of six guidance
            // tables. This happens before the data migration at 249 runs, which reads none of
            // them. Once this has run, their contents are gone.
            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            // SQL Server refuses to drop a column that an index or constraint still uses, so each
            // of these six fields must be free of both when Up runs.
            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            // The package acquisition table loses the same six fields, in the same order as the
            // retention table above.
            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            // Only these six fields are removed. The rest of each guidance table, including its
            // key and its rows, stays in place.
            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            // This is the last of the six tables. After its TaskLogCorrelationId drop, none of the
            // six fields remain in any of the six tables.
            migrationBuilder.DropColumn(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionName",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsGuidanceEnabled",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "RelatedDocumentIds",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ServerTaskId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "TaskLogCorrelationId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            // RenameColumn keeps the stored values, so the column now holds what were handler
            // execution Ids under the new name. For the foreign key added at the end to be
            // created, each non-null value must by then match an Id in
            // GuidanceForOldActionDispatcherExecution.
            migrationBuilder.RenameColumn(
                name: "ServerActionHandlerExecutionId",
                table: "BaseDispatcherExecution",
                schema: "Executions",
                newName: "GuidanceExecutionId");

            // Only the name changes, and the index still covers the same column, now called
            // GuidanceExecutionId. Its new name follows the same IX_Table_Column pattern as the
            // indexes created further down.
            migrationBuilder.RenameIndex(
                name: "IX_BaseDispatcherExecution_ServerActionHandlerExecutionId",
                table: "BaseDispatcherExecution",
                schema: "Executions",
                newName: "IX_BaseDispatcherExecution_GuidanceExecutionId");

            // The columns are the ones the data migration below fills and the model maps.
            migrationBuilder.CreateTable(
                name: "GuidanceForOldActionDispatcherExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    ExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    InterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RetryCount = table.Column<int>(type: "int", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Id is the target of the dispatcher foreign key added at the end.
                    // nvarchar(450) keeps ProcessExecutionId within SQL Server's 900-byte index
                    // key limit, since 450 two-byte characters make 900 bytes, and the index built
                    // on it below needs that. DataVersion is a rowversion that the database sets
                    // on every insert and update, so the data copy need not supply it. EF uses it
                    // as a concurrency token.
                    table.PrimaryKey("PK_GuidanceForOldActionDispatcherExecution", x => x.Id);
                    // InterruptionExecutionId is nullable, so a guidance row may exist without an
                    // interruption. Because this is NoAction, deleting a
                    // BaseGuidanceInterruptionExecution row fails while guidance rows still
                    // reference it. Remove the guidance rows first.
                    table.ForeignKey(
                        name: "FK_GuidanceForOldActionDispatcherExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                        column: x => x.InterruptionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseGuidanceInterruptionExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // Because this is NoAction, deleting a handler execution that is still
                    // referenced fails rather than cascading.
                    table.ForeignKey(
                        name: "FK_GuidanceForOldActionDispatcherExecution_ServerActionHandlerExecution_ExecutionId",
                        column: x => x.ExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ServerActionHandlerExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // This call comes after CreateTable because it writes into the new table. It also
            // comes before the indexes and the dispatcher foreign key. If it were moved after
            // AddForeignKey, that constraint would be checked against GuidanceExecutionId values
            // before any matching guidance rows existed.
            MigrationHelper.DataMigrationForGuidanceForServerBasedStepDispatcher(migrationBuilder);

            // Because it is built after the copy, each index is created once over the rows already
            // inserted rather than kept up to date row by row during the copy. ExecutionId is the
            // column behind the handler execution foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForOldActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForOldActionDispatcherExecution",
                column: "ExecutionId");

            // This column is nullable, so every guidance row without an interruption stores NULL
            // here. That is allowed because the index is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForOldActionDispatcherExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForOldActionDispatcherExecution",
                column: "InterruptionExecutionId");

            // This is the only one of the three indexes that is not on a foreign key column.
            // ProcessExecutionId is required and has no constraint in this migration.
            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForOldActionDispatcherExecution_ProcessExecutionId",
                schema: "Executions",
                table: "GuidanceForOldActionDispatcherExecution",
                column: "ProcessExecutionId");

            // This completes the repointing that began with dropping the old key, since
            // GuidanceExecutionId now refers to the new table. SQL Server checks existing rows
            // when the constraint is added, so any non-null value with no matching guidance Id
            // stops the migration here. Because the delete rule is NoAction, deleting a guidance
            // row that a dispatcher execution still references fails.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForOldActionDispatcherExecution_GuidanceExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "GuidanceExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForOldActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
