/*
 * Entity Framework Core migration that adds a nullable GUID column to the
 * ServerActionHandlerExecution table in the Executions schema and removes it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260217010436_AddTriggerArgoCDSyncExecutionId")]
    public partial class AddTriggerArgoCDSyncExecutionId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with a null default, so existing rows get no value and the column can be
            // added without a backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "TriggerArgoCDSyncExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                type: "uniqueidentifier",
                nullable: true,
                defaultValue: null);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by dropping the same column, so any values stored in it are lost.
            migrationBuilder.DropColumn(
                name: "TriggerArgoCDSyncExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");
        }
    }
}
