/*
 * Reverses this migration in the Executions schema by removing the dependency-action and
 * worker-leasing execution tables and the step-execution column that linked steps to a leasing
 * execution.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class PackageAcquisitionPlanningSideEffects : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint is dropped first because the worker-leasing table cannot be dropped while
        // a foreign key still references it.
        migrationBuilder.DropForeignKey(
            name: "FK_StepExecutionBase_PackageWorkerLeasingExecution_PackageWorkerLeasingExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "ExecutionsDependencyActionExecution",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "PackageWorkerLeasingExecution",
            schema: "Executions");

        // The index covering the column is removed before the column itself.
        migrationBuilder.DropIndex(
            name: "IX_StepExecutionBase_PackageWorkerLeasingExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");

        migrationBuilder.DropColumn(
            name: "PackageWorkerLeasingExecutionId",
            table: "StepExecutionBase",
            schema: "Executions");
    }

}
