/*
 * Extends an Entity Framework Core schema in the Executions schema. Up adds four nullable
 * nvarchar(max) package and worker-pool columns to PackageAcquisitionExecution and one required
 * WorkerLeases column to DeploymentExecutions. Down drops those same five columns, so rolling back
 * discards any values written to them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddWorkerLeases : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because this column is nullable, existing rows simply receive NULL and no default
            // value is needed; the next three columns follow the same rule.
            migrationBuilder.AddColumn<string>(
                name: "PackageFeedId",
                schema: "Executions",
                table: "PackageAcquisitionExecution",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PackageId",
                schema: "Executions",
                table: "PackageAcquisitionExecution",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PackageVersion",
                schema: "Executions",
                table: "PackageAcquisitionExecution",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "WorkerPoolId",
                schema: "Executions",
                table: "PackageAcquisitionExecution",
                type: "nvarchar(max)",
                nullable: true);

            // This column is NOT NULL, so existing DeploymentExecutions rows need a value when the
            // column is added; defaultValue supplies it.
            migrationBuilder.AddColumn<string>(
                name: "WorkerLeases",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop mirrors one AddColumn in Up, with the same name, schema and table, so Down
            // restores the earlier shape.
            migrationBuilder.DropColumn(
                name: "PackageFeedId",
                schema: "Executions",
                table: "PackageAcquisitionExecution");

            migrationBuilder.DropColumn(
                name: "PackageId",
                schema: "Executions",
                table: "PackageAcquisitionExecution");

            migrationBuilder.DropColumn(
                name: "PackageVersion",
                schema: "Executions",
                table: "PackageAcquisitionExecution");

            migrationBuilder.DropColumn(
                name: "WorkerPoolId",
                schema: "Executions",
                table: "PackageAcquisitionExecution");

            // Removing WorkerLeases also removes the lease data stored for every deployment
            // execution.
            migrationBuilder.DropColumn(
                name: "WorkerLeases",
                schema: "Executions",
                table: "DeploymentExecutions");
        }
    }
}
