/*
 * Adds a nullable WorkerLeasedDetails_WorkerPoolId text column to the two worker lease tables in
 * the Executions schema, and removes it again when the migration is reverted. Up and Down are the
 * two halves EF Core runs when the database moves forward past, or back before, this migration.
 * Each of them touches the same two tables, so a round trip leaves the schema as it began.
 * BuildTargetModel describes the whole Executions model as it stands once this migration has run,
 * including the WorkerPoolId property on both owned WorkerLeasedDetails mappings. The three
 * methods share no state; each works only on the builder it is handed.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// Binds the migration to ExecutionsDbContext, so only that context's migration history lists
    /// and applies it. The id string in the next attribute fixes its place in the sequence, because
    /// EF Core orders migrations by id. That same id is the value recorded in the migrations
    /// history table once Up has run.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250430083532_AddWorkerPoolIdToWorkerLeasedDetails")]
    public class AddWorkerPoolIdToWorkerLeasedDetails : Migration
    {
        /// <summary>
        /// Adds the column to both tables as nullable and with no default, so every row already
        /// present gets NULL instead of making the ALTER fail. That includes rows whose
        /// discriminator names some other type in the hierarchy. The column name follows EF Core's
        /// naming for owned properties: the owner's navigation, an underscore, then the property,
        /// so WorkerLeasedDetails plus WorkerPoolId gives WorkerLeasedDetails_WorkerPoolId.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // nvarchar(max) takes text of any length, but SQL Server cannot use such a column as
            // an index key. An index on the worker pool id would first need a bounded type such as
            // nvarchar(450).
            migrationBuilder.AddColumn<string>(
                name: "WorkerLeasedDetails_WorkerPoolId",
                table: "BaseWorkerReleasingExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // The leasing table gets an identical column. The two AddColumn calls are independent,
            // so their order does not matter. Leaving either one out would give one of the two
            // owned WorkerLeasedDetails mappings no column to read WorkerPoolId from.
            migrationBuilder.AddColumn<string>(
                name: "WorkerLeasedDetails_WorkerPoolId",
                table: "BaseWorkerLeasingExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");
        }

        /// <summary>
        /// Reverses Up by dropping the column from both tables. Any worker pool ids stored there
        /// are lost, and running Up again brings the columns back with NULL in every row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema is passed explicitly, so the drop targets the Executions copy of each
            // table and not a table of the same name in the connection's default schema.
            migrationBuilder.DropColumn(
                name: "WorkerLeasedDetails_WorkerPoolId",
                table: "BaseWorkerReleasingExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "WorkerLeasedDetails_WorkerPoolId",
                table: "BaseWorkerLeasingExecution",
                schema: "Executions");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Executions becomes the schema for every table not given one explicitly. The limit of
            // 128 is SQL Server's maximum identifier length, and EF Core uses it to shorten the
            // names it derives for keys, indexes and foreign key constraints.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "9.0.4")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server IDENTITY the default value strategy for integer keys. Every key
            // declared below is a string or a GUID, so this shapes no key column in this model.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows belong to a ProcessExecution through ProcessExecutionId and point
            // at a masker state. Both foreign keys are nvarchar(450) so they can be indexed: 450
            // characters at two bytes each is SQL Server's 900-byte index key limit, which
            // nvarchar(max) would exceed.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // CorrelationId is required, so the column is NOT NULL. It is unbounded text with
                // no index, so the database cannot seek on it.
                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            // Debug, Error and Output are nullable ints, so a row can record "no value" apart from
            // zero. The three parser states with similar names (DebugState, ErrorState,
            // OutputState) are declared further down as owned types stored in this same table.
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

            // CalamariExecution is keyed by a string Id. Several ids it carries, such as
            // ProcessExecutionId, StepExecutionId, MachineId and ChildTaskLogStateId, are plain
            // nvarchar(max) text with no relationship or index. The database therefore neither
            // checks them against other tables nor can look rows up by them. Among its own
            // columns, only ErrorId is configured as a foreign key below.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                // CalamariExecutionParameters is required text, so NOT NULL. Whatever structure it
                // holds is opaque to the database, which stores and returns it as a single string.
                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // DataVersion is a SQL Server rowversion. The server writes a new value on every
                // insert and update, and EF Core reads it back and adds it to the WHERE clause of
                // its next UPDATE or DELETE for the row. If another writer changed the row in
                // between, no row matches and SaveChanges throws DbUpdateConcurrencyException.
                // Most entities below repeat this pattern.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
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

                // ToolExecutionAttempts and ToolInstallationAttempts are plain ints with no check
                // constraint, so the database accepts any value, negatives included. Any limit on
                // retries has to be kept by the code that increments them.
                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                // PrimitiveCollection maps a list of strings to one nvarchar(max) column holding a
                // JSON array, so the individual ids cannot be indexed or joined on. Being
                // required, the column may hold an empty array but not NULL.
                b.PrimitiveCollection<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.ToTable("CalamariExecution", "Executions");
            });

            // ScriptExecution's CalamariExecutionId is required and nvarchar(450) because it is
            // both a foreign key and the column of a unique index. The unique index makes the link
            // one to one: the database rejects a second script row for the same CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // CollectedArtifacts, OutputVariables and ScriptOutputActions are required text
                // columns, so an execution with nothing collected still needs a non-null value,
                // such as an empty string, stored in each.
                b.Property<string>("CollectedArtifacts")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                // ExitCode is nullable, so a row can exist before any exit code is known. Zero is
                // a real exit code, distinct from NULL.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // A TimeSpan? maps to SQL Server time, which only holds values from zero up to
                // just under 24 hours. A mutex timeout of one day or more therefore cannot be
                // written to this column.
                b.Property<TimeSpan?>("IsolationMutexTimeout")
                    .HasColumnType("time");

                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("OutputVariables")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ResultMessage")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ScriptOutputActions")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ScriptOutputFilterStateId is nullable and indexed. A script execution may have
                // no filter state, and many script executions may reference the same one, since
                // the relationship below is many to one.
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

            // ActionExecution links into its MachineExecution's ActionExecutions collection
            // through MachineExecutionId. ExecutionOrder is a plain int with no index or
            // uniqueness, so as far as the database is concerned two actions of one machine
            // execution may share a value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentTargetOnBehalfOf")
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ExecutionOrder")
                    .HasColumnType("int");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("PlannedActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                    .HasColumnType("nvarchar(max)");

                // TransientErrorDetectionExecutionId is a GUID because the row it references is
                // keyed by a GUID, while ActionExecution's own key is a string.
                b.Property<Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("UseDeploymentTargetOnBehalfOf")
                    .HasColumnType("bit");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

            // ActionRetryExecution's MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are
            // plain ints with no check constraint. Its Guid Id declares no value generation, so EF
            // Core will not fill it in, and the Id has to be set before the row is added.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("ActionExecutorExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<int>("MaximumRetries")
                    .HasColumnType("int");

                b.Property<int>("MinimumBackOffInSeconds")
                    .HasColumnType("int");

                b.Property<int>("RetryAttempts")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.HasIndex("ActionExecutorExecutionId");

                b.ToTable("ActionRetryExecution", "Executions");
            });

            // BaseActionExecutorExecution is the root of a table-per-hierarchy mapping. It and
            // every type later given it as base type with HasBaseType share this one table, and
            // the Discriminator column records which CLR type each row is. nvarchar(34) bounds
            // those names; EventBasedActionExecutorExecution, the longest value for this table, is
            // 33 characters.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("BaseActionExecutorExecution", "Executions");

                // Rows saved as the base type itself carry its own name as discriminator. When
                // reading, EF Core picks the type to create from this value, and a row whose
                // discriminator matches no configured value cannot be loaded.
                b.HasDiscriminator().HasValue("BaseActionExecutorExecution");

                b.UseTphMappingStrategy();
            });

            // BaseDispatcherExecution is another table-per-hierarchy root, with room for 55
            // characters. Its derived values, EventBasedOldActionDispatcherExecution at 38 and
            // NewActionDispatcherExecution at 28, fit easily. Columns that a derived type declares
            // are added to this same table and stay empty for rows of other types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("BaseDispatcherExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                b.UseTphMappingStrategy();
            });

            // ExecutionErrorId is a non-nullable GUID, configured below as a required relationship
            // with cascade delete. Every interruption row must therefore point at an existing
            // KnownExecutionError, and it is deleted together with that error row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<Guid>("ExecutionErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.HasIndex("ExecutionErrorId");

                b.ToTable("BaseInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // BaseWorkerLeasingExecution is one of the two tables this migration extends. Its
            // EventBasedWorkerLeasingExecution subtype adds a Worker column and, through its owned
            // WorkerLeasedDetails, the WorkerLeasedDetails_ columns, including the new
            // WorkerPoolId one, all in this same table. The discriminator limit of 34 fits
            // EventBasedWorkerLeasingExecution at 32 characters.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // IsUsingPackageWorker is declared on the base type, so every row in the hierarchy
                // stores it as a NOT NULL bit, whatever its discriminator.
                b.Property<bool>("IsUsingPackageWorker")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("BaseWorkerLeasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                b.UseTphMappingStrategy();
            });

            // BaseWorkerReleasingExecution is the other table extended by Up. Its discriminator
            // limit of 34 is exactly the length of EventBasedWorkerReleasingExecution, so a
            // subtype with a longer name would not fit without widening the column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("BaseWorkerReleasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                b.UseTphMappingStrategy();
            });

            // CurrentlyExecutingStepsExecution has no discriminator and maps to a table of its
            // own. Its planned executions, parallel slots and errors point back at it through
            // CurrentlyExecutingStepsExecutionId columns on their side, configured further down.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // OnTaskFailure is stored as a bare int, so the database keeps no meaning for its
                // values. Any mapping from these numbers lives in the entity class.
                b.Property<int>("OnTaskFailure")
                    .HasColumnType("int");

                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
            });

            // GuidanceForActionDispatcherExecution and GuidanceForNewActionDispatcherExecution
            // declare the same columns, but their ExecutionId targets differ. The first points at
            // BaseDispatcherExecution and the second at ActionRetryExecution, as the relationships
            // below set out. Both links, and the interruption link, are optional, so either id may
            // be NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ActionIsRequiredToRun")
                    .HasColumnType("bit");

                b.Property<string>("ActionName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                // RelatedDocumentIds is another JSON array column: required, so an empty list is
                // stored as an empty array and not as NULL.
                b.PrimitiveCollection<string>("RelatedDocumentIds")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // RetryCount is a plain int with no check constraint, so the database accepts any
                // value.
                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.Property<string>("ServerTaskId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("TaskLogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("InterruptionExecutionId");

                b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ActionIsRequiredToRun")
                    .HasColumnType("bit");

                b.Property<string>("ActionName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.PrimitiveCollection<string>("RelatedDocumentIds")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.Property<string>("ServerTaskId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("TaskLogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("InterruptionExecutionId");

                b.ToTable("GuidanceForNewActionDispatcherExecution", "Executions");
            });

            // MachineExecution is keyed by a string Id, and its Id is what
            // ActionExecution.MachineExecutionId and PlannedExecution<MachineExecution>.WorkItemId
            // hold. Both of those columns are nvarchar(450) to match this key and allow indexes on
            // them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // RootCorrelationId, InContextCorrelationId and MachineName are required, while
                // InContextDeploymentTargetId may be NULL when no deployment target applies.
                b.Property<string>("InContextCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("InContextDeploymentTargetId")
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("MachineName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("RootCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("MachineExecution", "Executions");
            });

            // MachineExecutionParallelSlot belongs to a ParallelMachineExecution and names at most
            // one PlannedExecution<MachineExecution> through CurrentExecutionId. A NULL
            // CurrentExecutionId leaves the slot with no planned execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("CurrentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("CurrentExecutionId");

                b.HasIndex("ParallelMachineExecutionId");

                b.ToTable("MachineExecutionParallelSlot", "Executions");
            });

            // ParallelMachineExecution has the same scalar columns as
            // CurrentlyExecutingStepsExecution and owns the same three collections, AllErrors,
            // ParallelExecutionSlots and PlannedExecutions, through foreign keys on the child
            // tables.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<int>("OnTaskFailure")
                    .HasColumnType("int");

                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.ToTable("ParallelMachineExecution", "Executions");
            });

            // Generic entity types are registered under their full CLR name with the type
            // argument, and their table names keep the angle brackets, as in
            // PlannedExecution<MachineExecution>. EF Core quotes identifiers in the SQL it emits,
            // so the brackets reach SQL Server as part of the name. Hand-written SQL has to quote
            // them too.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                // WorkItemId is nvarchar(450) because it references MachineExecution's string key
                // and is indexed. The reference is optional, so a planned execution may exist
                // before its work item does.
                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasIndex("WorkItemId");

                b.ToTable("PlannedExecution<MachineExecution>", "Executions");
            });

            // PlannedExecution<StepExecutionBase> has the same shape for step executions. Its
            // WorkItemId references the StepExecutionBase table, so it can point at a row of any
            // subtype in that hierarchy, and its owning collection sits on
            // CurrentlyExecutingStepsExecution instead of ParallelMachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("WorkItemId");

                b.ToTable("PlannedExecution<StepExecutionBase>", "Executions");
            });

            // StepsExecutionParallelSlot mirrors MachineExecutionParallelSlot for steps.
            // CurrentExecutionId references a PlannedExecution<StepExecutionBase>, and
            // CurrentlyExecutingStepsExecutionId places the slot in that execution's
            // ParallelExecutionSlots.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("CurrentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.HasKey("Id");

                b.HasIndex("CurrentExecutionId");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.ToTable("StepsExecutionParallelSlot", "Executions");
            });

            // TransientErrorDetectionForActionDispatcherExecution points through ExecutionId at a
            // GuidanceForActionDispatcherExecution. That completes a chain: ActionExecution to
            // transient error detection, to guidance, to a dispatcher execution, with every link
            // optional.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
            });

            // KnownExecutionError may appear in the AllErrors list of a
            // CurrentlyExecutingStepsExecution or of a ParallelMachineExecution. Both foreign keys
            // are optional and independent of each other. InnerErrorId refers to another row in
            // this same table, so errors can form a chain of any length. The Id declares no value
            // generation and must be assigned by the caller.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ErrorType")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ExceptionTypeFullName")
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("InnerErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Message, ErrorType and OriginalErrorAsString are required, while
                // ExceptionTypeFullName and StackTrace may be NULL for errors that did not come
                // from an exception with those details.
                b.Property<string>("OriginalErrorAsString")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("StackTrace")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("InnerErrorId");

                b.HasIndex("ParallelMachineExecutionId");

                b.ToTable("KnownExecutionError", "Executions");
            });

            // AcquisitionTaskPlanExecution is keyed by a string. PackageAcquisitionExecutionId
            // targets the PackageAcquisitionExecution subtype, whose rows live in the
            // StepExecutionBase table, so that column refers to StepExecutionBase's string key.
            // AcquisitionTaskPlan and StagedPackage are stored as opaque text.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlan")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // CalamariExecutionForRegisteringPackageId is an optional, indexed reference to a
                // CalamariExecution. Several acquisition plans may share one, since the
                // relationship below is many to one.
                b.Property<string>("CalamariExecutionForRegisteringPackageId")
                    .HasColumnType("nvarchar(450)");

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

            // ProcessExecution maps to the table ProcessExecutions, a plural name, unlike the
            // singular table names used elsewhere in this model. Created and LastModified are
            // datetimeoffset, so each keeps the UTC offset it was written with.
            // FinalStepCompletedAt is NULL until set.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                    .HasColumnType("datetimeoffset");

                b.Property<bool>("IsCancelled")
                    .HasColumnType("bit");

                b.Property<bool>("IsCancelling")
                    .HasColumnType("bit");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<DateTimeOffset>("LastModified")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Plan, Tags and WorkerPools are required text columns, while WorkerLeases may be
                // NULL. The database only stores their contents as strings and knows nothing of
                // their structure.
                b.Property<string>("Plan")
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

                b.Property<string>("Tags")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerLeases")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerPools")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.ToTable("ProcessExecutions", "Executions");
            });

            // StepExecutionBase is a table-per-hierarchy root whose discriminator fits
            // ReleasePackageLocksStepExecution, the longest of its values, at 32 of 34 characters.
            // The base declares no DataVersion. ProcessStepExecution, PackageAcquisitionExecution
            // and ReleasePackageLocksStepExecution each declare their own, while
            // RetentionExecution declares none.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.ToTable("StepExecutionBase", "Executions");

                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

            // ServiceMessage's Id is marked ValueGeneratedOnAdd, so EF Core supplies a GUID when a
            // message is added with an unset key. ScriptExecutionId places the message in a
            // ScriptExecution's ServiceMessages collection.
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

            // ServiceMessageProperty has a generated GUID key like ServiceMessage.
            // ServiceMessageId places it in that message's PropertiesList. Name and Value are both
            // required.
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

            // SensitiveValueMaskerState<WriteEventArgs> keeps its required SensitiveValues as one
            // text column. It optionally references a SensitiveDataMaskState through an indexed
            // nvarchar(450) id.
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

            // WriteEventArgs stores Category and ProgressPercentage as plain ints with no range
            // check, so the database accepts any percentage, even one outside 0 to 100.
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

            // DeferredActionArgs<WriteEventArgs> links to one WriteEventArgs through ActionArgsId
            // and belongs to a SensitiveDataMaskState's DeferredActionArgsList. Order is a plain
            // int with no uniqueness, so the database does not stop two entries from sharing a
            // position.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionArgsId")
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("Order")
                    .HasColumnType("int");

                // The property name and the column name differ here. Code goes through
                // SensitiveDataMaskStateId, while raw SQL has to use the bracketed column name
                // SensitiveDataMaskState<WriteEventArgs>Id.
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

            // SensitiveDataMaskState<WriteEventArgs> holds only an optional LastSearchPath. Its
            // deferred arguments are rows in the DeferredActionArgs table pointing back at it.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

            // EventBasedActionExecutorExecution adds its columns to the
            // BaseActionExecutorExecution table. ActionHandlerName is text. CalamariExecutionId is
            // nvarchar(450) so it can be indexed and match CalamariExecution's string key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionExecutorExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution");

                b.Property<string>("ActionHandlerName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasIndex("CalamariExecutionId");

                b.HasDiscriminator().HasValue("EventBasedActionExecutorExecution");
            });

            // EventBasedOldActionDispatcherExecution adds no columns, only its own discriminator
            // value in the dispatcher table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
            });

            // NewActionDispatcherExecution adds four optional, indexed GUID links: to a detected
            // error, a guidance execution, a worker leasing execution and a worker releasing
            // execution. The two worker links target the base types, so a row of any subtype in
            // those tables may be referenced.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                b.Property<Guid?>("ErrorDetectedId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("GuidanceForNewActionDispatcherExecutionId")
                    .HasColumnType("uniqueidentifier");

                // These two bits live in the shared dispatcher table, so rows of the other
                // dispatcher type carry no meaningful value in them.
                b.Property<bool>("IsExecutingOnDeploymentTarget")
                    .HasColumnType("bit");

                b.Property<bool>("RequiresRetentionPolicyPlanning")
                    .HasColumnType("bit");

                b.Property<Guid?>("WorkerLeasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("WorkerReleasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ErrorDetectedId");

                b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                b.HasIndex("WorkerLeasingExecutionId");

                b.HasIndex("WorkerReleasingExecutionId");

                b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
            });

            // NoOpEventBasedInterruptionExecution adds no columns, only a discriminator value in
            // the interruption table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
            });

            // EventBasedWorkerLeasingExecution adds a nullable Worker column to the leasing table.
            // Its owned WorkerLeasedDetails, configured further down, supplies the
            // WorkerLeasedDetails_ columns, including the new WorkerPoolId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
            });

            // EventBasedWorkerReleasingExecution declares no scalar properties of its own;
            // everything it stores beyond the base columns comes from its owned
            // WorkerLeasedDetails.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
            });

            // ProcessStepExecution declares DataVersion itself, so concurrency checks apply to
            // rows of this subtype. ParallelMachineExecutionId is an optional, indexed link to a
            // ParallelMachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasDiscriminator().HasValue("ProcessStepExecution");
            });

            // PackageAcquisitionExecution keeps CurrentPhase as a bare int and stores
            // PackageWorkerLeasingExecution as text, not as a relationship. The database therefore
            // cannot join from it to the leasing table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PackageWorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });

            // ReleasePackageLocksStepExecution adds one success flag alongside its own DataVersion
            // token.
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

            // RetentionExecution adds no columns and no DataVersion, so EF Core runs no
            // concurrency check when updating rows of this subtype.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.RetentionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.HasDiscriminator().HasValue("RetentionExecution");
            });

            // The relationships start here. Calling Entity again with a name already seen extends
            // that entity's configuration and does not replace it. A null navigation name in
            // HasOne means TaskLogState holds no reference to its ProcessExecution; only
            // ProcessExecution.TaskLogStates exposes the link.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // No delete behavior is named, so EF Core's default for an optional link applies:
                // the database does not cascade or clear the key. EF Core clears
                // ProcessExecutionId only on tracked task log states when their process execution
                // is deleted.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("ProcessExecutionId");

                // WithMany with no collection means many task log states may share one masker
                // state, with no list on the masker side.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // DebugState, ErrorState and OutputState are three owned ServiceMessageParserState
                // values stored in the ScriptOutputFilterState row itself. EF Core prefixes their
                // columns with the navigation name, as in DebugState_BufferString and
                // DebugState_State, so the three states keep separate columns.
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                {
                    b1.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("BufferString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<int>("State")
                        .HasColumnType("int");

                    // Each owned state's key is also its foreign key to the owner's Id. This
                    // allows exactly one state per navigation per filter-state row, sharing that
                    // row's primary key.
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

                // All three parser states are marked required, so EF Core treats each one as
                // always present with its owner, not as an optional part that may be missing.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            // CalamariExecution's Error is an optional many-to-one link to KnownExecutionError.
            // ExecutionTargetDetails is owned and stored in the CalamariExecution row as
            // ExecutionTargetDetails_ columns, keyed by the owner's Id.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
                {
                    b1.Property<string>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("Architecture")
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("BootstrapperName")
                        .HasColumnType("nvarchar(max)");

                    // The operating system version parts are nullable ints, so an unknown major or
                    // minor version is stored as NULL, not as zero.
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

                // ExecutionTargetDetails is not marked required here, unlike the parser states of
                // ScriptOutputFilterState.
                b.Navigation("ExecutionTargetDetails");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                // This is the one-to-one link from ScriptExecution to CalamariExecution, exposed
                // as CalamariExecution.CurrentScriptExecution. Cascade delete removes the script
                // execution with its CalamariExecution, and IsRequired matches the NOT NULL
                // CalamariExecutionId column.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("Error");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
                // ActionExecution joins its MachineExecution's ActionExecutions collection, with
                // no reference back. TransientErrorDetectionExecution is an optional many-to-one
                // reference.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                    .WithMany()
                    .HasForeignKey("TransientErrorDetectionExecutionId");

                b.Navigation("TransientErrorDetectionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
            {
                // ActionRetryExecution references the base executor type, so it can point at a row
                // of any subtype in that table. Nothing stops several retries from sharing one
                // executor.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution", "ActionExecutorExecution")
                    .WithMany()
                    .HasForeignKey("ActionExecutorExecutionId");

                b.Navigation("ActionExecutorExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
            {
                // Cascade delete here means removing a KnownExecutionError also removes every
                // interruption execution that names it. IsRequired matches the non-nullable
                // ExecutionErrorId.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                    .WithMany()
                    .HasForeignKey("ExecutionErrorId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ExecutionError");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
            {
                // This guidance type points at a dispatcher execution of any subtype, and
                // optionally at an interruption execution. Neither target holds a collection back
                // to guidance rows.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
            {
                // This guidance type differs from the one above in its Execution target, which is
                // an ActionRetryExecution instead of a dispatcher execution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
            {
                // A slot's CurrentExecution is a many-to-one reference, so the schema alone would
                // let two slots name the same planned execution. ParallelMachineExecutionId adds
                // the slot to its owner's ParallelExecutionSlots.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                    .WithMany()
                    .HasForeignKey("CurrentExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("ParallelExecutionSlots")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("CurrentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
            {
                // A planned machine execution joins its owner's PlannedExecutions collection.
                // WorkItem references the MachineExecution that carries the work.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("PlannedExecutions")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                    .WithMany()
                    .HasForeignKey("WorkItemId");

                b.Navigation("WorkItem");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
                // Planned step executions belong to
                // CurrentlyExecutingStepsExecution.PlannedExecutions, and their WorkItem is any
                // StepExecutionBase row.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("PlannedExecutions")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                    .WithMany()
                    .HasForeignKey("WorkItemId");

                b.Navigation("WorkItem");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
            {
                // Step slots reference a planned step execution and join
                // CurrentlyExecutingStepsExecution.ParallelExecutionSlots, matching the machine
                // slot pattern above.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", "CurrentExecution")
                    .WithMany()
                    .HasForeignKey("CurrentExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("ParallelExecutionSlots")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.Navigation("CurrentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
            {
                // The transient error detection execution's only link is its optional reference to
                // a GuidanceForActionDispatcherExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.Navigation("Execution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                // Both owners list errors through AllErrors. InnerError points back into the same
                // table, and under the default delete behavior for optional links the database
                // does not clear InnerErrorId when the inner row goes away; only tracked rows are
                // cleared by EF Core.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("AllErrors")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                    .WithMany()
                    .HasForeignKey("InnerErrorId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("AllErrors")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("InnerError");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                // CalamariExecutionForRegisteringPackage is an optional reference. The acquisition
                // plan also joins PackageAcquisitionExecution.AcquisitionTaskPlanExecutions, which
                // has no reference back.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("AcquisitionTaskPlanExecutions")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                b.Navigation("CalamariExecutionForRegisteringPackage");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                // WithMany with no inverse means the schema lets several process executions point
                // at the same CurrentlyExecutingStepsExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "CurrentlyExecutingStepsExecution")
                    .WithMany()
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.Navigation("CurrentlyExecutingStepsExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Every StepExecutionBase subtype shares this optional Error link, since the
                // ErrorId column lives on the hierarchy's one table.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.Navigation("Error");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // A service message joins ScriptExecution.ServiceMessages and keeps no reference
                // to its script execution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // Properties join their message's PropertiesList. A NULL ServiceMessageId leaves a
                // property row attached to no message.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // The masker state's optional SensitiveDataMaskState is a plain many-to-one
                // reference, with no collection on the mask state side.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // ActionArgs references one WriteEventArgs row. The second link adds the entry to
                // the mask state's DeferredActionArgsList, using the renamed column set above.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionExecutorExecution", b =>
            {
                // The action executor reaches its CalamariExecution through the indexed
                // CalamariExecutionId column that lives in the BaseActionExecutorExecution table.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionId");

                b.Navigation("CalamariExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
            {
                // All four links are optional many-to-one references with no inverse collections,
                // matching the four indexed GUID columns declared on this type above.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                    .WithMany()
                    .HasForeignKey("ErrorDetectedId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                    .WithMany()
                    .HasForeignKey("GuidanceForNewActionDispatcherExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", "WorkerLeasingExecution")
                    .WithMany()
                    .HasForeignKey("WorkerLeasingExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", "WorkerReleasingExecution")
                    .WithMany()
                    .HasForeignKey("WorkerReleasingExecutionId");

                b.Navigation("ErrorDetected");

                b.Navigation("GuidanceForNewActionDispatcherExecution");

                b.Navigation("WorkerLeasingExecution");

                b.Navigation("WorkerReleasingExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
            {
                // WorkerLeasedDetails is owned by the leasing execution and stored in the same
                // BaseWorkerLeasingExecution row, with columns named WorkerLeasedDetails_WorkerId,
                // WorkerLeasedDetails_WorkerPoolId and so on. The WorkerPoolId property below is
                // the one whose column Up adds.
                b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                {
                    // The owned key is the owner's GUID Id and also its foreign key, so each
                    // leasing execution has at most one set of details, in its own row.
                    b1.Property<Guid>("EventBasedWorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b1.Property<string>("WorkerId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // WorkerPoolId is required in the model, while the column Up adds is nullable.
                    // Rows written before this migration hold NULL in it.
                    b1.Property<string>("WorkerPoolId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("WorkerTaskLeaseId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("WorkerTaskLeaseName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // EF Core adds this shadow property when an owned type shares a table with an
                    // owner that has a concurrency token. It maps to the same DataVersion column,
                    // so saving a change to only the details still checks and refreshes the row's
                    // rowversion.
                    b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion")
                        .HasColumnName("DataVersion");

                    b1.HasKey("EventBasedWorkerLeasingExecutionId");

                    // Mapping the owned type to the owner's table keeps the details in the owner's
                    // row instead of in a separate table.
                    b1.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey("EventBasedWorkerLeasingExecutionId");
                });

                b.Navigation("WorkerLeasedDetails");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
            {
                // The same WorkerLeasedDetails type is mapped a second time, for the releasing
                // execution and into its table. Because the two mappings are configured
                // separately, the new WorkerPoolId column had to be added to both tables, as Up
                // does.
                b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                {
                    b1.Property<Guid>("EventBasedWorkerReleasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b1.Property<string>("WorkerId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("WorkerPoolId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("WorkerTaskLeaseId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("WorkerTaskLeaseName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // As on the leasing side, this shadow property shares the releasing row's
                    // DataVersion column, so the details and their owner use one rowversion.
                    b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion")
                        .HasColumnName("DataVersion");

                    b1.HasKey("EventBasedWorkerReleasingExecutionId");

                    b1.ToTable("BaseWorkerReleasingExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey("EventBasedWorkerReleasingExecutionId");
                });

                b.Navigation("WorkerLeasedDetails");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                // ProcessStepExecution's reference to its ParallelMachineExecution has no inverse
                // collection. It is separate from the AllErrors, slots and planned executions that
                // ParallelMachineExecution does expose.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                    .WithMany()
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("ParallelMachineExecution");
            });

            // The principal-side navigations come last. Each name here has to match a WithOne or
            // WithMany name given earlier for the same entity. CurrentScriptExecution is marked
            // required, so EF Core expects a CalamariExecution to have its ScriptExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

            // ServiceMessages is the collection side of the optional link declared from
            // ServiceMessage.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            // These three collections are the inverses of the links from KnownExecutionError,
            // StepsExecutionParallelSlot and PlannedExecution<StepExecutionBase> declared above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                b.Navigation("AllErrors");

                b.Navigation("ParallelExecutionSlots");

                b.Navigation("PlannedExecutions");
            });

            // ActionExecutions is the inverse of ActionExecution's optional MachineExecutionId
            // link.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
            {
                b.Navigation("ActionExecutions");
            });

            // This repeats the three-collection pattern of CurrentlyExecutingStepsExecution, for
            // the machine-level parallel execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
            {
                b.Navigation("AllErrors");

                b.Navigation("ParallelExecutionSlots");

                b.Navigation("PlannedExecutions");
            });

            // TaskLogStates is the inverse of the optional ProcessExecutionId link on
            // TaskLogState.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                b.Navigation("TaskLogStates");
            });

            // PropertiesList is the inverse of ServiceMessageProperty's ServiceMessageId link.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Navigation("PropertiesList");
            });

            // DeferredActionArgsList is the inverse of the link through the
            // SensitiveDataMaskState<WriteEventArgs>Id column.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Navigation("DeferredActionArgsList");
            });

            // AcquisitionTaskPlanExecutions is the inverse of PackageAcquisitionExecutionId, which
            // refers to a row in the StepExecutionBase table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.Navigation("AcquisitionTaskPlanExecutions");
            });
#pragma warning restore 612, 618
        }
    }
}
