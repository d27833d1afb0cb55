/*
 * Entity Framework Core migration that adds two interruption-tracking columns to the
 * ArgoCDSyncSteps table in Up and drops the same two columns in Down, so rolling back returns the
 * table to its earlier shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260224034851_AddArgoCDSyncInterruptionFields")]
    public partial class AddArgoCDSyncInterruptionFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist need no value and stay null.
            migrationBuilder.AddColumn<string>(
                name: "ExternalInterruptedBy",
                table: "ArgoCDSyncSteps",
                type: "TEXT",
                nullable: true);

            // Non-nullable, so defaultValue false fills every row that already exists; the bool is
            // stored in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "IsExternallyInterrupted",
                table: "ArgoCDSyncSteps",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored here, so a rollback loses them.
            migrationBuilder.DropColumn(
                name: "ExternalInterruptedBy",
                table: "ArgoCDSyncSteps");

            migrationBuilder.DropColumn(
                name: "IsExternallyInterrupted",
                table: "ArgoCDSyncSteps");
        }
    }
}
