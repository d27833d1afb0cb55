/*
 * Reshapes the Executions schema so that ActionExecution, StepExecutionBase and ScriptExecution
 * each refer to a KnownExecutionError row through a nullable ErrorId column, and so that
 * KnownExecutionError.ErrorType is stored as text rather than an int. Up drops the two existing
 * foreign keys and renames the KnownExecutionErrorId columns and their indexes to ErrorId. It then
 * adds ErrorId to ScriptExecution, converts ErrorType, passes the builder to a helper, indexes the
 * new column and recreates all three foreign keys under the new names. Down undoes these steps in
 * reverse order, and any ScriptExecution links are lost with the dropped column. BuildTargetModel
 * describes the whole model as it stands once Up has run, for EF Core's own use, and issues no
 * SQL.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// DbContext ties this migration to ExecutionsDbContext, so only that context's migrator
    /// applies it. EF orders migrations by the Migration ID and records that ID in its history
    /// table once Up succeeds. Renaming the ID after the migration has run makes EF see it as a
    /// new, unapplied migration.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20241126212311_AddingKnownExecutionErrorToScriptExecution")]
    /// <summary>
    /// Adding KnownExecutionError to ScriptExecution
    /// </summary>
    public class AddingKnownExecutionErrorToScriptExecution : Migration
    {
        /// <summary>
        /// Operations are queued in the order written, and that order matters. Each foreign key is
        /// dropped before its column is renamed. The new column exists before the helper runs. The
        /// index and the constraints are added only after the helper, so the constraints check
        /// whatever data the helper leaves behind.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint name embeds the column name. Because the column is about to be
            // renamed, this constraint is dropped here and recreated further down as
            // FK_ActionExecution_KnownExecutionError_ErrorId. Until that happens, nothing in the
            // database checks that ActionExecution rows point at existing errors.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_KnownExecutionErrorId",
                table: "ActionExecution",
                schema: "Executions");

            // Same as for ActionExecution. The StepExecutionBase constraint is recreated at the
            // end of Up under the ErrorId name, after the ScriptExecution constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_KnownExecutionErrorId",
                table: "StepExecutionBase",
                schema: "Executions");

            // A rename keeps the stored values. A row whose KnownExecutionErrorId held some Guid G
            // ends up with ErrorId = G, so existing links survive without any data copy. On SQL
            // Server, EF emits this as an sp_rename call.
            migrationBuilder.RenameColumn(
                name: "KnownExecutionErrorId",
                table: "StepExecutionBase",
                newName: "ErrorId",
                schema: "Executions");

            // Only the name changes; the index keeps its keys. The new name follows the
            // IX_<table>_<column> pattern that EF generates. Later model comparisons look the
            // index up by that name, so it has to match the column's new name.
            migrationBuilder.RenameIndex(
                name: "IX_StepExecutionBase_KnownExecutionErrorId",
                table: "StepExecutionBase",
                newName: "IX_StepExecutionBase_ErrorId",
                schema: "Executions");

            // Same rename as on StepExecutionBase. Existing ActionExecution error links carry over
            // unchanged.
            migrationBuilder.RenameColumn(
                name: "KnownExecutionErrorId",
                table: "ActionExecution",
                newName: "ErrorId",
                schema: "Executions");

            // Keeps the ActionExecution index name in step with its renamed column, matching the
            // HasIndex("ErrorId") entry in the target model.
            migrationBuilder.RenameIndex(
                name: "IX_ActionExecution_KnownExecutionErrorId",
                table: "ActionExecution",
                newName: "IX_ActionExecution_ErrorId",
                schema: "Executions");

            // The column is nullable, so every existing ScriptExecution row gets NULL and no
            // default value is needed. It uses uniqueidentifier to match the type of
            // KnownExecutionError.Id, which the foreign key added later in Up requires.
            migrationBuilder.AddColumn<Guid>(
                name: "ErrorId",
                table: "ScriptExecution",
                type: "uniqueidentifier",
                nullable: true,
                schema: "Executions");

            // We need to change the Enum to a string
            migrationBuilder.AlterColumn<string>(
                name: "ErrorType",
                table: "KnownExecutionError",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "int",
                schema: "Executions");

            // The helper receives the builder only after ScriptExecution.ErrorId exists and
            // ErrorType is text. On SQL Server, the ALTER above turns each stored int into its
            // digit text, for example 2 becomes '2'. Whatever the helper adds runs before the
            // index and the foreign keys, so any ErrorId it writes must already name an existing
            // KnownExecutionError.Id, or adding the constraint fails.
            MigrationHelper.DataMigrationForAddingKnownExecutionErrorToScriptExecution(migrationBuilder);

            // The index is built after the helper has run, so it covers whatever ErrorId values
            // were written. It serves lookups by ErrorId and the reference check SQL Server makes
            // when a KnownExecutionError row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ScriptExecution_ErrorId",
                table: "ScriptExecution",
                column: "ErrorId",
                schema: "Executions");

            // With no onDelete given, EF uses ReferentialAction.NoAction. Deleting a
            // KnownExecutionError row that any ActionExecution still references fails in the
            // database instead of clearing or deleting the referencing rows. Adding the constraint
            // also checks existing rows, so every non-null renamed value must match an Id.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_ErrorId",
                table: "ActionExecution",
                column: "ErrorId",
                principalTable: "KnownExecutionError",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");

            // The new link from ScriptExecution. Many script executions may share one error, and
            // NULL means no error. As with the others, it is NoAction on delete, and the statement
            // fails if any ErrorId left by the helper has no matching KnownExecutionError.Id.
            migrationBuilder.AddForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                table: "ScriptExecution",
                column: "ErrorId",
                principalTable: "KnownExecutionError",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");

            // StepExecutionBase is the single table shared by every step type in the hierarchy.
            // This one constraint therefore covers the ErrorId of PackageAcquisitionExecution,
            // ReleasePackageLocksStepExecution and StepExecution rows alike.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                table: "StepExecutionBase",
                column: "ErrorId",
                principalTable: "KnownExecutionError",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");
        }

        /// <summary>
        /// Runs Up's steps backwards. Constraints go first, then the index, then the new column.
        /// Renames follow, then the ErrorType conversion, and finally the two original constraints
        /// are restored under their KnownExecutionErrorId names.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped because its name embeds the ErrorId column name. It comes back under the old
            // name once the column is renamed back.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_ErrorId",
                table: "ActionExecution",
                schema: "Executions");

            // Must go before the column it covers, since SQL Server refuses to drop a column that
            // a foreign key constraint still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_ScriptExecution_KnownExecutionError_ErrorId",
                table: "ScriptExecution",
                schema: "Executions");

            // Dropped for the same naming reason as the ActionExecution constraint, and recreated
            // at the end of Down.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_ErrorId",
                table: "StepExecutionBase",
                schema: "Executions");

            // SQL Server also refuses to drop a column that an index depends on, so this index is
            // removed before the column.
            migrationBuilder.DropIndex(
                name: "IX_ScriptExecution_ErrorId",
                table: "ScriptExecution",
                schema: "Executions");

            // Every ScriptExecution-to-error link is discarded here. Running Up again adds the
            // column back as all NULL, and only the helper can fill it.
            migrationBuilder.DropColumn(
                name: "ErrorId",
                table: "ScriptExecution",
                schema: "Executions");

            // Restores the original column name. As in Up, the rename keeps the stored Guid
            // values.
            migrationBuilder.RenameColumn(
                name: "ErrorId",
                table: "StepExecutionBase",
                newName: "KnownExecutionErrorId",
                schema: "Executions");

            // Brings the index name back in line with the restored column name.
            migrationBuilder.RenameIndex(
                name: "IX_StepExecutionBase_ErrorId",
                table: "StepExecutionBase",
                newName: "IX_StepExecutionBase_KnownExecutionErrorId",
                schema: "Executions");

            // Restores the original ActionExecution column name, keeping its values.
            migrationBuilder.RenameColumn(
                name: "ErrorId",
                table: "ActionExecution",
                newName: "KnownExecutionErrorId",
                schema: "Executions");

            // Matches the ActionExecution index name to the restored column name again.
            migrationBuilder.RenameIndex(
                name: "IX_ActionExecution_ErrorId",
                table: "ActionExecution",
                newName: "IX_ActionExecution_KnownExecutionErrorId",
                schema: "Executions");

            // We need to change the string back to Enum when the FK is removed
            migrationBuilder.AlterColumn<int>(
                name: "ErrorType",
                table: "KnownExecutionError",
                type: "int",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                schema: "Executions");

            // By this point ErrorType has been converted back to int. SQL Server can only do that
            // when every stored value is digit text: '2' becomes 2, while any non-numeric text
            // makes that ALTER fail. ScriptExecution gets no constraint here because its column is
            // gone.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecution_KnownExecutionError_KnownExecutionErrorId",
                table: "ActionExecution",
                column: "KnownExecutionErrorId",
                principalTable: "KnownExecutionError",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");

            // Restores the original StepExecutionBase constraint. Like the one above, it has no
            // onDelete and so is NoAction.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_KnownExecutionError_KnownExecutionErrorId",
                table: "StepExecutionBase",
                column: "KnownExecutionErrorId",
                principalTable: "KnownExecutionError",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id");
        }

        /// <summary>
        /// Describes the full model, every entity, column type, index and relationship, as it
        /// stands after Up. EF reads it as this migration's target model. It sends nothing to the
        /// database, so editing it changes no schema.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Entities that name no schema land in Executions, although every ToTable below also
            // names it. The 128 limit is SQL Server's identifier length, and EF shortens generated
            // constraint and index names that would exceed it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Identity columns in this model start at 1 and step by 1, so successive rows get 1,
            // 2, 3.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            // Every string key and indexed string column here is nvarchar(450), while other
            // strings are nvarchar(max). SQL Server caps an index key at 900 bytes, and nvarchar
            // uses 2 bytes per character: 450 × 2 = 900. For example, DeploymentExecutionId is
            // nvarchar(450) here because it is indexed, but nvarchar(max) on ActionExecution,
            // where it is not.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // Backs the optional link from TaskLogState to DeploymentExecution declared in
                    // the relationship section below.
                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // The three nullable ints can be NULL independently. The owned parser states
            // configured in the relationship section are stored as extra columns in this same
            // table.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int?>("Debug")
                        .HasColumnType("int");

                    b.Property<int?>("Error")
                        .HasColumnType("int");

                    b.Property<int?>("Output")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // ActionExecution rows hang off a MachineExecution through MachineExecutionId. They
            // may refer to one KnownExecutionError through ErrorId and may own one
            // CalamariExecution, which points back at them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("ActionExecutionOrder")
                        .HasColumnType("int");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    // This is the column Up renamed from KnownExecutionErrorId. It stays nullable,
                    // so an action without an error stores NULL.
                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ExecuteOnDeploymentTarget")
                        .HasColumnType("bit");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("InContextTargetName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Indexed and required, so it needs the 450 length. It is the cascade-delete
                    // link to MachineExecution.
                    b.Property<string>("MachineExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("PlanForRetentionPolicyPlanning")
                        .HasColumnType("bit");

                    b.Property<string>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("MachineExecutionId");

                    b.ToTable("ActionExecution", "Executions");
                });

            // A CalamariExecution row may belong to at most one ActionExecution and owns exactly
            // one current ScriptExecution. It also owns target details that are stored in its own
            // table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SQL Server sets a rowversion value on every insert and update. Because it is
                    // a concurrency token, EF adds it to the WHERE clause of each UPDATE and
                    // DELETE and raises DbUpdateConcurrencyException when no row matches, for
                    // example when another writer changed the row after it was read.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A plain int with no relationship attached. This migration leaves it
                    // untouched, unlike the ErrorId columns.
                    b.Property<int>("Error")
                        .HasColumnType("int");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Platform")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("RunningPackageCheckFragment")
                        .HasColumnType("bit");

                    b.Property<bool>("RunningToolInstallation")
                        .HasColumnType("bit");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Unique but filtered to non-null values, so any number of rows may leave
                    // ActionExecutionId NULL. At most one row can hold each non-null value, which
                    // makes the link from ActionExecution one-to-one.
                    b.HasIndex("ActionExecutionId")
                        .IsUnique()
                        .HasFilter("[ActionExecutionId] IS NOT NULL");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // Each ScriptExecution belongs to exactly one CalamariExecution, is deleted with it,
            // and may now point at a KnownExecutionError through the ErrorId added in Up.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    // Required and unique, so every script execution has one owning
                    // CalamariExecution and no CalamariExecution has two.
                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CollectedArtifacts")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Added by Up. It is nullable, and it stays NULL on rows the helper did not
                    // set.
                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("HasFailed")
                        .HasColumnType("bit");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Stored as bigint, so counts past the int limit of 2,147,483,647 still fit.
                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OutputVariables")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // The root of the cascade chain. Its step executions are deleted with it, and its
            // TaskLogStates hang off it through an optional link. Its table name is
            // DeploymentExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    // Same rowversion concurrency check as on CalamariExecution: a save fails when
                    // another write changed the row first.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentPlanning")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // The Guid key declares no value generation, unlike ServiceMessage below. The row is
            // stored with whatever Id the entity carries when it is added.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    // Text since Up converted it from int. It is required, so an error row cannot
                    // be saved without a value.
                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    // Points at another KnownExecutionError row, so errors can form a chain. NULL
                    // ends the chain.
                    b.Property<Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("InnerErrorId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // Links each machine-level execution to a step through StepExecutionId. That column is
            // indexed and therefore sized 450.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // Two optional links: one to the CalamariExecution used for registering a package, and
            // one to the owning PackageAcquisitionExecution. Both are indexed.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionForRegisteringPackageId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("FailureOccurred")
                        .HasColumnType("bit");

                    b.Property<bool>("IsDownloadingOnAgent")
                        .HasColumnType("bit");

                    b.Property<bool>("OutputVariableProgressTracked")
                        .HasColumnType("bit");

                    b.Property<string>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("PackageHasBeenRegisteredSuccessfully")
                        .HasColumnType("bit");

                    b.Property<string>("StagedPackage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CalamariExecutionForRegisteringPackageId");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.ToTable("AcquisitionTaskPlanExecution", "Executions");
                });

            // One table holds every step type, with the Discriminator column naming each row's
            // type. The derived types declared later add their own columns to this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // Each discriminator value must fit in 34 characters. For example,
                    // "ReleasePackageLocksStepExecution" is 32 characters and fits.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    // The column Up renamed from KnownExecutionErrorId. It is shared by every step
                    // type in this table.
                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("FailureOccurredAtStepLevel")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    // Table-per-hierarchy mapping, so base and derived step types share
                    // StepExecutionBase rather than each getting a table of its own.
                    RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            // ValueGeneratedOnAdd means EF supplies the Guid key when the entity is added. Callers
            // do not need to set it.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptExecutionId");

                    b.ToTable("ServiceMessage", "Executions");
                });

            // The properties of a ServiceMessage, linked through an optional ServiceMessageId.
            // Like ServiceMessage, its Guid key is generated when the row is added.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ServiceMessageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ServiceMessageId");

                    b.ToTable("ServiceMessageProperty", "Executions");
                });

            // The entity name is a closed generic type, and the table name keeps the angle
            // brackets. Such names only work because EF quotes them in brackets in the SQL it
            // generates.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValues")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // An event record with a string key and two int values. DeferredActionArgs rows point
            // at it through ActionArgsId.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Category")
                        .HasColumnType("int");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ProgressPercentage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("WriteEventArgs", "Executions");
                });

            // Rows belong to a SensitiveDataMaskState and each may point at one WriteEventArgs.
            // Order is stored as a plain int.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The CLR property is SensitiveDataMaskStateId, but the column is named
                    // "SensitiveDataMaskState<WriteEventArgs>Id". The index and the foreign key
                    // below still refer to the property name.
                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)")
                        .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");

                    b.Property<string>("SerialisedText")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ActionArgsId");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
                });

            // Parent of the DeferredActionArgs rows and the target of SensitiveValueMaskerState's
            // optional link.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // Stored as StepExecutionBase rows with Discriminator "PackageAcquisitionExecution".
            // In a hierarchy table, EF makes derived-type columns nullable in the database,
            // because rows of the other types leave them empty, even where the property is
            // required.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    // A rowversion declared on this derived type, acting as its concurrency token
                    // in the same way as on the other entities.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FailureReason")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageWorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // Another step type in the shared table. It has one bool outcome column and its own
            // rowversion declaration.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // The step type that owns MachineExecutions. OnTaskFailure and Parallelism are stored
            // as plain ints.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<int>("OnTaskFailure")
                        .HasColumnType("int");

                    b.Property<int>("Parallelism")
                        .HasColumnType("int");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("StepExecution");
                });

            // The relationship section starts here. Links without OnDelete keep EF's default for
            // optional relationships, so the database does not cascade them. Only the links that
            // name DeleteBehavior.Cascade remove child rows.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // The null navigation means TaskLogState has no property back to its
                    // deployment. Only DeploymentExecution.TaskLogStates exposes the link.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("DeploymentExecutionId");

                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // Each owned parser state shares the owner's key and its table. EF names the
                    // columns after the navigation, for example DebugState_BufferString and
                    // DebugState_State, so the three states do not clash even though they share
                    // one type.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "ErrorState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "OutputState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // All three owned states are marked required, so EF expects them present
                    // whenever a ScriptOutputFilterState is loaded or saved.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // Error is many-to-one: many action executions may share one KnownExecutionError, and
            // no cascade is set, so deleting an action leaves its error row in place.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // Required with cascade. Deleting a MachineExecution deletes all its
                    // ActionExecution rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // One-to-one through the filtered unique index on ActionExecutionId. The
                    // CalamariExecution side carries no navigation back to its action.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                        .WithOne("CalamariExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                    // Table splitting again: the target details live in extra columns of the
                    // CalamariExecution table, keyed by the same Id.
                    b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
                        {
                            b1.Property<string>("CalamariExecutionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("Architecture")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("BootstrapperName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int?>("OperatingSystemMajorVersion")
                                .HasColumnType("int");

                            b1.Property<int?>("OperatingSystemMinorVersion")
                                .HasColumnType("int");

                            b1.Property<string>("OperatingSystemName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<bool>("SupportsSetSid")
                                .HasColumnType("bit");

                            b1.HasKey("CalamariExecutionId");

                            b1.ToTable("CalamariExecution", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("CalamariExecutionId");
                        });

                    b.Navigation("ExecutionTargetDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    // Required with cascade. Deleting a CalamariExecution deletes its
                    // ScriptExecution, while the KnownExecutionError row that script referenced
                    // stays.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The relationship behind the ErrorId column added in Up. It is optional and
                    // many-to-one, matching the NoAction foreign key created there.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // A self-reference. Several errors may share the same inner error, and nothing
                    // cascades along the chain.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId");

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // The principal is StepExecution, not the base type, so only StepExecution
                    // rows can own machine executions. Deleting one cascades to its
                    // MachineExecutions and from there to their ActionExecutions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    // Both links are optional and set no cascade, so deleting either principal
                    // leaves these rows for the application to handle.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    b.Navigation("CalamariExecutionForRegisteringPackage");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // Example chain: deleting a DeploymentExecution deletes its StepExecutionBase
                    // rows. Those cascade to MachineExecution rows, which cascade to
                    // ActionExecution rows. No KnownExecutionError row is deleted along the way.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The relationship behind the renamed StepExecutionBase.ErrorId. It is
                    // optional and shared by all step types.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.Navigation("DeploymentExecution");

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // An optional link with the navigation only on
                    // ScriptExecution.ServiceMessages. Deleting a ScriptExecution does not cascade
                    // to these rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // Properties reach their message only through ServiceMessage.PropertiesList,
                    // since the property side has no navigation of its own.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // An optional link to the mask state, with a navigation on this side only.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // ActionArgs is optional, and several deferred entries may point at the same
                    // WriteEventArgs row.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // The foreign key is set by its property name, but it is stored in the renamed
                    // column configured above.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // This block declares the principal-side navigations for relationships already
            // configured above. It adds no columns or constraints.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Marked required, so EF treats the dependent ScriptExecution as required for
                    // each CalamariExecution, matching the required foreign key on
                    // ScriptExecution.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // The collections through which the cascade from a deployment to its steps,
                    // and the optional link to its TaskLogStates, are reached.
                    b.Navigation("StepExecutions");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            // The collection side of the optional link from AcquisitionTaskPlanExecution declared
            // above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });

            // The collection that anchors the cascade from StepExecution to its MachineExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });
        }
    }
}
