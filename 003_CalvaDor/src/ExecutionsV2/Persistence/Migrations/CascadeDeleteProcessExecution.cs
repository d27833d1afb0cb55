/*
 * Reworks the foreign keys of the Executions schema so that deleting a ProcessExecutions row
 * removes the records that hang off it. Up first drops the foreign keys and indexes in the way,
 * then removes three columns. It adds owner columns (ProcessExecutionId or StepExecutionId) to
 * many tables, tightens a few existing columns, and indexes the new ones. Last, it recreates the
 * foreign keys with explicit delete rules. The order matters, because SQL Server will not drop or
 * retype a column while an index or constraint depends on it, and a foreign key can only be added
 * once its column and type are in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250703055723_CascadeDeleteProcessExecution")]
    public partial class CascadeDeleteProcessExecution : Migration
    {
        /// <summary>
        /// Cascading reaches a table only through an unbroken chain of Cascade keys. For example,
        /// deleting a ProcessExecutions row deletes its StepExecutionBase rows through
        /// ProcessExecutionId. Those delete their MachineExecution rows through StepExecutionId,
        /// and those in turn delete their ActionExecution rows (MachineExecutionId) and
        /// PlannedExecution&lt;MachineExecution&gt; rows (WorkItemId). A Restrict key anywhere on a
        /// path stops the cascade there and instead blocks deleting the referenced row while a
        /// reference remains.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop existing foreign key constraints
            migrationBuilder.DropForeignKey(
                name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "AcquisitionTaskPlanExecution");

            // SQL Server has no statement that changes a constraint's delete rule in place. Each
            // key dropped here that is re-added below, under the same name, is therefore dropped
            // first and recreated with its rule stated explicitly.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            // This key comes back as Restrict, while its sibling on MachineExecutionId comes back
            // as Cascade. Removing a machine execution therefore removes its actions, but a
            // transient error detection row cannot be deleted while an action still points at it.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            // Recreated as Cascade, this key is one link in a chain that starts at the process:
            // ProcessExecutions to CalamariExecution, then to BaseCalamariCommandExecution, then
            // to ActionExecutorExecution, then to ActionRetryExecution, and then to
            // GuidanceForNewActionDispatcherExecution. Each link in that chain is a Cascade key
            // added below.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                schema: "Executions",
                table: "ActionExecutorExecution");

            // Re-added as Cascade, so an action executor's retry rows go with it.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution");

            // Re-added as Restrict: a delay execution that a retry still points at cannot be
            // deleted on its own. The delay rows themselves now also cascade from
            // StepExecutionBase through the new StepExecutionId.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution");

            // Re-added as Cascade, so command rows are deleted with their CalamariExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution");

            // BaseDispatcherExecution loses five keys here. The four that point at leasing,
            // releasing, guidance, error and handler rows come back as Restrict. The table's own
            // cascade from the process comes from the new ProcessExecutionId key added below.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // Re-added as Restrict, like the leasing key before it.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // Re-added as Restrict. The guidance row is itself reached by cascade from
            // ActionRetryExecution, not from this dispatcher.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // Re-added as Restrict, so a KnownExecutionError row that a dispatcher still names as
            // its detected error cannot be deleted first.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // Re-added as Restrict towards ServerActionHandlerExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            // Re-added as Cascade. Deleting a KnownExecutionError row therefore also deletes every
            // CalamariExecution row whose ErrorId names it, and through the command chain
            // everything below that row.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "CalamariExecution");

            // These table and constraint names contain angle brackets. The SQL Server generator of
            // Entity Framework delimits identifiers, so the names are used exactly as written.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            // Both keys on DeferredActionArgs<WriteEventArgs> come back as Cascade, so a row goes
            // when either its mask state or its WriteEventArgs row is deleted.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            // Re-added as Cascade. Together with the later key on
            // TransientErrorDetectionForActionDispatcherExecution, this forms the chain
            // BaseDispatcherExecution to guidance to transient error detection.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution");

            // The interruption keys on all three guidance tables come back as Restrict.
            // Interruption rows are removed through their own new ProcessExecutionId cascade, not
            // through guidance.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution");

            // Re-added as Restrict, matching the other interruption keys.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution");

            // Re-added as Cascade from RetentionPolicyExecution, which itself now cascades from
            // StepExecutionBase through the new StepExecutionId.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution");

            // Re-added as Cascade, so guidance goes with its ActionRetryExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution");

            // Re-added as Restrict towards BaseInterruptionExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution");

            // This key is not recreated. The column it covers,
            // KnownExecutionError.CurrentlyExecutingStepsExecutionId, is dropped further down, and
            // SQL Server will not drop a column that a constraint still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Re-added as Restrict. SQL Server rejects a cascading delete on a key that points
            // back at its own table, so an error that is another error's inner error must stay
            // until the outer one is gone.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Not recreated either: KnownExecutionError.ParallelMachineExecutionId is dropped
            // below along with its index.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Slots are re-added with Cascade from ParallelMachineExecution but Restrict towards
            // the planned execution they currently hold.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot");

            // Re-added as Restrict, so a PlannedExecution<MachineExecution> row cannot be deleted
            // while a slot names it as current.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot");

            // Re-added as Cascade from StepExecutionBase.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution");

            // Re-added as Restrict. A transient error detection row that a machine retention
            // execution points at cannot be deleted on its own, even though it is also reached by
            // cascade through the retention guidance chain.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution");

            // Re-added as Cascade from MachineExecution, through WorkItemId.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>");

            // Re-added as Restrict towards ParallelMachineExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>");

            // Re-added as Restrict towards CurrentlyExecutingStepsExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>");

            // Re-added as Cascade from StepExecutionBase, through WorkItemId.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>");

            // This key is dropped for good. Its column on ProcessExecutions is removed below, and
            // the link is stored the other way round, as a unique
            // CurrentlyExecutingStepsExecution.ProcessExecutionId. Once the link is stored that
            // way, deleting the process can cascade to that row.
            migrationBuilder.DropForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            // Re-added as Restrict, so an error still named by a script execution cannot be
            // deleted first.
            migrationBuilder.DropForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "ScriptExecution");

            // Re-added as Restrict towards HealthCheckExecution, which now cascades from the
            // process through its own new column.
            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Together with the next key, this forms the Cascade chain ScriptExecution to
            // ServiceMessage to ServiceMessageProperty.
            migrationBuilder.DropForeignKey(
                name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
                schema: "Executions",
                table: "ServiceMessage");

            // Re-added as Cascade, so properties go with their message.
            migrationBuilder.DropForeignKey(
                name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
                schema: "Executions",
                table: "ServiceMessageProperty");

            // Re-added as Restrict towards KnownExecutionError.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "StepExecutionBase");

            // Re-added as Restrict: a ParallelMachineExecution row cannot be deleted while a step
            // still points at it.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase");

            // Re-added as Cascade from CurrentlyExecutingStepsExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot");

            // Re-added as Restrict towards the planned step execution a slot currently holds.
            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot");

            // Re-added as Cascade, so task log state goes with its process execution.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "TaskLogState");

            // Re-added as Cascade from GuidanceForActionDispatcherExecution.
            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionDispatcherExecution");

            // Re-added as Cascade from GuidanceForMachineRetentionExecution. Its ExecutionId
            // column is made non-nullable further down, while the key is not in place.
            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForMachineRetentionExecution");

            // The indexes must go before the columns they cover are dropped, because SQL Server
            // refuses to drop a column that an index depends on.
            migrationBuilder.DropIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            // This index covers a column of KnownExecutionError that is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Same reason: the index covers KnownExecutionError.ParallelMachineExecutionId, which
            // is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // The reference from a process to its currently executing steps is removed here. The
            // same link is added back as CurrentlyExecutingStepsExecution.ProcessExecutionId.
            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            // Dropped without a replacement column on KnownExecutionError.
            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Dropped without a replacement column on KnownExecutionError.
            migrationBuilder.DropColumn(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // nvarchar(450) keeps the column within the index key size SQL Server allows and
            // matches the type of ProcessExecutions.Id, which the key added below requires. Rows
            // that already exist are filled with the supplied default.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "UpdateMachinesInDeploymentExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Made non-nullable while its foreign key is dropped. The Guid type matches
            // GuidanceForMachineRetentionExecution.Id, which this column references once the key
            // is recreated. A default is supplied for rows that hold NULL.
            migrationBuilder.AlterColumn<Guid>(
                name: "ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForMachineRetentionExecution",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Nullable, so a step row may have no process. The new cascade only reaches steps
            // whose ProcessExecutionId is set.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(450)",
                nullable: true);

            // Non-nullable, so every retention policy row must name a StepExecutionBase row once
            // the cascade key below exists. Rows that already exist receive the supplied default.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // New nullable Guid matching KnownExecutionError.Id. Below it gets an index and a
            // Restrict key, so a planned step can record an error without the error's deletion
            // removing the plan.
            migrationBuilder.AddColumn<Guid>(
                name: "ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                type: "uniqueidentifier",
                nullable: true);

            // Nullable like the step column: only parallel machine executions with a process set
            // are removed with it.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                type: "nvarchar(450)",
                nullable: true);

            // Non-nullable owner column. It links each machine execution to its step, and the
            // StepExecutionBase cascade follows this column.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Non-nullable owner column for health checks, cascaded from ProcessExecutions below.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "HealthCheckExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Tightened to non-nullable while its key is dropped. It keeps nvarchar(450) to match
            // RetentionPolicyExecution.Id, and a default is supplied for rows that hold NULL.
            migrationBuilder.AlterColumn<string>(
                name: "ExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: true);

            // Non-nullable and later given a unique index, so each
            // CurrentlyExecutingStepsExecution row belongs to exactly one process, and a process
            // has at most one such row.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Narrowed from nvarchar(max) because SQL Server cannot use a max-length column as an
            // index key, and the foreign key to ProcessExecutions.Id needs the same type. Any
            // existing value longer than 450 characters makes SQL Server refuse the change.
            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // Non-nullable owner column, cascaded from ProcessExecutions below.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerReleasingExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Non-nullable owner column, cascaded from ProcessExecutions below.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerLeasingExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Non-nullable owner column pointing at StepExecutionBase rather than at the process.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Interruption rows now cascade from the process directly, which is why the guidance
            // tables only hold Restrict keys to them.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Gives dispatchers a direct cascade from the process, alongside their four Restrict
            // keys.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Nullable, so delay rows without a step are left alone by the StepExecutionBase
            // cascade.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                type: "nvarchar(450)",
                nullable: true);

            // SQL Server does not index foreign key columns on its own. Each of these indexes lets
            // a delete of the principal row find its dependents without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_UpdateMachinesInDeploymentExecution_ProcessExecutionId",
                schema: "Executions",
                table: "UpdateMachinesInDeploymentExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from ProcessExecutions to steps, the first link of the longest
            // chains.
            migrationBuilder.CreateIndex(
                name: "IX_StepExecutionBase_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionId");

            // Supports the cascade from StepExecutionBase to retention policy rows.
            migrationBuilder.CreateIndex(
                name: "IX_RetentionPolicyExecution_StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                column: "StepExecutionId");

            // Supports the Restrict check when a KnownExecutionError row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "ErrorId");

            // Supports the cascade from ProcessExecutions to parallel machine executions.
            migrationBuilder.CreateIndex(
                name: "IX_ParallelMachineExecution_ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from StepExecutionBase to machine executions.
            migrationBuilder.CreateIndex(
                name: "IX_MachineExecution_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId");

            // Supports the cascade from ProcessExecutions to health checks.
            migrationBuilder.CreateIndex(
                name: "IX_HealthCheckExecution_ProcessExecutionId",
                schema: "Executions",
                table: "HealthCheckExecution",
                column: "ProcessExecutionId");

            // Unique, unlike the others, which enforces the one-to-one link between a process and
            // its currently executing steps.
            migrationBuilder.CreateIndex(
                name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                column: "ProcessExecutionId",
                unique: true);

            // This index needs the narrowed nvarchar(450) column set up above.
            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from ProcessExecutions to releasing rows.
            migrationBuilder.CreateIndex(
                name: "IX_BaseWorkerReleasingExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerReleasingExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from ProcessExecutions to leasing rows.
            migrationBuilder.CreateIndex(
                name: "IX_BaseWorkerLeasingExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerLeasingExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from StepExecutionBase to script output actions.
            migrationBuilder.CreateIndex(
                name: "IX_BaseScriptOutputActionExecution_StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                column: "StepExecutionId");

            // Supports the cascade from ProcessExecutions to interruption rows.
            migrationBuilder.CreateIndex(
                name: "IX_BaseInterruptionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from ProcessExecutions to dispatcher rows.
            migrationBuilder.CreateIndex(
                name: "IX_BaseDispatcherExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ProcessExecutionId");

            // Supports the cascade from StepExecutionBase to delay rows.
            migrationBuilder.CreateIndex(
                name: "IX_BaseDelayExecution_StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                column: "StepExecutionId");

            // Re-create foreign keys so that dependent records are deleted with their process execution
            migrationBuilder.AddForeignKey(
                name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "AcquisitionTaskPlanExecution",
                column: "PackageAcquisitionExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: deleting a MachineExecution row deletes its ActionExecution rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution",
                column: "MachineExecutionId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: a transient error detection row cannot be deleted while an action still
            // refers to it.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecution",
                column: "TransientErrorDetectionExecutionId",
                principalSchema: "Executions",
                principalTable: "TransientErrorDetectionForActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: the executor goes with its Calamari command.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                schema: "Executions",
                table: "ActionExecutorExecution",
                column: "CalamariCommandExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseCalamariCommandExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: retries go with their executor.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution",
                column: "ActionExecutorExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionExecutorExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: a delay row cannot be deleted while a retry points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution",
                column: "DelayExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseDelayExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: commands go with their CalamariExecution, which itself cascades from the
            // process.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution",
                column: "CalamariExecutionId",
                principalSchema: "Executions",
                principalTable: "CalamariExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key: delay rows now cascade from their step.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDelayExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: leasing rows reach deletion through their own ProcessExecutionId cascade,
            // not through the dispatcher.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "WorkerLeasingExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWorkerLeasingExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict, for the same reason as the leasing key.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "WorkerReleasingExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWorkerReleasingExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards guidance rows that cascade from ActionRetryExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "GuidanceForNewActionDispatcherExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForNewActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards the detected error.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ErrorDetectedId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: deleting a process deletes its dispatcher rows, and through them the
            // dispatcher guidance and transient error detection rows.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards the server action handler, which in turn is held by a Restrict key
            // to HealthCheckExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ServerActionHandlerExecutionId",
                principalSchema: "Executions",
                principalTable: "ServerActionHandlerExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: interruption rows are deleted with their process.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseInterruptionExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key: script output actions are deleted with their step.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseScriptOutputActionExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key on the column added above: leasing rows are deleted with their process.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseWorkerLeasingExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerLeasingExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key on the column added above: releasing rows are deleted with their process.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseWorkerReleasingExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerReleasingExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: a CalamariExecution row is deleted with the KnownExecutionError row it
            // names, as well as with its process.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key: Calamari executions are deleted with their process, and their command,
            // executor, retry and guidance rows follow by cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key on the unique column: the process's currently executing steps row, its
            // StepsExecutionParallelSlot rows, and by cascade the rows below them, go with the
            // process.
            migrationBuilder.AddForeignKey(
                name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade from the mask state row.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "SensitiveDataMaskState<WriteEventArgs>Id",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade from the WriteEventArgs row.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "ActionArgsId",
                principalSchema: "Executions",
                principalTable: "WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: guidance rows go with their dispatcher.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards interruption rows.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards interruption rows.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: guidance rows go with their retention policy execution, which goes with its
            // step.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "RetentionPolicyExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: guidance rows go with their retry.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionRetryExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards interruption rows.
            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: health checks are deleted with their process.
            migrationBuilder.AddForeignKey(
                name: "FK_HealthCheckExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "HealthCheckExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict self-reference: a chain of inner errors has to be removed from the outside
            // in.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "InnerErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: machine executions are deleted with their step, and actions and planned
            // machine executions follow.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: slots go with their ParallelMachineExecution row.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: a planned execution that a slot currently holds cannot be deleted first.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<MachineExecution>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: machine retention rows go with their step.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution",
                column: "ApplyRetentionStepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards transient error detection rows.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution",
                column: "TransientErrorDetectionExecutionId",
                principalSchema: "Executions",
                principalTable: "TransientErrorDetectionForMachineRetentionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: parallel machine executions with a process set are deleted with it.
            migrationBuilder.AddForeignKey(
                name: "FK_ParallelMachineExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: the planned row goes with the MachineExecution it wraps.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards ParallelMachineExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards CurrentlyExecutingStepsExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key on the Guid column added above. It is Restrict, unlike the Cascade key from
            // CalamariExecution to the same table.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: the planned row goes with the step it wraps.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key: retention policy rows go with their step, and through them the retention
            // guidance and transient error detection rows.
            migrationBuilder.AddForeignKey(
                name: "FK_RetentionPolicyExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards KnownExecutionError.
            migrationBuilder.AddForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "ScriptExecution",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards HealthCheckExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "HealthCheckExecutionId",
                principalSchema: "Executions",
                principalTable: "HealthCheckExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: messages go with their script execution.
            migrationBuilder.AddForeignKey(
                name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
                schema: "Executions",
                table: "ServiceMessage",
                column: "ScriptExecutionId",
                principalSchema: "Executions",
                principalTable: "ScriptExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: properties go with their message.
            migrationBuilder.AddForeignKey(
                name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
                schema: "Executions",
                table: "ServiceMessageProperty",
                column: "ServiceMessageId",
                principalSchema: "Executions",
                principalTable: "ServiceMessage",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards KnownExecutionError.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Restrict towards ParallelMachineExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // New key: steps with a process set are deleted with it, which starts the longest
            // cascade chains here.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: slots go with their currently executing steps row.
            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict towards the planned step execution a slot holds.
            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<StepExecutionBase>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Cascade: task log state goes with its process.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "TaskLogState",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade: detection rows go with their dispatcher guidance.
            migrationBuilder.AddForeignKey(
                name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade on the column made non-nullable above: detection rows go with their
            // retention guidance.
            migrationBuilder.AddForeignKey(
                name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForMachineRetentionExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForMachineRetentionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // New key on the column added above. It is the last link that lets a process delete
            // its UpdateMachinesInDeploymentExecution rows.
            migrationBuilder.AddForeignKey(
                name: "FK_UpdateMachinesInDeploymentExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "UpdateMachinesInDeploymentExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
