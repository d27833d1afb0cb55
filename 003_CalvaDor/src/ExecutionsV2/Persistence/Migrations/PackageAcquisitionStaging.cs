/*
 * Reshapes the StepExecutionBase table in the Executions schema and records the model that
 * results. Up drops PackageFeedId and renames three existing columns in place, so their stored
 * values survive under new names. It then hands the builder to a shared data-migration helper.
 * Down renames the columns back and re-adds PackageFeedId as a nullable column. BuildTargetModel
 * describes the context model after this migration: columns, keys, indexes, the
 * table-per-hierarchy step table, owned types and relationships with their delete behaviour.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
// ReSharper disable InconsistentNaming

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to ExecutionsDbContext, so only tooling for that
    /// context applies it. The Migration attribute's id orders it among the other migrations, and
    /// EF compares that id with the rows in the migrations history table to decide what still has
    /// to run. The id must not change once a database has applied it, or EF would treat the
    /// migration as new.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240805054821_PackageAcquisitionStaging")]
    public class PackageAcquisitionStaging : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping PackageFeedId discards its stored values. No later step in Up reads the
            // column, and Down can only re-create it empty.
            migrationBuilder.DropColumn(
                name: "PackageFeedId",
                table: "StepExecutionBase",
                schema: "Executions");

            // A rename rather than a drop-and-add keeps each row's value, so whatever WorkerPoolId
            // held is now read as Step. RenameColumn changes only the name; the column's existing
            // type and nullability stay as they were.
            migrationBuilder.RenameColumn(
                name: "WorkerPoolId",
                table: "StepExecutionBase",
                newName: "Step",
                schema: "Executions");

            // PackageVersion values carry over as DependenciesRequiredByAction, one of the columns
            // the target model assigns to PackageAcquisitionExecution.
            migrationBuilder.RenameColumn(
                name: "PackageVersion",
                table: "StepExecutionBase",
                newName: "DependenciesRequiredByAction",
                schema: "Executions");

            // PackageId becomes AcquisitionTaskPlans. After these three renames, the step table
            // has the column names that the PackageAcquisitionExecution mapping in
            // BuildTargetModel expects.
            migrationBuilder.RenameColumn(
                name: "PackageId",
                table: "StepExecutionBase",
                newName: "AcquisitionTaskPlans",
                schema: "Executions");

            // Called last, so any operations it adds to the builder run after the drop and the
            // renames and see only the new column names. EF executes migration operations in the
            // order they were added, so moving this call earlier would make it see the old names.
            MigrationHelper.DataMigrationForPackageAcquisitionStaging(migrationBuilder);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the renames from Up, mapping each column back to its old name. Values move
            // with their columns, so the data now read as Step is read as WorkerPoolId again.
            migrationBuilder.RenameColumn(
                name: "Step",
                table: "StepExecutionBase",
                newName: "WorkerPoolId",
                schema: "Executions");

            // Mirrors the PackageVersion to DependenciesRequiredByAction rename in Up.
            migrationBuilder.RenameColumn(
                name: "DependenciesRequiredByAction",
                table: "StepExecutionBase",
                newName: "PackageVersion",
                schema: "Executions");

            // Mirrors the PackageId to AcquisitionTaskPlans rename in Up.
            migrationBuilder.RenameColumn(
                name: "AcquisitionTaskPlans",
                table: "StepExecutionBase",
                newName: "PackageId",
                schema: "Executions");

            // PackageFeedId comes back as nullable nvarchar(max), so it can be added to a table
            // that already has rows. Every existing row gets NULL, because Up dropped the original
            // values.
            migrationBuilder.AddColumn<string>(
                name: "PackageFeedId",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                schema: "Executions",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Identity columns default to seed 1 and increment 1. Every key below is a string or a
            // Guid, so no table here actually uses an identity column.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // String keys and any foreign keys that get an index use nvarchar(450), because
                // SQL Server caps a clustered index key at 900 bytes. 450 two-byte characters is
                // exactly 900 bytes, whereas an nvarchar(max) column cannot be an index key at
                // all.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // The column lacks IsRequired, so a log state can exist without a masker state.
                // The index serves the foreign key configured in the relationship section below.
                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Debug, Error and Output are nullable ints, so a row can hold no value for any of
                // them.
                b.Property<int?>("Debug")
                    .HasColumnType("int");

                b.Property<int?>("Error")
                    .HasColumnType("int");

                b.Property<int?>("Output")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.ToTable("ScriptOutputFilterState", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // In this block, properties marked IsRequired become NOT NULL columns and the rest
                // are nullable. Every id column declared as nvarchar(max) here has no index or
                // foreign key.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CurrentScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                // DataVersion is a SQL Server rowversion that the database changes on every insert
                // and update. EF puts the value it loaded into the WHERE clause of its UPDATE and
                // DELETE statements. If another writer changed the row after it was read, no row
                // matches and SaveChanges throws a concurrency exception instead of overwriting
                // that change.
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

                // MachineExecutionId is nvarchar(450), not max, because it is indexed and is the
                // required foreign key to MachineExecution configured further down.
                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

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

                b.Property<string>("TaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // The attempt counters are non-nullable ints, so a new row stores 0 unless the
                // code sets another value before saving.
                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                // Each of the three indexes below sits on a foreign-key column; the matching
                // relationships come in the second half of this method.
                b.HasKey("Id");

                b.HasIndex("CurrentScriptExecutionId");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("TaskLogStateId");

                b.ToTable("CalamariExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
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

                // LastLogLine is a bigint, which gives the log position a 64-bit range.
                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ScriptOutputFilterStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // StatusCheckIteration is a non-nullable int, unlike ExitCode above, which stays
                // NULL until a value is stored.
                b.Property<int>("StatusCheckIteration")
                    .HasColumnType("int");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // datetimeoffset keeps the offset alongside the time, so values written from
                // different time zones still compare correctly.
                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentTaskController")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // FinalStepCompletedAt is nullable and holds NULL until a value is saved.
                b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                    .HasColumnType("datetimeoffset");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsCancelled")
                    .HasColumnType("bit");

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

                // TaskLogStateId is optional here, unlike the required log-state key on the
                // execution entity above. Its relationship below also sets no cascade.
                b.Property<string>("TaskLogStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkerLeases")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("TaskLogStateId");

                // Unlike the other tables, this one uses a plural name, DeploymentExecutions, and
                // raw SQL must use that name.
                b.ToTable("DeploymentExecutions", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // HasIFailed is mapped exactly as spelled, so the column carries the same name.
                b.Property<bool>("HasIFailed")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // StepExecutionId is indexed and points at the StepExecution type. That type is
                // stored in the StepExecutionBase table, so the key value is a row id in that
                // shared table.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // Discriminator stores which step type each row holds. The longest value
                // configured below, ReleasePackageLocksStepExecution, is 32 characters and fits
                // the limit of 34. A new derived type with a name longer than 34 characters would
                // need a wider column.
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

                // Rows of the base type itself store StepExecutionBase as their discriminator;
                // each derived type further down declares its own value.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                // With table-per-hierarchy mapping, every derived step type lives in this one
                // table. Their extra properties become columns here, and EF makes those columns
                // nullable in the database even when the derived type marks them required, because
                // rows of the other types leave them empty.
                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // The Guid key is generated on add, so EF supplies a value at insert when the code
                // has not set one.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ScriptExecutionId is optional, so a service message can be stored without a
                // parent script execution.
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

                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)");

                // SensitiveValues is required, so every masker-state row must carry this text,
                // even if it is empty.
                b.Property<string>("SensitiveValues")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("SensitiveDataMaskStateId");

                // Several table names here contain angle brackets, so hand-written SQL must quote
                // them, for example [Executions].[SensitiveValueMaskerState<WriteEventArgs>].
                b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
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

                b.ToTable("WriteEventArgs", "Executions");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionArgsId")
                    .HasColumnType("nvarchar(450)");

                // Order is a reserved word in SQL, so hand-written queries must bracket this
                // column as [Order].
                b.Property<int>("Order")
                    .HasColumnType("int");

                // HasColumnName separates the property name from the stored column name. The index
                // and the relationship below refer to the property SensitiveDataMaskStateId, while
                // the table column is SensitiveDataMaskState<WriteEventArgs>Id.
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

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // LastSearchPath is nullable; it is the only non-key column of this entity.
                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                // PackageAcquisitionExecution has no table of its own; its properties below become
                // columns of StepExecutionBase.
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                // AcquisitionTaskPlans, DependenciesRequiredByAction and Step are the three
                // columns Up produced by renaming. They are required on this type, but as
                // shared-table columns they hold values only for rows with this type's
                // discriminator.
                b.Property<string>("AcquisitionTaskPlans")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // CurrentPhase is a non-nullable int on this type. Like every derived-type column,
                // it stays empty for rows of the other step types.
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

                b.Property<bool>("PackageAcquisitionHasSucceeded")
                    .HasColumnType("bit");

                b.Property<string>("Step")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Rows saved as PackageAcquisitionExecution store this value in Discriminator, and
                // EF uses it to choose the type when it materializes a row.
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

                // ReleasePackageLocksHasSucceeded applies only to rows of this type, like the
                // other derived-type columns in the shared table.
                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                // ServerTaskCorrelationId is required only for StepExecution rows; the other step
                // types leave it empty.
                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("StepExecution");
            });

            // From here on, the method adds relationships and navigations to the entity types
            // declared above. Every entity must already exist in the builder before a relationship
            // can name it.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // WithMany without a collection name means many log states may point at one masker
                // state, but only the log state can navigate to it. The foreign key is optional,
                // and no cascade is configured.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // Each of the three owned parser states is stored in the owner's own row (table
                // splitting). Its key is the owner's Id, and EF's default naming gives its columns
                // a navigation-name prefix, such as DebugState_BufferString.
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                {
                    b1.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("BufferString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<int>("State")
                        .HasColumnType("int");

                    // Using the owner's id as both key and foreign key makes this a strict
                    // one-to-one with the owning row.
                    b1.HasKey("ScriptOutputFilterStateId");

                    b1.ToTable("ScriptOutputFilterState", "Executions");

                    b1.WithOwner()
                        .HasForeignKey("ScriptOutputFilterStateId");
                });

                // ErrorState reuses the same owned type as DebugState, so it gets its own copy of
                // the same two columns.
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

                // OutputState is the third instance of the same owned type, stored in the same
                // row.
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

                // Marking the owned navigations required means every filter-state row must carry
                // all three parser states when it is saved.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // CurrentScriptExecution is optional and many-to-one with no inverse collection.
                // Several executions may point at the same script execution, and no cascade is
                // set.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                    .WithMany()
                    .HasForeignKey("CurrentScriptExecutionId");

                // The null navigation name means only MachineExecution can navigate this
                // relationship, through its collection. Deleting a MachineExecution row deletes
                // its execution rows in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // TaskLogState is required here and cascades, so deleting a log state also deletes
                // every execution row that refers to it.
                b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                    .WithMany()
                    .HasForeignKey("TaskLogStateId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // ExecutionTargetDetails is stored in the owner's row and keyed by the owner's Id.
                // Unlike the parser states above, its navigation is not marked required.
                b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
                {
                    b1.Property<string>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("Architecture")
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("BootstrapperName")
                        .HasColumnType("nvarchar(max)");

                    // The OS version numbers are nullable ints, so an unknown version is stored as
                    // NULL rather than 0.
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

                b.Navigation("CurrentScriptExecution");

                b.Navigation("ExecutionTargetDetails");

                b.Navigation("TaskLogState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                // ScriptOutputFilterState is an optional reference with no cascade, so deleting a
                // filter state does not remove script executions.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // For deployments, the log-state link is optional with no cascade, unlike the
                // required, cascading link on the execution entity.
                b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                    .WithMany()
                    .HasForeignKey("TaskLogStateId");

                b.Navigation("TaskLogState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // The foreign key targets StepExecution rather than the base type, so machine
                // executions attach only to StepExecution rows in the shared step table. Deleting
                // such a row cascades to its machine executions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Every step row, of any derived type, needs a deployment. The cascades chain:
                // deleting a DeploymentExecution deletes its step rows, which delete their
                // MachineExecution rows, which delete their execution rows.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Service messages link to their script execution through the ServiceMessages
                // collection. The foreign key is optional and no cascade is set.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // Properties attach to their message through PropertiesList, with an optional key
                // and no cascade.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Many masker states may share one mask state; only the masker side can navigate
                // to it.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // ActionArgs is an optional single reference, and the mask state below holds these
                // rows through DeferredActionArgsList.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            // This last section registers the principal-side collection navigations named by the
            // WithMany calls above; each entry only names a collection that belongs to a
            // relationship already configured.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Navigation("StepExecutions");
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

            // StepExecution is the only step type given a MachineExecutions collection, matching
            // the foreign key that MachineExecution declares against it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });
#pragma warning restore 612, 618
        }
    }
}
