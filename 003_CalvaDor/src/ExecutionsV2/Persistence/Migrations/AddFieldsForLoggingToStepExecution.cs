/*
 * Adds two nullable text columns, PlannedStep and WorkerNameResolver, to the
 * Executions.StepExecutionBase table, and drops them again when the migration is rolled back. Up
 * and Down change only those two columns. BuildTargetModel touches no database; it describes the
 * whole entity model as it stands once Up has run, and EF Core attaches that description to the
 * migration as its target model. In that model every step type shares the StepExecutionBase table
 * (table per hierarchy), so the new columns belong to the StepExecution subtype but sit in the
 * shared table.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NodaTime;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// DbContext ties the migration to ExecutionsDbContext, so it is applied only with that
    /// context's migrations. EF Core orders migrations by the Migration id and records the id in
    /// the migrations history table once Up succeeds, which stops it from running twice.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240910071122_AddFieldsForLoggingToStepExecution")]
    public class AddFieldsForLoggingToStepExecution : Migration
    {
        /// <summary>
        /// Applies the schema change. Both columns are added as nullable, so existing rows need no
        /// default value and simply hold NULL until a StepExecution row is written again.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column has to stay nullable even though the model marks
            // StepExecution.PlannedStep as required. PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution rows live in the same table and have no value for
            // it.
            migrationBuilder.AddColumn<string>(
                name: "PlannedStep",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // The two additions are independent of each other, so their order has no effect.
            migrationBuilder.AddColumn<string>(
                name: "WorkerNameResolver",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");
        }

        /// <summary>
        /// Reverses Up by dropping both columns, which discards whatever they hold. Running Down
        /// and then Up again gives back the columns with NULL in every row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PlannedStep",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "WorkerNameResolver",
                table: "StepExecutionBase",
                schema: "Executions");
        }

        /// <summary>
        /// Describes tables, columns, keys, indexes and relationships for the model state after
        /// this migration. Each Entity call names the CLR type by its full name as a string, so the
        /// description does not depend on those types being loadable.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Executions is the default schema, and every ToTable call below names it explicitly
            // as well. SQL Server allows identifiers of up to 128 characters, so EF shortens any
            // longer generated key or index name to fit.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server identity columns (seed 1, step 1) the default strategy for integer
            // keys that the database generates.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // Key and foreign-key string columns are nvarchar(450) because SQL Server index
                // keys are limited to 900 bytes, and 450 two-byte characters fit exactly;
                // nvarchar(max) columns cannot be index keys.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // CorrelationId is non-null in the database, but it is not indexed.
                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Nullable foreign key to DeploymentExecutions, wired up in the relationship
                // section below; a TaskLogState can exist without a deployment.
                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                // bit column, so the value maps straight to a CLR bool with no conversion.
                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                // Optional link to one SensitiveValueMaskerState<WriteEventArgs> row; the index
                // below lets EF load the masker state by this id.
                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            // Holds three nullable int counters here. The three parser states owned further down
            // are stored in this same table.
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

            // Most id-like columns here are nvarchar(max) with no index. Only MachineExecutionId
            // and PackageAcquisitionExecutionId are real foreign keys, so only those two are
            // nvarchar(450) and indexed.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                // Non-null text column; EF will not insert a row where this is NULL.
                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // rowversion is set by SQL Server on every insert and update. As a concurrency
                // token it goes into the WHERE clause of EF's UPDATE and DELETE statements, so a
                // row changed since it was loaded yields zero affected rows and a
                // DbUpdateConcurrencyException.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Error is a non-nullable int here, unlike the nullable counters on
                // ScriptOutputFilterState.
                b.Property<int>("Error")
                    .HasColumnType("int");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("HasPassedPrecheck")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // A CalamariExecution hangs off either a MachineExecution or a
                // PackageAcquisitionExecution through these two optional keys.
                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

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

                // Two int counters kept separately for tool execution and tool installation
                // attempts.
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

                b.HasIndex("MachineExecutionId");

                b.HasIndex("PackageAcquisitionExecutionId");

                b.ToTable("CalamariExecution", "Executions");
            });

            // Tracks one script run for a CalamariExecution, including its exit code and the last
            // log line read.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Required and covered by the unique index below, so each CalamariExecution has at
                // most one ScriptExecution row. This makes the pair a one-to-one relationship.
                b.Property<string>("CalamariExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Nullable, so a script with no exit code yet is stored as NULL rather than a
                // default of 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // bigint, matching the CLR long.
                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                // Unlike CalamariExecution.MachineExecutionId, this copy is a plain nvarchar(max)
                // value with no index or foreign key, so the database does not check it.
                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Optional foreign key to ScriptOutputFilterState, indexed below; many
                // ScriptExecutions may point at the same filter state.
                b.Property<string>("ScriptOutputFilterStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Non-nullable int, stored as 0 when not set.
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

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // The root of the execution tree. Step executions cascade from here, and task log
            // states refer to it optionally.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // datetimeoffset keeps the UTC offset together with the time. Created and
                // LastModified are required, while FinalStepCompletedAt may be NULL.
                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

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

                // Required nvarchar(max) text column; the database imposes no structure on its
                // content.
                b.Property<string>("WorkerLeases")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                // The table name is plural, unlike the singular names used for the other tables
                // here.
                b.ToTable("DeploymentExecutions", "Executions");
            });

            // Has no DataVersion, so EF checks no version when it updates these rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Non-nullable bit column.
                b.Property<bool>("HasIFailed")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Foreign key to a StepExecution row in StepExecutionBase. It is nvarchar(450) and
                // indexed, while DeploymentExecutionId here is nvarchar(max) and unindexed.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            // Root of a table-per-hierarchy mapping: every subtype is stored in this one table,
            // and subtype-only columns are nullable there.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // Stores each row's CLR type name. For example, "ReleasePackageLocksStepExecution"
                // is 32 characters and fits within the 34-character limit.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("FailureOccurredAtStepLevel")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("DeploymentExecutionId");

                b.ToTable("StepExecutionBase", "Executions");

                // Rows written for the base type itself carry "StepExecutionBase". EF picks the
                // CLR type to create from this column when reading.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                // Declares table per hierarchy explicitly, so the subtypes below add columns to
                // this table instead of getting their own.
                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // EF creates the Guid when the entity is added, so callers need not set Id before
                // saving.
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

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Nullable Guid foreign key, so a property can exist without a parent message.
                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            // Generic entity types are named with their type arguments, and the table names keep
            // the angle brackets. Raw SQL must quote them, for example
            // [SensitiveValueMaskerState<WriteEventArgs>].
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)");

                // Required nvarchar(max) column, so EF will not insert a row where it is NULL.
                b.Property<string>("SensitiveValues")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("SensitiveDataMaskStateId");

                b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
            });

            // WriteEventArgs rows are referenced from DeferredActionArgs through ActionArgsId.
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

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionArgsId")
                    .HasColumnType("nvarchar(450)");

                // Non-nullable int column on each DeferredActionArgs row.
                b.Property<int>("Order")
                    .HasColumnType("int");

                // The CLR property is SensitiveDataMaskStateId, but the column is named
                // SensitiveDataMaskState<WriteEventArgs>Id. Index and foreign-key calls use the
                // property name, while raw SQL must use the column name.
                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)")
                    .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");

                // Required nvarchar(max) text column.
                b.Property<string>("SerialisedText")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ActionArgsId");

                b.HasIndex("SensitiveDataMaskStateId");

                b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
            });

            // Owns a list of DeferredActionArgs through DeferredActionArgsList and stores a
            // nullable LastSearchPath.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

            // Subtype stored in StepExecutionBase. Its required properties are non-null in the
            // model, but their columns are nullable because StepExecution and
            // ReleasePackageLocksStepExecution rows leave them empty.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<string>("AcquisitionTaskPlans")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                // This subtype and ReleasePackageLocksStepExecution both declare DataVersion with
                // the same name and type, so table per hierarchy maps them to the one DataVersion
                // column of the shared table.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByAction")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("IsDownloadingOnAgentDictionary")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("OutputVariableProgressTrackerDictionary")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StagedPackages")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("Step")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Discriminator value for rows of this subtype.
                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Non-nullable in the model; in the shared table, rows of the other subtypes carry
                // no value for it.
                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

            // The subtype that gains the two new columns. PlannedStep and WorkerNameResolver are
            // required in the model, yet rows that existed before Up hold NULL in them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<string>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ServerTaskCorrelationId is a StepExecution-only column, so it is NULL for the
                // sibling subtypes' rows.
                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerNameResolver")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("StepExecution");
            });

            // Relationship configuration starts here. A HasOne with a null navigation name means
            // the dependent has no reference property back to its principal.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // Optional relationship with no OnDelete, so EF's default for optional keys
                // applies: tracked TaskLogStates get their key set to NULL when the deployment is
                // deleted, and the database itself is not asked to cascade.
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
                // Three owned instances of ServiceMessageParserState are split into the owner's
                // table. They share its key, and their columns are prefixed with the navigation
                // name, for example DebugState_BufferString and DebugState_State.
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

                        // The owned part's key is also its foreign key to the owner, so it cannot
                        // exist without the ScriptOutputFilterState row.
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

                // Required owned navigations: EF expects all three states on every
                // ScriptOutputFilterState, and their non-nullable columns stay NOT NULL in the
                // shared table.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // A CalamariExecution may belong to a MachineExecution, collected in
                // MachineExecution.CalamariExecutions, or to a PackageAcquisitionExecution via the
                // separate key below. Both keys are optional.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("MachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("CalamariExecutionsForRegisteringPackages")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                // Owned ExecutionTargetDetails stored in CalamariExecution's own table under its
                // key. The navigation is not marked required, so a CalamariExecution can be saved
                // without it.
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
                // One-to-one with cascade: deleting a CalamariExecution deletes its
                // ScriptExecution in the database, and the unique index on CalamariExecutionId
                // keeps the pairing one to one.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Optional many-to-one; the filter state has no collection pointing back.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // The principal is the StepExecution subtype, not the base type, so
                // MachineExecutions hang off StepExecution rows only. Deleting a
                // DeploymentExecution cascades to its step executions and from there to their
                // MachineExecutions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Every step row requires a DeploymentExecution and is deleted with it. The
                // DeploymentExecution navigation lets a step reach its deployment directly.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Optional; ScriptExecution.ServiceMessages collects these messages, and deleting
                // the script row triggers no database cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // ServiceMessage.PropertiesList collects a message's properties through the
                // nullable ServiceMessageId.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Many masker states may share one SensitiveDataMaskState, reached through the
                // SensitiveDataMaskState navigation.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Each DeferredActionArgs optionally points at one WriteEventArgs row through
                // ActionArgs. WriteEventArgs has no collection back.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                // Membership in SensitiveDataMaskState.DeferredActionArgsList goes through the
                // renamed column configured earlier.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            // The blocks from here to the end only complete the principal side of the
            // relationships above by naming their inverse navigations. CurrentScriptExecution is
            // marked required, so EF treats the one-to-one dependent as mandatory.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            // StepExecutions and TaskLogStates are the collection sides of the two relationships
            // that point at DeploymentExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Navigation("StepExecutions");

                b.Navigation("TaskLogStates");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Navigation("CalamariExecutions");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Navigation("PropertiesList");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Navigation("DeferredActionArgsList");
            });

            // Collection of CalamariExecutions whose PackageAcquisitionExecutionId points at this
            // step row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.Navigation("CalamariExecutionsForRegisteringPackages");
            });

            // Declared on StepExecution, so only StepExecution-typed rows expose their
            // MachineExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });
        }
    }
}
