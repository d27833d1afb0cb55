using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class AddDeployReleaseExecutionTables : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseCreateChildDeploymentExecution_CreateChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseWaitForChildDeploymentExecution_WaitForChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropTable(
                name: "BaseCreateChildDeploymentExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "BaseWaitForChildDeploymentExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ServerActionHandlerExecution_CreateChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropIndex(
                name: "IX_ServerActionHandlerExecution_WaitForChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropColumn(
                name: "CreateChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropColumn(
                name: "ExternalId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.DropColumn(
                name: "WaitForChildDeploymentExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            migrationBuilder.AlterColumn<string>(
                name: "Discriminator",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                type: "nvarchar(34)",
                maxLength: 34,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(55)",
                oldMaxLength: 55);
        }
    }
}
