/*
 * Reverses the restructuring of action executions in the "Executions" schema. It drops the foreign
 * keys out of ActionExecution and then the seven per-concern execution tables. It strips the
 * DataVersion columns and renames ActionExecution back to ActionExecutionBase with its former
 * column and index names. Finally it restores the shared-table columns, primary key, unique index
 * and foreign keys. Order matters: constraints go before the tables and renames they touch, and
 * the primary key returns before any foreign key that targets it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class RefactorActionExecution : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys go first; the one dropped next points at
            // TransientErrorDetectionForActionDispatcherExecution, which cannot be dropped while
            // that constraint still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_TransientErrorDetectionForActionDispatcherExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecution");

            // With the constraints gone, these seven tables have nothing left pointing into them
            // from ActionExecution and can be dropped in any order.
            migrationBuilder.DropTable(
                name: "TransientErrorDetectionForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseInterruptionExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseActionExecutorExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseWorkerLeasingExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseWorkerReleasingExecution",
                schema: "Executions");

            // The key is dropped under its current name so it can be recreated further down as
            // PK_ActionExecutionBase, matching the restored table name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_ActionExecution",
                schema: "Executions",
                table: "ActionExecution");

            // DataVersion is removed from six tables in turn; no data from these columns is
            // carried over, so their values are lost.
            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "ProcessStepExecution");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "ParallelMachineExecution");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "MachineExecutionParallelSlot");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "MachineExecution");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                schema: "Executions",
                table: "ActionExecution");

            migrationBuilder.DropColumn(
                name: "UseDeploymentTargetOnBehalfOf",
                schema: "Executions",
                table: "ActionExecution");

            // Once renamed, every later step in this method must address the table as
            // ActionExecutionBase, which is why the column and index renames below use that name.
            migrationBuilder.RenameTable(
                name: "ActionExecution",
                schema: "Executions",
                newName: "ActionExecutionBase",
                newSchema: "Executions");

            // The column keeps its values but changes role: the foreign key restored further down
            // points ErrorId at KnownExecutionError rather than at the dropped transient-error
            // table.
            migrationBuilder.RenameColumn(
                name: "TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                newName: "ErrorId");

            migrationBuilder.RenameColumn(
                name: "TaskLogForActionAndTargetCorrelationId",
                schema: "Executions",
                table: "ActionExecutionBase",
                newName: "LogCorrelationId");

            // Only the name changes here; with no AlterColumn for it, the column keeps its current
            // type and nullability.
            migrationBuilder.RenameColumn(
                name: "DeploymentTargetOnBehalfOf",
                schema: "Executions",
                table: "ActionExecutionBase",
                newName: "WorkerLeasingExecution");

            migrationBuilder.RenameIndex(
                name: "IX_ActionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                newName: "IX_ActionExecutionBase_ErrorId");

            migrationBuilder.RenameIndex(
                name: "IX_ActionExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                newName: "IX_ActionExecutionBase_MachineExecutionId");

            // Narrowing to nvarchar(450) lets the column serve as a key in the unique index
            // created below, since SQL Server cannot index nvarchar(max); existing values must fit
            // in 450 characters for the alter to succeed.
            migrationBuilder.AlterColumn<string>(
                name: "ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // PlannedActionId goes back to allowing nulls; its type stays nvarchar(max).
            migrationBuilder.AlterColumn<string>(
                name: "PlannedActionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AddColumn<string>(
                name: "DeploymentTargetId",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "nvarchar(max)",
                nullable: true);

            // Adding a non-nullable column to a table that may already hold rows needs a default,
            // so existing rows receive the empty-string default; the length is capped at 21.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "nvarchar(21)",
                maxLength: 21,
                nullable: false,
                defaultValue: "");

            // This and the following bit and string columns are nullable, so rows already in the
            // table need no value for them.
            migrationBuilder.AddColumn<bool>(
                name: "ExecuteOnDeploymentTarget",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "bit",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InContextTargetName",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "PlanForRetentionPolicyPlanning",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "bit",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "TransientErrorDetected",
                schema: "Executions",
                table: "ActionExecutionBase",
                type: "bit",
                nullable: true);

            // The primary key on Id must exist again before the CalamariExecution foreign key at
            // the end can reference ActionExecutionBase.
            migrationBuilder.AddPrimaryKey(
                name: "PK_ActionExecutionBase",
                schema: "Executions",
                table: "ActionExecutionBase",
                column: "Id");

            // Unique with a NOT NULL filter: a given action execution can be referenced by at most
            // one CalamariExecution row, while any number of rows may leave ActionExecutionId
            // null.
            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ActionExecutionId",
                unique: true,
                filter: "[ActionExecutionId] IS NOT NULL");

            // No onDelete is given for these foreign keys, so EF Core applies its default
            // referential action.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutionBase_KnownExecutionError_ErrorId",
                schema: "Executions",
                table: "ActionExecutionBase",
                column: "ErrorId",
                principalSchema: "Executions",
                principalTable: "KnownExecutionError",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutionBase_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                column: "MachineExecutionId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id");

            // This key references the primary key restored above and uses the ActionExecutionId
            // column narrowed earlier; both steps must run before it.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ActionExecutionBase_ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ActionExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionExecutionBase",
                principalColumn: "Id");
        }
    }
}
