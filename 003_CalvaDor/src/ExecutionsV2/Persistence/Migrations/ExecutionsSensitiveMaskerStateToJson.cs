/*
 * Moves the masker state of each TaskLogState row from rows in separate linked tables into one
 * binary column on that row. Up first adds the new column, then removes the foreign key, the four
 * linked tables, the index and the old id column, in an order that satisfies SQL Server's
 * dependency checks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251023085400_ExecutionsSensitiveMaskerStateToJson")]
    public partial class ExecutionsSensitiveMaskerStateToJson : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows need a default value, so each gets
            // an empty byte array.
            migrationBuilder.AddColumn<byte[]>(
                name: "SensitiveValueMaskerState",
                schema: "Executions",
                table: "TaskLogState",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[0]);

            // The constraint must go before its referenced table is dropped, since SQL Server
            // refuses to drop a table that a foreign key still references.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState_WriteEventArgs_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState");

            migrationBuilder.DropTable(
                name: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "SensitiveDataMaskState_WriteEventArgs",
                schema: "Executions");

            // The index is removed first because SQL Server cannot drop a column that an index
            // still depends on.
            migrationBuilder.DropIndex(
                name: "IX_TaskLogState_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState");

            migrationBuilder.DropColumn(
                name: "SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState");
        }
    }
}
