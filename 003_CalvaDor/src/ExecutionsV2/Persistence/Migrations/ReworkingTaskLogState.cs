/*
 * Moves the link between task log state and its owners off the owner rows and onto TaskLogState
 * itself. Up drops the TaskLogStateId foreign keys, indexes and columns from DeploymentExecutions
 * and CalamariExecution, adds DeploymentExecutionId, CorrelationId and IsChildContextState to
 * TaskLogState, and keeps each CalamariExecution's former reference as a plain ChildTaskLogStateId
 * string. Up has to add the new columns, run the helper data step and copy the old ids before any
 * old column is dropped, because the old values cannot be read once their columns are gone. Down
 * rebuilds the old columns, indexes and keys, and carries only the CalamariExecution link back.
 * BuildTargetModel records the whole entity model as it stands after Up, including entities whose
 * tables this migration leaves untouched.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ExecutionsDbContext. The Migration attribute
    /// gives the id that EF Core uses to order migrations, and that id is written to the migrations
    /// history table once the migration has been applied.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240828012505_ReworkingTaskLogState")]
    public class ReworkingTaskLogState : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The steps run in the order written. The foreign key and index drops come first because
        /// SQL Server will not drop a column that an index or foreign key still uses, and both
        /// TaskLogStateId columns are dropped further down.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The positional arguments are constraint name, table and schema, in that order. The
            // DropForeignKey and DropIndex calls that follow use the same pattern.
            migrationBuilder.DropForeignKey(
                "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                "CalamariExecution",
                "Executions");

            // The reference from DeploymentExecutions to TaskLogState is removed here. Near the
            // end of Up the relationship is recreated in the opposite direction, from
            // TaskLogState.DeploymentExecutionId to DeploymentExecutions.Id.
            migrationBuilder.DropForeignKey(
                "FK_DeploymentExecutions_TaskLogState_TaskLogStateId",
                "DeploymentExecutions",
                "Executions");

            // The index on DeploymentExecutions.TaskLogStateId has to go before that column can be
            // dropped. It is not recreated in Up, because the column no longer exists afterwards.
            migrationBuilder.DropIndex(
                "IX_DeploymentExecutions_TaskLogStateId",
                "DeploymentExecutions",
                "Executions");

            // The same applies to CalamariExecution. The replacement column, ChildTaskLogStateId,
            // gets no index of its own.
            migrationBuilder.DropIndex(
                "IX_CalamariExecution_TaskLogStateId",
                "CalamariExecution",
                "Executions");

            // CorrelationId is NOT NULL. Existing TaskLogState rows therefore need the
            // empty-string default for the column to be added at all, and any meaningful value has
            // to be written by the data step below.
            migrationBuilder.AddColumn<string>(
                name: "CorrelationId",
                table: "TaskLogState",
                schema: "Executions",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // nvarchar(450) matches the type of DeploymentExecutions.Id, which the foreign key
            // added at the end of Up requires, and it keeps the column indexable, because SQL
            // Server cannot use nvarchar(max) as an index key. The column is nullable, so a task
            // log state may belong to no deployment.
            migrationBuilder.AddColumn<string>(
                name: "DeploymentExecutionId",
                table: "TaskLogState",
                schema: "Executions",
                type: "nvarchar(450)",
                nullable: true);

            // A NOT NULL bit column added to a table that already has rows needs a default, so
            // every existing TaskLogState row starts with IsChildContextState set to false.
            migrationBuilder.AddColumn<bool>(
                name: "IsChildContextState",
                table: "TaskLogState",
                schema: "Executions",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // ChildTaskLogStateId is nvarchar(max) and has no index or foreign key, so the
            // database does not check that it names an existing TaskLogState row. Each existing
            // CalamariExecution row starts with an empty string until the UPDATE below runs.
            migrationBuilder.AddColumn<string>(
                name: "ChildTaskLogStateId",
                table: "CalamariExecution",
                schema: "Executions",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // The helper runs after all four new columns exist and before either TaskLogStateId
            // column is dropped. At this point the old and new columns are all present, and moving
            // the call below the DropColumn calls would remove the old columns before it runs.
            MigrationHelper.DataMigrationForReworkingTaskLogState(migrationBuilder);

            // Each calamari execution keeps its task log state as its child state.
            migrationBuilder.Sql(
                "UPDATE [Executions].[CalamariExecution] SET [ChildTaskLogStateId] = [TaskLogStateId] WHERE [TaskLogStateId] IS NOT NULL");
            
            // The UPDATE above skips rows whose TaskLogStateId is null, so those rows keep the
            // empty-string default in ChildTaskLogStateId. This drop succeeds only because the
            // matching foreign key and index were removed at the start of Up.
            migrationBuilder.DropColumn("TaskLogStateId", "DeploymentExecutions", "Executions");
            // After this drop, the old CalamariExecution link survives only as the copied value in
            // ChildTaskLogStateId. For example, a row with TaskLogStateId 'abc' now holds
            // ChildTaskLogStateId 'abc'.
            migrationBuilder.DropColumn("TaskLogStateId", "CalamariExecution", "Executions");

            // The index supports the foreign key added next, and it lets SQL Server find the task
            // log states of a deployment without scanning TaskLogState. The BuildTargetModel
            // declaration of an index on DeploymentExecutionId matches it.
            migrationBuilder.CreateIndex(
                name: "IX_TaskLogState_DeploymentExecutionId",
                table: "TaskLogState",
                column: "DeploymentExecutionId",
                schema: "Executions");

            // After the name, the positional arguments are table, column, principal table, schema,
            // principal schema and principal column, so TaskLogState.DeploymentExecutionId
            // references DeploymentExecutions.Id. No onDelete is given, so the constraint uses no
            // action: SQL Server refuses to delete a DeploymentExecutions row while any
            // TaskLogState row still points at it. Rows with a null DeploymentExecutionId pass the
            // check.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_DeploymentExecutions_DeploymentExecutionId",
                "TaskLogState",
                "DeploymentExecutionId",
                "DeploymentExecutions",
                "Executions",
                "Executions",
                "Id");
        }

        /// <summary>
        /// This reverses the schema, and copies ChildTaskLogStateId back into the restored
        /// CalamariExecution.TaskLogStateId. The values in CorrelationId, DeploymentExecutionId
        /// and IsChildContextState are discarded. The restored DeploymentExecutions.TaskLogStateId
        /// column comes back as null.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new foreign key goes first, for the same reason as in Up: its column,
            // DeploymentExecutionId, is dropped a few steps later.
            migrationBuilder.DropForeignKey(
                "FK_TaskLogState_DeploymentExecutions_DeploymentExecutionId",
                "TaskLogState",
                "Executions");

            // The index also has to be gone before DeploymentExecutionId can be dropped.
            migrationBuilder.DropIndex(
                "IX_TaskLogState_DeploymentExecutionId",
                "TaskLogState",
                "Executions");

            // CorrelationId has no index or key, so it can be dropped without further preparation.
            migrationBuilder.DropColumn(
                name: "CorrelationId",
                "TaskLogState",
                "Executions");

            // This drop is valid only after the foreign key and index removed above, since SQL
            // Server blocks dropping a column that either of them references.
            migrationBuilder.DropColumn(
                name: "DeploymentExecutionId",
                "TaskLogState",
                "Executions");

            // IsChildContextState has no dependents and goes straight away.
            migrationBuilder.DropColumn(
                name: "IsChildContextState",
                "TaskLogState",
                "Executions");

            // The column is restored as nullable nvarchar(450), so existing deployment rows can
            // hold null and the column can carry IX_DeploymentExecutions_TaskLogStateId again
            // further down.
            migrationBuilder.AddColumn<string>(
                "TaskLogStateId",
                "DeploymentExecutions",
                "nvarchar(450)",
                schema: "Executions",
                nullable: true);

            // On CalamariExecution, the restored link is NOT NULL, so existing rows are filled
            // from ChildTaskLogStateId before that column is dropped.
            migrationBuilder.AddColumn<string>(
                "TaskLogStateId",
                "CalamariExecution",
                "nvarchar(450)",
                schema: "Executions",
                nullable: false,
                defaultValue: "");

            // The UPDATE has no WHERE clause, so every CalamariExecution row receives its own
            // ChildTaskLogStateId. A row holding 'abc' gets TaskLogStateId 'abc', the reverse of
            // the copy Up performs.
            migrationBuilder.Sql(
                "UPDATE [Executions].[CalamariExecution] SET [TaskLogStateId] = [ChildTaskLogStateId]");

            // ChildTaskLogStateId is dropped only after the copy, because its values are the only
            // source for the restored TaskLogStateId.
            migrationBuilder.DropColumn(
                name: "ChildTaskLogStateId",
                "CalamariExecution",
                "Executions");

            // The index is restored on the nullable nvarchar(450) column added above, and it has
            // the same name that Up dropped.
            migrationBuilder.CreateIndex(
                name: "IX_DeploymentExecutions_TaskLogStateId",
                table: "DeploymentExecutions",
                column: "TaskLogStateId",
                schema: "Executions");

            // The index on CalamariExecution.TaskLogStateId is rebuilt after the data copy, so it
            // is built over the final values.
            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_TaskLogStateId",
                table: "CalamariExecution",
                column: "TaskLogStateId",
                schema: "Executions");

            // Cascade means that deleting a TaskLogState row also deletes every CalamariExecution
            // row that references it. The key is added after the UPDATE, so when SQL Server
            // creates the constraint it checks each copied value against TaskLogState.Id.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                "CalamariExecution",
                "TaskLogStateId",
                "TaskLogState",
                "Executions",
                "Executions",
                "Id",
                onDelete: ReferentialAction.Cascade);

            // This key has no onDelete and therefore uses no action. Because the column was just
            // added as all nulls, every DeploymentExecutions row satisfies the constraint when it
            // is created.
            migrationBuilder.AddForeignKey(
                name: "FK_DeploymentExecutions_TaskLogState_TaskLogStateId",
                "DeploymentExecutions",
                "TaskLogStateId",
                "TaskLogState",
                "Executions",
                "Executions",
                "Id");
        }

        /// <summary>
        /// Describes the entity model EF Core expects once Up has run. Entity types are named by
        /// strings rather than CLR types, so the description stays fixed even if the model classes
        /// change later.
        /// </summary>
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // Every table below defaults to the Executions schema. The 128 limit is SQL Server's
            // maximum identifier length, which EF Core uses when it shortens generated key and
            // index names.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This sets identity columns as the value generation strategy for integer keys. Every
            // key in this model is a string or a Guid, so in practice it only records the
            // convention.
            Microsoft.EntityFrameworkCore.SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState gains DeploymentExecutionId, CorrelationId and IsChildContextState,
            // matching the columns Up adds. Its relationships are configured in the second half of
            // this method.
            modelBuilder.Entity(
                "Octopus.Core.Diagnostics.TaskLogState",
                b =>
                {
                    // The string key has no value generation configured, so each TaskLogState must
                    // be given its Id before it is saved.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // IsRequired maps to the NOT NULL column Up created with an empty-string
                    // default.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DeploymentExecutionId is not marked required, which makes it the optional
                    // side of the relationship to DeploymentExecution configured below.
                    b.Property<string>("DeploymentExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // A non-nullable bool maps to the NOT NULL bit column Up added.
                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    // SensitiveValueMaskerStateId is the optional foreign key to the masker state.
                    // It is indexed just below.
                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // This matches IX_TaskLogState_DeploymentExecutionId, which Up creates.
                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable(
                        "TaskLogState",
                        "Executions");
                });

            // ScriptOutputFilterState holds three nullable counters. Its three owned parser
            // states, configured further down, are stored as extra columns of this same table.
            modelBuilder.Entity(
                "Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // An int? property maps to a nullable int column, so Debug can be null. The
                    // same holds for Error and Output.
                    b.Property<int?>(
                        "Debug")
                        .HasColumnType("int");

                    b.Property<int?>(
                        "Error")
                        .HasColumnType("int");

                    b.Property<int?>(
                        "Output")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable(
                        "ScriptOutputFilterState",
                        "Executions");
                });

            // After Up, CalamariExecution has ChildTaskLogStateId and no TaskLogStateId, and no
            // relationship to TaskLogState appears anywhere in this model.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "ActionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ChildTaskLogStateId has no HasOne configured for it, so EF Core treats it as
                    // plain data. Loading a CalamariExecution never pulls in a TaskLogState
                    // through this value.
                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SQL Server writes a new rowversion on every insert and update. As a
                    // concurrency token, EF Core puts the value in the WHERE clause of each update
                    // and delete and throws DbUpdateConcurrencyException when no row matches,
                    // meaning another writer changed the row first.
                    b
                        .Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // This DeploymentExecutionId is nvarchar(max) with no relationship. Unlike
                    // TaskLogState's column of the same name, it is a stored id and not a foreign
                    // key.
                    b.Property<string>(
                            "DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>(
                            "Error")
                        .HasColumnType("int");

                    b.Property<bool>(
                            "HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>(
                            "HasPassedPrecheck")
                        .HasColumnType("bit");

                    b.Property<string>(
                            "LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // nvarchar(450) lets this column be indexed and serve as the optional foreign
                    // key to MachineExecution that is configured later.
                    b.Property<string>(
                            "MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // This is the optional foreign key to PackageAcquisitionExecution. It is
                    // indexed below for the same reason.
                    b.Property<string>(
                            "PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "Platform")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>(
                            "RunningPackageCheckFragment")
                        .HasColumnType("bit");

                    b.Property<bool>(
                            "RunningToolInstallation")
                        .HasColumnType("bit");

                    b.Property<string>(
                            "ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ToolExecutionAttempts and ToolInstallationAttempts are non-nullable ints, so
                    // each row always holds a count.
                    b.Property<int>(
                            "ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>(
                            "ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>(
                            "ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<string>(
                            "Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // The index backs the MachineExecution relationship, so looking up a machine's
                    // CalamariExecution rows uses an index seek.
                    b.HasIndex("MachineExecutionId");

                    b.HasIndex(
                        "PackageAcquisitionExecutionId");

                    b.ToTable(
                        "CalamariExecution",
                        "Executions");
                });

            // ScriptExecution is the dependent in a one-to-one relationship with
            // CalamariExecution, keyed by CalamariExecutionId.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // CalamariExecutionId is required and nvarchar(450), so it can carry the
                    // unique index below and match CalamariExecution.Id.
                    b.Property<string>(
                            "CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // This rowversion works the same way as the one on CalamariExecution and
                    // guards concurrent updates of a ScriptExecution row.
                    b
                        .Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>(
                            "DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>(
                            "ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>(
                            "IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>(
                            "IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A long maps to bigint, so the count of log lines read can exceed the range
                    // of an int.
                    b.Property<long>(
                            "LastLogLine")
                        .HasColumnType("bigint");

                    // Here MachineExecutionId is nvarchar(max) with no index or relationship,
                    // unlike the column of the same name on CalamariExecution.
                    b.Property<string>(
                            "MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ScriptOutputFilterStateId is the optional foreign key to
                    // ScriptOutputFilterState configured in the relationship section.
                    b.Property<string>(
                            "ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>(
                            "StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>(
                            "StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // The unique index permits at most one ScriptExecution per CalamariExecution,
                    // which the one-to-one CurrentScriptExecution relationship relies on.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex(
                        "ScriptOutputFilterStateId");

                    b.ToTable(
                        "ScriptExecution",
                        "Executions");
                });

            // DeploymentExecution has no foreign keys of its own. Its StepExecutions and
            // TaskLogStates collections come from relationships configured on the dependent types.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.DeploymentExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTimeOffset>(
                            "Created")
                        .HasColumnType("datetimeoffset");

                    b
                        .Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>(
                            "DeploymentPlanning")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // FinalStepCompletedAt is nullable, unlike Created and LastModified, so a row
                    // can exist before any final step has finished.
                    b.Property<DateTimeOffset?>(
                            "FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>(
                            "HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>(
                            "IsCancelled")
                        .HasColumnType("bit");

                    b.Property<DateTimeOffset>(
                            "LastModified")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable(
                        "DeploymentExecutions",
                        "Executions");
                });

            // Each MachineExecution belongs to one StepExecution through StepExecutionId, which is
            // required, indexed and cascades on delete.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.MachineExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>(
                            "HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>(
                            "LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>(
                            "ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // nvarchar(450) matches StepExecutionBase.Id, which the required foreign key
                    // to StepExecution needs.
                    b.Property<string>(
                            "StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable(
                        "MachineExecution",
                        "Executions");
                });

            // Every step execution type shares the StepExecutionBase table under
            // table-per-hierarchy mapping, and the Discriminator column records which type each
            // row is.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.StepExecutionBase",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(450)");

                    // The 34-character limit holds every discriminator value used in this model.
                    // The longest, ReleasePackageLocksStepExecution, has 32 characters.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(
                            34)
                        .HasColumnType(
                            "nvarchar(34)");

                    b.Property<bool>(
                            "FailureOccurredAtStepLevel")
                        .HasColumnType("bit");

                    b.Property<string>(
                            "LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // The index backs the required, cascading foreign key to DeploymentExecution.
                    b.HasIndex(
                        "DeploymentExecutionId");

                    b.ToTable(
                        "StepExecutionBase",
                        "Executions");

                    // Rows of the base type itself carry the value StepExecutionBase. Each derived
                    // type below sets its own value.
                    b.HasDiscriminator()
                        .HasValue("StepExecutionBase");

                    // This marks the hierarchy as table-per-hierarchy, so all derived types'
                    // properties become columns of StepExecutionBase.
                    b.UseTphMappingStrategy();
                });

            // ServiceMessage uses a Guid key. With ValueGeneratedOnAdd, EF Core supplies the Guid
            // when an entity is added with the default empty value.
            modelBuilder.Entity(
                "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType(
                            "uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    // ScriptExecutionId is nullable nvarchar(450), which makes it the optional
                    // foreign key to ScriptExecution.
                    b.Property<string>(
                            "ScriptExecutionId")
                        .HasColumnType(
                            "nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex(
                        "ScriptExecutionId");

                    b.ToTable(
                        "ServiceMessage",
                        "Executions");
                });

            // ServiceMessageProperty rows hang off a ServiceMessage through the nullable
            // ServiceMessageId configured below.
            modelBuilder.Entity(
                "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty",
                b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType(
                            "uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    // Guid? makes the link optional, so a property row can exist without a parent
                    // message.
                    b.Property<Guid?>(
                            "ServiceMessageId")
                        .HasColumnType(
                            "uniqueidentifier");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex(
                        "ServiceMessageId");

                    b.ToTable(
                        "ServiceMessageProperty",
                        "Executions");
                });

            // The table name contains angle brackets, and SQL Server accepts it because EF Core
            // quotes identifiers in square brackets.
            modelBuilder.Entity(
                "Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // SensitiveDataMaskStateId is the optional foreign key to
                    // SensitiveDataMaskState<WriteEventArgs>. It is indexed just below.
                    b.Property<string>(
                            "SensitiveDataMaskStateId")
                        .HasColumnType(
                            "nvarchar(450)");

                    // SensitiveValues is required and unbounded, so it holds its whole value in
                    // one nvarchar(max) column.
                    b.Property<string>(
                            "SensitiveValues")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex(
                        "SensitiveDataMaskStateId");

                    b.ToTable(
                        "SensitiveValueMaskerState<WriteEventArgs>",
                        "Executions");
                });

            // WriteEventArgs has a string key and no foreign keys. DeferredActionArgs refers to it
            // through ActionArgsId.
            modelBuilder.Entity(
                "Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>(
                            "Category")
                        .HasColumnType("int");

                    b.Property<string>(
                            "CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b
                        .Property<int>("ProgressPercentage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable(
                        "WriteEventArgs",
                        "Executions");
                });

            // DeferredActionArgs links one WriteEventArgs to the mask state whose
            // DeferredActionArgsList contains it.
            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "ActionArgsId")
                        .HasColumnType(
                            "nvarchar(450)");

                    // Order is a non-nullable int stored with each row.
                    b.Property<int>(
                            "Order")
                        .HasColumnType(
                            "int");

                    // HasColumnName separates the names: code and LINQ queries use
                    // SensitiveDataMaskStateId, while the SQL column is
                    // SensitiveDataMaskState<WriteEventArgs>Id.
                    b.Property<string>(
                            "SensitiveDataMaskStateId")
                        .HasColumnType(
                            "nvarchar(450)")
                        .HasColumnName(
                            "SensitiveDataMaskState<WriteEventArgs>Id");

                    b.Property<string>(
                            "SerialisedText")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex(
                        "ActionArgsId");

                    b.HasIndex(
                        "SensitiveDataMaskStateId");

                    b.ToTable(
                        "DeferredActionArgs<WriteEventArgs>",
                        "Executions");
                });

            // SensitiveDataMaskState<WriteEventArgs> is the principal of the
            // DeferredActionArgsList collection configured below.
            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>(
                            "LastSearchPath")
                        .HasColumnType(
                            "nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable(
                        "SensitiveDataMaskState<WriteEventArgs>",
                        "Executions");
                });

            // As a derived type, PackageAcquisitionExecution stores its properties as columns of
            // StepExecutionBase, and its rows are told apart by the discriminator value set below.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution",
                b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>(
                            "AcquisitionTaskPlans")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.Property<int>(
                            "CurrentPhase")
                        .HasColumnType(
                            "int");

                    // This rowversion token makes updates to PackageAcquisitionExecution rows fail
                    // with a concurrency exception if the row changed after it was read.
                    b
                        .Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType(
                            "rowversion");

                    b.Property<string>(
                            "DependenciesRequiredByAction")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.Property<bool>(
                            "PackageAcquisitionHasSucceeded")
                        .HasColumnType(
                            "bit");

                    b.Property<string>(
                            "StagedPackages")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    b.Property<string>("Step")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    // EF Core materialises rows with this discriminator value as
                    // PackageAcquisitionExecution.
                    b.HasDiscriminator()
                        .HasValue("PackageAcquisitionExecution");
                });

            // ReleasePackageLocksStepExecution adds a rowversion and a success flag to the
            // StepExecutionBase hierarchy.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution",
                b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b
                        .Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType(
                            "rowversion");

                    b.Property<bool>(
                            "ReleasePackageLocksHasSucceeded")
                        .HasColumnType(
                            "bit");

                    // The discriminator value here is the longest one that the 34-character
                    // Discriminator column must hold.
                    b.HasDiscriminator()
                        .HasValue(
                            "ReleasePackageLocksStepExecution");
                });

            // StepExecution is the derived type that MachineExecution rows point at through
            // StepExecutionId.
            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.StepExecution",
                b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    // EF Core enforces IsRequired for StepExecution entities. Under
                    // table-per-hierarchy mapping, though, the column stays nullable so that rows
                    // of sibling types can be stored without a value.
                    b.Property<string>(
                            "ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType(
                            "nvarchar(max)");

                    // Rows with discriminator StepExecution are loaded as this type.
                    b.HasDiscriminator()
                        .HasValue("StepExecution");
                });

            // This second block adds relationships and navigations to entities already declared
            // above.
            modelBuilder.Entity(
                "Octopus.Core.Diagnostics.TaskLogState",
                b =>
                {
                    // The null navigation name means TaskLogState has no reference back to its
                    // deployment, and only DeploymentExecution.TaskLogStates exists. The key is
                    // optional and has no OnDelete, so EF Core's default for optional
                    // relationships, ClientSetNull, applies: tracked TaskLogState entities have
                    // their DeploymentExecutionId nulled when their deployment is deleted, and the
                    // database constraint itself uses no action.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.DeploymentExecution",
                            null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey(
                            "DeploymentExecutionId");

                    // Many TaskLogState rows may share one SensitiveValueMaskerState, and that
                    // state has no collection pointing back.
                    b.HasOne(
                            "Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                            "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey(
                            "SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity(
                "Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState",
                b =>
                {
                    // An owned type mapped with ToTable to its owner's table is stored as extra
                    // columns of ScriptOutputFilterState. By EF Core's default naming these are
                    // DebugState_BufferString and DebugState_State.
                    b.OwnsOne(
                        "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                        "DebugState",
                        b1 =>
                        {
                            // The owned part's key is its owner's Id, so each
                            // ScriptOutputFilterState row holds exactly one DebugState.
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey(
                                "ScriptOutputFilterStateId");

                            b1.ToTable(
                                "ScriptOutputFilterState",
                                "Executions");

                            // WithOwner ties the shared key back to the owning row, so the owned
                            // part has no identity of its own.
                            b1.WithOwner()
                                .HasForeignKey(
                                    "ScriptOutputFilterStateId");
                        });

                    // ErrorState repeats the DebugState layout with its own column pair in the
                    // same table.
                    b.OwnsOne(
                        "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                        "ErrorState",
                        b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey(
                                "ScriptOutputFilterStateId");

                            b1.ToTable(
                                "ScriptOutputFilterState",
                                "Executions");

                            b1.WithOwner()
                                .HasForeignKey(
                                    "ScriptOutputFilterStateId");
                        });

                    // OutputState is the third copy of the same owned type. Each owned part is
                    // told apart only by its navigation name.
                    b.OwnsOne(
                        "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                        "OutputState",
                        b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            b1.HasKey(
                                "ScriptOutputFilterStateId");

                            b1.ToTable(
                                "ScriptOutputFilterState",
                                "Executions");

                            b1.WithOwner()
                                .HasForeignKey(
                                    "ScriptOutputFilterStateId");
                        });

                    // Required navigations mean EF Core always materialises all three parser
                    // states with their owner, even when their column values are defaults.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                b =>
                {
                    // A null navigation name means CalamariExecution has no reference to its
                    // MachineExecution. The optional link fills
                    // MachineExecution.CalamariExecutions.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.MachineExecution",
                            null)
                        .WithMany(
                            "CalamariExecutions")
                        .HasForeignKey(
                            "MachineExecutionId");

                    // PackageAcquisitionExecution collects the CalamariExecution rows that point
                    // at it in CalamariExecutionsForRegisteringPackages. This link is also
                    // optional.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution",
                            null)
                        .WithMany(
                            "CalamariExecutionsForRegisteringPackages")
                        .HasForeignKey(
                            "PackageAcquisitionExecutionId");

                    // ExecutionTargetDetails is stored in the CalamariExecution table itself, with
                    // its properties as extra columns keyed by the owner's Id.
                    b.OwnsOne(
                        "CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails",
                        "ExecutionTargetDetails",
                        b1 =>
                        {
                            b1.Property<string>("CalamariExecutionId")
                                .HasColumnType(
                                    "nvarchar(450)");

                            b1.Property<string>(
                                    "Architecture")
                                .HasColumnType(
                                    "nvarchar(max)");

                            b1.Property<string>(
                                    "BootstrapperName")
                                .HasColumnType(
                                    "nvarchar(max)");

                            b1.Property<int?>(
                                    "OperatingSystemMajorVersion")
                                .HasColumnType(
                                    "int");

                            b1.Property<int?>(
                                    "OperatingSystemMinorVersion")
                                .HasColumnType(
                                    "int");

                            b1.Property<string>(
                                    "OperatingSystemName")
                                .HasColumnType(
                                    "nvarchar(max)");

                            b1.Property<bool>(
                                    "SupportsSetSid")
                                .HasColumnType(
                                    "bit");

                            b1.HasKey(
                                    "CalamariExecutionId");

                            b1.ToTable(
                                "CalamariExecution",
                                "Executions");

                            b1.WithOwner()
                                .HasForeignKey(
                                    "CalamariExecutionId");
                        });

                    // This navigation, unlike ScriptOutputFilterState's parser states, is not
                    // marked required, so a CalamariExecution may have no target details.
                    b.Navigation(
                        "ExecutionTargetDetails");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                b =>
                {
                    // Deleting a CalamariExecution also deletes its ScriptExecution. Together with
                    // the unique index on CalamariExecutionId, this makes the pair one-to-one.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                            null)
                        .WithOne(
                            "CurrentScriptExecution")
                        .HasForeignKey(
                            "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                            "CalamariExecutionId")
                        .OnDelete(
                            DeleteBehavior
                                .Cascade)
                        .IsRequired();

                    // Many ScriptExecution rows may refer to one ScriptOutputFilterState, and the
                    // filter state has no collection pointing back.
                    b.HasOne(
                            "Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState",
                            "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey(
                            "ScriptOutputFilterStateId");

                    b.Navigation(
                        "ScriptOutputFilterState");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.MachineExecution",
                b =>
                {
                    // Deleting a StepExecution cascades to its MachineExecution rows. Combined
                    // with the cascade from DeploymentExecution to StepExecutionBase, deleting a
                    // deployment removes its steps and their machine executions. The cascade stops
                    // there, because CalamariExecution's link to MachineExecution is optional and
                    // has no OnDelete.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.StepExecution",
                            null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey(
                            "StepExecutionId")
                        .OnDelete(
                            DeleteBehavior
                                .Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.StepExecutionBase",
                b =>
                {
                    // The required, cascading key means every step execution belongs to exactly
                    // one deployment and disappears with it.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.DeploymentExecution",
                            "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey(
                            "DeploymentExecutionId")
                        .OnDelete(
                            DeleteBehavior
                                .Cascade)
                        .IsRequired();

                    b.Navigation("DeploymentExecution");
                });

            modelBuilder.Entity(
                "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b =>
                {
                    // The optional link fills ScriptExecution.ServiceMessages. No reference points
                    // back from ServiceMessage.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                            null)
                        .WithMany(
                            "ServiceMessages")
                        .HasForeignKey(
                            "ScriptExecutionId");
                });

            modelBuilder.Entity(
                "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty",
                b =>
                {
                    // ServiceMessageProperty rows fill ServiceMessage.PropertiesList through the
                    // optional ServiceMessageId.
                    b.HasOne(
                            "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                            null)
                        .WithMany(
                            "PropertiesList")
                        .HasForeignKey(
                            "ServiceMessageId");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    // Many masker states may share one SensitiveDataMaskState, and the mask state
                    // has no collection of them.
                    b.HasOne(
                            "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                            "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey(
                            "SensitiveDataMaskStateId");

                    b.Navigation(
                        "SensitiveDataMaskState");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    // ActionArgs lets a DeferredActionArgs load its WriteEventArgs, and
                    // WriteEventArgs has no collection pointing back.
                    b.HasOne(
                            "Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs",
                            "ActionArgs")
                        .WithMany()
                        .HasForeignKey(
                            "ActionArgsId");

                    // The property SensitiveDataMaskStateId is stored in the renamed column
                    // SensitiveDataMaskState<WriteEventArgs>Id, and it fills
                    // DeferredActionArgsList on the mask state.
                    b.HasOne(
                            "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                            null)
                        .WithMany(
                            "DeferredActionArgsList")
                        .HasForeignKey(
                            "SensitiveDataMaskStateId");

                    b.Navigation(
                        "ActionArgs");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                b =>
                {
                    // This marks the ScriptExecution dependent as required for each
                    // CalamariExecution. The database has no matching constraint, since the key
                    // column lives on ScriptExecution.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                b =>
                {
                    // ServiceMessages is the collection side of the optional
                    // ServiceMessage-to-ScriptExecution link.
                    b.Navigation(
                        "ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Navigation("StepExecutions");

                    // TaskLogStates is the collection side of the foreign key that Up adds on
                    // TaskLogState.DeploymentExecutionId.
                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.MachineExecution",
                b =>
                {
                    // CalamariExecutions is filled from CalamariExecution.MachineExecutionId.
                    b.Navigation(
                        "CalamariExecutions");
                });

            modelBuilder.Entity(
                "CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b =>
                {
                    // PropertiesList is filled from ServiceMessageProperty.ServiceMessageId.
                    b.Navigation(
                        "PropertiesList");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    // DeferredActionArgsList is filled from the renamed
                    // SensitiveDataMaskState<WriteEventArgs>Id column.
                    b.Navigation(
                        "DeferredActionArgsList");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution",
                b =>
                {
                    // This collection exists only on PackageAcquisitionExecution, not on the other
                    // step execution types.
                    b.Navigation(
                        "CalamariExecutionsForRegisteringPackages");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.StepExecution",
                b =>
                {
                    // MachineExecutions is declared on StepExecution alone, so only rows with that
                    // discriminator have machine executions.
                    b.Navigation(
                        "MachineExecutions");
                });
        }
    }
}
