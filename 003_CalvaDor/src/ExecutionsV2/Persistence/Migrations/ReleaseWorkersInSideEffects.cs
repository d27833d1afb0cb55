/*
 * Up adds four tables to the Executions schema for ExecutionsDbContext: one parent table and three
 * child tables whose rows can point back to a parent through a nullable
 * ReleasePackageWorkersExecutionId. The parent is created before its children and every table
 * before any index, so each constraint and index finds its table already in place. EF Core orders
 * migrations by the id in the Migration attribute and records that id in its history table once Up
 * has run. All four tables share the same Id, DataVersion, ProcessExecutionId and IsCompleted
 * column shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260206054431_ReleaseWorkersInSideEffects")]
    public partial class ReleaseWorkersInSideEffects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This table is created first because the three tables after it hold foreign keys to
            // its Id, and a principal table must exist before a constraint can point at it. Its
            // nvarchar(450) key is 450 × 2 = 900 bytes, which fits SQL Server's index key size
            // limit. DataVersion is a rowversion column, so SQL Server assigns a new value on
            // every update and the application never writes it; a stale value makes an update
            // match no row.
            migrationBuilder.CreateTable(
                name: "ReleasePackageWorkersExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataVersion = table.Column<byte[]>(
                        type: "rowversion",
                        rowVersion: true,
                        nullable: false),
                    TaskLogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReleasePackageLocksOnWorkersOctoParallel = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    DischargePackageWorkersOctoParallel =
                        table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table => { table.PrimaryKey("PK_ReleasePackageWorkersExecution", x => x.Id); });

            // The link to the parent is nullable, so a discharge row can be stored before, or
            // without, any ReleasePackageWorkersExecution row. Succeeded is a nullable bit, so
            // unlike IsCompleted it can hold null as well as true and false. The correlation,
            // lease and worker ids are nvarchar(max), which SQL Server cannot use as index key
            // columns, so none of them is indexed below.
            migrationBuilder.CreateTable(
                name: "DischargePackageWorkerExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataVersion = table.Column<byte[]>(
                        type: "rowversion",
                        rowVersion: true,
                        nullable: false),
                    OctoParallelCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LeasePoolId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LeaseId =
                        table.Column<string>(type: "nvarchar(max)", nullable: false),
                    WorkerId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Succeeded = table.Column<bool>(type: "bit", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    ReleasePackageWorkersExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DischargePackageWorkerExecution", x => x.Id);
                    // No onDelete is given, so the constraint is no action. Deleting a parent that
                    // still has discharge rows pointing at it fails rather than cascading or
                    // setting the link to null. A null ReleasePackageWorkersExecutionId is not
                    // checked against the parent at all.
                    table.ForeignKey(
                        name: "FK_DischargePackageWorkerExecution_ReleasePackageWorkersExecution_ReleasePackageWorkersExecutionId",
                        column: x => x.ReleasePackageWorkersExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ReleasePackageWorkersExecution",
                        principalColumn: "Id");
                });

            // CompletionType is free text, and ErrorId is null when no known error is linked. This
            // is the only one of the four tables that puts a foreign key on ProcessExecutionId.
            migrationBuilder.CreateTable(
                name: "FinalizeProcessExecutionInvocationExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataVersion = table.Column<byte[]>(
                        type: "rowversion",
                        rowVersion: true,
                        nullable: false),
                    CompletionType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ReleasePackageWorkersExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinalizeProcessExecutionInvocationExecution", x => x.Id);
                    // Up does not create KnownExecutionError. That table must already exist in the
                    // Executions schema with a uniqueidentifier Id when this runs, or the
                    // constraint cannot be added and the migration fails.
                    table.ForeignKey(
                        name: "FK_FinalizeProcessExecutionInvocationExecution_KnownExecutionError_ErrorId",
                        column: x => x.ErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                    // ProcessExecutionId is not nullable here, so every finalize row must name an
                    // existing ProcessExecutions row. The other three tables only index their
                    // ProcessExecutionId, so the database does not check that those values exist.
                    table.ForeignKey(
                        name: "FK_FinalizeProcessExecutionInvocationExecution_ProcessExecutions_ProcessExecutionId",
                        column: x => x.ProcessExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ProcessExecutions",
                        principalColumn: "Id");
                    // Same no-action rule as the discharge link: a parent with finalize rows
                    // cannot be deleted until those rows are removed or their link is set to null.
                    table.ForeignKey(
                        name: "FK_FinalizeProcessExecutionInvocationExecution_ReleasePackageWorkersExecution_ReleasePackageWorkersExecutionId",
                        column: x => x.ReleasePackageWorkersExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ReleasePackageWorkersExecution",
                        principalColumn: "Id");
                });

            // Same layout as the discharge table but without LeasePoolId and LeaseId. WorkerId and
            // the correlation id are again nvarchar(max) and stay unindexed.
            migrationBuilder.CreateTable(
                name: "ReleasePackageLocksOnPackageWorkerExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataVersion = table.Column<byte[]>(
                        type: "rowversion",
                        rowVersion: true,
                        nullable: false),
                    OctoParallelCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    WorkerId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Succeeded = table.Column<bool>(type: "bit", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    ReleasePackageWorkersExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReleasePackageLocksOnPackageWorkerExecution", x => x.Id);
                    // No onDelete again, so deleting a parent fails while lock-release rows still
                    // reference it.
                    table.ForeignKey(
                        name: "FK_ReleasePackageLocksOnPackageWorkerExecution_ReleasePackageWorkersExecution_ReleasePackageWorkersExecutionId",
                        column: x => x.ReleasePackageWorkersExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ReleasePackageWorkersExecution",
                        principalColumn: "Id");
                });

            // SQL Server does not index foreign key or lookup columns on its own.
            // ProcessExecutionId is nvarchar(450), so its key fits the 900-byte limit and can be
            // indexed. The index is non-unique, so one process execution may own many discharge
            // rows.
            migrationBuilder.CreateIndex(
                name: "IX_DischargePackageWorkerExecution_ProcessExecutionId",
                schema: "Executions",
                table: "DischargePackageWorkerExecution",
                column: "ProcessExecutionId");

            // Indexing the foreign key column lets a parent's children be found without a table
            // scan. It also lets the no-action check on a parent delete run as an index seek.
            migrationBuilder.CreateIndex(
                name: "IX_DischargePackageWorkerExecution_ReleasePackageWorkersExecutionId",
                schema: "Executions",
                table: "DischargePackageWorkerExecution",
                column: "ReleasePackageWorkersExecutionId");

            // ErrorId is nullable, and rows whose ErrorId is null are still entered in this
            // non-unique index.
            migrationBuilder.CreateIndex(
                name: "IX_FinalizeProcessExecutionInvocationExecution_ErrorId",
                schema: "Executions",
                table: "FinalizeProcessExecutionInvocationExecution",
                column: "ErrorId");

            // The only unique index here. Inserting a second finalize row with the same
            // ProcessExecutionId fails with a duplicate-key error, so each process execution has
            // at most one finalize row. The column is not nullable, so SQL Server's rule allowing
            // only one NULL in a unique index never applies.
            migrationBuilder.CreateIndex(
                name: "IX_FinalizeProcessExecutionInvocationExecution_ProcessExecutionId",
                schema: "Executions",
                table: "FinalizeProcessExecutionInvocationExecution",
                column: "ProcessExecutionId",
                unique: true);

            // Supports joining finalize rows to their parent and the no-action check when a parent
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_FinalizeProcessExecutionInvocationExecution_ReleasePackageWorkersExecutionId",
                schema: "Executions",
                table: "FinalizeProcessExecutionInvocationExecution",
                column: "ReleasePackageWorkersExecutionId");

            // Non-unique, so many lock-release rows may share one ProcessExecutionId.
            migrationBuilder.CreateIndex(
                name: "IX_ReleasePackageLocksOnPackageWorkerExecution_ProcessExecutionId",
                schema: "Executions",
                table: "ReleasePackageLocksOnPackageWorkerExecution",
                column: "ProcessExecutionId");

            // Serves the lock-release foreign key the same way the discharge index above serves
            // the discharge foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ReleasePackageLocksOnPackageWorkerExecution_ReleasePackageWorkersExecutionId",
                schema: "Executions",
                table: "ReleasePackageLocksOnPackageWorkerExecution",
                column: "ReleasePackageWorkersExecutionId");

            // Non-unique, so a process execution can own several ReleasePackageWorkersExecution
            // rows. This index is built last, but the parent table has existed since the first
            // step of Up.
            migrationBuilder.CreateIndex(
                name: "IX_ReleasePackageWorkersExecution_ProcessExecutionId",
                schema: "Executions",
                table: "ReleasePackageWorkersExecution",
                column: "ProcessExecutionId");
        }
    }
}
