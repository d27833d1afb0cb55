/*
 * Reshapes the Executions schema. It removes the parallel machine execution tables and the
 * ParallelMachineExecutionId links from step executions and known errors. It adds a nullable
 * binary ProcessStepExecution_OctoParallel column to StepExecutionBase and links MachineExecution
 * rows to a step execution through a new nullable, indexed foreign key. The steps run in order, so
 * constraints and indexes are removed before the tables or columns they use, and the new column
 * exists before its index and key are built.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251110050058_SimplifyingMachineExecutionOctoParallel")]
    public partial class SimplifyingMachineExecutionOctoParallel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first, because SQL Server rejects dropping a column, or a table a
            // constraint points at, while that constraint still exists.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                table: "KnownExecutionError",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_ParallelMachineExecution_ParallelMachineExecutionId",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "MachineExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PlannedExecution_MachineExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "ParallelMachineExecution",
                schema: "Executions");

            // These indexes cover the columns dropped below; SQL Server refuses to drop a column
            // while an index uses it.
            migrationBuilder.DropIndex(
                name: "IX_StepExecutionBase_ParallelMachineExecutionId",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                table: "KnownExecutionError",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ParallelMachineExecutionId",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ParallelMachineExecutionId",
                table: "KnownExecutionError",
                schema: "Executions");

            // Nullable, so rows already in the table get null and no default value is needed.
            migrationBuilder.AddColumn<byte[]>(
                name: "ProcessStepExecution_OctoParallel",
                table: "StepExecutionBase",
                type: "varbinary(max)",
                schema: "Executions",
                nullable: true);

            // At 450 characters, or 900 bytes, the value stays within SQL Server's limit for an
            // index key.
            migrationBuilder.AddColumn<string>(
                name: "ProcessStepExecutionId",
                table: "MachineExecution",
                type: "nvarchar(450)",
                schema: "Executions",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_MachineExecution_ProcessStepExecutionId",
                table: "MachineExecution",
                column: "ProcessStepExecutionId",
                schema: "Executions");

            // No onDelete is passed, so the default of no action applies: deleting a step
            // execution that machine executions still point at fails, while null values are not
            // checked.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_ProcessStepExecutionId",
                table: "MachineExecution",
                column: "ProcessStepExecutionId",
                principalTable: "StepExecutionBase",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");
        }
    }
}
