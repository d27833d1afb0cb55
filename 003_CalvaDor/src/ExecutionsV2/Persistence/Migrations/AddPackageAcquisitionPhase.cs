/*
 * Replaces how the Executions schema records package acquisition progress. Up drops the boolean
 * HasCompleted column from PackageAcquisitionExecution and adds a non-null integer CurrentPhase
 * column, and Down reverses that swap. Neither direction copies values across, so the old column's
 * data is discarded and every existing row takes the declared default: 0 for CurrentPhase going
 * up, false for HasCompleted going down. EF Core calls BuildTargetModel itself, and the DbContext
 * and Migration attributes tie the class to ExecutionsDbContext and name the migration.
 * BuildTargetModel describes the whole model after Up has run: indexed strings as nvarchar(450),
 * rowversion concurrency tokens, owned types split into their owner's table, and foreign keys with
 * no database-side delete action.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20240717040012_AddPackageAcquisitionPhase")]
public class AddPackageAcquisitionPhase : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropping the column deletes every stored HasCompleted value and nothing is carried into
        // CurrentPhase, so a row that had HasCompleted = 1 ends up with CurrentPhase = 0, exactly
        // like a row that had 0.
        migrationBuilder.DropColumn(
            name: "HasCompleted",
            schema: "Executions",
            table: "PackageAcquisitionExecution");

        // The column is non-nullable, so existing rows need a value at the moment it is added and
        // defaultValue 0 supplies it. Code reading CurrentPhase after the upgrade sees 0 for every
        // row written before this migration, whatever its earlier completion state.
        migrationBuilder.AddColumn<int>(
            name: "CurrentPhase",
            schema: "Executions",
            table: "PackageAcquisitionExecution",
            type: "int",
            nullable: false,
            defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back removes the phase value outright, so any progress recorded in CurrentPhase
        // since the upgrade is lost.
        migrationBuilder.DropColumn(
            name: "CurrentPhase",
            schema: "Executions",
            table: "PackageAcquisitionExecution");

        // Restores the boolean as a non-null bit with default false, so every row, including one
        // that had reached a later phase, reads as not completed after a rollback.
        migrationBuilder.AddColumn<bool>(
            name: "HasCompleted",
            schema: "Executions",
            table: "PackageAcquisitionExecution",
            type: "bit",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Every ToTable call below also names the Executions schema explicitly.
        // MaxIdentifierLength 128 matches SQL Server's identifier limit and bounds the names EF
        // generates for keys, indexes and constraints.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.7")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Makes identity columns the value-generation strategy for integer keys; every key
        // described below is a string or a Guid, so no shown column is an identity column.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // Columns, keys, indexes and table names come first for every entity. The foreign keys
        // that join the entities are declared in a later pass, and the principal-side navigations
        // in a final pass.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // String keys use nvarchar(450) because SQL Server caps index keys at 900 bytes
                // and nvarchar takes two bytes per character. The same length appears on every
                // string column that is indexed or used as a foreign key, while unindexed strings
                // use nvarchar(max).
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Indexes the nullable foreign key to SensitiveValueMaskerState that the
                // relationship pass declares.
                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Nullable ints, so a missing value is stored as SQL NULL and stays distinct from
                // 0.
                b.Property<int?>("Debug")
                    .HasColumnType("int");

                b.Property<int?>("Error")
                    .HasColumnType("int");

                b.Property<int?>("Output")
                    .HasColumnType("int");

                b.HasKey("Id");

                // The three owned parser states get no tables of their own; the relationship pass
                // maps them into this same table.
                b.ToTable("ScriptOutputFilterState", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                // IsRequired makes the column NOT NULL; string properties without it, such as
                // BootstrapperScriptGeneratorName, allow NULL.
                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CurrentScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                // SQL Server sets a rowversion on each insert and update. As a concurrency token,
                // EF puts the loaded value in the WHERE clause of updates and deletes. When no row
                // matches, EF raises DbUpdateConcurrencyException instead of overwriting another
                // writer's change.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // This DeploymentExecutionId is nvarchar(max) with no index or relationship. The
                // same-named columns on StepExecution and PackageAcquisitionExecution are
                // nvarchar(450) foreign keys.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("Error")
                    .HasColumnType("int");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("HasPassedPrecheck")
                    .HasColumnType("bit");

                // MachineExecutionId is the required foreign key to MachineExecution, hence
                // nvarchar(450) and the index below. ScriptExecution has a column of the same name
                // declared as nvarchar(max) with no relationship.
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
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                // Each indexed column that follows is a foreign key declared in the relationship
                // pass: CurrentScriptExecutionId to ScriptExecution, MachineExecutionId to
                // MachineExecution and TaskLogStateId to TaskLogState.
                b.HasKey("Id");

                b.HasIndex("CurrentScriptExecutionId");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("TaskLogStateId");

                // The ExecutionTargetDetails columns are also stored in this table, through the
                // owned type configured in the relationship pass.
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

                // Nullable, so an absent exit code is stored as NULL and is not confused with an
                // exit code of 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                // A long property maps to bigint, so values beyond the int range are stored
                // without truncation.
                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The only indexed column of this entity; it is the optional foreign key to
                // ScriptOutputFilterState.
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

                b.HasKey("Id");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // datetimeoffset stores the UTC offset with the time, so a DateTimeOffset
                // round-trips with its offset intact.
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

                b.HasKey("Id");

                // This table name is plural, unlike the other tables here, which use the singular
                // entity name.
                b.ToTable("DeploymentExecutions", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // This DeploymentExecutionId is nvarchar(max) with no index; a MachineExecution
                // reaches its deployment only through StepExecutionId.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Required foreign key to StepExecution, indexed below.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // The column added by Up. Its presence here, together with the absence of
                // HasCompleted, is the model state this migration produces.
                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Required foreign key to DeploymentExecution, sized nvarchar(450) so it can carry
                // the unique index below.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // The unique index makes the relationship one-to-one in the database. Inserting a
                // second PackageAcquisitionExecution whose DeploymentExecutionId is already
                // present fails with a unique-key violation.
                b.HasIndex("DeploymentExecutionId")
                    .IsUnique();

                b.ToTable("PackageAcquisitionExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                // Indexes the foreign key to DeploymentExecution that backs the StepExecutions
                // collection.
                b.HasIndex("DeploymentExecutionId");

                b.ToTable("StepExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // ValueGeneratedOnAdd on a Guid key means EF supplies the value when the entity is
                // added, so callers need not set Id.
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

                // Nullable Guid foreign key, so a property row can exist without a parent
                // ServiceMessage.
                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

        // The entity is a closed generic type, and its table name keeps the short generic form
        // with angle brackets. The name is valid only because EF writes SQL Server identifiers
        // delimited.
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

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Category is stored as a plain int.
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

                // Order is an ordinary int column; no index or constraint is declared on it.
                b.Property<int>("Order")
                    .HasColumnType("int");

                // HasColumnName replaces the default column name, which would match the property
                // name. The stored column is SensitiveDataMaskState<WriteEventArgs>Id, and raw SQL
                // against this table must use that name.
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

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

        // Optional many-to-one: several TaskLogState rows may point at one
        // SensitiveValueMaskerState, and the nullable key lets a log state have none.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // OwnsOne with ToTable naming the owner's table is table splitting. The owned
                // ServiceMessageParserState gets no table, and its properties become columns of
                // ScriptOutputFilterState, prefixed by EF convention with the navigation name, for
                // example DebugState_BufferString and DebugState_State.
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                    {
                        b1.Property<string>("ScriptOutputFilterStateId")
                            .HasColumnType("nvarchar(450)");

                        b1.Property<string>("BufferString")
                            .IsRequired()
                            .HasColumnType("nvarchar(max)");

                        b1.Property<int>("State")
                            .HasColumnType("int");

                        // The owned type's key is the owner's Id, used as both primary key and
                        // foreign key, so each owner row holds exactly one DebugState.
                        b1.HasKey("ScriptOutputFilterStateId");

                        b1.ToTable("ScriptOutputFilterState", "Executions");

                        b1.WithOwner()
                            .HasForeignKey("ScriptOutputFilterStateId");
                    });

                // The same parser-state type is owned three times under different navigation
                // names. The ErrorState_ and OutputState_ prefixes keep these columns apart from
                // the other two copies.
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

                // Marking the three owned navigations required lets EF keep the split columns
                // non-nullable and always materialise all three states. An optional owned state
                // would have its presence inferred from null columns.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Optional reference through CurrentScriptExecutionId. WithMany() with no name
                // means ScriptExecution has no collection pointing back.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                    .WithMany()
                    .HasForeignKey("CurrentScriptExecutionId");

                // A null navigation name means CalamariExecution holds no reference to its
                // MachineExecution, only the CalamariExecutions collection on the parent.
                // ClientSetNull gives the database foreign key no ON DELETE action, so deleting a
                // MachineExecution that still has CalamariExecution rows is rejected by the
                // constraint.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .IsRequired();

                b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                    .WithMany()
                    .HasForeignKey("TaskLogStateId");

                // ExecutionTargetDetails is split into the CalamariExecution table and keyed by
                // CalamariExecutionId, which is the owner's Id. Unlike the parser states, its
                // navigation is not marked required, so a CalamariExecution may be saved without
                // one.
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

                // Registers the reference navigations for the relationships above so they can be
                // loaded and assigned from CalamariExecution.
                b.Navigation("CurrentScriptExecution");

                b.Navigation("ExecutionTargetDetails");

                b.Navigation("TaskLogState");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                // Optional many-to-one to ScriptOutputFilterState; the filter state has no
                // navigation back.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // Required link from each MachineExecution to its StepExecution, exposed on the
                // parent as MachineExecutions. Under ClientSetNull the database refuses to delete
                // a StepExecution that still has machine executions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                // With WithOne, HasForeignKey names the dependent type because either side could
                // hold the key. Here PackageAcquisitionExecution holds DeploymentExecutionId, and
                // with the unique index each deployment has at most one package acquisition.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithOne("PackageAcquisitionExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", "DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // Required one-to-many from DeploymentExecution to StepExecution with the same
                // ClientSetNull behaviour, so a deployment's steps must be removed before the
                // deployment itself.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // ScriptExecutionId is nullable, so a ServiceMessage can exist without a script
                // execution, and no delete behaviour is set here.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // A message's properties are reached through the PropertiesList collection on
                // ServiceMessage, and the nullable ServiceMessageId makes the link optional.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Optional many-to-one from the masker state to a SensitiveDataMaskState,
                // navigable only from this side.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Two relationships on one entity. ActionArgs is a navigable reference to
                // WriteEventArgs. The mask-state link has no navigation here; it appears only as
                // DeferredActionArgsList on the mask state and is stored in the renamed column.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

        // This final pass declares the principal-side navigations of the relationships configured
        // above, one entity at a time.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // PackageAcquisitionExecution is a single reference, matching the one-to-one
                // relationship above, while StepExecutions is a collection.
                b.Navigation("PackageAcquisitionExecution");

                b.Navigation("StepExecutions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // Collection side of the required MachineExecutionId link from CalamariExecution.
                b.Navigation("CalamariExecutions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // Collection side of the required StepExecutionId link from MachineExecution.
                b.Navigation("MachineExecutions");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Collection side of the optional ServiceMessageId link from
                // ServiceMessageProperty.
                b.Navigation("PropertiesList");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // DeferredActionArgsList is the collection side of the unnamed link from
                // DeferredActionArgs. Its rows are those whose
                // SensitiveDataMaskState<WriteEventArgs>Id column holds this mask state's Id.
                b.Navigation("DeferredActionArgsList");
            });
    }
}
