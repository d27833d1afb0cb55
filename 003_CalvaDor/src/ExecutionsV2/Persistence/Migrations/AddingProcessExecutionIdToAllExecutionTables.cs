/*
 * Reverses a schema change in the Executions schema by removing the ProcessExecutionId column and
 * its index from 34 execution-related tables. Down works in two passes. It first drops each index,
 * named by the EF Core convention IX_<table>_ProcessExecutionId, and then drops the column from
 * the same tables in the same descending name order. Indexes must go first because providers such
 * as SQL Server will not drop a column that an index still references. Running Down deletes every
 * stored ProcessExecutionId value, and nothing here copies those values elsewhere.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddingProcessExecutionIdToAllExecutionTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropIndex passes the table as well as the index name because SQL Server only
            // keeps index names unique within one table, so its DROP INDEX needs the table to find
            // the index. The schema argument matters on every call: without it EF Core would
            // target the provider's default schema instead of Executions.
            migrationBuilder.DropIndex(
                name: "IX_WriteEventArgs_ProcessExecutionId",
                table: "WriteEventArgs",
                schema: "Executions");

            // The three TransientErrorDetectionFor… tables are separate tables, each with its own
            // index and column. Adding or removing one of them means changing both passes.
            // Otherwise Down either leaves an index behind or fails when it drops a column that
            // still has one.
            migrationBuilder.DropIndex(
                name: "IX_TransientErrorDetectionForMachineRetentionExecution_ProcessExecutionId",
                table: "TransientErrorDetectionForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_TransientErrorDetectionForActionResumptionExecution_ProcessExecutionId",
                table: "TransientErrorDetectionForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_TransientErrorDetectionForActionDispatcherExecution_ProcessExecutionId",
                table: "TransientErrorDetectionForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_StepsExecutionParallelSlot_ProcessExecutionId",
                table: "StepsExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ServiceMessageProperty_ProcessExecutionId",
                table: "ServiceMessageProperty",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ServiceMessage_ProcessExecutionId",
                table: "ServiceMessage",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ServerActionHandlerExecution_ProcessExecutionId",
                table: "ServerActionHandlerExecution",
                schema: "Executions");

            // Table names with angle brackets, such as SensitiveValueMaskerState<WriteEventArgs>,
            // are passed through verbatim. EF Core's SQL generator delimits identifiers (square
            // brackets on SQL Server), so the < and > characters are part of the real table name.
            // Both the table name and the index name built from it must match the database
            // exactly.
            migrationBuilder.DropIndex(
                name: "IX_SensitiveValueMaskerState<WriteEventArgs>_ProcessExecutionId",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_SensitiveDataMaskState<WriteEventArgs>_ProcessExecutionId",
                table: "SensitiveDataMaskState<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ScriptOutputFilterState_ProcessExecutionId",
                table: "ScriptOutputFilterState",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_RetentionPolicyExecution_ProcessExecutionId",
                table: "RetentionPolicyExecution",
                schema: "Executions");

            // ProcessExecutions also appears in this list, so the table itself carries a
            // ProcessExecutionId column and index, and this method removes them like those of any
            // other table.
            migrationBuilder.DropIndex(
                name: "IX_ProcessExecutions_ProcessExecutionId",
                table: "ProcessExecutions",
                schema: "Executions");

            // PlannedExecution<StepExecutionBase> and PlannedExecution<MachineExecution> are
            // distinct tables despite the shared prefix. Each therefore has its own index and
            // needs its own drop.
            migrationBuilder.DropIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_ProcessExecutionId",
                table: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_PlannedExecution<MachineExecution>_ProcessExecutionId",
                table: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_MachineRetentionExecution_ProcessExecutionId",
                table: "MachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_MachineExecutionParallelSlot_ProcessExecutionId",
                table: "MachineExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_MachineExecution_ProcessExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_ProcessExecutionId",
                table: "KnownExecutionError",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_GuidanceForNewActionDispatcherExecution_ProcessExecutionId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_GuidanceForMachineRetentionExecution_ProcessExecutionId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_GuidanceForActionResumptionExecution_ProcessExecutionId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_GuidanceForActionDispatcherExecution_ProcessExecutionId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            // DeferredActionArgs<WriteEventArgs> is another bracketed table name whose index name
            // repeats the brackets. A typo in either string makes this statement fail at run time;
            // it is not caught when the project compiles.
            migrationBuilder.DropIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_ProcessExecutionId",
                table: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseWaitForInterruptionExecution_ProcessExecutionId",
                table: "BaseWaitForInterruptionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseScriptOutputActionExecution_ProcessExecutionId",
                table: "BaseScriptOutputActionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseInterruptionCreationExecution_ProcessExecutionId",
                table: "BaseInterruptionCreationExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseDelayExecution_ProcessExecutionId",
                table: "BaseDelayExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseCalamariCommandExecution_ProcessExecutionId",
                table: "BaseCalamariCommandExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_BaseActionTimeoutExecution_ProcessExecutionId",
                table: "BaseActionTimeoutExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ActionRetryExecution_ProcessExecutionId",
                table: "ActionRetryExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ActionResumptionExecution_ProcessExecutionId",
                table: "ActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ActionExecutorExecution_ProcessExecutionId",
                table: "ActionExecutorExecution",
                schema: "Executions");

            // This is the last index drop. After it, none of the 34 tables has an
            // IX_…_ProcessExecutionId index, and that is the condition the column pass below
            // relies on.
            migrationBuilder.DropIndex(
                name: "IX_ActionExecution_ProcessExecutionId",
                table: "ActionExecution",
                schema: "Executions");

            // The column pass starts here and walks the same tables in the same order as the index
            // pass, so the two blocks can be checked one to one. A table listed here but missing
            // above would still have its index when its column is dropped, which SQL Server
            // rejects.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "WriteEventArgs",
                schema: "Executions");

            // Dropping a column discards its value in every row. Reapplying the migration
            // recreates the column but cannot restore the old values, so rows that existed before
            // a rollback lose their link to a process execution.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "TransientErrorDetectionForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "TransientErrorDetectionForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "TransientErrorDetectionForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "StepsExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ServiceMessageProperty",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ServiceMessage",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ServerActionHandlerExecution",
                schema: "Executions");

            // The generic-style table names keep their angle brackets here too, and they must
            // match the index pass exactly so that the index is gone before this drop runs.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "SensitiveDataMaskState<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ScriptOutputFilterState",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "RetentionPolicyExecution",
                schema: "Executions");

            // ProcessExecutions loses its own ProcessExecutionId column here; this is independent
            // of the table's other columns, which this method leaves alone.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ProcessExecutions",
                schema: "Executions");

            // Both PlannedExecution tables lose the column in the same order their indexes were
            // dropped above, which keeps the two passes aligned for checking.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "MachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "MachineExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "KnownExecutionError",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            // The column is referenced only by name, so no column type is needed to drop it.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseWaitForInterruptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseScriptOutputActionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseInterruptionCreationExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseDelayExecution",
                schema: "Executions");

            // The Base…Execution tables are handled like every other entry. Each drop only removes
            // ProcessExecutionId from the one table it names.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseCalamariCommandExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "BaseActionTimeoutExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ActionRetryExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ActionExecutorExecution",
                schema: "Executions");

            // This is the final statement of Down. On providers that run a migration inside a
            // transaction, as EF Core does by default on SQL Server, a failure in any earlier drop
            // rolls back all of them, and the schema is not left half reverted.
            migrationBuilder.DropColumn(
                name: "ProcessExecutionId",
                table: "ActionExecution",
                schema: "Executions");
        }
    }
}
