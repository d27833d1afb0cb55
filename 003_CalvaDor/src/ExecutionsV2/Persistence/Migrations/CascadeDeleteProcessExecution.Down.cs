/*
 * Reverts the Executions schema by running one ordered set of MigrationBuilder operations. It
 * drops a long list of foreign keys, then the indexes and columns that some of them used, then
 * changes or adds a few columns, and finally re-creates foreign keys by name. The order matters
 * because SQL Server refuses to drop or retype a column while an index or constraint still depends
 * on it. It also refuses a constraint whose column or index does not yet exist. Every call names
 * the "Executions" schema, so tables in other schemas are left alone.
 */
#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class CascadeDeleteProcessExecution : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Constraints go first because the columns and indexes changed further down cannot be
        // dropped or altered while a key still refers to them. Most of these keys are re-created
        // by the same name near the end. Keys on columns that this method drops or retypes are not
        // re-created.
        migrationBuilder.DropForeignKey(
            "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            "AcquisitionTaskPlanExecution",
            "Executions");

        // This key, like most in the list, is re-created later with the same column and principal
        // table. It has to be dropped here, because adding a constraint whose name already exists
        // would fail.
        migrationBuilder.DropForeignKey(
            "FK_ActionExecution_MachineExecution_MachineExecutionId",
            "ActionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
            "ActionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
            "ActionExecutorExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            "ActionRetryExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
            "ActionRetryExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
            "BaseCalamariCommandExecution",
            "Executions");

        // This key sits on BaseDelayExecution.StepExecutionId, which is dropped further down, so
        // it has no counterpart among the AddForeignKey calls.
        migrationBuilder.DropForeignKey(
            "FK_BaseDelayExecution_StepExecutionBase_StepExecutionId",
            "BaseDelayExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
            "BaseDispatcherExecution",
            "Executions");

        // This is one of several keys from a table's ProcessExecutionId to ProcessExecutions. Each
        // such column loses its index and then the column itself, so none of these keys comes
        // back.
        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_ProcessExecutions_ProcessExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseInterruptionExecution_ProcessExecutions_ProcessExecutionId",
            "BaseInterruptionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseScriptOutputActionExecution_StepExecutionBase_StepExecutionId",
            "BaseScriptOutputActionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseWorkerLeasingExecution_ProcessExecutions_ProcessExecutionId",
            "BaseWorkerLeasingExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_BaseWorkerReleasingExecution_ProcessExecutions_ProcessExecutionId",
            "BaseWorkerReleasingExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_CalamariExecution_KnownExecutionError_ErrorId",
            "CalamariExecution",
            "Executions");

        // CalamariExecution.ProcessExecutionId is kept but retyped to nvarchar(max) below. The key
        // and its index must go before that ALTER, and neither is restored afterwards.
        migrationBuilder.DropForeignKey(
            "FK_CalamariExecution_ProcessExecutions_ProcessExecutionId",
            "CalamariExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
            "CurrentlyExecutingStepsExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
            "DeferredActionArgs<WriteEventArgs>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
            "DeferredActionArgs<WriteEventArgs>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
            "GuidanceForActionDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForActionDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForMachineRetentionExecution",
            "Executions");

        // The column behind this key has only its nullability changed below. The key is re-created
        // on the same column once that ALTER has run.
        migrationBuilder.DropForeignKey(
            "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
            "GuidanceForMachineRetentionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
            "GuidanceForNewActionDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForNewActionDispatcherExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_HealthCheckExecution_ProcessExecutions_ProcessExecutionId",
            "HealthCheckExecution",
            "Executions");

        // This self-referencing key on KnownExecutionError.InnerErrorId is re-created unchanged
        // near the end.
        migrationBuilder.DropForeignKey(
            "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
            "KnownExecutionError",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_MachineExecution_StepExecutionBase_StepExecutionId",
            "MachineExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
            "MachineExecutionParallelSlot",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
            "MachineExecutionParallelSlot",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
            "MachineRetentionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
            "MachineRetentionExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ParallelMachineExecution_ProcessExecutions_ProcessExecutionId",
            "ParallelMachineExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
            "PlannedExecution<MachineExecution>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
            "PlannedExecution<MachineExecution>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "PlannedExecution<StepExecutionBase>",
            "Executions");

        // PlannedExecution<StepExecutionBase>.ErrorId is dropped outright below, so this link to
        // KnownExecutionError disappears.
        migrationBuilder.DropForeignKey(
            "FK_PlannedExecution<StepExecutionBase>_KnownExecutionError_ErrorId",
            "PlannedExecution<StepExecutionBase>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
            "PlannedExecution<StepExecutionBase>",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_RetentionPolicyExecution_StepExecutionBase_StepExecutionId",
            "RetentionPolicyExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ScriptExecution_KnownExecutionError_ErrorId",
            "ScriptExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
            "ServerActionHandlerExecution",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
            "ServiceMessage",
            "Executions");

        // This key is re-created later, restoring the ScriptExecution to ServiceMessage to
        // ServiceMessageProperty chain.
        migrationBuilder.DropForeignKey(
            "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
            "ServiceMessageProperty",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepExecutionBase_KnownExecutionError_ErrorId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
            "StepExecutionBase",
            "Executions");

        // The StepExecutionBase.ProcessExecutionId column loses this key, then its index, then the
        // column.
        migrationBuilder.DropForeignKey(
            "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "StepsExecutionParallelSlot",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
            "StepsExecutionParallelSlot",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            "TaskLogState",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
            "TransientErrorDetectionForActionDispatcherExecution",
            "Executions");

        // TransientErrorDetectionForMachineRetentionExecution.ExecutionId becomes nullable below.
        // This key is dropped so the ALTER can run, and it is added back as the last operation.
        migrationBuilder.DropForeignKey(
            "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
            "TransientErrorDetectionForMachineRetentionExecution",
            "Executions");

        // This is the last key dropped. From here on, no constraint depends on any index or column
        // that the next steps remove or change.
        migrationBuilder.DropForeignKey(
            "FK_UpdateMachinesInDeploymentExecution_ProcessExecutions_ProcessExecutionId",
            "UpdateMachinesInDeploymentExecution",
            "Executions");

        // SQL Server will not drop a column that an index still covers, so each index goes before
        // its column. The names follow IX_Table_Column, so each one pairs with a DropColumn below,
        // except the CalamariExecution index, whose column is retyped instead.
        migrationBuilder.DropIndex(
            "IX_UpdateMachinesInDeploymentExecution_ProcessExecutionId",
            "UpdateMachinesInDeploymentExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_StepExecutionBase_ProcessExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_RetentionPolicyExecution_StepExecutionId",
            "RetentionPolicyExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_PlannedExecution<StepExecutionBase>_ErrorId",
            "PlannedExecution<StepExecutionBase>",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_ParallelMachineExecution_ProcessExecutionId",
            "ParallelMachineExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_MachineExecution_StepExecutionId",
            "MachineExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_HealthCheckExecution_ProcessExecutionId",
            "HealthCheckExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
            "CurrentlyExecutingStepsExecution",
            "Executions");

        // This index is removed and not restored because its column becomes nvarchar(max). SQL
        // Server cannot use that type as an index key, and the ALTER would fail while the index
        // still existed.
        migrationBuilder.DropIndex(
            "IX_CalamariExecution_ProcessExecutionId",
            "CalamariExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseWorkerReleasingExecution_ProcessExecutionId",
            "BaseWorkerReleasingExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseWorkerLeasingExecution_ProcessExecutionId",
            "BaseWorkerLeasingExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseScriptOutputActionExecution_StepExecutionId",
            "BaseScriptOutputActionExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseInterruptionExecution_ProcessExecutionId",
            "BaseInterruptionExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseDispatcherExecution_ProcessExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_BaseDelayExecution_StepExecutionId",
            "BaseDelayExecution",
            "Executions");

        // Dropping a column discards its stored values. Each dependent row loses the
        // ProcessExecutionId or StepExecutionId link it held.
        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "UpdateMachinesInDeploymentExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropColumn(
            "StepExecutionId",
            "RetentionPolicyExecution",
            "Executions");

        // Once this column is gone, PlannedExecution<StepExecutionBase> rows no longer carry their
        // own KnownExecutionError reference.
        migrationBuilder.DropColumn(
            "ErrorId",
            "PlannedExecution<StepExecutionBase>",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "ParallelMachineExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "StepExecutionId",
            "MachineExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "HealthCheckExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "CurrentlyExecutingStepsExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "BaseWorkerReleasingExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "BaseWorkerLeasingExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "StepExecutionId",
            "BaseScriptOutputActionExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "BaseInterruptionExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "ProcessExecutionId",
            "BaseDispatcherExecution",
            "Executions");

        migrationBuilder.DropColumn(
            "StepExecutionId",
            "BaseDelayExecution",
            "Executions");

        // oldNullable is not given, so the old column counts as NOT NULL and only nullability
        // changes here. Rows may now hold NULL, and the key re-created at the end does not check
        // NULL values.
        migrationBuilder.AlterColumn<Guid>(
            "ExecutionId",
            "TransientErrorDetectionForMachineRetentionExecution",
            "uniqueidentifier",
            schema: "Executions",
            nullable: true,
            oldClrType: typeof(Guid),
            oldType: "uniqueidentifier");

        // The new column is nullable, so existing ProcessExecutions rows get NULL and no default
        // value is needed. The index and foreign key built on it later accept those NULLs.
        migrationBuilder.AddColumn<Guid>(
            "CurrentlyExecutingStepsExecutionId",
            "ProcessExecutions",
            "uniqueidentifier",
            schema: "Executions",
            nullable: true);

        // KnownExecutionError gets two nullable owner columns, this one and the next. An error row
        // can then point at a CurrentlyExecutingStepsExecution, a ParallelMachineExecution, both
        // or neither.
        migrationBuilder.AddColumn<Guid>(
            "CurrentlyExecutingStepsExecutionId",
            "KnownExecutionError",
            "uniqueidentifier",
            schema: "Executions",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            "ParallelMachineExecutionId",
            "KnownExecutionError",
            "uniqueidentifier",
            schema: "Executions",
            nullable: true);

        // The column keeps nvarchar(450) and only becomes nullable. At 2 bytes per character, 450
        // × 2 = 900 bytes, which keeps the value usable as an index key in SQL Server.
        migrationBuilder.AlterColumn<string>(
            "ExecutionId",
            "GuidanceForMachineRetentionExecution",
            "nvarchar(450)",
            schema: "Executions",
            nullable: true,
            oldClrType: typeof(string),
            oldType: "nvarchar(450)");

        // Widening nvarchar(450) to nvarchar(max) cannot truncate existing values. Because the old
        // column is NOT NULL by default, nullable: false also cannot fail on existing rows. The
        // cost is that the column can no longer be indexed, which is why its index was dropped
        // earlier.
        migrationBuilder.AlterColumn<string>(
            "ProcessExecutionId",
            "CalamariExecution",
            "nvarchar(max)",
            schema: "Executions",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "nvarchar(450)");

        // Indexes on the three added columns are built before the foreign keys that use them.
        // Their IX_Table_Column names match the pattern of the indexes dropped above.
        migrationBuilder.CreateIndex(
            "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
            "ProcessExecutions",
            "CurrentlyExecutingStepsExecutionId",
            schema: "Executions");

        migrationBuilder.CreateIndex(
            "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
            "KnownExecutionError",
            "CurrentlyExecutingStepsExecutionId",
            schema: "Executions");

        migrationBuilder.CreateIndex(
            "IX_KnownExecutionError_ParallelMachineExecutionId",
            "KnownExecutionError",
            "ParallelMachineExecutionId",
            schema: "Executions");

        // No onDelete is passed, so MigrationBuilder uses ReferentialAction.NoAction. For example,
        // deleting a StepExecutionBase row that an AcquisitionTaskPlanExecution row still names in
        // PackageAcquisitionExecutionId makes SQL Server reject the DELETE.
        migrationBuilder.AddForeignKey(
            "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            "AcquisitionTaskPlanExecution",
            "PackageAcquisitionExecutionId",
            "StepExecutionBase",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ActionExecution_MachineExecution_MachineExecutionId",
            "ActionExecution",
            "MachineExecutionId",
            "MachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
            "ActionExecution",
            "TransientErrorDetectionExecutionId",
            "TransientErrorDetectionForActionDispatcherExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
            "ActionExecutorExecution",
            "CalamariCommandExecutionId",
            "BaseCalamariCommandExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            "ActionRetryExecution",
            "ActionExecutorExecutionId",
            "ActionExecutorExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
            "ActionRetryExecution",
            "DelayExecutionId",
            "BaseDelayExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
            "BaseCalamariCommandExecution",
            "CalamariExecutionId",
            "CalamariExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // BaseDispatcherExecution gets several keys in a row. Each depends only on its own column
        // and principal table existing, so their relative order does not matter.
        migrationBuilder.AddForeignKey(
            "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
            "BaseDispatcherExecution",
            "WorkerLeasingExecutionId",
            "BaseWorkerLeasingExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
            "BaseDispatcherExecution",
            "WorkerReleasingExecutionId",
            "BaseWorkerReleasingExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
            "BaseDispatcherExecution",
            "GuidanceForNewActionDispatcherExecutionId",
            "GuidanceForNewActionDispatcherExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
            "BaseDispatcherExecution",
            "ErrorDetectedId",
            "KnownExecutionError",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
            "BaseDispatcherExecution",
            "ServerActionHandlerExecutionId",
            "ServerActionHandlerExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_CalamariExecution_KnownExecutionError_ErrorId",
            "CalamariExecution",
            "ErrorId",
            "KnownExecutionError",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // Table and column names containing angle brackets work because EF Core's SQL Server
        // generator wraps every identifier in square brackets.
        migrationBuilder.AddForeignKey(
            "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
            "DeferredActionArgs<WriteEventArgs>",
            "SensitiveDataMaskState<WriteEventArgs>Id",
            "SensitiveDataMaskState<WriteEventArgs>",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
            "DeferredActionArgs<WriteEventArgs>",
            "ActionArgsId",
            "WriteEventArgs",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // With NoAction on both keys to and from GuidanceForActionDispatcherExecution, rows in
        // this chain must be removed dependent-first. A BaseDispatcherExecution with guidance rows
        // pointing at it cannot be deleted until those rows are gone or cleared.
        migrationBuilder.AddForeignKey(
            "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
            "GuidanceForActionDispatcherExecution",
            "ExecutionId",
            "BaseDispatcherExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForActionDispatcherExecution",
            "InterruptionExecutionId",
            "BaseInterruptionExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForMachineRetentionExecution",
            "InterruptionExecutionId",
            "BaseInterruptionExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
            "GuidanceForMachineRetentionExecution",
            "ExecutionId",
            "RetentionPolicyExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
            "GuidanceForNewActionDispatcherExecution",
            "ExecutionId",
            "ActionRetryExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            "GuidanceForNewActionDispatcherExecution",
            "InterruptionExecutionId",
            "BaseInterruptionExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // This key is on a column added above, so it can only be created after that AddColumn and
        // its index.
        migrationBuilder.AddForeignKey(
            "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "KnownExecutionError",
            "CurrentlyExecutingStepsExecutionId",
            "CurrentlyExecutingStepsExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // InnerErrorId points at another row of the same table. With NoAction, if error A has
        // InnerErrorId set to error B, deleting B fails until A is deleted or its InnerErrorId is
        // set to NULL. Error chains must therefore be removed from the outermost error inward.
        migrationBuilder.AddForeignKey(
            "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
            "KnownExecutionError",
            "InnerErrorId",
            "KnownExecutionError",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // This key is on the second column added to KnownExecutionError. As with the one above,
        // rows that leave it NULL are not checked.
        migrationBuilder.AddForeignKey(
            "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
            "KnownExecutionError",
            "ParallelMachineExecutionId",
            "ParallelMachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
            "MachineExecutionParallelSlot",
            "ParallelMachineExecutionId",
            "ParallelMachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
            "MachineExecutionParallelSlot",
            "CurrentExecutionId",
            "PlannedExecution<MachineExecution>",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
            "MachineRetentionExecution",
            "ApplyRetentionStepExecutionId",
            "StepExecutionBase",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
            "MachineRetentionExecution",
            "TransientErrorDetectionExecutionId",
            "TransientErrorDetectionForMachineRetentionExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // PlannedExecution<MachineExecution> references both its work item and its
        // ParallelMachineExecution. A MachineExecution or ParallelMachineExecution row that still
        // has planned entries cannot be deleted.
        migrationBuilder.AddForeignKey(
            "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
            "PlannedExecution<MachineExecution>",
            "WorkItemId",
            "MachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
            "PlannedExecution<MachineExecution>",
            "ParallelMachineExecutionId",
            "ParallelMachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "PlannedExecution<StepExecutionBase>",
            "CurrentlyExecutingStepsExecutionId",
            "CurrentlyExecutingStepsExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
            "PlannedExecution<StepExecutionBase>",
            "WorkItemId",
            "StepExecutionBase",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // ProcessExecutions now depends on CurrentlyExecutingStepsExecution, which has no key back
        // to ProcessExecutions here, because that one was dropped with its column.
        migrationBuilder.AddForeignKey(
            "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "ProcessExecutions",
            "CurrentlyExecutingStepsExecutionId",
            "CurrentlyExecutingStepsExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ScriptExecution_KnownExecutionError_ErrorId",
            "ScriptExecution",
            "ErrorId",
            "KnownExecutionError",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // This is the only key given a delete action. Deleting a HealthCheckExecution also deletes
        // its ServerActionHandlerExecution rows. If a BaseDispatcherExecution row still names one
        // of those handlers, the NoAction key from BaseDispatcherExecution makes the whole delete
        // fail.
        migrationBuilder.AddForeignKey(
            "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
            "ServerActionHandlerExecution",
            "HealthCheckExecutionId",
            "HealthCheckExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // ScriptExecution, ServiceMessage and ServiceMessageProperty form a NoAction chain.
        // Removing a ScriptExecution requires deleting its message properties, then its messages,
        // then the script row.
        migrationBuilder.AddForeignKey(
            "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
            "ServiceMessage",
            "ScriptExecutionId",
            "ScriptExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
            "ServiceMessageProperty",
            "ServiceMessageId",
            "ServiceMessage",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // StepExecutionBase keeps its links to KnownExecutionError and ParallelMachineExecution,
        // but not to ProcessExecutions. That column was dropped above.
        migrationBuilder.AddForeignKey(
            "FK_StepExecutionBase_KnownExecutionError_ErrorId",
            "StepExecutionBase",
            "ErrorId",
            "KnownExecutionError",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
            "StepExecutionBase",
            "ParallelMachineExecutionId",
            "ParallelMachineExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // Both keys on StepsExecutionParallelSlot are NoAction, so a
        // CurrentlyExecutingStepsExecution or PlannedExecution<StepExecutionBase> row with slots
        // pointing at it cannot be deleted first.
        migrationBuilder.AddForeignKey(
            "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            "StepsExecutionParallelSlot",
            "CurrentlyExecutingStepsExecutionId",
            "CurrentlyExecutingStepsExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
            "StepsExecutionParallelSlot",
            "CurrentExecutionId",
            "PlannedExecution<StepExecutionBase>",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // TaskLogState keeps its key to ProcessExecutions. A ProcessExecutions row cannot be
        // deleted while any TaskLogState row still references it.
        migrationBuilder.AddForeignKey(
            "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            "TaskLogState",
            "ProcessExecutionId",
            "ProcessExecutions",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
            "TransientErrorDetectionForActionDispatcherExecution",
            "ExecutionId",
            "GuidanceForActionDispatcherExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");

        // This key is on the column made nullable above, so rows whose ExecutionId is NULL pass
        // without needing a GuidanceForMachineRetentionExecution row.
        migrationBuilder.AddForeignKey(
            "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
            "TransientErrorDetectionForMachineRetentionExecution",
            "ExecutionId",
            "GuidanceForMachineRetentionExecution",
            principalSchema: "Executions",
            schema: "Executions",
            principalColumn: "Id");
    }
}
