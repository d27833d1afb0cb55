/*
 * Entity Framework Core migration that moves the Executions.StepExecutionBase table from a Step
 * column to a required PlannedStep column, running a data migration before the schema changes.
 * Down undoes the schema changes in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
public partial class RemovingUnrequiredStepColumn : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This runs before DropColumn, while Step still exists, so the helper can still reach its
        // data.
        MigrationHelper.DataMigrationForRemovingUnrequiredStepColumn(migrationBuilder);

        migrationBuilder.DropColumn(
            name: "Step",
            table: "StepExecutionBase",
            schema: "Executions");

        // Making PlannedStep non-nullable needs every row to hold a value, and the defaultValue
        // covers rows that are still null.
        migrationBuilder.AlterColumn<string>(
            name: "PlannedStep",
            table: "StepExecutionBase",
            type: "nvarchar(max)",
            nullable: false,
            defaultValue: "",
            schema: "Executions",
            oldClrType: typeof(string),
            oldType: "nvarchar(max)",
            oldNullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The steps run in the reverse order of Up, with PlannedStep becoming nullable again.
        migrationBuilder.AlterColumn<string>(
            name: "PlannedStep",
            table: "StepExecutionBase",
            type: "nvarchar(max)",
            nullable: true,
            schema: "Executions",
            oldClrType: typeof(string),
            oldType: "nvarchar(max)");

        // Step comes back only as an empty nullable column.
        migrationBuilder.AddColumn<string>(
            name: "Step",
            table: "StepExecutionBase",
            type: "nvarchar(max)",
            nullable: true,
            schema: "Executions");
    }
}
