/*
 * Extends the Executions.ScriptExecution table with three non-nullable columns and removes them on
 * rollback; Up and Down touch the same three columns, so applying and then reverting leaves the
 * schema as it was.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260225001010_AddingSshSupportForScriptExecution")]
    public partial class AddingSshSupportForScriptExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, rows already in the table need a value when it is
            // added, and the default of 0 fills them.
            migrationBuilder.AddColumn<int>(
                name: "ExpectedProgressUpdateIteration",
                table: "ScriptExecution",
                schema: "Executions",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Stored as varbinary(max); the empty byte array default gives existing rows a
            // zero-length value instead of null.
            migrationBuilder.AddColumn<byte[]>(
                name: "OutOfOrderSshProgressUpdates",
                table: "ScriptExecution",
                schema: "Executions",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[] { });

            // Existing rows start this count at 0, the same default pattern as the first column.
            migrationBuilder.AddColumn<int>(
                name: "UpdatesReceivedCount",
                table: "ScriptExecution",
                schema: "Executions",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values written to them since Up ran.
            migrationBuilder.DropColumn(
                name: "ExpectedProgressUpdateIteration",
                table: "ScriptExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "OutOfOrderSshProgressUpdates",
                table: "ScriptExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "UpdatesReceivedCount",
                table: "ScriptExecution",
                schema: "Executions");
        }
    }
}
