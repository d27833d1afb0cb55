/*
 * Entity Framework Core schema migration for the Executions schema: Up adds a nullable Outcome
 * text column to ExecutionsBaseInterruption and widens the non-null Discriminator column of
 * ActionResumptionExecution from 55 to 89 characters, and Down reverses both changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260223011025_AddVerifyArgoCDApplicationHealthyOutcome")]
    public partial class AddVerifyArgoCDApplicationHealthyOutcome : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a populated table without a default;
            // existing rows read as NULL.
            migrationBuilder.AddColumn<string>(
                name: "Outcome",
                table: "ExecutionsBaseInterruption",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // Widening the column lets values of up to 89 characters be stored; it stays non-null,
            // so every row still needs one.
            migrationBuilder.AlterColumn<string>(
                name: "Discriminator",
                schema: "Executions",
                table: "ActionResumptionExecution",
                type: "nvarchar(89)",
                maxLength: 89,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(55)",
                oldMaxLength: 55);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any Outcome values written after Up ran.
            migrationBuilder.DropColumn(
                name: "Outcome",
                schema: "Executions",
                table: "ExecutionsBaseInterruption");

            // On SQL Server, narrowing back to 55 fails if any stored Discriminator value is
            // longer than 55 characters.
            migrationBuilder.AlterColumn<string>(
                name: "Discriminator",
                schema: "Executions",
                table: "ActionResumptionExecution",
                type: "nvarchar(55)",
                maxLength: 55,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(89)",
                oldMaxLength: 89);
        }
    }
}
