/*
 * Removes the non-nullable IsCompleted flag from twenty-five tables in the Executions schema, and
 * can put it back. EF Core runs Up when the database is migrated forward past this migration and
 * Down when it is rolled back below it. It places migrations in order by the identifier in the
 * Migration attribute. Both methods only record schema operations on the MigrationBuilder; nothing
 * reaches the database until the migration runner turns them into SQL and executes it. The two
 * methods cover the same tables in the same order, so each drop in Up has a matching add in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260217042713_RemovingReentrantExecution")]
    public partial class RemovingReentrantExecution : Migration
    {
        /// <summary>
        /// Drops IsCompleted from each table and discards every value it held. The drops are
        /// independent of one another, so their order has no effect on the result. After this runs,
        /// any query or mapped entity that still reads or writes IsCompleted on these tables fails
        /// on the missing column, so the entity model and this schema change must be deployed
        /// together.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each call names the column, table and schema explicitly. The schema argument matters
            // because these tables live in Executions; with no schema given, the operation would
            // target the connection's default schema instead.
            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "ResumeCurrentStepsExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "ReleasePackageWorkersExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "ReleasePackageLocksOnPackageWorkerExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "PackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "OctoParallelForReleasePackageLocksExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "OctoParallelForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "OctoParallelForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "MachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "MachineExecution",
                schema: "Executions");

            // From here down to ActionExecutorExecution the same drop repeats for each table.
            // Adding or removing a table in this list needs the mirror change in Down, or a
            // rollback would leave the schema different from what it was before Up ran.
            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForPackageRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForPackageAcquisitionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForOldActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForNewActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForMachineRetentionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForActionResumptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "GuidanceForActionDispatcherExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "FinalizeProcessExecutionInvocationExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "DischargePackageWorkerExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "CollectOfflineDropAsArtifactExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "BaseWorkerReleasingExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "BaseGuidanceInterruptionExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "BaseDelayExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "BaseActionTimeoutExecution",
                schema: "Executions");

            // ActionExecutorExecution is the last table dropped, and Down re-adds it last as well,
            // so the two lists can be compared line by line.
            migrationBuilder.DropColumn(
                name: "IsCompleted",
                table: "ActionExecutorExecution",
                schema: "Executions");
        }

        /// <summary>
        /// Restores the column's shape but not its contents, because the values dropped by Up are
        /// gone. After a rollback every existing row reads IsCompleted = false. For example, a row
        /// whose flag was true before Up reads false after Up and then Down, and any logic that
        /// treats false as unfinished work would see that row as not completed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The bit type is the SQL Server column type for a C# bool. Setting nullable: false
            // with defaultValue: false lets SQL Server add a NOT NULL column to a table that
            // already has rows; with no default, the ALTER TABLE would fail on any table that is
            // not empty.
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "StepExecutionBase",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            // The default fills existing rows as the column is added, so the rollback needs no
            // separate UPDATE to give those rows a value.
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "ResumeCurrentStepsExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "ReleasePackageWorkersExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "ReleasePackageLocksOnPackageWorkerExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "PackageRetentionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "OctoParallelForReleasePackageLocksExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "OctoParallelForPackageRetentionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "OctoParallelForPackageAcquisitionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "MachineRetentionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "MachineExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            // The GuidanceFor tables below follow the same pattern. Each gets exactly the column
            // Up removed, with the same name, type and nullability, so the model from before this
            // migration maps onto them again.
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForPackageRetentionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForPackageAcquisitionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForOldActionDispatcherExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForNewActionDispatcherExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForMachineRetentionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForActionResumptionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "GuidanceForActionDispatcherExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            // Like every other add here, this leaves a default of false on the column. Rows
            // inserted later without a value for IsCompleted also get false, not an error.
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "FinalizeProcessExecutionInvocationExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "DischargePackageWorkerExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "CollectOfflineDropAsArtifactExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "BaseWorkerReleasingExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "BaseGuidanceInterruptionExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "BaseDelayExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "BaseActionTimeoutExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            // This is the last of the re-added columns. Once Down finishes, all twenty-five tables
            // have IsCompleted again, one for each table dropped in Up.
            migrationBuilder.AddColumn<bool>(
                name: "IsCompleted",
                table: "ActionExecutorExecution",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");
        }
    }
}
