/*
 * Adds two nullable text columns to the shared StepExecutionBase table and drops them on rollback.
 * The designer model maps that table with one row per step type, and only
 * PackageAcquisitionExecution rows use these columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class PALeasingExecutionAndFailureReason : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows of every step type get NULL and need no
            // backfill.
            migrationBuilder.AddColumn<string>(
                name: "FailureReason",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PackageWorkerLeasingExecution",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns and any values stored in them.
            migrationBuilder.DropColumn(
                name: "FailureReason",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropColumn(
                name: "PackageWorkerLeasingExecution",
                schema: "Executions",
                table: "StepExecutionBase");
        }
    }
}
