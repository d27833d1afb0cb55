#pragma warning disable CS1591

using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class RemovingCascadingDeletesAndUnrequiredLinks : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "AcquisitionTaskPlanExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                schema: "Executions",
                table: "ActionExecutorExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseActionTimeoutExecution_ActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseActionTimeoutExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_BaseInterruptionExecution_KnownExecutionError_ExecutionErrorId",
                schema: "Executions",
                table: "BaseInterruptionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "CalamariExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            migrationBuilder.DropForeignKey(
                name: "FK_ExecutionsBaseInterruption_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ExecutionsBaseInterruption");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_ActionResumptionExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot");

            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot");

            migrationBuilder.DropForeignKey(
                name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>");

            migrationBuilder.DropForeignKey(
                name: "FK_ResumeCurrentStepsExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ResumeCurrentStepsExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "ScriptExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "ScriptExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_UpdateMachinesInDeploymentExecution_UpdateMachinesInDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
                schema: "Executions",
                table: "ServiceMessage");

            migrationBuilder.DropForeignKey(
                name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
                schema: "Executions",
                table: "ServiceMessageProperty");

            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot");

            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "TaskLogState");

            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionDispatcherExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForActionResumptionExecution_GuidanceForActionResumptionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionResumptionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecution_ResumeCurrentStepsExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionResumptionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForMachineRetentionExecution");

            migrationBuilder.DropIndex(
                name: "IX_TransientErrorDetectionForActionResumptionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionResumptionExecution");

            migrationBuilder.DropIndex(
                name: "IX_GuidanceForActionResumptionExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution");

            migrationBuilder.DropIndex(
                name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution");

            migrationBuilder.DropColumn(
                name: "ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionResumptionExecution");

            migrationBuilder.DropColumn(
                name: "ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution");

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

            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                type: "nvarchar(450)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldMaxLength: 450);

            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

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

            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                type: "nvarchar(max)",
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldMaxLength: 450);

            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                type: "nvarchar(450)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_RetentionPolicyExecution_StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "ErrorId");

            migrationBuilder.CreateIndex(
                name: "IX_MachineExecution_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForActionResumptionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution",
                column: "TransientErrorDetectionExecutionId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_BaseScriptOutputActionExecution_StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_BaseDelayExecution_StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ActionResumptionExecution_GuidanceExecutionId",
                schema: "Executions",
                table: "ActionResumptionExecution",
                column: "GuidanceExecutionId",
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "AcquisitionTaskPlanExecution",
                column: "PackageAcquisitionExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution",
                column: "MachineExecutionId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecution",
                column: "TransientErrorDetectionExecutionId",
                principalSchema: "Executions",
                principalTable: "TransientErrorDetectionForActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                schema: "Executions",
                table: "ActionExecutorExecution",
                column: "CalamariCommandExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseCalamariCommandExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionResumptionExecution_GuidanceForActionResumptionExecution_GuidanceExecutionId",
                schema: "Executions",
                table: "ActionResumptionExecution",
                column: "GuidanceExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForActionResumptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution",
                column: "ActionTimeoutExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseActionTimeoutExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ActionRetryExecution_BaseDelayExecution_DelayExecutionId",
                schema: "Executions",
                table: "ActionRetryExecution",
                column: "DelayExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseDelayExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseActionTimeoutExecution_ActionExecutorExecution_ActionExecutorExecutionId",
                schema: "Executions",
                table: "BaseActionTimeoutExecution",
                column: "ActionExecutorExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionExecutorExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution",
                column: "CalamariExecutionId",
                principalSchema: "Executions",
                principalTable: "CalamariExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDelayExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "BaseDelayExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerLeasingExecution_WorkerLeasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "WorkerLeasingExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWorkerLeasingExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_BaseWorkerReleasingExecution_WorkerReleasingExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "WorkerReleasingExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWorkerReleasingExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForNewActionDispatcherExecution_GuidanceForNewActionDispatcherExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "GuidanceForNewActionDispatcherExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForNewActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_KnownExecutionError_ErrorDetectedId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ErrorDetectedId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                column: "ServerActionHandlerExecutionId",
                principalSchema: "Executions",
                principalTable: "ServerActionHandlerExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseInterruptionExecution_KnownExecutionError_ExecutionErrorId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ExecutionErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseInterruptionExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseInterruptionExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseScriptOutputActionExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "BaseScriptOutputActionExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseWorkerLeasingExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerLeasingExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BaseWorkerReleasingExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "BaseWorkerReleasingExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "SensitiveDataMaskState<WriteEventArgs>Id",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "ActionArgsId",
                principalSchema: "Executions",
                principalTable: "WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExecutionsBaseInterruption_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ExecutionsBaseInterruption",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForActionResumptionExecution_TransientErrorDetectionForActionResumptionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "GuidanceForActionResumptionExecution",
                column: "TransientErrorDetectionExecutionId",
                principalSchema: "Executions",
                principalTable: "TransientErrorDetectionForActionResumptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForMachineRetentionExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "RetentionPolicyExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_ActionRetryExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionRetryExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_GuidanceForNewActionDispatcherExecution_BaseInterruptionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForNewActionDispatcherExecution",
                column: "InterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_HealthCheckExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "HealthCheckExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_KnownExecutionError_InnerErrorId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "InnerErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<MachineExecution>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_MachineRetentionExecution_StepExecutionBase_ApplyRetentionStepExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution",
                column: "ApplyRetentionStepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "MachineRetentionExecution",
                column: "TransientErrorDetectionExecutionId",
                principalSchema: "Executions",
                principalTable: "TransientErrorDetectionForMachineRetentionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ParallelMachineExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ParallelMachineExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ResumeCurrentStepsExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "ResumeCurrentStepsExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_RetentionPolicyExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "RetentionPolicyExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
                schema: "Executions",
                table: "ScriptExecution",
                column: "CalamariExecutionId",
                principalSchema: "Executions",
                principalTable: "CalamariExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "ScriptExecution",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "InterruptionCreationExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionCreationExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "WaitForInterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWaitForInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_HealthCheckExecution_HealthCheckExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "HealthCheckExecutionId",
                principalSchema: "Executions",
                principalTable: "HealthCheckExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_UpdateMachinesInDeploymentExecution_UpdateMachinesInDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "UpdateMachinesInDeploymentExecutionId",
                principalSchema: "Executions",
                principalTable: "UpdateMachinesInDeploymentExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ServiceMessage_ScriptExecution_ScriptExecutionId",
                schema: "Executions",
                table: "ServiceMessage",
                column: "ScriptExecutionId",
                principalSchema: "Executions",
                principalTable: "ScriptExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ServiceMessageProperty_ServiceMessage_ServiceMessageId",
                schema: "Executions",
                table: "ServiceMessageProperty",
                column: "ServiceMessageId",
                principalSchema: "Executions",
                principalTable: "ServiceMessage",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<StepExecutionBase>",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "TaskLogState",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_TransientErrorDetectionForActionDispatcherExecution_GuidanceForActionDispatcherExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionDispatcherExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForActionDispatcherExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecution_ResumeCurrentStepsExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForActionResumptionExecution",
                column: "ResumeCurrentStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "ResumeCurrentStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForMachineRetentionExecution",
                column: "ExecutionId",
                principalSchema: "Executions",
                principalTable: "GuidanceForMachineRetentionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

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

#pragma warning restore CS1591
