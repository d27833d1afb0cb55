/*
 * Adds one nullable text column, OutputVariableProgressTrackerDictionary, to the shared
 * StepExecutionBase table in the Executions schema, and drops it again on rollback. EF Core runs
 * Up when the database moves forward past this migration and Down when it moves back, so the two
 * must stay exact inverses: the same column name, schema and table. BuildTargetModel records the
 * whole entity model the database is meant to match once Up has run. Within it, every entity and
 * its columns are declared first, then relationships and owned types, then navigations, so each
 * later block refers only to entities already declared.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <summary>
/// DbContext ties this migration to ExecutionsDbContext, so it is applied only for that context. EF
/// orders migrations by the id string in the Migration attribute and records that id in its history
/// table once Up has run, so changing the id makes EF treat this as a different migration that has
/// not yet been applied.
/// </summary>
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20240904012447_OutputVariablesTracking")]
public class OutputVariablesTracking : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No default value is given and the column is nullable, so every existing row of every
        // subtype gets NULL. It has to accept NULL because this one table stores all
        // StepExecutionBase subtypes, and only PackageAcquisitionExecution maps this property.
        // Rows of ReleasePackageLocksStepExecution and StepExecution never have a value for it.
        // Being nvarchar(max), the column cannot be used as an index key.
        migrationBuilder.AddColumn<string>(
            name: "OutputVariableProgressTrackerDictionary",
            schema: "Executions",
            table: "StepExecutionBase",
            type: "nvarchar(max)",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every value stored in it. Running Up again recreates the
        // column with NULL in every row; the old values do not come back.
        migrationBuilder.DropColumn(
            name: "OutputVariableProgressTrackerDictionary",
            schema: "Executions",
            table: "StepExecutionBase");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Any table that gives no schema falls back to the default schema Executions, and every
        // ToTable call below also names that schema explicitly. An identifier length limit of 128
        // matches SQL Server's limit, so EF shortens any longer names it builds for keys and
        // indexes to fit.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.8")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // This makes SQL Server IDENTITY the default way to generate integer keys. Every key in
        // this model is a string or a Guid, so the setting changes no column declared here.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // Indexed string columns use nvarchar(450) because a SQL Server index key is limited to
        // 900 bytes and nvarchar takes two bytes per character (450 × 2 = 900). The same reasoning
        // applies to every nvarchar(450) key and foreign key below. Columns left as nvarchar(max)
        // cannot be indexed at all.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // IsRequired maps the column as NOT NULL. Because the type is nvarchar(max), this
                // correlation id cannot be indexed or used as a foreign key.
                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                // The string Id is the primary key, so callers must supply it. Nothing here
                // generates a key value for this entity.
                b.HasKey("Id");

                // An index on each foreign key column keeps joins and cascades from scanning the
                // whole table. DeploymentExecutionId links to DeploymentExecution and
                // SensitiveValueMaskerStateId links to the masker state, as declared in the
                // relationship section.
                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

        // Debug, Error and Output are nullable ints, so a stored NULL stays distinct from 0. This
        // table also holds the columns of the three ServiceMessageParserState values that this
        // entity owns, which are declared in the relationship section.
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

        // MachineExecutionId and PackageAcquisitionExecutionId are nvarchar(450) and indexed
        // because both are declared as foreign keys later on. DeploymentExecutionId,
        // StepExecutionId and ChildTaskLogStateId are nvarchar(max) with no relationship declared.
        // They are therefore plain strings, and the database does not check that they match any
        // existing row.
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

                // Because DataVersion is a rowversion, SQL Server writes a new value on every
                // insert and update, and EF reads it back after saving. As a concurrency token, EF
                // puts the value in the WHERE clause of each UPDATE and DELETE. If another writer
                // has changed the row in the meantime, zero rows match and SaveChanges throws
                // DbUpdateConcurrencyException. Every other DataVersion in this model works the
                // same way.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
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

                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                // Only Id is the key. The ids of related rows stored in this entity are not
                // unique, so many CalamariExecution rows can point at the same machine or package
                // acquisition execution.
                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("PackageAcquisitionExecutionId");

                b.ToTable("CalamariExecution", "Executions");
            });

        // CalamariExecutionId is required and indexed, and the index at 242 is unique. The
        // database therefore holds at most one ScriptExecution per CalamariExecution, which
        // matches the one-to-one relationship declared in the relationship section.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CalamariExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ExitCode is nullable, so NULL is stored when no value is set and stays distinct
                // from an exit code of 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // LastLogLine is a long, stored as bigint, so it can count far beyond the int
                // range of about 2.1 billion.
                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                // In this table MachineExecutionId is nvarchar(max) with no relationship. That
                // differs from the indexed foreign key of the same name in CalamariExecution.
                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // This is an optional foreign key to ScriptOutputFilterState. It is nvarchar(450)
                // and indexed so the relationship can be enforced and joined efficiently.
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

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

        // This entity is the only one mapped to a plural table name, DeploymentExecutions, so any
        // hand-written SQL must use that exact name. Its StepExecutions and TaskLogStates
        // collections are filled through foreign keys held on the child tables.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // datetimeoffset stores the UTC offset together with the time, so DateTimeOffset
                // values read back with the same offset they were saved with.
                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentPlanning")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // FinalStepCompletedAt is the only nullable timestamp here; NULL means no value
                // has been set. Created and LastModified are NOT NULL.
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

        // StepExecutionId is an indexed foreign key that points at the derived type StepExecution.
        // Its column lives in the shared StepExecutionBase table. DeploymentExecutionId here is
        // nvarchar(max), so the database does not check it against any row.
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

                b.ToTable("MachineExecution", "Executions");
            });

        // This is the root of a table-per-hierarchy mapping. One table, StepExecutionBase, holds
        // rows of this type and of its three derived types. The Discriminator column tells EF
        // which CLR type to build from each row. Columns that only a derived type declares are
        // stored in this same table.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // The discriminator is limited to 34 characters. The longest value used in this
                // model is ReleasePackageLocksStepExecution, at 32 characters. Any new subtype
                // whose discriminator value is longer than 34 characters needs this column widened
                // first.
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

                // Rows of the base type itself carry the discriminator value StepExecutionBase.
                // Each derived type sets its own value further down.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

        // Because the Guid key is ValueGeneratedOnAdd, EF creates the value on insert whenever the
        // key is still Guid.Empty, so callers do not have to set it. ScriptExecutionId is an
        // optional, indexed link to the owning ScriptExecution.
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

        // Each property row holds one required Name and Value pair. The nullable ServiceMessageId
        // ties the row to a ServiceMessage through that message's PropertiesList collection.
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

        // This entity is a closed generic type, so its table name contains angle brackets. SQL
        // Server accepts such names only as quoted identifiers. EF quotes names in the SQL it
        // writes, but hand-written SQL must wrap the name in square brackets.
        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)");

                // SensitiveValues is required text; any collection held in it must be serialized
                // into this single column.
                b.Property<string>("SensitiveValues")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("SensitiveDataMaskStateId");

                b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
            });

        // Category and ProgressPercentage are non-nullable ints. The Id of this entity is
        // referenced by DeferredActionArgs through ActionArgsId.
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

        // Each deferred entry points at a WriteEventArgs through ActionArgsId and belongs to a
        // SensitiveDataMaskState. Order is a plain int column; the database itself imposes no
        // order on the collection.
        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionArgsId")
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("Order")
                    .HasColumnType("int");

                // The property is named SensitiveDataMaskStateId, but its column is named
                // SensitiveDataMaskState<WriteEventArgs>Id. Queries written in raw SQL must use
                // the column name, inside square brackets.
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

        // Besides its key, this entity holds only a nullable LastSearchPath. Its
        // DeferredActionArgsList collection comes from the foreign key stored on
        // DeferredActionArgs.
        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

        // Columns of this subtype are stored in the StepExecutionBase table. Under
        // table-per-hierarchy, EF creates columns that only a derived type declares as nullable in
        // the database, even when they are marked IsRequired here, because rows of the other
        // subtypes have no value for them.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<string>("AcquisitionTaskPlans")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                // This subtype and ReleasePackageLocksStepExecution both map a DataVersion
                // rowversion to the column name DataVersion in the shared table. SQL Server allows
                // only one rowversion column per table, so the two share it.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
                    .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByAction")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("IsDownloadingOnAgentDictionary")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // This is the property that the Up method adds a column for. Although it is marked
                // required here, the database column is the nullable one created in Up.
                b.Property<string>("OutputVariableProgressTrackerDictionary")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("PackageAcquisitionHasSucceeded")
                    .HasColumnType("bit");

                b.Property<string>("StagedPackages")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("Step")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Rows whose Discriminator is PackageAcquisitionExecution are read back as this
                // type.
                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
                    .HasColumnType("rowversion");

                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

        // StepExecution is the only subtype that MachineExecution rows point at. Its
        // ServerTaskCorrelationId column also sits in the shared table.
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
                // The relationship is optional and no navigation is defined on TaskLogState, so
                // only DeploymentExecution.TaskLogStates exposes it. With no OnDelete given, EF
                // uses its default for optional relationships: it nulls the foreign key on any
                // tracked TaskLogState whose DeploymentExecution is deleted. The database
                // constraint does not cascade, so untracked rows that still refer to the deleted
                // row make the delete fail.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("DeploymentExecutionId");

                // WithMany with no inverse means many TaskLogState rows can share one masker
                // state. Only TaskLogState can navigate to it.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // The three OwnsOne calls each store one ServiceMessageParserState in the
                // ScriptOutputFilterState table. The owned key ScriptOutputFilterStateId is the
                // owner's Id. By EF convention, the columns are prefixed with the navigation name
                // (for example DebugState_BufferString and DebugState_State). Each owned value is
                // loaded together with its owner.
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

                // All three owned navigations are required, so EF expects every
                // ScriptOutputFilterState to be saved with DebugState, ErrorState and OutputState
                // all present.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Both foreign keys are optional and neither has a navigation on
                // CalamariExecution. A row can be linked to a MachineExecution, to a
                // PackageAcquisitionExecution, to both or to neither, because the model sets no
                // rule between the two. PackageAcquisitionExecutionId points at a subtype whose
                // rows live in StepExecutionBase.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("MachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("CalamariExecutionsForRegisteringPackages")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                // ExecutionTargetDetails is stored in the CalamariExecution table, keyed by the
                // owner's Id. Its navigation at 691 is not marked required, so a CalamariExecution
                // may have no target details.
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
                // This is a one-to-one relationship from CalamariExecution.CurrentScriptExecution,
                // with the foreign key held on ScriptExecution. Because of the cascade, deleting a
                // CalamariExecution row makes the database delete its ScriptExecution too. The
                // unique index on CalamariExecutionId keeps the relationship one-to-one.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Many ScriptExecution rows can refer to the same ScriptOutputFilterState, and the
                // link is optional. Deleting a filter state follows the same optional-relationship
                // rule as the TaskLogState link at 567.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // The relationship is required and cascades on delete. Deleting a StepExecution
                // row deletes its MachineExecution rows. Combined with the cascade at 720,
                // deleting a DeploymentExecution removes its step rows and then their machine
                // executions. CalamariExecution's link to MachineExecution does not cascade, so
                // rows still pointing at a deleted MachineExecution must be nulled by EF or the
                // delete fails.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Every row in StepExecutionBase, whatever its subtype, must belong to a
                // DeploymentExecution. Deleting the DeploymentExecution deletes all of those rows
                // at the database level.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DeploymentExecution");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // A ServiceMessage links optionally to its ScriptExecution and is listed in that
                // execution's ServiceMessages collection. No cascade is configured, so deleting
                // the ScriptExecution does not remove its messages in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // Properties attach to their ServiceMessage through a nullable ServiceMessageId.
                // The same optional, non-cascading rule applies, so deleting a message leaves its
                // property rows in the database unless EF nulls them first.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Many masker states can share one SensitiveDataMaskState, and the link is
                // optional.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // ActionArgs is an optional many-to-one link to WriteEventArgs, so several
                // deferred entries may point at the same args row. The second foreign key places
                // the entry in the mask state's DeferredActionArgsList.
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
                // Marking this navigation required makes the ScriptExecution dependent mandatory:
                // EF expects every CalamariExecution to be saved with its CurrentScriptExecution.
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // Both collections are filled through foreign keys held on StepExecutionBase and
                // TaskLogState rows. Neither collection is stored as a column.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                // This collection lists the CalamariExecution rows whose
                // PackageAcquisitionExecutionId matches this acquisition.
                b.Navigation("CalamariExecutionsForRegisteringPackages");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // MachineExecutions is the inverse of the required, cascading link declared at
                // 711.
                b.Navigation("MachineExecutions");
            });
#pragma warning restore 612, 618
    }
}
