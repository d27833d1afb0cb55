/*
 * Adds two composite indexes and a check constraint to the Steps table, and Down removes all
 * three. Both indexes share the leading columns activity type, version and state, and differ only
 * in the trailing time column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260223033453_ScriptStepwiseBackoff")]
    public partial class ScriptStepwiseBackoff : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With equality on the three leading columns, rows can be found in ScheduledStartTime
            // order or by a range on it.
            migrationBuilder.CreateIndex(
                name: "ix_steps_steppable_activity_type_version_state_scheduled_start_time",
                table: "Steps",
                columns: new[] { "Steppable_Activity_Type", "Steppable_Version", "State", "ScheduledStartTime" });

            // Serves the same kind of lookup as the index above, ordered by
            // ServerIdentifier_NodeCacheRefreshTime.
            migrationBuilder.CreateIndex(
                name: "ix_steps_steppable_activity_type_version_state_server_identifier_node_cache_refresh_time",
                table: "Steps",
                columns: new[] { "Steppable_Activity_Type", "Steppable_Version", "State", "ServerIdentifier_NodeCacheRefreshTime" });

            // Each clause allows a row in one of the four listed states only when Sequence > 0,
            // and leaves other states unconstrained. For example, Completed with Sequence 0 is
            // rejected, while Completed with Sequence 3 is accepted.
            migrationBuilder.AddCheckConstraint(
                name: "ck_steps_state_transitions",
                table: "Steps",
                sql: "(State = 'SucceededWithInput' AND Sequence > 0 OR State <> 'SucceededWithInput') AND (State = 'Completed' AND Sequence > 0 OR State <> 'Completed') AND (State = 'Faulted' AND Sequence > 0 OR State <> 'Faulted') AND (State = 'Canceled' AND Sequence > 0 OR State <> 'Canceled')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "ix_steps_steppable_activity_type_version_state_scheduled_start_time",
                table: "Steps");

            migrationBuilder.DropIndex(
                name: "ix_steps_steppable_activity_type_version_state_server_identifier_node_cache_refresh_time",
                table: "Steps");

            migrationBuilder.DropCheckConstraint(
                name: "ck_steps_state_transitions",
                table: "Steps");
        }
    }
}
