/*
 * Drops the ActionId column from the Executions.CalamariExecution table on upgrade and re-adds it
 * on rollback, alongside the partial holding the model snapshot.
 */
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [UsedImplicitly]
    public partial class RemoveActionIdCalamariExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any values stored in ActionId are lost here, and Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "ActionId",
                schema: "Executions",
                table: "CalamariExecution");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-added as nullable, so rows that already exist get null and the rollback works on
            // a populated table.
            migrationBuilder.AddColumn<string>(
                name: "ActionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true);
        }
    }
}
