/*
 * Reverts the Executions schema from a single SensitiveValueMaskerState column on TaskLogState
 * back to a set of linked tables. It drops that column, restores a nullable
 * SensitiveValueMaskerStateId column, recreates four tables with their keys and indexes, and
 * finally links TaskLogState to SensitiveValueMaskerState_WriteEventArgs. The steps run in the
 * order written, so principal tables are created before the tables whose foreign keys point at
 * them. None of the calls copies data, so the content of the dropped column is lost and the
 * recreated tables start empty.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ExecutionsSensitiveMaskerStateToJson : Migration
    {
        /// <summary>
        /// EF Core calls Down when the database is migrated back past this migration, and each
        /// builder call becomes one schema operation.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column first removes the state stored in it for every TaskLogState row,
            // and nothing below restores it.
            migrationBuilder.DropColumn(
                name: "SensitiveValueMaskerState",
                schema: "Executions",
                table: "TaskLogState");

            // The column is nullable so existing TaskLogState rows can take it without a value,
            // because the recreated principal table has no rows for them to point at;
            // nvarchar(450) matches the type of the principal Id it will reference.
            migrationBuilder.AddColumn<string>(
                name: "SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState",
                type: "nvarchar(450)",
                nullable: true);

            // This table must exist before the two tables further down whose foreign keys
            // reference its Id; an nvarchar(450) key stays within SQL Server's 900-byte index key
            // limit.
            migrationBuilder.CreateTable(
                name: "SensitiveDataMaskState_WriteEventArgs",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    MaskedText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensitiveDataMaskState_WriteEventArgs", x => x.Id);
                });

            // Created before DeferredActionArgs_WriteEventArgs, whose required ActionArgsId
            // foreign key points here.
            migrationBuilder.CreateTable(
                name: "WriteEventArgs",
                schema: "Executions",
                columns: table => new
                {
                    Timestamp = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    MaskedText = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UnmaskedText = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    Id = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike the other recreated tables, this one is keyed by an int, so the
                    // column that references it, ActionArgsId, is also int.
                    table.PrimaryKey("PK_WriteEventArgs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    SensitiveDataMaskStateId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    MaskedText = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SensitiveValueMaskerState_WriteEventArgs", x => x.Id);
                    // SensitiveDataMaskStateId is nullable, so a row may have no mask state; with
                    // no onDelete given, the default NoAction blocks deleting a referenced
                    // principal row.
                    table.ForeignKey(
                        name: "FK_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                        column: x => x.SensitiveDataMaskStateId,
                        principalSchema: "Executions",
                        principalTable: "SensitiveDataMaskState_WriteEventArgs",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    SensitiveDataMaskStateId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ActionArgsId = table.Column<int>(type: "int", nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    OccurredAfter = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ActionName = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    // Each deferred action row carries two links: an optional one to a mask state
                    // and a required one to a WriteEventArgs row.
                    table.PrimaryKey("PK_DeferredActionArgs_WriteEventArgs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                        column: x => x.SensitiveDataMaskStateId,
                        principalSchema: "Executions",
                        principalTable: "SensitiveDataMaskState_WriteEventArgs",
                        principalColumn: "Id");
                    // ActionArgsId is not nullable, so every row here must reference an existing
                    // WriteEventArgs row, and that row cannot be deleted while it is referenced.
                    table.ForeignKey(
                        name: "FK_DeferredActionArgs_WriteEventArgs_WriteEventArgs_ActionArgsId",
                        column: x => x.ActionArgsId,
                        principalSchema: "Executions",
                        principalTable: "WriteEventArgs",
                        principalColumn: "Id");
                });

            // This index serves the TaskLogState foreign key added at the end; the indexes that
            // follow cover the other foreign key columns and each table's ProcessExecutionId for
            // lookups by execution.
            migrationBuilder.CreateIndex(
                name: "IX_TaskLogState_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState",
                column: "SensitiveValueMaskerStateId");

            migrationBuilder.CreateIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "ActionArgsId");

            migrationBuilder.CreateIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "SensitiveDataMaskStateId");

            migrationBuilder.CreateIndex(
                name: "IX_SensitiveDataMaskState_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveDataMaskState_WriteEventArgs",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_SensitiveValueMaskerState_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                column: "SensitiveDataMaskStateId");

            migrationBuilder.CreateIndex(
                name: "IX_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "WriteEventArgs",
                column: "ProcessExecutionId");

            // The constraint is added last because it needs both the column restored at the start
            // and the principal table created above; existing rows hold null here, and SQL Server
            // does not check null values against the principal, so creating the constraint
            // succeeds even though the principal table is empty.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState_WriteEventArgs_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState",
                column: "SensitiveValueMaskerStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveValueMaskerState_WriteEventArgs",
                principalColumn: "Id");
        }
    }
}
