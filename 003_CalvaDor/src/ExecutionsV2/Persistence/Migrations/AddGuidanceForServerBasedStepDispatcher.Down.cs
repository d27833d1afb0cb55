/*
 * Rolls the Executions schema back by detaching BaseDispatcherExecution from
 * GuidanceForOldActionDispatcherExecution, dropping that table, turning its GuidanceExecutionId
 * column and index back into ServerActionHandlerExecutionId, and restoring six identical columns
 * on each of six guidance execution tables. The steps run in an order the database requires: the
 * foreign key goes before the table it points at, and the renamed column must exist before the
 * final foreign key to ServerActionHandlerExecution can be created on it. Every restored column is
 * non-nullable with a constant default, so rows already present are filled with that default
 * rather than with any earlier data. The MigrationBuilder only records these operations, and EF
 * Core translates and runs them in the order they are added.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddGuidanceForServerBasedStepDispatcher : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must come before the table drop below, because SQL Server refuses to drop a table
            // that a foreign key constraint still references. Swapping these two calls would make
            // the rollback fail.
            migrationBuilder.DropForeignKey(
                name: "FK_BaseDispatcherExecution_GuidanceForOldActionDispatcherExecution_GuidanceExecutionId",
                table: "BaseDispatcherExecution",
                schema: "Executions");

            // Deletes the table together with all its rows. Nothing in this method copies them
            // elsewhere, so any data held only there is lost on rollback.
            migrationBuilder.DropTable(
                name: "GuidanceForOldActionDispatcherExecution",
                schema: "Executions");

            // This is a rename rather than a drop and re-add, so the ids already stored in
            // BaseDispatcherExecution survive under the old column name. The foreign key added at
            // the end checks those surviving values.
            migrationBuilder.RenameColumn(
                name: "GuidanceExecutionId",
                table: "BaseDispatcherExecution",
                newName: "ServerActionHandlerExecutionId",
                schema: "Executions");

            // Keeps the index on the same column and gives it a name that follows EF Core's
            // IX_<table>_<column> convention for the restored column name.
            migrationBuilder.RenameIndex(
                name: "IX_BaseDispatcherExecution_GuidanceExecutionId",
                table: "BaseDispatcherExecution",
                newName: "IX_BaseDispatcherExecution_ServerActionHandlerExecutionId",
                schema: "Executions");

            // First of six columns restored on GuidanceForPackageRetentionExecution. Because the
            // column is NOT NULL, SQL Server needs the default to fill rows that already exist.
            // Each existing row therefore gets false, not any value it may once have held.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForPackageRetentionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            // ActionName is nvarchar(max) with an empty-string default, so every existing row
            // starts with an empty name. Each string column in this method follows the same
            // pattern.
            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForPackageRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // IsGuidanceEnabled defaults to false, so after the rollback every existing row in
            // this table reads false for it.
            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForPackageRetentionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            // RelatedDocumentIds is stored as a single nvarchar(max) string rather than in a
            // separate table, and rows present at rollback time get an empty string.
            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForPackageRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // ServerTaskId follows the same NOT NULL plus empty-default rule. Its values are not
            // rebuilt from any other table, so existing rows carry no link to a server task after
            // the rollback.
            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForPackageRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // Last of the six columns for this table. The next five tables receive the same six
            // columns with identical names, types and defaults.
            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForPackageRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // GuidanceForPackageAcquisitionExecution, the second table, gets the same six columns
            // in the same order as GuidanceForPackageRetentionExecution above.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // GuidanceForNewActionDispatcherExecution, the third table, is restored the same way.
            // Adding these columns leaves the other data in its rows untouched.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // GuidanceForMachineRetentionExecution is the fourth table. Its existing rows likewise
            // receive false for the two bit columns and an empty string for the four text columns.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForMachineRetentionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForMachineRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForMachineRetentionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForMachineRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForMachineRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForMachineRetentionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // GuidanceForActionResumptionExecution is the fifth table and gets the same six
            // columns and defaults.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForActionResumptionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForActionResumptionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForActionResumptionExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForActionResumptionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForActionResumptionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForActionResumptionExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // GuidanceForActionDispatcherExecution is the sixth and last table to get the columns
            // back. None of these column additions touches BaseDispatcherExecution, so they do not
            // depend on the renames above.
            migrationBuilder.AddColumn<bool>(
                name: "ActionIsRequiredToRun",
                table: "GuidanceForActionDispatcherExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ActionName",
                table: "GuidanceForActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "IsGuidanceEnabled",
                table: "GuidanceForActionDispatcherExecution",
                type: "bit",
                schema: "Executions",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RelatedDocumentIds",
                table: "GuidanceForActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskId",
                table: "GuidanceForActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "TaskLogCorrelationId",
                table: "GuidanceForActionDispatcherExecution",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // Runs last because it refers to ServerActionHandlerExecutionId, which exists only
            // after the rename above. SQL Server checks existing rows when the constraint is
            // created, so a stored non-null id with no matching ServerActionHandlerExecution.Id
            // makes this step fail. With NoAction on delete and update, the database rejects
            // deleting or re-keying a referenced ServerActionHandlerExecution row instead of
            // cascading the change.
            migrationBuilder.AddForeignKey(
                name: "FK_BaseDispatcherExecution_ServerActionHandlerExecution_ServerActionHandlerExecutionId",
                table: "BaseDispatcherExecution",
                column: "ServerActionHandlerExecutionId",
                principalTable: "ServerActionHandlerExecution",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);
        }
    }
}
