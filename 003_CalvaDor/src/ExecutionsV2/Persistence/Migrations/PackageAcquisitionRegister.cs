/*
 * Changes the Executions schema so that each ScriptExecution points at its CalamariExecution
 * through a unique, cascading key, replacing the CurrentScriptExecutionId column on
 * CalamariExecution. It also lets a CalamariExecution belong to a package acquisition step instead
 * of requiring a machine execution. Up first drops the affected foreign keys, then adds and
 * loosens columns and runs a data step. After that it renames, indexes and re-links. Down undoes
 * the schema changes in the reverse order. The partial designer class holds the target model that
 * EF compares against.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class PackageAcquisitionRegister : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped before MachineExecutionId is made nullable. It is recreated at the end of Up
            // without the cascade delete that Down puts back.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            // Dropped because the column it covers is renamed and repointed at a different
            // principal table further down.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_ScriptExecution_CurrentScriptExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            // Nullable because StepExecutionBase is a table-per-hierarchy table shared by every
            // step subtype, and only package acquisition rows carry this property.
            migrationBuilder.AddColumn<string>(
                name: "StagedPackages",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AlterColumn<string>(
                name: "MachineExecutionId",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: false,
                schema: "Executions");

            // Added as non-null with a default so that existing rows can take the new column.
            // Every existing row gets the same default, so each row needs a distinct, real
            // CalamariExecution Id before the unique index and foreign key below are created, or
            // those steps fail.
            migrationBuilder.AddColumn<string>(
                name: "CalamariExecutionId",
                table: "ScriptExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "",
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "IsolationMutexName",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                schema: "Executions");

            // Runs while CurrentScriptExecutionId still has its old name and before the new unique
            // index and foreign keys exist. Anything it reads or writes uses the old column name
            // and is not checked by those constraints.
            MigrationHelper.DataMigrationForPackageAcquisitionRegister(migrationBuilder);

            // The column is renamed rather than recreated, so any values it holds survive under
            // the new name. The foreign key added later requires each non-null value to match a
            // StepExecutionBase Id.
            migrationBuilder.RenameColumn(
                name: "CurrentScriptExecutionId",
                table: "CalamariExecution",
                newName: "PackageAcquisitionExecutionId",
                schema: "Executions");

            migrationBuilder.RenameIndex(
                name: "IX_CalamariExecution_CurrentScriptExecutionId",
                table: "CalamariExecution",
                newName: "IX_CalamariExecution_PackageAcquisitionExecutionId",
                schema: "Executions");

            // Made optional because a CalamariExecution can now hang off a package acquisition
            // step instead of a machine execution. Both parent keys are nullable.
            migrationBuilder.AlterColumn<string>(
                name: "MachineExecutionId",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: false,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "ActionId",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // Unique, so a CalamariExecution has at most one ScriptExecution. This matches the
            // one-to-one CurrentScriptExecution navigation in the target model.
            migrationBuilder.CreateIndex(
                name: "IX_ScriptExecution_CalamariExecutionId",
                table: "ScriptExecution",
                column: "CalamariExecutionId",
                unique: true,
                schema: "Executions");

            // Recreated with no onDelete action. The database therefore rejects deleting a
            // MachineExecution that still has CalamariExecution rows instead of cascading the
            // delete.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                table: "CalamariExecution",
                schema: "Executions",
                column: "MachineExecutionId",
                principalTable: "MachineExecution",
                principalSchema: "Executions",
                principalColumn: "Id");

            // The principal is StepExecutionBase because PackageAcquisitionExecution is stored in
            // that shared hierarchy table.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                table: "CalamariExecution",
                schema: "Executions",
                column: "PackageAcquisitionExecutionId",
                principalTable: "StepExecutionBase",
                principalSchema: "Executions",
                principalColumn: "Id");

            // Cascade means that deleting a CalamariExecution also deletes its ScriptExecution.
            // This reverses the direction of the key that this migration replaces.
            migrationBuilder.AddForeignKey(
                name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
                table: "ScriptExecution",
                schema: "Executions",
                column: "CalamariExecutionId",
                principalTable: "CalamariExecution",
                principalSchema: "Executions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new keys and the unique index are removed before the columns they cover, since
            // SQL Server will not drop a column that an index or constraint still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_ScriptExecution_CalamariExecution_CalamariExecutionId",
                table: "ScriptExecution",
                schema: "Executions");

            migrationBuilder.DropIndex(
                name: "IX_ScriptExecution_CalamariExecutionId",
                table: "ScriptExecution",
                schema: "Executions");

            // Dropping these columns discards the values they hold.
            migrationBuilder.DropColumn(
                name: "StagedPackages",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "CalamariExecutionId",
                table: "ScriptExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "IsolationMutexName",
                table: "ScriptExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ActionId",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.RenameColumn(
                name: "PackageAcquisitionExecutionId",
                table: "CalamariExecution",
                newName: "CurrentScriptExecutionId",
                schema: "Executions");

            migrationBuilder.RenameIndex(
                name: "IX_CalamariExecution_PackageAcquisitionExecutionId",
                table: "CalamariExecution",
                newName: "IX_CalamariExecution_CurrentScriptExecutionId",
                schema: "Executions");

            // Made non-null again with a default; any row still holding null must receive a value
            // for this change to succeed.
            migrationBuilder.AlterColumn<string>(
                name: "MachineExecutionId",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true,
                schema: "Executions");

            migrationBuilder.AlterColumn<string>(
                name: "MachineExecutionId",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: true,
                schema: "Executions");

            // Restores cascade delete. Every CalamariExecution.MachineExecutionId value must match
            // a MachineExecution Id, or creating this constraint fails.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                table: "CalamariExecution",
                schema: "Executions",
                column: "MachineExecutionId",
                principalTable: "MachineExecution",
                principalSchema: "Executions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The values carried back by the rename must match ScriptExecution Ids for this
            // constraint to be created.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ScriptExecution_CurrentScriptExecutionId",
                table: "CalamariExecution",
                schema: "Executions",
                column: "CurrentScriptExecutionId",
                principalTable: "ScriptExecution",
                principalSchema: "Executions",
                principalColumn: "Id");
        }
    }
}
