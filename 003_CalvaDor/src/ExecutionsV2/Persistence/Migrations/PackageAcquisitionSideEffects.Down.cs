/*
 * Reverts the PackageAcquisitionSideEffects schema change: it drops four tables in the Executions
 * schema, then restores StepExecutionBase by renaming a column back and re-adding CurrentPhase.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class PackageAcquisitionSideEffects : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped together with its rows, so rolling back loses any data stored
            // in them.
            migrationBuilder.DropTable(
                name: "OctoParallelForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "TransientErrorDetectionForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PackageAcquisitionSinglePackageExecution",
                schema: "Executions");

            // Renaming, rather than dropping and re-adding, keeps the values already stored in
            // that column.
            migrationBuilder.RenameColumn(
                name: "ExecutionsOctoParallel",
                schema: "Executions",
                table: "StepExecutionBase",
                newName: "DependenciesRequiredByActionBeforeLeasing");

            // CurrentPhase comes back nullable, so existing rows get null instead of a value.
            migrationBuilder.AddColumn<string>(
                name: "CurrentPhase",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true);
        }
    }
}
