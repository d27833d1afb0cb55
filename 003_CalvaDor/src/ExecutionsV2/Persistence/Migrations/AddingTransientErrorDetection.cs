/*
 * Adds a non-nullable bit column TransientErrorDetected to the Executions.ActionExecution table on
 * upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddingTransientErrorDetection : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value for a NOT NULL column, so the default of false fills them
            // when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "TransientErrorDetected",
                schema: "Executions",
                table: "ActionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored flags are lost here, and re-running Up resets every row to false.
            migrationBuilder.DropColumn(
                name: "TransientErrorDetected",
                schema: "Executions",
                table: "ActionExecution");
        }
    }
}
