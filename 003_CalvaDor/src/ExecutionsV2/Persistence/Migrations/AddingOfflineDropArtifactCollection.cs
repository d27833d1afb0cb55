/*
 * EF Core migration for the Executions schema, applied in timestamp order by its attribute id. Up
 * adds a nullable binary column to StepExecutionBase, then creates a
 * CollectOfflineDropAsArtifactExecution table that may point at a StepExecutionBase row, and
 * indexes it. Down undoes both changes, dropping the new table first and then the added column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251223055224_AddingOfflineDropArtifactCollection")]
    public partial class AddingOfflineDropArtifactCollection : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing StepExecutionBase rows simply get NULL and no default value is
            // needed; byte[] maps to varbinary(max).
            migrationBuilder.AddColumn<byte[]>(
                name: "ApplyRetentionStepExecution_OctoParallel",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "varbinary(max)",
                nullable: true);

            // The nvarchar(450) keys stay within SQL Server's 900-byte index key limit, and the
            // rowversion column is set by the server on every insert and update.
            migrationBuilder.CreateTable(
                name: "CollectOfflineDropAsArtifactExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    SerializedExecution = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Waitable_AsJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Waitable_OrderedItem = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ConcurrencyControl = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    rowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    CollectOfflineDropsAsArtifactStepExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    IsAbandoned = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Id is a string key supplied by the application, since no identity or default
                    // is declared for it.
                    table.PrimaryKey("PK_CollectOfflineDropAsArtifactExecution", x => x.Id);
                    // The referencing column is nullable, so a row may exist without a step
                    // execution, and no onDelete action is passed here.
                    table.ForeignKey(
                        name: "FK_CollectOfflineDropAsArtifactExecution_StepExecutionBase_CollectOfflineDropsAsArtifactStepExecutionId",
                        column: x => x.CollectOfflineDropsAsArtifactStepExecutionId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id");
                });

            // Indexes the foreign key column so lookups and joins from a step execution to its
            // rows avoid a table scan.
            migrationBuilder.CreateIndex(
                name: "IX_CollectOfflineDropAsArtifactExecution_CollectOfflineDropsAsArtifactStepExecutionId",
                schema: "Executions",
                table: "CollectOfflineDropAsArtifactExecution",
                column: "CollectOfflineDropsAsArtifactStepExecutionId");

            // ProcessExecutionId gets an index but no foreign key constraint in this migration.
            migrationBuilder.CreateIndex(
                name: "IX_CollectOfflineDropAsArtifactExecution_ProcessExecutionId",
                schema: "Executions",
                table: "CollectOfflineDropAsArtifactExecution",
                column: "ProcessExecutionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key, foreign key and both indexes.
            migrationBuilder.DropTable(
                name: "CollectOfflineDropAsArtifactExecution",
                schema: "Executions");

            // Any data stored in this column is lost when Down runs.
            migrationBuilder.DropColumn(
                name: "ApplyRetentionStepExecution_OctoParallel",
                schema: "Executions",
                table: "StepExecutionBase");
        }
    }
}
