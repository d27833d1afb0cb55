/*
 * Changes the Executions schema with EF Core: Up drops the PackageAcquisitionHasSucceeded column
 * from the StepExecutionBase table, and Down adds it back as a nullable bit column. Up and Down
 * must stay exact inverses in schema, but not in data: values dropped by Up come back as NULL
 * after Down. BuildTargetModel describes the whole entity model as it stands once Up has run. It
 * does this in three passes: first entities with their columns, keys, indexes and tables, then
 * relationships and owned types, then principal-side navigations. That order means every entity a
 * relationship names has already been declared.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds the migration to ExecutionsDbContext. The id string in the
    /// Migration attribute orders it among the others: EF Core applies pending migrations in
    /// ascending id order and records the id in the history table, so a changed id makes EF treat
    /// the migration as new and unapplied.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240905232209_RemovePackageAcquisitionHasSucceeded")]
    public class RemovePackageAcquisitionHasSucceeded : Migration
    {
        /// <summary>
        /// Only the column is removed; no data is moved or kept. StepExecutionBase is a
        /// table-per-hierarchy table, so this column belonged to the one table that holds rows of
        /// every step execution kind, and each of those rows loses its value. The target model
        /// below has no such property on PackageAcquisitionExecution, which keeps the model in line
        /// with this drop.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PackageAcquisitionHasSucceeded",
                table: "StepExecutionBase",
                schema: "Executions");
        }

        /// <summary>
        /// Nullable true lets the column be added to a table that already holds rows without
        /// supplying a default. Each existing row gets NULL, so code reading this column after a
        /// rollback must cope with NULL as well as true and false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "PackageAcquisitionHasSucceeded",
                table: "StepExecutionBase",
                type: "bit",
                nullable: true,
                schema: "Executions");
        }

        /// <summary>
        /// EF Core uses this model, not the live DbContext, to know the schema after this migration
        /// when it compares models for later migrations. Changing it alters no database by itself,
        /// but a mismatch with the real model makes the next scaffolded migration contain
        /// unexpected operations.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Every table below without its own schema lands in Executions. The 128 limit is SQL
            // Server's identifier length, which caps table, column and index names that EF Core
            // builds.
            modelBuilder.HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Identity columns become the convention for numeric keys. None of the keys below are
            // integers: string keys have no generated value, and the Guid keys marked
            // ValueGeneratedOnAdd get their values from EF Core on insert.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Key and indexed string columns use nvarchar(450) rather than nvarchar(max)
            // throughout the model. At 2 bytes a character, 450 characters is 900 bytes, which
            // fits SQL Server's index key size limit, whereas nvarchar(max) columns cannot be
            // index keys.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // This column is nullable, which makes the link from a TaskLogState to its
                    // DeploymentExecution optional (see the relationship further down).
                    b.Property<string>("DeploymentExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // EF Core creates one index per foreign key column by convention, so both
                    // nullable foreign key columns here get an index for joins and for lookups
                    // during deletes.
                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", schema: "Executions");
                });

            // Besides the three nullable int columns, this table also holds the columns of the
            // three owned parser states configured in the relationship pass, so one row carries
            // the whole filter state.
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

                    b.ToTable("ScriptOutputFilterState", schema: "Executions");
                });

            // Several id columns here are nvarchar(max) with no relationship declared:
            // ChildTaskLogStateId, DeploymentExecutionId and StepExecutionId. The database neither
            // indexes them nor checks that they match existing rows. Only MachineExecutionId and
            // PackageAcquisitionExecutionId are real foreign keys.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A rowversion column is changed by SQL Server on every write. As a
                    // concurrency token it is added to the WHERE clause of EF Core's UPDATE and
                    // DELETE statements. If another writer has changed the row, zero rows match
                    // and SaveChanges throws DbUpdateConcurrencyException instead of overwriting
                    // that write.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Error")
                        .HasColumnType("int");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable and indexed because it is the optional foreign key to
                    // MachineExecution. A CalamariExecution can exist without a machine execution,
                    // for example one linked only through PackageAcquisitionExecutionId.
                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // This is the second optional parent link. Nothing in the model requires
                    // exactly one of the two parent keys to be set; both, either or neither may
                    // hold a value.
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

                    b.ToTable("CalamariExecution", schema: "Executions");
                });

            // The unique index on CalamariExecutionId (below) together with the one-to-one
            // relationship allows at most one ScriptExecution row per CalamariExecution. A second
            // insert with the same CalamariExecutionId fails with a unique key violation.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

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

                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // bigint gives a 64-bit counter, so a long-running script's line count cannot
                    // overflow the 32-bit int range.
                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    // Unlike the column of the same name on CalamariExecution, this is
                    // nvarchar(max) with no relationship, so it is a plain copied value that the
                    // database does not check.
                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // This is the optional foreign key to ScriptOutputFilterState, indexed by
                    // convention. Several ScriptExecutions may point at the same filter state row.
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

                    // IsUnique turns the foreign key index into the rule behind the one-to-one
                    // CurrentScriptExecution relationship.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", schema: "Executions");
                });

            // DeploymentExecution is the root of the step tree. Deleting one cascades to its step
            // executions, and from StepExecution rows on to their machine executions. Its
            // TaskLogState rows link through an optional key with no cascade.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    // The same optimistic concurrency rowversion as on CalamariExecution, so
                    // concurrent updates to one deployment execution are detected rather than
                    // silently merged.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentPlanning")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable because it has a value only once the final step has completed.
                    // Created and LastModified are required.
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

                    b.ToTable("DeploymentExecutions", schema: "Executions");
                });

            // HasIFailed is kept under its own name. The required StepExecutionId points at
            // StepExecution, a derived type of the hierarchy table, not at StepExecutionBase.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", schema: "Executions");
                });

            // Table-per-hierarchy mapping: StepExecutionBase, PackageAcquisitionExecution,
            // ReleasePackageLocksStepExecution and StepExecution all share this one table. The
            // Discriminator column tells EF Core which type to build for each row. Properties of
            // derived types become columns here that stay empty for rows of the other types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // The column must fit the longest discriminator value in use.
                    // ReleasePackageLocksStepExecution is 32 characters, which fits in 34. A new
                    // derived type with a longer name would need this column widened, or inserts
                    // of that type fail with truncation.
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

                    b.ToTable("StepExecutionBase", schema: "Executions");

                    // Rows of the base type itself carry this value, while each derived type
                    // declares its own further down. Renaming a type changes nothing for existing
                    // rows unless the stored values are updated too.
                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // EF Core assigns the Guid key on add before the insert. ScriptExecutionId is the
            // optional foreign key that gathers messages under a ScriptExecution's ServiceMessages
            // collection.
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

                    b.ToTable("ServiceMessage", schema: "Executions");
                });

            // Properties of a service message are stored one per row and linked through the
            // optional ServiceMessageId key, which backs the PropertiesList collection on
            // ServiceMessage.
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

                    b.ToTable("ServiceMessageProperty", schema: "Executions");
                });

            // The table name keeps the generic argument in angle brackets. EF Core quotes
            // identifiers in the SQL it emits, so the name works there, but hand-written SQL must
            // put it in square brackets.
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

                    // The indexed foreign key to SensitiveDataMaskState, configured as optional in
                    // the relationship pass.
                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", schema: "Executions");
                });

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

                    b.ToTable("WriteEventArgs", schema: "Executions");
                });

            // Each row links an optional WriteEventArgs (ActionArgs) to an optional
            // SensitiveDataMaskState. The Order column is stored alongside each row.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property name and column name differ: LINQ and the model use
                    // SensitiveDataMaskStateId, while the SQL column is
                    // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL must use the column name.
                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)")
                        .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");

                    b.Property<string>("SerialisedText")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ActionArgsId");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("DeferredActionArgs<WriteEventArgs>", schema: "Executions");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", schema: "Executions");
                });

            // This derived type adds its columns to the StepExecutionBase table. They hold values
            // only in rows whose discriminator is PackageAcquisitionExecution. The dropped
            // PackageAcquisitionHasSucceeded is no longer among them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("AcquisitionTaskPlans")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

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

                    // This value goes into the Discriminator column for every row of this type,
                    // and reading it back makes EF Core build a PackageAcquisitionExecution.
                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // In a shared hierarchy table, a non-nullable bool such as
            // ReleasePackageLocksHasSucceeded still becomes a nullable column. Rows of the other
            // step types leave it NULL, and only rows of this type read it as a bool.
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

            // StepExecution adds only ServerTaskCorrelationId, but it is the principal of
            // MachineExecutions. Its Id is what MachineExecution.StepExecutionId refers to.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("StepExecution");
                });

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // The null navigation name means a TaskLogState has no reference back, while
                    // DeploymentExecution holds TaskLogStates. With no delete behaviour set, EF
                    // Core's default for optional keys applies: tracked children get a null key,
                    // and the database does not cascade.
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
                    // The three parser states are owned types split into the owner's table. Their
                    // key is the owner's Id, and EF Core names their columns by convention with
                    // the navigation as prefix, for example DebugState_BufferString. Loading a
                    // ScriptOutputFilterState brings all three without a join.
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

                    // Marking the owned navigations required makes their columns non-nullable.
                    // Each ScriptOutputFilterState must have DebugState, ErrorState and
                    // OutputState set when saved.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Both parent links are optional and have no cascade, so deleting a
                    // MachineExecution or PackageAcquisitionExecution does not delete its
                    // CalamariExecutions at the database level.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("CalamariExecutionsForRegisteringPackages")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    // ExecutionTargetDetails is stored in columns of the CalamariExecution table,
                    // keyed by the owner's Id. Its navigation is not marked required, so a
                    // CalamariExecution may be saved without it.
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
                    // A one-to-one relationship needs its dependent side named explicitly, which
                    // is why HasForeignKey gives the ScriptExecution type. Cascade delete removes
                    // the ScriptExecution when its CalamariExecution is deleted, and IsRequired
                    // makes CalamariExecutionId non-nullable.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Many ScriptExecutions may share one filter state. The relationship is
                    // optional, and only ScriptExecution has a navigation to it.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // Required with cascade, so a MachineExecution cannot exist without its
                    // StepExecution and is deleted with it. Since StepExecutionBase cascades from
                    // DeploymentExecution, deleting a deployment execution removes both layers.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // Required and cascading: every row in the hierarchy table must reference an
                    // existing DeploymentExecution, and deleting that deployment execution deletes
                    // these rows of every step type.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Optional link, so a ServiceMessage row can exist with no ScriptExecution,
                    // and deleting a ScriptExecution does not cascade to its messages in the
                    // database.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // Property rows hang off their ServiceMessage through PropertiesList. The key
                    // is optional and has no cascade.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Many masker states may share one SensitiveDataMaskState. Only the masker
                    // side has a navigation, named SensitiveDataMaskState.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // ActionArgs points a deferred entry at a WriteEventArgs row. The second
                    // relationship puts the entry into the mask state's DeferredActionArgsList,
                    // using the renamed column configured above.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // From here on only principal-side navigations are declared. Required on
                    // CurrentScriptExecution marks the dependent ScriptExecution as required in
                    // this one-to-one relationship.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // These are the two collections filled from the
                    // StepExecutionBase.DeploymentExecutionId and
                    // TaskLogState.DeploymentExecutionId foreign keys.
                    b.Navigation("StepExecutions");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // This collection is filled from CalamariExecution.MachineExecutionId and
                    // lists only rows whose key matches.
                    b.Navigation("CalamariExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // This collection is filled from ServiceMessageProperty.ServiceMessageId.
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // This collection is filled from the renamed
                    // SensitiveDataMaskState<WriteEventArgs>Id column of DeferredActionArgs rows.
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // This navigation is declared on the derived type, because only
                    // PackageAcquisitionExecution rows are the target of
                    // CalamariExecution.PackageAcquisitionExecutionId.
                    b.Navigation("CalamariExecutionsForRegisteringPackages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    // This navigation sits on StepExecution, not on the base type, which matches
                    // MachineExecution's required key to StepExecution.
                    b.Navigation("MachineExecutions");
                });
        }
    }
}
