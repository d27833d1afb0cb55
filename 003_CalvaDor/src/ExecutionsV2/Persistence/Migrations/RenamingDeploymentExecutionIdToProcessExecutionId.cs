/*
 * Renames the DeploymentExecutionId column to ProcessExecutionId in the ScriptExecution,
 * CalamariExecution and AcquisitionTaskPlanExecution tables of the Executions schema, and Down
 * renames them back. Because these are renames rather than a drop and add, the values already
 * stored in the columns are kept.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class RenamingDeploymentExecutionIdToProcessExecutionId : Microsoft.EntityFrameworkCore.Migrations.Migration

{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The schema is given on every rename so the table is found under "Executions", the
        // model's default schema, rather than the connection's default.
        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "ScriptExecution",
            newName: "ProcessExecutionId",
            schema: "Executions");
        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "CalamariExecution",
            newName: "ProcessExecutionId",
            schema: "Executions");
        migrationBuilder.RenameColumn(
            name: "DeploymentExecutionId",
            table: "AcquisitionTaskPlanExecution",
            newName: "ProcessExecutionId",
            schema: "Executions");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down reverses each Up rename table by table, so a rollback restores the old column name
        // on all three tables.
        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "ScriptExecution",
            newName: "DeploymentExecutionId",
            schema: "Executions");
        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "CalamariExecution",
            newName: "DeploymentExecutionId",
            schema: "Executions");
        migrationBuilder.RenameColumn(
            name: "ProcessExecutionId",
            table: "AcquisitionTaskPlanExecution",
            newName: "DeploymentExecutionId",
            schema: "Executions");
    }
}
