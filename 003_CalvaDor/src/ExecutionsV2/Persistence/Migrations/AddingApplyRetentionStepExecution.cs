using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class AddingApplyRetentionStepExecution : Migration
{
    /// <summary>
    /// Rollback tears down in dependency order: foreign keys first, then tables, then the indexes
    /// and columns on surviving tables. All objects live in the "Executions" schema.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Both cross-table foreign keys must go before ParallelRetentionExecution is dropped, or
        // the database refuses to drop a referenced table.
        migrationBuilder.DropForeignKey(
            "FK_KnownExecutionError_ParallelRetentionExecution_ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepExecutionBase_ParallelRetentionExecution_ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        // Dependent tables are dropped before the tables they reference; reordering these calls
        // can hit constraint errors.
        migrationBuilder.DropTable(
            "RetentionParallelSlot",
            "Executions");

        migrationBuilder.DropTable(
            "PlannedExecution<MachineRetentionExecution>",
            "Executions");

        migrationBuilder.DropTable(
            "MachineRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "ParallelRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "TransientErrorDetectionForMachineRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "GuidanceForMachineRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "RetentionPolicyExecution",
            "Executions");

        // Each index must be removed before the column it covers is dropped.
        migrationBuilder.DropIndex(
            "IX_StepExecutionBase_ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_KnownExecutionError_ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");

        migrationBuilder.DropColumn(
            "ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropColumn(
            "ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");
    }
}
