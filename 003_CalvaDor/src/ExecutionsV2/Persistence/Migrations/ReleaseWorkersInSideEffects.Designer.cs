using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class ReleaseWorkersInSideEffects : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("DischargePackageWorkerExecution", "Executions");
            migrationBuilder.DropTable("FinalizeProcessExecutionInvocationExecution", "Executions");
            migrationBuilder.DropTable("ReleasePackageLocksOnPackageWorkerExecution", "Executions");
            migrationBuilder.DropTable("ReleasePackageWorkersExecution", "Executions");
        }
    }
}
