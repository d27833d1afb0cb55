/*
 * Extends the Executions schema with package worker leasing records and dependency action
 * execution records, and links both step executions and dependency action executions to a leasing
 * record through nullable foreign keys. Steps run in dependency order. The leasing table is
 * created before any table or constraint that references it. Indexes on the new columns come
 * before the foreign key that is added to the existing StepExecutionBase table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20260218013736_PackageAcquisitionPlanningSideEffects")]
public partial class PackageAcquisitionPlanningSideEffects : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing step execution rows take NULL and need no backfill
        // or default value. It is created here without a constraint, which is added at the end
        // once the principal table exists.
        migrationBuilder.AddColumn<Guid>(
            name: "PackageWorkerLeasingExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            type: "uniqueidentifier",
            nullable: true);

        // The principal table must exist first, because the inline foreign key below and the later
        // AddForeignKey both point at its Id.
        migrationBuilder.CreateTable(
            name: "PackageWorkerLeasingExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
            },
            constraints: table =>
            {
                // RowVersion is a SQL Server rowversion that the server changes on every row
                // update, which lets EF Core detect conflicting concurrent writes.
                table.PrimaryKey("PK_PackageWorkerLeasingExecution", x => x.Id);
            });

        // The string key is nvarchar(450), which is 900 bytes and so stays within SQL Server's
        // index key size limit.
        migrationBuilder.CreateTable(
            name: "ExecutionsDependencyActionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                ExtractDuringDeployment = table.Column<bool>(type: "bit", nullable: false),
                HasBeenAcquired = table.Column<bool>(type: "bit", nullable: false),
                PackageBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                ServerTaskId = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                OriginalFileName = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                PackageRetentionJournalDocumentId = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                DependencyAction = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                StepExecutionId = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                PackageWorkerLeasingExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
            },
            constraints: table =>
            {
                // ProcessExecutionId has no foreign key in this migration, so it is checked only
                // for being non-null.
                table.PrimaryKey("PK_ExecutionsDependencyActionExecution", x => x.Id);
                // NoAction means SQL Server rejects deleting a leasing row while any dependency
                // action execution still references it; nothing cascades or is set to NULL.
                table.ForeignKey(
                    name: "FK_ExecutionsDependencyActionExecution_PackageWorkerLeasingExecution_PackageWorkerLeasingExecutionId",
                    column: x => x.PackageWorkerLeasingExecutionId,
                    principalSchema: "Executions",
                    principalTable: "PackageWorkerLeasingExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.NoAction);
            });

        // Indexes on the foreign key columns keep joins fast, as well as the reference checks SQL
        // Server runs when a leasing row is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_StepExecutionBase_PackageWorkerLeasingExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            column: "PackageWorkerLeasingExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_ExecutionsDependencyActionExecution_PackageWorkerLeasingExecutionId",
            schema: "Executions",
            table: "ExecutionsDependencyActionExecution",
            column: "PackageWorkerLeasingExecutionId");

        // Both tables index ProcessExecutionId so their rows can be looked up by the process
        // execution they belong to.
        migrationBuilder.CreateIndex(
            name: "IX_ExecutionsDependencyActionExecution_ProcessExecutionId",
            schema: "Executions",
            table: "ExecutionsDependencyActionExecution",
            column: "ProcessExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_PackageWorkerLeasingExecution_ProcessExecutionId",
            schema: "Executions",
            table: "PackageWorkerLeasingExecution",
            column: "ProcessExecutionId");

        // Added last, after the column, the principal table and its index all exist; NoAction
        // again blocks deleting a referenced leasing row.
        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_PackageWorkerLeasingExecution_PackageWorkerLeasingExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            column: "PackageWorkerLeasingExecutionId",
            principalSchema: "Executions",
            principalTable: "PackageWorkerLeasingExecution",
            principalColumn: "Id",
            onDelete: ReferentialAction.NoAction);
    }
}
