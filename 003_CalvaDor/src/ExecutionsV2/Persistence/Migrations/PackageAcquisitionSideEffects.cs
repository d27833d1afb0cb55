/*
 * Drops CurrentPhase from StepExecutionBase, renames another column there, then creates four
 * linked tables in the Executions schema and indexes them. The new tables form a chain through
 * nullable foreign keys: OctoParallelForPackageAcquisitionExecution points to
 * TransientErrorDetectionForPackageAcquisitionExecution, which points to
 * GuidanceForPackageAcquisitionExecution, which points to PackageAcquisitionSinglePackageExecution
 * and BaseGuidanceInterruptionExecution. Up creates each referenced table before any table that
 * refers to it, and adds all indexes only after every table exists. Every new table carries a
 * ProcessExecutionId, an IsCompleted flag and a rowversion DataVersion column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251208045745_PackageAcquisitionSideEffects")]
    public partial class PackageAcquisitionSideEffects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes its stored values in every existing row, and nothing
            // here copies them elsewhere first.
            migrationBuilder.DropColumn(
                name: "CurrentPhase",
                schema: "Executions",
                table: "StepExecutionBase");

            // RenameColumn keeps the column's type and existing values under the new name, so rows
            // already in StepExecutionBase carry their data across, where a drop followed by an
            // add would leave it empty.
            migrationBuilder.RenameColumn(
                name: "DependenciesRequiredByActionBeforeLeasing",
                schema: "Executions",
                table: "StepExecutionBase",
                newName: "ExecutionsOctoParallel");

            // Created first because GuidanceForPackageAcquisitionExecution below holds a foreign
            // key to its Id, and SQL Server rejects a constraint whose principal table does not
            // exist yet. The string Id is nvarchar(450): at two bytes per character that is 900
            // bytes, within SQL Server's index key limit. AcquisitionTaskPlanExecutionId is
            // nvarchar(max), which cannot be an index key, so it gets no index or foreign key.
            migrationBuilder.CreateTable(
                name: "PackageAcquisitionSinglePackageExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    AcquisitionTaskPlanExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key makes Id unique, which lets the guidance table's ExecutionId
                    // foreign key reference it.
                    table.PrimaryKey("PK_PackageAcquisitionSinglePackageExecution", x => x.Id);
                });

            // ExecutionId is a nullable nvarchar(450) so that it matches the string key of
            // PackageAcquisitionSinglePackageExecution, and a null value leaves the row unlinked
            // without violating the constraint. DataVersion is a rowversion column that SQL Server
            // regenerates on each insert and update, so the application never writes it.
            migrationBuilder.CreateTable(
                name: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsGuidanceEnabled = table.Column<bool>(type: "bit", nullable: false),
                    TaskLogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActionIsRequiredToRun = table.Column<bool>(type: "bit", nullable: false),
                    ExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActionName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RelatedDocumentIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RetryCount = table.Column<int>(type: "int", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GuidanceForPackageAcquisitionExecution", x => x.Id);
                    // BaseGuidanceInterruptionExecution must already exist in the Executions
                    // schema with a uniqueidentifier Id matching InterruptionExecutionId. With
                    // NoAction, deleting an interruption row that is still referenced fails, and
                    // the guidance rows are neither removed nor set to null.
                    table.ForeignKey(
                        name: "FK_GuidanceForPackageAcquisitionExecution_BaseGuidanceInterruptionExecution_InterruptionExecutionId",
                        column: x => x.InterruptionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "BaseGuidanceInterruptionExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // The same NoAction rule applies here: a
                    // PackageAcquisitionSinglePackageExecution row cannot be deleted while a
                    // guidance row points at it, so dependents must be cleared or re-pointed
                    // first.
                    table.ForeignKey(
                        name: "FK_GuidanceForPackageAcquisitionExecution_PackageAcquisitionSinglePackageExecution_ExecutionId",
                        column: x => x.ExecutionId,
                        principalSchema: "Executions",
                        principalTable: "PackageAcquisitionSinglePackageExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // ExecutionId is a nullable uniqueidentifier because the key it references,
            // GuidanceForPackageAcquisitionExecution.Id, is a Guid; that is also why the guidance
            // table is created just before this one.
            migrationBuilder.CreateTable(
                name: "TransientErrorDetectionForPackageAcquisitionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    ExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TransientErrorDetectionForPackageAcquisitionExecution", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TransientErrorDetectionForPackageAcquisitionExecution_GuidanceForPackageAcquisitionExecution_ExecutionId",
                        column: x => x.ExecutionId,
                        principalSchema: "Executions",
                        principalTable: "GuidanceForPackageAcquisitionExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // Created last because it references both StepExecutionBase and the transient-error
            // table. Its Id is a string while TransientErrorDetectionExecutionId is a Guid, each
            // matching the key type of the table it points to. PackageAcquisitionExecutionId must
            // likewise match the StepExecutionBase key, since a foreign key column needs the same
            // type as its principal.
            migrationBuilder.CreateTable(
                name: "OctoParallelForPackageAcquisitionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    OctoParallelCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    AcquisitionTaskPlanExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TransientErrorDetectionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PackageAcquisitionExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OctoParallelForPackageAcquisitionExecution", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OctoParallelForPackageAcquisitionExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                        column: x => x.PackageAcquisitionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                    // EF shortens identifiers longer than SQL Server's 128-character limit and
                    // marks the cut with a tilde, so this constraint name breaks the pattern of
                    // the others, and anything that looks it up by name must use the shortened
                    // form.
                    table.ForeignKey(
                        name: "FK_OctoParallelForPackageAcquisitionExecution_TransientErrorDetectionForPackageAcquisitionExecution_TransientErrorDetectionExec~",
                        column: x => x.TransientErrorDetectionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "TransientErrorDetectionForPackageAcquisitionExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // SQL Server does not index foreign key columns on its own. Each foreign key column
            // here therefore gets an index, so that joins and the check run when a principal row
            // is deleted do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForPackageAcquisitionExecution_ExecutionId",
                schema: "Executions",
                table: "GuidanceForPackageAcquisitionExecution",
                column: "ExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForPackageAcquisitionExecution_InterruptionExecutionId",
                schema: "Executions",
                table: "GuidanceForPackageAcquisitionExecution",
                column: "InterruptionExecutionId");

            // ProcessExecutionId is indexed on all four new tables, and its maxLength of 450 is
            // what allows it to be an index key. None of these indexes is unique, so several rows
            // may share one process execution id.
            migrationBuilder.CreateIndex(
                name: "IX_GuidanceForPackageAcquisitionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "GuidanceForPackageAcquisitionExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_OctoParallelForPackageAcquisitionExecution_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "OctoParallelForPackageAcquisitionExecution",
                column: "PackageAcquisitionExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_OctoParallelForPackageAcquisitionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "OctoParallelForPackageAcquisitionExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_OctoParallelForPackageAcquisitionExecution_TransientErrorDetectionExecutionId",
                schema: "Executions",
                table: "OctoParallelForPackageAcquisitionExecution",
                column: "TransientErrorDetectionExecutionId");

            // Like the other ProcessExecutionId indexes, this one lets rows be found by their
            // process execution without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_PackageAcquisitionSinglePackageExecution_ProcessExecutionId",
                schema: "Executions",
                table: "PackageAcquisitionSinglePackageExecution",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_TransientErrorDetectionForPackageAcquisitionExecution_ExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForPackageAcquisitionExecution",
                column: "ExecutionId");

            // All CreateIndex calls come after every CreateTable, so each target table already
            // exists; moving an index above its table's creation would fail.
            migrationBuilder.CreateIndex(
                name: "IX_TransientErrorDetectionForPackageAcquisitionExecution_ProcessExecutionId",
                schema: "Executions",
                table: "TransientErrorDetectionForPackageAcquisitionExecution",
                column: "ProcessExecutionId");
        }
    }
}
