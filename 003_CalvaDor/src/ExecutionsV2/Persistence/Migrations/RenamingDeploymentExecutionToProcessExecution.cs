/*
 * Moves the Executions schema from a DeploymentExecutions table to a ProcessExecutions table.
 * Three child tables, ProcessStepExecution, StepExecutionBase and TaskLogState, keep their foreign
 * keys, but the key columns and indexes are renamed from DeploymentExecutionId to
 * ProcessExecutionId. Up creates the new table, runs a helper on the migration builder while both
 * tables exist, drops the old table, renames the child columns and re-adds the keys. Down runs the
 * same steps in reverse and copies rows back with SQL. The partial half's BuildTargetModel holds
 * the model as it stands after Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250312052925_RenamingDeploymentExecutionToProcessExecution")]
public partial class RenamingDeploymentExecutionToProcessExecution : Migration
{
    /// <summary>
    /// The order of steps matters. The three foreign keys are dropped first, and they are re-added
    /// only after the renames, so the new constraints are built against the renamed columns.
    /// Re-adding them checks existing rows: any non-null ProcessExecutionId with no matching
    /// ProcessExecutions.Id makes that AddForeignKey fail.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQL Server will not drop a table that a foreign key constraint still references, so the
        // constraints pointing at DeploymentExecutions must go before the DropTable below.
        migrationBuilder.DropForeignKey(
            name: "FK_ProcessStepExecution_DeploymentExecutions_DeploymentExecutionId",
            table: "ProcessStepExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_DeploymentExecutions_DeploymentExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_TaskLogState_DeploymentExecutions_DeploymentExecutionId",
            table: "TaskLogState",
            schema: "Executions");

        // These are the same 15 columns that Down gives DeploymentExecutions, so rows can move in
        // both directions column for column. DataVersion is a rowversion that the database sets on
        // each insert and update, and the model uses it as a concurrency token.
        migrationBuilder.CreateTable(
            name: "ProcessExecutions",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Created = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                FinalStepCompletedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                DeploymentPlanning = table.Column<string>(type: "nvarchar(max)", nullable: false),
                HasCompleted = table.Column<bool>(type: "bit", nullable: false),
                IsCancelling = table.Column<bool>(type: "bit", nullable: false),
                IsCancelled = table.Column<bool>(type: "bit", nullable: false),
                CancelledTime = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                WorkerLeases = table.Column<string>(type: "nvarchar(max)", nullable: false),
                SpaceId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
            },
            constraints: table =>
            {
                // Id is nvarchar(450), which is 900 bytes and fits the SQL Server index key limit.
                // The child key columns are also nvarchar(450), so they can reference it.
                table.PrimaryKey("PK_ProcessExecutions", x => x.Id);
            });

        // This runs after ProcessExecutions exists and before DeploymentExecutions is dropped, the
        // only point in Up where both tables can be read and written.
        MigrationHelper.DataMigrationForRenamingDeploymentExecutionToProcessExecution(migrationBuilder);

        // Rows still in DeploymentExecutions are discarded here. Down can only restore what is in
        // ProcessExecutions.
        migrationBuilder.DropTable(
            name: "DeploymentExecutions",
            schema: "Executions");

        // The rename keeps the stored values in place, so each child row still holds the Id of its
        // parent execution. The foreign key added later relies on those values.
        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "TaskLogState",
            newName: "ProcessExecutionId",
            schema: "Executions");

        // The index names follow the IX_<table>_<column> pattern, which keeps them in step with
        // the renamed column.
        migrationBuilder.RenameIndex(
            name: "IX_TaskLogState_DeploymentExecutionId",
            table: "TaskLogState",
            newName: "IX_TaskLogState_ProcessExecutionId",
            schema: "Executions");

        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "StepExecutionBase",
            newName: "ProcessExecutionId",
            schema: "Executions");

        migrationBuilder.RenameIndex(
            name: "IX_StepExecutionBase_DeploymentExecutionId",
            table: "StepExecutionBase",
            newName: "IX_StepExecutionBase_ProcessExecutionId",
            schema: "Executions");

        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "ProcessStepExecution",
            newName: "ProcessExecutionId",
            schema: "Executions");

        migrationBuilder.RenameIndex(
            name: "IX_ProcessStepExecution_DeploymentExecutionId",
            table: "ProcessStepExecution",
            newName: "IX_ProcessStepExecution_ProcessExecutionId",
            schema: "Executions");

        // No onDelete is given, so the action is NoAction. Deleting a ProcessExecutions row that
        // ProcessStepExecution rows still reference is rejected. The column stays nullable, so
        // rows without a parent are allowed.
        migrationBuilder.AddForeignKey(
            name: "FK_ProcessStepExecution_ProcessExecutions_ProcessExecutionId",
            table: "ProcessStepExecution",
            column: "ProcessExecutionId",
            principalTable: "ProcessExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id");

        // With Cascade, deleting a ProcessExecutions row also deletes its StepExecutionBase rows.
        // This matches the required relationship with DeleteBehavior.Cascade in the target model.
        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
            table: "StepExecutionBase",
            column: "ProcessExecutionId",
            principalTable: "ProcessExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // Like ProcessStepExecution, TaskLogState gets a nullable, non-cascading reference.
        migrationBuilder.AddForeignKey(
            name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            table: "TaskLogState",
            column: "ProcessExecutionId",
            principalTable: "ProcessExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id");
    }

    /// <summary>
    /// Reverses Up. The ProcessExecutions rows are copied back into the recreated
    /// DeploymentExecutions table before ProcessExecutions is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down drops these constraints first so that ProcessExecutions can be dropped after its
        // rows are copied.
        migrationBuilder.DropForeignKey(
            name: "FK_ProcessStepExecution_ProcessExecutions_ProcessExecutionId",
            table: "ProcessStepExecution",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        migrationBuilder.DropForeignKey(
            name: "FK_TaskLogState_ProcessExecutions_ProcessExecutionId",
            table: "TaskLogState",
            schema: "Executions");

        // The renames come before the foreign keys are re-added, so the constraints at the end
        // bind to the DeploymentExecutionId columns.
        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "TaskLogState",
            newName: "DeploymentExecutionId",
            schema: "Executions");

        migrationBuilder.RenameIndex(
            name: "IX_TaskLogState_ProcessExecutionId",
            table: "TaskLogState",
            newName: "IX_TaskLogState_DeploymentExecutionId",
            schema: "Executions");

        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "StepExecutionBase",
            newName: "DeploymentExecutionId",
            schema: "Executions");

        migrationBuilder.RenameIndex(
            name: "IX_StepExecutionBase_ProcessExecutionId",
            table: "StepExecutionBase",
            newName: "IX_StepExecutionBase_DeploymentExecutionId",
            schema: "Executions");

        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "ProcessStepExecution",
            newName: "DeploymentExecutionId",
            schema: "Executions");

        migrationBuilder.RenameIndex(
            name: "IX_ProcessStepExecution_ProcessExecutionId",
            table: "ProcessStepExecution",
            newName: "IX_ProcessStepExecution_DeploymentExecutionId",
            schema: "Executions");

        // The table must exist before the INSERT below can fill it. The column list matches
        // ProcessExecutions, so the copy needs no conversion.
        migrationBuilder.CreateTable(
            name: "DeploymentExecutions",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                CancelledTime = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                Created = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                DeploymentPlanning = table.Column<string>(type: "nvarchar(max)", nullable: false),
                FinalStepCompletedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                HasCompleted = table.Column<bool>(type: "bit", nullable: false),
                IsCancelled = table.Column<bool>(type: "bit", nullable: false),
                IsCancelling = table.Column<bool>(type: "bit", nullable: false),
                LastModified = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                SpaceId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                WorkerLeases = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DeploymentExecutions", x => x.Id);
            });

        // Copies the ProcessExecutions rows back before that table is dropped. The rowversion
        // column DataVersion cannot be inserted explicitly, so copied rows get fresh values.
        migrationBuilder.Sql(@"INSERT INTO [Executions].[DeploymentExecutions]
    ([Id], [CancelledTime], [Created], [DeploymentPlanning], [FinalStepCompletedAt], [HasCompleted], [IsCancelled], [IsCancelling], [LastModified], [Name], [ServerTaskCorrelationId], [ServerTaskId], [SpaceId], [WorkerLeases])
SELECT [Id], [CancelledTime], [Created], [DeploymentPlanning], [FinalStepCompletedAt], [HasCompleted], [IsCancelled], [IsCancelling], [LastModified], [Name], [ServerTaskCorrelationId], [ServerTaskId], [SpaceId], [WorkerLeases]
FROM [Executions].[ProcessExecutions];");

        // This drop comes only after the INSERT, so every ProcessExecutions row has already been
        // written to DeploymentExecutions.
        migrationBuilder.DropTable(
            name: "ProcessExecutions",
            schema: "Executions");

        // Re-adding these foreign keys checks existing child rows against the copied
        // DeploymentExecutions rows. Any non-null DeploymentExecutionId left in
        // ProcessStepExecution, StepExecutionBase or TaskLogState with no matching Id makes this
        // step fail. StepExecutionBase.DeploymentExecutionId is required, so every
        // StepExecutionBase row needs a matching Id.
        migrationBuilder.AddForeignKey(
            name: "FK_ProcessStepExecution_DeploymentExecutions_DeploymentExecutionId",
            table: "ProcessStepExecution",
            column: "DeploymentExecutionId",
            principalTable: "DeploymentExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id");

        // Cascade is restored here too, so deleting a DeploymentExecutions row removes its
        // StepExecutionBase rows, as before Up.
        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_DeploymentExecutions_DeploymentExecutionId",
            table: "StepExecutionBase",
            column: "DeploymentExecutionId",
            principalTable: "DeploymentExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);

        // TaskLogState goes back to a nullable reference with the default NoAction delete
        // behaviour.
        migrationBuilder.AddForeignKey(
            name: "FK_TaskLogState_DeploymentExecutions_DeploymentExecutionId",
            table: "TaskLogState",
            column: "DeploymentExecutionId",
            principalTable: "DeploymentExecutions",
            schema: "Executions",
            principalSchema: "Executions",
            principalColumn: "Id");
    }
}
