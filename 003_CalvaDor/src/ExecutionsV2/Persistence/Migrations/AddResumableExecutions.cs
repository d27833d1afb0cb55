using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class AddResumableExecutions : Migration
{
    /// <summary>
    /// Down reverses this migration by dropping its five tables in the Executions schema; any rows
    /// they hold are lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DropTable takes the table name, then its schema.
        migrationBuilder.DropTable("ActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("ExecutionsBaseInterruption", "Executions");
        migrationBuilder.DropTable("GuidanceForActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("ResumeCurrentStepsExecution", "Executions");
    }
}
