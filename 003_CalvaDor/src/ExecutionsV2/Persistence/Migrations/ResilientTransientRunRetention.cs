/*
 * Reverts schema changes in the Executions schema: it detaches StepExecutionBase from package
 * retention executions, drops five package-retention tables, and then removes the linking index
 * and column from StepExecutionBase.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class ResilientTransientRunRetention : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because it points at PackageRetentionExecution,
            // which is dropped below, and a table that is still referenced by a foreign key can't
            // be dropped.
            migrationBuilder.DropForeignKey(
                "FK_StepExecutionBase_PackageRetentionExecution_PackageRetentionExecutionId",
                "StepExecutionBase",
                "Executions");

            migrationBuilder.DropTable(
                "OctoParallelForPackageRetentionExecution",
                "Executions");

            migrationBuilder.DropTable(
                "PackageRetentionExecution",
                "Executions");

            migrationBuilder.DropTable(
                "TransientErrorDetectionForPackageRetentionExecution",
                "Executions");

            migrationBuilder.DropTable(
                "GuidanceForPackageRetentionExecution",
                "Executions");

            migrationBuilder.DropTable(
                "PackageRetentionOnMachineExecution",
                "Executions");

            // The index is removed before DropColumn because it is built on
            // PackageRetentionExecutionId, the column dropped next.
            migrationBuilder.DropIndex(
                "IX_StepExecutionBase_PackageRetentionExecutionId",
                "StepExecutionBase",
                "Executions");

            migrationBuilder.DropColumn(
                "PackageRetentionExecutionId",
                "StepExecutionBase",
                "Executions");
        }
    }
}
