/*
 * Adds a nullable TEXT column for sensitive masker state as JSON to the ExecutionSupervisors and
 * ExecutionOrchestrators tables, each guarded by a SQLite check constraint on its contents. Down
 * reverses this, dropping the constraints before the columns they reference.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251023085400_ExecutionsSensitiveMaskerStateToJson")]
    public partial class ExecutionsSensitiveMaskerStateToJson : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing supervisor rows stay valid without a backfill.
            migrationBuilder.AddColumn<string>(
                name: "SensitiveMaskerStateJson",
                table: "ExecutionSupervisors",
                type: "TEXT",
                nullable: true,
                comment: "The state of the sensitive masker");

            // Same column definition as on ExecutionSupervisors, so both tables store masker state
            // the same way.
            migrationBuilder.AddColumn<string>(
                name: "SensitiveMaskerStateJson",
                table: "ExecutionOrchestrators",
                type: "TEXT",
                nullable: true,
                comment: "The state of the sensitive masker");

            // NULL passes the check outright. For valid JSON, json_valid is true and json_type's
            // result is compared against 'true'. For malformed text, the comparison is made
            // against 'error'.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ExecutionOrchestrators_SensitiveMaskerStateJson_IsJson",
                table: "ExecutionOrchestrators",
                sql: "SensitiveMaskerStateJson IS NULL OR json_type(SensitiveMaskerStateJson) != " +
                     "CASE WHEN json_valid(SensitiveMaskerStateJson) THEN 'true' ELSE 'error' END");

            // Same expression as the orchestrator constraint, applied to the supervisor column.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ExecutionSupervisors_SensitiveMaskerStateJson_IsJson",
                table: "ExecutionSupervisors",
                sql: "SensitiveMaskerStateJson IS NULL OR json_type(SensitiveMaskerStateJson) != " +
                     "CASE WHEN json_valid(SensitiveMaskerStateJson) THEN 'true' ELSE 'error' END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both constraints are dropped first because each references the column removed below.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ExecutionOrchestrators_SensitiveMaskerStateJson_IsJson",
                table: "ExecutionOrchestrators");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ExecutionSupervisors_SensitiveMaskerStateJson_IsJson",
                table: "ExecutionSupervisors");

            // Dropping the columns discards any stored masker state.
            migrationBuilder.DropColumn(
                name: "SensitiveMaskerStateJson",
                table: "ExecutionSupervisors");

            migrationBuilder.DropColumn(
                name: "SensitiveMaskerStateJson",
                table: "ExecutionOrchestrators");
        }
    }
}
