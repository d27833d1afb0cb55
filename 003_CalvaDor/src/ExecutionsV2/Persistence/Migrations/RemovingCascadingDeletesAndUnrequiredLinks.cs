/*
 * Reworks the relationships among the execution-tracking tables of the Executions schema when
 * Entity Framework Core runs this migration's Up step. Up first drops every foreign key it
 * touches. It then drops the indexes and columns of links that go away, changes column types and
 * nullability, and creates indexes for new links. Only then does it add keys back, because SQL
 * Server will not drop or retype a column that a constraint or index still depends on. Every key
 * added here omits onDelete and so gets MigrationBuilder's default, ReferentialAction.NoAction.
 * Three links change direction and several are dropped outright.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250930070515_RemovingCascadingDeletesAndUnrequiredLinks")]
public partial class RemovingCascadingDeletesAndUnrequiredLinks : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each key is dropped by constraint name, table and schema, so the name must match the
        // constraint already in the database or the DROP fails and Up stops. SQL Server has no
        // statement that changes an existing key's ON DELETE rule, so a key whose delete rule
        // changes has to be dropped and added again. This one is added back further down against
        // StepExecutionBase.Id with the same column.
        migrationBuilder.DropForeignKey(
            name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            table: "AcquisitionTaskPlanExecution",
            schema: "Executions");

        // Added back below against MachineExecution.Id. Under NoAction, deleting a
        // MachineExecution row that ActionExecution rows still name is then rejected until those
        // rows are removed or repointed.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
            table: "ActionExecution",
            schema: "Executions");

        // Added back below with the same column and principal; only the delete behaviour can
        // differ.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
            table: "ActionExecution",
            schema: "Executions");

        // Added back below. With the keys that follow, it forms the chain ActionRetryExecution to
        // BaseActionTimeoutExecution to ActionExecutorExecution to BaseCalamariCommandExecution to
        // CalamariExecution. Under NoAction, removing one CalamariExecution row means deleting the
        // rows of that chain from the ActionRetryExecution end first, one table at a time.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
            table: "ActionExecutorExecution",
            schema: "Executions");

        // Not added back. The link between an action resumption and its guidance is reversed:
        // further down, GuidanceForActionResumptionExecution gets an ExecutionId that points at
        // ActionResumptionExecution.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionResumptionExecution_GuidanceForActionResumptionExecution_GuidanceExecutionId",
            table: "ActionResumptionExecution",
            schema: "Executions");

        // Added back below; ActionRetryExecution keeps both its timeout link and its delay link.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
            table: "ActionRetryExecution",
            schema: "Executions");

        // Added back below. BaseDelayExecution loses its own link to StepExecutionBase in this
        // migration, but this incoming key from ActionRetryExecution stays.
        migrationBuilder.DropForeignKey(
            name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
            table: "ActionRetryExecution",
            schema: "Executions");

        // Added back below as the middle link of the retry-to-Calamari chain.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseActionTimeoutExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            table: "BaseActionTimeoutExecution",
            schema: "Executions");

        // Added back below; BaseCalamariCommandExecution rows must be gone before their
        // CalamariExecution can be deleted.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
            table: "BaseCalamariCommandExecution",
            schema: "Executions");

        // Not added back. BaseDelayExecution's link to StepExecutionBase is removed entirely: its
        // index and its StepExecutionId column are dropped further down, once no constraint
        // depends on them.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDelayExecution_StepExecutionBase_StepExecutionId",
            table: "BaseDelayExecution",
            schema: "Executions");

        // Six keys are dropped from BaseDispatcherExecution here, and five of them are added back
        // below. The one to ProcessExecutions is the exception.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        // Added back below; BaseDispatcherExecution stays a dependent of
        // GuidanceForNewActionDispatcherExecution.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        // Added back below against KnownExecutionError.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        // Not added back. After Up, BaseDispatcherExecution.ProcessExecutionId is no longer
        // checked against ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_ProcessExecutions_ProcessExecutionId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        // Added back below against ServerActionHandlerExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
            table: "BaseDispatcherExecution",
            schema: "Executions");

        // Added back below. KnownExecutionError is principal for ErrorDetectedId, ExecutionErrorId
        // and several ErrorId columns. Under NoAction, a KnownExecutionError row can be deleted
        // only after every such reference is removed or cleared.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseInterruptionExecution_KnownExecutionError_ExecutionErrorId",
            table: "BaseInterruptionExecution",
            schema: "Executions");

        // Not added back; BaseInterruptionExecution no longer carries a key to ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseInterruptionExecution_ProcessExecutions_ProcessExecutionId",
            table: "BaseInterruptionExecution",
            schema: "Executions");

        // Not added back. The index and the StepExecutionId column of
        // BaseScriptOutputActionExecution are dropped further down.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseScriptOutputActionExecution_StepExecutionBase_StepExecutionId",
            table: "BaseScriptOutputActionExecution",
            schema: "Executions");

        // Not added back, like the releasing counterpart that follows.
        migrationBuilder.DropForeignKey(
            name: "FK_BaseWorkerLeasingExecution_ProcessExecutions_ProcessExecutionId",
            table: "BaseWorkerLeasingExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_BaseWorkerReleasingExecution_ProcessExecutions_ProcessExecutionId",
            table: "BaseWorkerReleasingExecution",
            schema: "Executions");

        // Added back below against KnownExecutionError.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
            table: "CalamariExecution",
            schema: "Executions");

        // Not added back. It must go before CalamariExecution.ProcessExecutionId is widened to
        // nvarchar(max). SQL Server needs a foreign key column to match the referenced column's
        // type and length, and ProcessExecutions.Id is nvarchar(450): the new
        // CurrentlyExecutingStepsExecution key below references it with that type.
        migrationBuilder.DropForeignKey(
            name: "FK_CalamariExecution_ProcessExecutions_ProcessExecutionId",
            table: "CalamariExecution",
            schema: "Executions");

        // Names containing angle brackets are literal table, column and constraint names. SQL
        // Server accepts them as delimited identifiers, so they must be written exactly as shown.
        migrationBuilder.DropForeignKey(
            name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
            table: "DeferredActionArgs<WriteEventArgs>",
            schema: "Executions");

        // Added back below against WriteEventArgs.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
            table: "DeferredActionArgs<WriteEventArgs>",
            schema: "Executions");

        // Added back below; ExecutionsBaseInterruption keeps its key to ProcessExecutions, while
        // BaseInterruptionExecution loses its own.
        migrationBuilder.DropForeignKey(
            name: "FK_ExecutionsBaseInterruption_ProcessExecutions_ProcessExecutionId",
            table: "ExecutionsBaseInterruption",
            schema: "Executions");

        // Added back below. TransientErrorDetectionForActionDispatcherExecution in turn depends on
        // GuidanceForActionDispatcherExecution, so its rows must go before guidance rows can be
        // deleted.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
            table: "GuidanceForActionDispatcherExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForActionDispatcherExecution",
            schema: "Executions");

        // Added back below against BaseInterruptionExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForActionResumptionExecution",
            schema: "Executions");

        // Not added back; this link is reversed. Instead of GuidanceForActionResumptionExecution
        // pointing at its detection row, TransientErrorDetectionForActionResumptionExecution gets
        // an ExecutionId pointing at its guidance row.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForActionResumptionExecution_TransientErrorDetectionForActionResumptionExecution_TransientErrorDetectionExecutionId",
            table: "GuidanceForActionResumptionExecution",
            schema: "Executions");

        // Added back below, together with the RetentionPolicyExecution key that follows.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForMachineRetentionExecution",
            schema: "Executions");

        // Added back below. Before that, GuidanceForMachineRetentionExecution.ExecutionId is made
        // nullable, so the re-created key becomes optional.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
            table: "GuidanceForMachineRetentionExecution",
            schema: "Executions");

        // Added back below against ActionRetryExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
            table: "GuidanceForNewActionDispatcherExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForNewActionDispatcherExecution",
            schema: "Executions");

        // Not added back; HealthCheckExecution.ProcessExecutionId is no longer checked against
        // ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_HealthCheckExecution_ProcessExecutions_ProcessExecutionId",
            table: "HealthCheckExecution",
            schema: "Executions");

        // Added back below against CurrentlyExecutingStepsExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "KnownExecutionError",
            schema: "Executions");

        // A self-reference from KnownExecutionError to itself, added back below.
        migrationBuilder.DropForeignKey(
            name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
            table: "KnownExecutionError",
            schema: "Executions");

        // Added back below against ParallelMachineExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "KnownExecutionError",
            schema: "Executions");

        // Not added back. MachineExecution's StepExecutionId index and column are dropped further
        // down.
        migrationBuilder.DropForeignKey(
            name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
            table: "MachineExecution",
            schema: "Executions");

        // Added back below, as is the slot's CurrentExecutionId key that follows.
        migrationBuilder.DropForeignKey(
            name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "MachineExecutionParallelSlot",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
            table: "MachineExecutionParallelSlot",
            schema: "Executions");

        // Added back below; this StepExecutionBase reference survives while several other
        // StepExecutionId links are removed.
        migrationBuilder.DropForeignKey(
            name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
            table: "MachineRetentionExecution",
            schema: "Executions");

        // Added back below. Its principal, TransientErrorDetectionForMachineRetentionExecution,
        // itself depends on GuidanceForMachineRetentionExecution.
        migrationBuilder.DropForeignKey(
            name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
            table: "MachineRetentionExecution",
            schema: "Executions");

        // Not added back. ParallelMachineExecution.ProcessExecutionId is made required further
        // down, but without a key to ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_ParallelMachineExecution_ProcessExecutions_ProcessExecutionId",
            table: "ParallelMachineExecution",
            schema: "Executions");

        // Added back below against MachineExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
            table: "PlannedExecution<MachineExecution>",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "PlannedExecution<MachineExecution>",
            schema: "Executions");

        // Added back below against CurrentlyExecutingStepsExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "PlannedExecution<StepExecutionBase>",
            schema: "Executions");

        // Not added back. PlannedExecution<StepExecutionBase>.ErrorId is dropped with its index;
        // StepExecutionBase keeps its own ErrorId key.
        migrationBuilder.DropForeignKey(
            name: "FK_PlannedExecution<StepExecutionBase>_KnownExecutionError_ErrorId",
            table: "PlannedExecution<StepExecutionBase>",
            schema: "Executions");

        // Added back below against StepExecutionBase.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
            table: "PlannedExecution<StepExecutionBase>",
            schema: "Executions");

        // Not added back; this one-to-one link moves to the other table.
        // ProcessExecutions.CurrentlyExecutingStepsExecutionId is dropped.
        // CurrentlyExecutingStepsExecution.ProcessExecutionId then gets a unique index and a key
        // to ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "ProcessExecutions",
            schema: "Executions");

        // Added back below against ProcessExecutions.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_ResumeCurrentStepsExecution_ProcessExecutions_ProcessExecutionId",
            table: "ResumeCurrentStepsExecution",
            schema: "Executions");

        // Not added back. The StepExecutionId index and column of RetentionPolicyExecution are
        // dropped further down.
        migrationBuilder.DropForeignKey(
            name: "FK_RetentionPolicyExecution_StepExecutionBase_StepExecutionId",
            table: "RetentionPolicyExecution",
            schema: "Executions");

        // Added back below, with the ScriptExecution error key that follows.
        migrationBuilder.DropForeignKey(
            name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
            table: "ScriptExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
            table: "ScriptExecution",
            schema: "Executions");

        // Added back below. ServerActionHandlerExecution keeps all four of its outgoing keys
        // dropped here.
        migrationBuilder.DropForeignKey(
            name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
            table: "ServerActionHandlerExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
            table: "ServerActionHandlerExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
            table: "ServerActionHandlerExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_ServerActionHandlerExecution_UpdateMachinesInDeploymentExecution_UpdateMachinesInDeploymentExecutionId",
            table: "ServerActionHandlerExecution",
            schema: "Executions");

        // Added back below with the ServiceMessageProperty key. Together they chain
        // ServiceMessageProperty to ServiceMessage to ScriptExecution to CalamariExecution. Under
        // NoAction, deleting a ScriptExecution means deleting its messages' properties first, then
        // the messages, then the script row.
        migrationBuilder.DropForeignKey(
            name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
            table: "ServiceMessage",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
            table: "ServiceMessageProperty",
            schema: "Executions");

        // Added back below against KnownExecutionError.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
            table: "StepExecutionBase",
            schema: "Executions");

        // Added back below against ParallelMachineExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        // Not added back; StepExecutionBase.ProcessExecutionId is no longer checked against
        // ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        // Added back below, with the CurrentExecutionId key that follows.
        migrationBuilder.DropForeignKey(
            name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "StepsExecutionParallelSlot",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
            table: "StepsExecutionParallelSlot",
            schema: "Executions");

        // Added back below; TaskLogState keeps its key to ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            table: "TaskLogState",
            schema: "Executions");

        // Added back below against GuidanceForActionDispatcherExecution.Id.
        migrationBuilder.DropForeignKey(
            name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
            table: "TransientErrorDetectionForActionDispatcherExecution",
            schema: "Executions");

        // Added back below. The same table also gains a second key, through the new ExecutionId
        // column.
        migrationBuilder.DropForeignKey(
            name: "FK_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecution_ResumeCurrentStepsExecutionId",
            table: "TransientErrorDetectionForActionResumptionExecution",
            schema: "Executions");

        // Added back below. ExecutionId is made nullable first, so the key becomes optional.
        migrationBuilder.DropForeignKey(
            name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
            table: "TransientErrorDetectionForMachineRetentionExecution",
            schema: "Executions");

        // Not added back; UpdateMachinesInDeploymentExecution.ProcessExecutionId is no longer
        // checked against ProcessExecutions.
        migrationBuilder.DropForeignKey(
            name: "FK_UpdateMachinesInDeploymentExecution_ProcessExecutions_ProcessExecutionId",
            table: "UpdateMachinesInDeploymentExecution",
            schema: "Executions");

        // Seven of these nine indexes cover a column that is dropped or retyped below. SQL Server
        // refuses to drop or alter a column while an index depends on it, so the indexes must go
        // first, and after the keys that used them.
        migrationBuilder.DropIndex(
            name: "IX_RetentionPolicyExecution_StepExecutionId",
            table: "RetentionPolicyExecution",
            schema: "Executions");

        // Covers ProcessExecutions.CurrentlyExecutingStepsExecutionId, the one-to-one column that
        // moves to the other table.
        migrationBuilder.DropIndex(
            name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
            table: "ProcessExecutions",
            schema: "Executions");

        // Covers PlannedExecution<StepExecutionBase>.ErrorId, which is dropped below.
        migrationBuilder.DropIndex(
            name: "IX_PlannedExecution<StepExecutionBase>_ErrorId",
            table: "PlannedExecution<StepExecutionBase>",
            schema: "Executions");

        migrationBuilder.DropIndex(
            name: "IX_MachineExecution_StepExecutionId",
            table: "MachineExecution",
            schema: "Executions");

        // Served the guidance-to-detection key that was dropped above and is replaced by a key in
        // the opposite direction.
        migrationBuilder.DropIndex(
            name: "IX_GuidanceForActionResumptionExecution_TransientErrorDetectionExecutionId",
            table: "GuidanceForActionResumptionExecution",
            schema: "Executions");

        // Must be gone before CalamariExecution.ProcessExecutionId becomes nvarchar(max), a type
        // SQL Server cannot use as an index key column.
        migrationBuilder.DropIndex(
            name: "IX_CalamariExecution_ProcessExecutionId",
            table: "CalamariExecution",
            schema: "Executions");

        migrationBuilder.DropIndex(
            name: "IX_BaseScriptOutputActionExecution_StepExecutionId",
            table: "BaseScriptOutputActionExecution",
            schema: "Executions");

        migrationBuilder.DropIndex(
            name: "IX_BaseDelayExecution_StepExecutionId",
            table: "BaseDelayExecution",
            schema: "Executions");

        // Served the action-resumption-to-guidance key dropped above; the new reverse key gets its
        // own index.
        migrationBuilder.DropIndex(
            name: "IX_ActionResumptionExecution_GuidanceExecutionId",
            table: "ActionResumptionExecution",
            schema: "Executions");

        // Dropping a column discards all its values, and nothing in Up copies these
        // StepExecutionId values anywhere else.
        migrationBuilder.DropColumn(
            name: "StepExecutionId",
            table: "RetentionPolicyExecution",
            schema: "Executions");

        // CurrentlyExecutingStepsExecution.ProcessExecutionId now holds the link. That column
        // already exists and is non-null; it is narrowed, uniquely indexed and given a key below.
        // No values move between the two columns.
        migrationBuilder.DropColumn(
            name: "CurrentlyExecutingStepsExecutionId",
            table: "ProcessExecutions",
            schema: "Executions");

        // Removes the error reference of planned step executions, together with the values it
        // held.
        migrationBuilder.DropColumn(
            name: "ErrorId",
            table: "PlannedExecution<StepExecutionBase>",
            schema: "Executions");

        // The next three drops remove the StepExecutionId columns of MachineExecution,
        // BaseScriptOutputActionExecution and BaseDelayExecution. Their keys and indexes were
        // already removed above.
        migrationBuilder.DropColumn(
            name: "StepExecutionId",
            table: "MachineExecution",
            schema: "Executions");

        migrationBuilder.DropColumn(
            name: "StepExecutionId",
            table: "BaseScriptOutputActionExecution",
            schema: "Executions");

        migrationBuilder.DropColumn(
            name: "StepExecutionId",
            table: "BaseDelayExecution",
            schema: "Executions");

        // Makes ExecutionId optional while keeping existing values. It is uniqueidentifier because
        // it references GuidanceForMachineRetentionExecution.Id, and SQL Server requires a key
        // column to match its principal's type.
        migrationBuilder.AlterColumn<Guid>(
            name: "ExecutionId",
            table: "TransientErrorDetectionForMachineRetentionExecution",
            type: "uniqueidentifier",
            schema: "Executions",
            nullable: true,
            oldClrType: typeof(Guid),
            oldType: "uniqueidentifier");

        // New nullable column for the reversed detection-to-guidance link. Existing rows get null
        // here; Up copies nothing across from the old
        // GuidanceForActionResumptionExecution.TransientErrorDetectionExecutionId values.
        migrationBuilder.AddColumn<Guid>(
            name: "ExecutionId",
            table: "TransientErrorDetectionForActionResumptionExecution",
            type: "uniqueidentifier",
            schema: "Executions",
            nullable: true);

        // Turns ProcessExecutionId from nullable to NOT NULL. The empty-string default gives the
        // column a value to use once nulls are no longer allowed.
        migrationBuilder.AlterColumn<string>(
            name: "ProcessExecutionId",
            table: "ParallelMachineExecution",
            type: "nvarchar(450)",
            maxLength: 450,
            schema: "Executions",
            nullable: false,
            defaultValue: "",
            oldClrType: typeof(string),
            oldType: "nvarchar(450)",
            oldNullable: true);

        // Makes the RetentionPolicyExecution reference optional. nvarchar(450) matches
        // RetentionPolicyExecution.Id, the principal of the key added back below.
        migrationBuilder.AlterColumn<string>(
            name: "ExecutionId",
            table: "GuidanceForMachineRetentionExecution",
            type: "nvarchar(450)",
            schema: "Executions",
            nullable: true,
            oldClrType: typeof(string),
            oldType: "nvarchar(450)");

        // New nullable column for the reversed guidance-to-resumption link. nvarchar(450) matches
        // ActionResumptionExecution.Id. Existing rows start with null.
        migrationBuilder.AddColumn<string>(
            name: "ExecutionId",
            table: "GuidanceForActionResumptionExecution",
            type: "nvarchar(450)",
            schema: "Executions",
            nullable: true);

        // Narrows the column from nvarchar(max) to nvarchar(450) so it can serve as an index key
        // and match ProcessExecutions.Id. At 2 bytes per character, 450 characters is 900 bytes.
        // Any existing value longer than 450 characters makes this ALTER fail.
        migrationBuilder.AlterColumn<string>(
            name: "ProcessExecutionId",
            table: "CurrentlyExecutingStepsExecution",
            type: "nvarchar(450)",
            maxLength: 450,
            schema: "Executions",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "nvarchar(max)");

        // Widens the column to nvarchar(max). No nullable argument is passed, so the column
        // remains NOT NULL.
        migrationBuilder.AlterColumn<string>(
            name: "ProcessExecutionId",
            table: "CalamariExecution",
            type: "nvarchar(max)",
            schema: "Executions",
            oldClrType: typeof(string),
            oldType: "nvarchar(450)");

        // Index for the new ExecutionId column, which the key to
        // GuidanceForActionResumptionExecution uses further down.
        migrationBuilder.CreateIndex(
            name: "IX_TransientErrorDetectionForActionResumptionExecution_ExecutionId",
            table: "TransientErrorDetectionForActionResumptionExecution",
            column: "ExecutionId",
            schema: "Executions");

        // Index for the new ExecutionId column of GuidanceForActionResumptionExecution, used by
        // its key to ActionResumptionExecution.
        migrationBuilder.CreateIndex(
            name: "IX_GuidanceForActionResumptionExecution_ExecutionId",
            table: "GuidanceForActionResumptionExecution",
            column: "ExecutionId",
            schema: "Executions");

        // Unique and on a non-null column, so each ProcessExecutions id appears in at most one
        // CurrentlyExecutingStepsExecution row. For example, inserting a second row with a
        // ProcessExecutionId already present fails with a duplicate-key error.
        migrationBuilder.CreateIndex(
            name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
            table: "CurrentlyExecutingStepsExecution",
            column: "ProcessExecutionId",
            schema: "Executions",
            unique: true);

        // Every key from here on is added without onDelete, so MigrationBuilder gives it
        // ReferentialAction.NoAction. For example, deleting a StepExecutionBase row still named in
        // PackageAcquisitionExecutionId fails with a reference-constraint error. These adds must
        // come after the column changes so each column already has its final type and nullability.
        migrationBuilder.AddForeignKey(
            name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            table: "AcquisitionTaskPlanExecution",
            column: "PackageAcquisitionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "StepExecutionBase",
            principalColumn: "Id");

        // Deleting a MachineExecution needs its ActionExecution rows removed first. Other tables,
        // such as PlannedExecution<MachineExecution>, reference it as well.
        migrationBuilder.AddForeignKey(
            name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
            table: "ActionExecution",
            column: "MachineExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "MachineExecution",
            principalColumn: "Id");

        // ActionExecution also depends on TransientErrorDetectionForActionDispatcherExecution.
        // That table depends on GuidanceForActionDispatcherExecution, which in turn depends on
        // BaseDispatcherExecution.
        migrationBuilder.AddForeignKey(
            name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
            table: "ActionExecution",
            column: "TransientErrorDetectionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "TransientErrorDetectionForActionDispatcherExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
            table: "ActionExecutorExecution",
            column: "CalamariCommandExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseCalamariCommandExecution",
            principalColumn: "Id");

        // First link of the retry-to-Calamari chain; ActionRetryExecution rows must go before the
        // timeout rows they point at.
        migrationBuilder.AddForeignKey(
            name: "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
            table: "ActionRetryExecution",
            column: "ActionTimeoutExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseActionTimeoutExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
            table: "ActionRetryExecution",
            column: "DelayExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseDelayExecution",
            principalColumn: "Id");

        // Middle link: an ActionExecutorExecution row is deleted only after the
        // BaseActionTimeoutExecution rows that reference it.
        migrationBuilder.AddForeignKey(
            name: "FK_BaseActionTimeoutExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            table: "BaseActionTimeoutExecution",
            column: "ActionExecutorExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ActionExecutorExecution",
            principalColumn: "Id");

        // Last link of the chain. CalamariExecution is also principal for ScriptExecution, so its
        // script executions must go too before it can be deleted.
        migrationBuilder.AddForeignKey(
            name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
            table: "BaseCalamariCommandExecution",
            column: "CalamariExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "CalamariExecution",
            principalColumn: "Id");

        // The first of five keys added back on BaseDispatcherExecution; each points at a different
        // principal table.
        migrationBuilder.AddForeignKey(
            name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
            table: "BaseDispatcherExecution",
            column: "WorkerLeasingExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseWorkerLeasingExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
            table: "BaseDispatcherExecution",
            column: "WorkerReleasingExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseWorkerReleasingExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
            table: "BaseDispatcherExecution",
            column: "GuidanceForNewActionDispatcherExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "GuidanceForNewActionDispatcherExecution",
            principalColumn: "Id");

        // ErrorDetectedId is one of several columns that make KnownExecutionError a principal.
        migrationBuilder.AddForeignKey(
            name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
            table: "BaseDispatcherExecution",
            column: "ErrorDetectedId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
            table: "BaseDispatcherExecution",
            column: "ServerActionHandlerExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ServerActionHandlerExecution",
            principalColumn: "Id");

        // BaseInterruptionExecution now depends on KnownExecutionError only; its ProcessExecutions
        // key is not added back.
        migrationBuilder.AddForeignKey(
            name: "FK_BaseInterruptionExecution_KnownExecutionError_ExecutionErrorId",
            table: "BaseInterruptionExecution",
            column: "ExecutionErrorId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
            table: "CalamariExecution",
            column: "ErrorId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        // New key for the reversed one-to-one link, backed by the unique index created above.
        // Deleting a ProcessExecutions row first needs its CurrentlyExecutingStepsExecution row
        // gone. Before that, the KnownExecutionError, PlannedExecution<StepExecutionBase> and
        // StepsExecutionParallelSlot rows that reference that row must go.
        migrationBuilder.AddForeignKey(
            name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
            table: "CurrentlyExecutingStepsExecution",
            column: "ProcessExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ProcessExecutions",
            principalColumn: "Id");

        // The bracketed names must be spelled exactly as shown for the constraint to bind to the
        // right table and column.
        migrationBuilder.AddForeignKey(
            name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
            table: "DeferredActionArgs<WriteEventArgs>",
            column: "SensitiveDataMaskState<WriteEventArgs>Id",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "SensitiveDataMaskState<WriteEventArgs>",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
            table: "DeferredActionArgs<WriteEventArgs>",
            column: "ActionArgsId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "WriteEventArgs",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ExecutionsBaseInterruption_ProcessExecutions_ProcessExecutionId",
            table: "ExecutionsBaseInterruption",
            column: "ProcessExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ProcessExecutions",
            principalColumn: "Id");

        // Links dispatcher guidance back to its BaseDispatcherExecution. BaseDispatcherExecution
        // also points at GuidanceForNewActionDispatcherExecution, a different table, so no cycle
        // forms between these two.
        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
            table: "GuidanceForActionDispatcherExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseDispatcherExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForActionDispatcherExecution",
            column: "InterruptionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseInterruptionExecution",
            principalColumn: "Id");

        // New key replacing the dropped ActionResumptionExecution.GuidanceExecutionId link, now
        // held on the guidance side. ExecutionId is nullable, so guidance rows may exist without a
        // resumption execution; existing rows start with null.
        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForActionResumptionExecution_ActionResumptionExecution_ExecutionId",
            table: "GuidanceForActionResumptionExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ActionResumptionExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForActionResumptionExecution",
            column: "InterruptionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseInterruptionExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForMachineRetentionExecution",
            column: "InterruptionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseInterruptionExecution",
            principalColumn: "Id");

        // Optional now that ExecutionId allows null. A null column is not checked, and a non-null
        // value must match a RetentionPolicyExecution.Id.
        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
            table: "GuidanceForMachineRetentionExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "RetentionPolicyExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
            table: "GuidanceForNewActionDispatcherExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ActionRetryExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
            table: "GuidanceForNewActionDispatcherExecution",
            column: "InterruptionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseInterruptionExecution",
            principalColumn: "Id");

        // KnownExecutionError depends on CurrentlyExecutingStepsExecution here and on
        // ParallelMachineExecution just below, while other tables depend on KnownExecutionError.
        // So the delete order runs in both directions around this table.
        migrationBuilder.AddForeignKey(
            name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "KnownExecutionError",
            column: "CurrentlyExecutingStepsExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "CurrentlyExecutingStepsExecution",
            principalColumn: "Id");

        // Self-reference: an error can name another error as its inner error. If error A has
        // InnerErrorId set to B, then A must be deleted, or its InnerErrorId cleared, before B can
        // be deleted.
        migrationBuilder.AddForeignKey(
            name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
            table: "KnownExecutionError",
            column: "InnerErrorId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "KnownExecutionError",
            column: "ParallelMachineExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ParallelMachineExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "MachineExecutionParallelSlot",
            column: "ParallelMachineExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ParallelMachineExecution",
            principalColumn: "Id");

        // A slot points at the planned execution it currently holds; that planned execution's row
        // cannot be deleted while any slot still names it.
        migrationBuilder.AddForeignKey(
            name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
            table: "MachineExecutionParallelSlot",
            column: "CurrentExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "PlannedExecution<MachineExecution>",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
            table: "MachineRetentionExecution",
            column: "ApplyRetentionStepExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "StepExecutionBase",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
            table: "MachineRetentionExecution",
            column: "TransientErrorDetectionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "TransientErrorDetectionForMachineRetentionExecution",
            principalColumn: "Id");

        // PlannedExecution<MachineExecution> depends on MachineExecution through WorkItemId and on
        // ParallelMachineExecution through the next key.
        migrationBuilder.AddForeignKey(
            name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
            table: "PlannedExecution<MachineExecution>",
            column: "WorkItemId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "MachineExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "PlannedExecution<MachineExecution>",
            column: "ParallelMachineExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ParallelMachineExecution",
            principalColumn: "Id");

        // Planned step executions now depend only on CurrentlyExecutingStepsExecution and
        // StepExecutionBase, since their ErrorId column was dropped.
        migrationBuilder.AddForeignKey(
            name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "PlannedExecution<StepExecutionBase>",
            column: "CurrentlyExecutingStepsExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "CurrentlyExecutingStepsExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
            table: "PlannedExecution<StepExecutionBase>",
            column: "WorkItemId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "StepExecutionBase",
            principalColumn: "Id");

        // ResumeCurrentStepsExecution keeps its ProcessExecutions key.
        // TransientErrorDetectionForActionResumptionExecution depends on it further down.
        migrationBuilder.AddForeignKey(
            name: "FK_ResumeCurrentStepsExecution_ProcessExecutions_ProcessExecutionId",
            table: "ResumeCurrentStepsExecution",
            column: "ProcessExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ProcessExecutions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
            table: "ScriptExecution",
            column: "CalamariExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "CalamariExecution",
            principalColumn: "Id");

        // ScriptExecution points at both CalamariExecution and KnownExecutionError, and either
        // principal blocks deletion while the reference remains.
        migrationBuilder.AddForeignKey(
            name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
            table: "ScriptExecution",
            column: "ErrorId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
            table: "ServerActionHandlerExecution",
            column: "InterruptionCreationExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseInterruptionCreationExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
            table: "ServerActionHandlerExecution",
            column: "WaitForInterruptionExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "BaseWaitForInterruptionExecution",
            principalColumn: "Id");

        // HealthCheckExecution itself no longer has a key to ProcessExecutions; this key only ties
        // it to its ServerActionHandlerExecution.
        migrationBuilder.AddForeignKey(
            name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
            table: "ServerActionHandlerExecution",
            column: "HealthCheckExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "HealthCheckExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ServerActionHandlerExecution_UpdateMachinesInDeploymentExecution_UpdateMachinesInDeploymentExecutionId",
            table: "ServerActionHandlerExecution",
            column: "UpdateMachinesInDeploymentExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "UpdateMachinesInDeploymentExecution",
            principalColumn: "Id");

        // Deleting a ScriptExecution row needs its ServiceMessage rows, and before them their
        // ServiceMessageProperty rows, removed first.
        migrationBuilder.AddForeignKey(
            name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
            table: "ServiceMessage",
            column: "ScriptExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ScriptExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
            table: "ServiceMessageProperty",
            column: "ServiceMessageId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ServiceMessage",
            principalColumn: "Id");

        // StepExecutionBase keeps its ErrorId and ParallelMachineExecution keys but no longer
        // references ProcessExecutions.
        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
            table: "StepExecutionBase",
            column: "ErrorId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
            table: "StepExecutionBase",
            column: "ParallelMachineExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ParallelMachineExecution",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
            table: "StepsExecutionParallelSlot",
            column: "CurrentlyExecutingStepsExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "CurrentlyExecutingStepsExecution",
            principalColumn: "Id");

        // Mirrors the machine-slot key above for step slots and
        // PlannedExecution<StepExecutionBase>.
        migrationBuilder.AddForeignKey(
            name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
            table: "StepsExecutionParallelSlot",
            column: "CurrentExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "PlannedExecution<StepExecutionBase>",
            principalColumn: "Id");

        // TaskLogState still references ProcessExecutions, so its rows block deletion of their
        // process execution.
        migrationBuilder.AddForeignKey(
            name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            table: "TaskLogState",
            column: "ProcessExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ProcessExecutions",
            principalColumn: "Id");

        migrationBuilder.AddForeignKey(
            name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
            table: "TransientErrorDetectionForActionDispatcherExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "GuidanceForActionDispatcherExecution",
            principalColumn: "Id");

        // New key using the ExecutionId column added above. Because the column is nullable,
        // detection rows may exist without a guidance parent; existing rows start with null.
        migrationBuilder.AddForeignKey(
            name: "FK_TransientErrorDetectionForActionResumptionExecution_GuidanceForActionResumptionExecution_ExecutionId",
            table: "TransientErrorDetectionForActionResumptionExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "GuidanceForActionResumptionExecution",
            principalColumn: "Id");

        // The detection table now has two outgoing keys, to ResumeCurrentStepsExecution and to
        // GuidanceForActionResumptionExecution. Both must be satisfied, or be null, on every
        // insert or update.
        migrationBuilder.AddForeignKey(
            name: "FK_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecution_ResumeCurrentStepsExecutionId",
            table: "TransientErrorDetectionForActionResumptionExecution",
            column: "ResumeCurrentStepsExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "ResumeCurrentStepsExecution",
            principalColumn: "Id");

        // Optional after ExecutionId was made nullable above. A non-null value must match a
        // GuidanceForMachineRetentionExecution.Id, and deleting that guidance row fails while this
        // row still names it.
        migrationBuilder.AddForeignKey(
            name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
            table: "TransientErrorDetectionForMachineRetentionExecution",
            column: "ExecutionId",
            schema: "Executions",
            principalSchema: "Executions",
            principalTable: "GuidanceForMachineRetentionExecution",
            principalColumn: "Id");
    }
}
