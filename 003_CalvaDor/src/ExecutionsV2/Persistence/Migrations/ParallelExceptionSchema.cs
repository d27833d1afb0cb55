/*
 * Moves the link between a process and its CurrentlyExecutingStepsExecution from the child row to
 * the parent row, and lets KnownExecutionError rows point back to the
 * CurrentlyExecutingStepsExecution or ParallelMachineExecution that holds them. Up first removes
 * the old cascading key and unique index on CurrentlyExecutingStepsExecution.ProcessExecutionId
 * and widens that column. It then adds three nullable Guid columns, indexes them and attaches
 * restrict foreign keys. Down undoes these steps in reverse order, because SQL Server will not
 * drop or alter a column while an index or key still depends on it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ParallelExceptionSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Once this key is dropped, deleting a ProcessExecutions row no longer cascades to its
            // CurrentlyExecutingStepsExecution row.
            migrationBuilder.DropForeignKey(
                name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
                table: "CurrentlyExecutingStepsExecution",
                schema: "Executions");

            // This index has to be dropped before the AlterColumn below, because an nvarchar(max)
            // column cannot be an index key.
            migrationBuilder.DropIndex(
                name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
                table: "CurrentlyExecutingStepsExecution",
                schema: "Executions");

            // The column is nullable, so existing process rows get NULL and no default value is
            // needed. The target model maps it as the Guid? that backs the
            // CurrentlyExecutingStepsExecution navigation on ProcessExecution.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "uniqueidentifier",
                nullable: true);

            // This column and the next one are both nullable. An error row can therefore belong to
            // a steps execution, to a parallel machine execution, or to neither; the model exposes
            // each as an AllErrors collection.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            // Widening the column from 450 to max keeps every existing value and leaves the column
            // non-nullable.
            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)");

            // These three indexes cover the new foreign key columns, so lookups from a parent to
            // its referencing rows can use an index seek.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId");

            // With Restrict, deleting a CurrentlyExecutingStepsExecution fails while any error row
            // still references it. Those rows must be cleared or deleted first.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This key is also Restrict, so a steps execution cannot be deleted while a process
            // still points to it. The process side must be set to NULL or removed first.
            migrationBuilder.AddForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The keys are dropped first, because the indexes and columns removed below are still
            // in use by them.
            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropForeignKey(
                name: "FK_ProcessExecutions_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            migrationBuilder.DropIndex(
                name: "IX_ProcessExecutions_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Dropping these columns discards every link recorded while Up was applied.
            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "ProcessExecutions");

            migrationBuilder.DropColumn(
                name: "CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            migrationBuilder.DropColumn(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Narrowing the column back to nvarchar(450) fails if any stored ProcessExecutionId is
            // longer than 450 characters.
            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                type: "nvarchar(450)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // The unique index cannot be created if two rows share a ProcessExecutionId. That was
            // possible while Up was applied, because the uniqueness rule was gone.
            migrationBuilder.CreateIndex(
                name: "IX_CurrentlyExecutingStepsExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                column: "ProcessExecutionId",
                unique: true);

            // This restores the cascade, so deleting a process again deletes its
            // CurrentlyExecutingStepsExecution row.
            migrationBuilder.AddForeignKey(
                name: "FK_CurrentlyExecutingStepsExecution_ProcessExecutions_ProcessExecutionId",
                schema: "Executions",
                table: "CurrentlyExecutingStepsExecution",
                column: "ProcessExecutionId",
                principalSchema: "Executions",
                principalTable: "ProcessExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
