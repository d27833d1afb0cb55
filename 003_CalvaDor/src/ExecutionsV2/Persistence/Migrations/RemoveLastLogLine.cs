/*
 * Drops the LastLogLine column from the ScriptExecution table in the Executions schema, and can
 * add it back as a non-null bigint that defaults to 0. Up and Down are the two schema steps that
 * EF Core's migrator runs against SQL Server. BuildTargetModel describes the whole entity model as
 * it stands once Up has run, so ScriptExecution in it has no LastLogLine property. That model is
 * declared in three passes: first properties, keys, indexes and tables; then relationships and
 * owned types; then the principal-side collection navigations.
 */
#pragma warning disable MA0048 // File name must match type name - migration file names are predetermined by EF Core

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to ExecutionsDbContext, so only that context's
    /// migrator picks it up. EF Core orders migrations by the Migration id and records the id in
    /// its history table once Up succeeds. Renaming the id after the migration has run against a
    /// database would make EF treat it as a new, unapplied migration.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250121060347_RemoveLastLogLine")]
    public class RemoveLastLogLine : Migration
    {
        /// <summary>
        /// Dropping the column discards every stored LastLogLine value. Nothing here copies those
        /// values elsewhere first, so Down can restore the column but never its former contents.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // After this step SQL Server rejects any statement that still names LastLogLine on
            // Executions.ScriptExecution, which is why the target model below no longer maps that
            // property.
            migrationBuilder.DropColumn(
                name: "LastLogLine",
                schema: "Executions",
                table: "ScriptExecution");
        }
        
        /// <summary>
        /// Reverses Up for the schema only: the column returns, but with a default rather than the
        /// data that Up removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table need a value when a NOT NULL column is added, so
            // defaultValue 0L fills each of them. A row that held 1250 before Up reads 0 after
            // Down. The column type bigint matches the long CLR type.
            migrationBuilder.AddColumn<long>(
                name: "LastLogLine",
                schema: "Executions",
                table: "ScriptExecution",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <summary>
        /// EF Core reads this model through the migration's TargetModel, not from the live
        /// DbContext, so later edits to the entity classes do not change what this migration takes
        /// the schema to be. Editing this method does not change the operations that Up and Down
        /// issue.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Executions becomes the schema for any table that names none, although every ToTable
            // call below names it anyway. 128 is SQL Server's identifier length limit; EF shortens
            // key, index and constraint names to fit it. The ProductVersion annotation is metadata
            // only and adds no schema.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the value-generation strategy for integer keys on SQL Server. Every
            // key in this model is a string or a Guid, so none of them becomes an IDENTITY column.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState links to a DeploymentExecution and to a SensitiveValueMaskerState
            // through two nullable foreign key columns. Both columns get an index, and the
            // relationships themselves are declared in the second pass.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys and foreign keys use nvarchar(450) because SQL Server caps an
                    // index key at 900 bytes and nvarchar takes two bytes per character: 450 × 2 =
                    // 900. An nvarchar(max) column cannot serve as an index key.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // IsRequired makes CorrelationId NOT NULL, so the database rejects a
                    // TaskLogState that carries a null here; an empty string is still accepted.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // A non-nullable bool maps to a NOT NULL bit column, so an unset value is
                    // stored as false (0).
                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // ScriptOutputFilterState holds three nullable ints here. Three owned parser states
            // are added in the relationship pass, and all of them are stored in this one table.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // int? maps to a nullable int column, so Debug, Error and Output can each be
                    // missing (NULL), which stays distinct from 0.
                    b.Property<int?>("Debug")
                        .HasColumnType("int");

                    b.Property<int?>("Error")
                        .HasColumnType("int");

                    b.Property<int?>("Output")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // ActionExecution belongs to a MachineExecution through MachineExecutionId, its only
            // required foreign key. DeploymentExecutionId, PlannedActionId and StepExecutionId are
            // plain nvarchar(max) columns with no index or constraint, so the database never
            // checks them against other tables.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // ActionExecutionOrder is a NOT NULL int. Nothing in this model makes it
                    // unique within a machine execution.
                    b.Property<int>("ActionExecutionOrder")
                        .HasColumnType("int");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    // ErrorId is a nullable Guid that refers to KnownExecutionError. Null leaves
                    // the action without a linked error row.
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

                    // MachineExecutionId is nvarchar(450), not max, because it is a foreign key
                    // and is indexed below.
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

                    b.Property<bool>("TransientErrorDetected")
                        .HasColumnType("bit");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    // Each table's primary key is its Id column; the string keys rely on the
                    // 450-character limit described above.
                    b.HasKey("Id");

                    // These two indexes exist because ErrorId and MachineExecutionId are foreign
                    // keys; lookups by the other id columns have no index.
                    b.HasIndex("ErrorId");

                    b.HasIndex("MachineExecutionId");

                    b.ToTable("ActionExecution", "Executions");
                });

            // CalamariExecution is an optional one-to-one child of ActionExecution. Its
            // ExecutionTargetDetails is owned and stored in the same table, as declared in the
            // relationship pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // ActionExecutionId is nullable and must be unique among non-null values (see
                    // the filtered index below). So one ActionExecution has at most one
                    // CalamariExecution, while a CalamariExecution may exist with no
                    // ActionExecution at all.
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

                    // SQL Server rewrites a rowversion on every insert and update, hence
                    // ValueGeneratedOnAddOrUpdate. As a concurrency token, EF adds the loaded
                    // value to each UPDATE and DELETE WHERE clause. If another writer has changed
                    // the row, no row matches and SaveChanges throws DbUpdateConcurrencyException.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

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

                    // ToolExecutionAttempts and ToolInstallationAttempts are NOT NULL ints, so
                    // they read 0 until something sets them.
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

                    // In a SQL Server unique index NULLs count as equal, so without the filter a
                    // second CalamariExecution with a null ActionExecutionId would break
                    // uniqueness. With the filter, two rows with null and one with A1 are
                    // accepted, and a second A1 is refused.
                    b.HasIndex("ActionExecutionId")
                        .IsUnique()
                        .HasFilter("[ActionExecutionId] IS NOT NULL");

                    b.HasIndex("ErrorId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution no longer lists LastLogLine, matching Up. It is the required
            // one-to-one child of CalamariExecution through CalamariExecutionId. ActionExecutionId
            // on this entity is a plain nvarchar(max) column, not a foreign key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    // CalamariExecutionId is required and indexed as unique below, so each
                    // CalamariExecution has at most one ScriptExecution row.
                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // CollectedArtifacts, OutputVariables, ScriptOutputActions and
                    // IsolationMutexName are NOT NULL strings: an empty string is allowed, a null
                    // is not.
                    b.Property<string>("CollectedArtifacts")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A separate rowversion token from CalamariExecution's, so concurrent writes
                    // to a script execution and to its parent conflict independently.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    // ExitCode is nullable, so a script with no exit code yet stays distinct from
                    // one that exited with 0.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    // ScriptOutputFilterStateId is a many-to-one foreign key (WithMany below), so
                    // the model allows several script executions to point at one filter state row.
                    b.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // StatusCheckIteration is a NOT NULL int and starts at 0 unless set.
                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Not filtered like CalamariExecution's index, because CalamariExecutionId is
                    // NOT NULL and no row can hold a null here.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // DeploymentExecution heads the cascade chain. Deleting one deletes its
            // StepExecutionBase rows; for StepExecution rows the cascade reaches their
            // MachineExecutions and then those rows' ActionExecutions. Its table name is the
            // plural DeploymentExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // DateTimeOffset maps to datetimeoffset, which keeps the UTC offset alongside
                    // the time. CancelledTime and FinalStepCompletedAt are nullable, so they stay
                    // NULL until set.
                    b.Property<DateTimeOffset?>("CancelledTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    // A rowversion concurrency token as on CalamariExecution: a stale DataVersion
                    // makes SaveChanges fail instead of overwriting the row.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // DeploymentPlanning and WorkerLeases are required nvarchar(max) strings that
                    // hold whole values in one column each, with no index.
                    b.Property<string>("DeploymentPlanning")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelling")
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

            // KnownExecutionError is keyed by Guid and referenced through ErrorId by
            // ActionExecution, CalamariExecution, ScriptExecution and StepExecutionBase, and by
            // itself through InnerErrorId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    // InnerErrorId refers back to this same table, so errors can form a chain; a
                    // null ends the chain.
                    b.Property<Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Message, ErrorType and OriginalErrorAsString are NOT NULL;
                    // ExceptionTypeFullName and StackTrace may be null.
                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("InnerErrorId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // MachineExecution hangs off a StepExecution through StepExecutionId. The
            // DeploymentExecutionId here is a plain column with no constraint.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("HasStarted")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Required and nvarchar(450) because it is the foreign key of a cascading
                    // relationship and is indexed below.
                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // AcquisitionTaskPlanExecution has two optional links: to the CalamariExecution that
            // registers a package, and to the PackageAcquisitionExecution that lists it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable foreign key: a plan execution can exist before any
                    // CalamariExecution is assigned to register its package.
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

                    // Nullable foreign key into the shared StepExecutionBase table, where the row
                    // is a PackageAcquisitionExecution.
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

            // StepExecutionBase is the root of a table-per-hierarchy mapping. It and its three
            // subtypes share one table, and the Discriminator column tells which CLR type each row
            // loads as.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // The longest discriminator value in this model,
                    // ReleasePackageLocksStepExecution, has 32 characters, which fits within the
                    // 34 allowed; a new subtype name longer than 34 characters would not fit.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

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

                    // Rows of the base type itself carry the value StepExecutionBase.
                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    // With TPH every subtype's properties become columns of StepExecutionBase, and
                    // queries for a subtype filter on Discriminator.
                    b.UseTphMappingStrategy();
                });

            // ServiceMessage is keyed by a Guid that EF creates when the entity is added, so
            // callers need not set Id before saving.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable, so a ServiceMessage row can exist without a ScriptExecution; the
                    // collection side is ScriptExecution.ServiceMessages.
                    b.Property<string>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptExecutionId");

                    b.ToTable("ServiceMessage", "Executions");
                });

            // ServiceMessageProperty stores one name/value pair per row. Both strings are NOT
            // NULL, and ServiceMessageId links the row to its parent message.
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

            // The table name contains angle brackets. EF quotes identifiers in square brackets for
            // SQL Server, so the name is valid as it stands but must be bracket-quoted in any raw
            // SQL.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Links to the SensitiveDataMaskState row; the link is nullable and indexed.
                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValues")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // WriteEventArgs has a string key. Category and ProgressPercentage are NOT NULL ints,
            // so they store 0 when unset.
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

            // DeferredActionArgs belongs to a SensitiveDataMaskState through
            // DeferredActionArgsList and points at one WriteEventArgs through ActionArgsId.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    // Order is a NOT NULL int with no unique constraint, so the database does not
                    // prevent two entries of one state from sharing a value.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // HasColumnName keeps the CLR property name SensitiveDataMaskStateId but
                    // stores it in a column named SensitiveDataMaskState<WriteEventArgs>Id, so raw
                    // SQL must use that bracket-quoted column name.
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

            // SensitiveDataMaskState has only a key and a nullable LastSearchPath; its deferred
            // arguments live in their own table and point back to it.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // PackageAcquisitionExecution adds its columns to the StepExecutionBase table. Under
            // TPH EF makes those columns nullable in the database, because rows of the other
            // subtypes have no value for them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    // SQL Server allows one rowversion column per table. This DataVersion and
                    // ReleasePackageLocksStepExecution's DataVersion, with the same name and type,
                    // therefore share a single column in the StepExecutionBase table.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // IsRequired is enforced by EF for this subtype; the shared TPH column itself
                    // still accepts NULL for rows of other subtypes.
                    b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageWorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    // Rows written for this subtype store PackageAcquisitionExecution in
                    // Discriminator, and EF uses that value to load them back as this type.
                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // ReleasePackageLocksStepExecution adds one bit column to the shared table and uses
            // the shared DataVersion as its concurrency token.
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

            // StepExecution is the subtype that MachineExecution rows attach to. OnTaskFailure and
            // Parallelism are stored as plain ints.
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

            // From here the same entities are revisited to declare foreign keys, owned types and
            // navigations, so each entity name appears again.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // A null navigation name means TaskLogState has no reference back to its
                    // DeploymentExecution, only the TaskLogStates collection on the principal.
                    // With no OnDelete the optional link uses ClientSetNull: the database
                    // constraint does not cascade, so deleting a DeploymentExecution that still
                    // has TaskLogStates fails unless EF is tracking those rows and clears their
                    // foreign key.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("DeploymentExecutionId");

                    // WithMany with no collection name lets many TaskLogStates share one masker
                    // state without the masker state listing them.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // DebugState is owned and stored in the ScriptOutputFilterState table itself;
                    // its key is the owner's Id. Its columns take EF's default owned-type names,
                    // DebugState_BufferString and DebugState_State.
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

                    // ErrorState has the same shape as DebugState and adds the ErrorState_ columns
                    // to the same table.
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

                    // OutputState completes the trio; all three parser states live in one row with
                    // their owner.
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

                    // Marking all three owned navigations required makes their columns NOT NULL,
                    // so every ScriptOutputFilterState must be saved with DebugState, ErrorState
                    // and OutputState present.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    // Many executions may share one KnownExecutionError. The link is optional, and
                    // no OnDelete means ClientSetNull, so an error row still referenced by
                    // untracked rows cannot be deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // A required cascading link: deleting a MachineExecution removes each of its
                    // ActionExecutions in the database.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // WithOne makes this one-to-one with the foreign key on CalamariExecution's
                    // side. It is optional and does not cascade, so deleting an ActionExecution
                    // leaves its CalamariExecution in place only if the foreign key can be nulled.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                        .WithOne("CalamariExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // ExecutionTargetDetails is owned and stored in the CalamariExecution table.
                    // It is not marked required, so its columns are nullable and an execution may
                    // have no target details.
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

                    b.Navigation("Error");

                    b.Navigation("ExecutionTargetDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    // Required and cascading: deleting a CalamariExecution deletes its current
                    // ScriptExecution, and a ScriptExecution cannot be saved without one.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // Optional many-to-one link to the filter state, with ClientSetNull and no
                    // database cascade.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // Self-reference without cascade: an error still referenced as another error's
                    // InnerError cannot be deleted at the database level until that reference is
                    // cleared.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId");

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // In the model the principal is the StepExecution subtype, but the database
                    // constraint points at the shared StepExecutionBase table. Deleting the step
                    // row cascades to its MachineExecutions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    // Optional many-to-one link: several plan executions may name the same
                    // CalamariExecution for registering a package.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                    // Exposed as PackageAcquisitionExecution.AcquisitionTaskPlanExecutions. The
                    // link is optional and does not cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    b.Navigation("CalamariExecutionForRegisteringPackage");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // Required and cascading, and declared on the base type, so every subtype row
                    // is deleted with its DeploymentExecution. The DeploymentExecution navigation
                    // lets a step load its parent.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.Navigation("DeploymentExecution");

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Optional link with no back-reference on ServiceMessage, and no cascade, so
                    // deleting a ScriptExecution needs its service messages dealt with first or
                    // tracked by EF.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // Properties reach their message only through the PropertiesList collection on
                    // ServiceMessage.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Optional many-to-one link from the masker state to the mask state, navigable
                    // as SensitiveDataMaskState.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // ActionArgs loads the WriteEventArgs row a deferred entry refers to. It is
                    // optional, and many entries may point at one row.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // Entries appear in the mask state's DeferredActionArgsList collection through
                    // the renamed SensitiveDataMaskState<WriteEventArgs>Id column.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // This last pass registers the principal-side navigations matching the relationships
            // above; it adds no columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
                {
                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Required on the principal side, mirroring the required, cascading
                    // ScriptExecution relationship above.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // StepExecutions holds rows of every StepExecutionBase subtype, and
                    // TaskLogStates holds the optional log states.
                    b.Navigation("StepExecutions");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // ActionExecutions is the collection end of the cascading link from
                    // ActionExecution.
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // PropertiesList is the collection end of the ServiceMessageProperty link.
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // DeferredActionArgsList is the collection end of the renamed foreign key
                    // column.
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // AcquisitionTaskPlanExecutions is the collection end of the optional link
                    // from AcquisitionTaskPlanExecution.
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    // MachineExecutions is the collection end of the cascading link from
                    // MachineExecution, and exists only on the StepExecution subtype.
                    b.Navigation("MachineExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
