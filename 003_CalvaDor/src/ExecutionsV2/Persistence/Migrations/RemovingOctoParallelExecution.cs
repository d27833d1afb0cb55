/*
 * Schema migration that drops the CurrentlyExecutingStepsExecution, StepsExecutionParallelSlot and
 * PlannedExecution_StepExecutionBase tables, then links step executions directly to process
 * executions. Steps run in dependency order: the foreign key into a dropped table goes first, then
 * the three tables, then the orphaned index and column, and finally the new columns, index and
 * foreign key.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260216003639_RemovingOctoParallelExecution")]
    public partial class RemovingOctoParallelExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Must come before dropping CurrentlyExecutingStepsExecution, because SQL Server
            // refuses to drop a table that a foreign key still references.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropTable(
                name: "StepsExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PlannedExecution_StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "CurrentlyExecutingStepsExecution",
                schema: "Executions");

            // The index goes before its column, since a column covered by an index cannot be
            // dropped.
            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Nullable so existing StepExecutionBase rows stay valid without a value;
            // nvarchar(450) keeps the column short enough to be indexed.
            migrationBuilder.AddColumn<string>(
                name: "ProcessExecutionIdNavigation",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(450)",
                nullable: true);

            // Nullable, so every existing ProcessExecutions row starts with null here.
            migrationBuilder.AddColumn<byte[]>(
                name: "StepsOctoParallel",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "varbinary(max)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_StepExecutionBase_ProcessExecutionIdNavigation",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionIdNavigation");

            // Added last, once the column and its index exist; any non-null value must match an
            // existing ProcessExecutions Id.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_ProcessExecutions_ProcessExecutionIdNavigation",
                schema: "Executions",
                table: "StepExecutionBase",
                column: "ProcessExecutionIdNavigation",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id");
        }
    }
}
