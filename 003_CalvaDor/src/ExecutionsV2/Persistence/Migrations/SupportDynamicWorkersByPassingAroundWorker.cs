/*
 * Adds a nullable text column named Worker to two tables in the Executions schema, ScriptExecution
 * and the other execution table, and drops it again on rollback. Up and Down are exact inverses,
 * so applying and then reverting leaves the schema as it was, except that any values written to
 * Worker are lost. BuildTargetModel does not touch the database. It records the full entity model
 * as it stands once this migration is applied, and EF Core tooling compares later model changes
 * against that record. The migration therefore holds two things: the schema change itself and a
 * snapshot of every table, key, index and relationship in the context.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ExecutionsDbContext, so it runs only for
    /// that context's migration set. The Migration attribute's ID string is the key written to the
    /// migrations history table. The leading digits of that ID set its place among the context's
    /// other migrations, so renaming it would make an already migrated database treat it as new.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240725031418_SupportDynamicWorkersByPassingAroundWorker")]
    public class SupportDynamicWorkersByPassingAroundWorker : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so existing ScriptExecution rows take NULL
            // and need no backfill. nvarchar(max) puts no length limit on the stored text, but
            // such a column cannot be an index key.
            migrationBuilder.AddColumn<string>(
                name: "Worker",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: true);

            // This is the same column definition on the second table, so both execution entities
            // can hold a Worker value with the same type and nullability.
            migrationBuilder.AddColumn<string>(
                name: "Worker",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever Worker values were stored. Running Down after
            // data has been written is therefore lossy, and running Up again brings the column
            // back empty.
            migrationBuilder.DropColumn(
                name: "Worker",
                schema: "Executions",
                table: "ScriptExecution");

            // This mirrors the second AddColumn in Up. After both drops, the two tables match the
            // schema that existed before this migration.
            migrationBuilder.DropColumn(
                name: "Worker",
                schema: "Executions",
                table: "CalamariExecution");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The default schema is why each ToTable call below can name Executions and have it
            // agree with the migration operations. A MaxIdentifierLength of 128 matches SQL
            // Server's limit on identifier length, which EF Core uses when it generates long key
            // and index names.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This sets identity columns as the default value generation strategy for SQL Server
            // keys. Every key in this model is either a string or a Guid, so no key here becomes
            // an IDENTITY column through this setting.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // This first pass over the entities declares only columns, keys, indexes and tables.
            // Relationships and navigations are configured in later blocks for the same entity
            // names, and EF Core merges all calls for one entity name into a single entity type.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys and foreign keys are nvarchar(450) rather than max. At 2 bytes
                    // per character, 450 characters is 900 bytes, which is SQL Server's clustered
                    // index key limit, so these columns can be indexed or used as primary keys.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // The index backs the optional foreign key to the masker-state table that is
                    // configured further down. Without it, lookups and deletes on that
                    // relationship would scan this table.
                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // The three nullable int columns sit beside three owned parser-state objects that are
            // configured later and stored in this same table. One row therefore holds a complete
            // filter state for the Debug, Error and Output streams.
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

            // This entity is the largest in the model. DataVersion guards it against concurrent
            // updates, and its three indexed foreign keys, CurrentScriptExecutionId,
            // MachineExecutionId and TaskLogStateId, are the only string columns here typed
            // nvarchar(450) apart from Id. Every other string column is nvarchar(max), including
            // required ones like DeploymentExecutionId, which is stored here but not constrained
            // by a relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // SQL Server sets a new rowversion value on every insert and update, which is
                    // why the property is ValueGeneratedOnAddOrUpdate. As a concurrency token, EF
                    // Core puts the loaded value into the WHERE clause of its UPDATE and DELETE
                    // statements. If another writer has changed the row in the meantime, no rows
                    // match and SaveChanges throws DbUpdateConcurrencyException.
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

                    // On this table MachineExecutionId is nvarchar(450) because it is indexed and
                    // is the foreign key to MachineExecution. ScriptExecution has a column with
                    // the same name, but there it is nvarchar(max) with no index and no
                    // relationship.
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

                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    // This snapshot entry matches the column added in Up. Keeping the two in step
                    // is what stops the next migration from trying to add Worker a second time.
                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Each of these indexes is on a foreign-key column defined in the relationship
                    // block for this entity, and each is non-unique. For example, many rows may
                    // share one MachineExecutionId.
                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution is the parent of ServiceMessage rows and may point to a
            // ScriptOutputFilterState. It carries its own rowversion token, and its only index is
            // on ScriptOutputFilterStateId, because that is the only foreign key it declares.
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

                    // LastLogLine is bigint, so it holds the full 64-bit range of a C# long.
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

                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // This is the model side of the first AddColumn in Up. It is nullable, so rows
                    // written before this migration read back with Worker as null.
                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // DeploymentExecution is the root of the cascade chain: deleting one removes its
            // StepExecutions, their MachineExecutions, their child rows in the other execution
            // table, and its single PackageAcquisitionExecution. The table is the only one given a
            // plural name, DeploymentExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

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

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("PackageLocksExist")
                        .HasColumnType("bit");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    // WorkerLeases is required text with no length limit. Any leasing data is kept
                    // in one column per deployment rather than in a child table.
                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("WorkersToRelease")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // MachineExecution links a StepExecution to the executions in the other table through
            // the MachineExecutions and CalamariExecutions collections. WorkerLeasingExecution is
            // optional free text, unlike the required WorkerLeases on DeploymentExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // HasIFailed is stored as bit. A missing value therefore cannot be told apart
                    // from false, because the CLR bool reads back as 0 or 1.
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

                    // WorkerLeasingExecution is nullable, so a machine execution can exist without
                    // any leasing value.
                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // This entity is the dependent side of a one-to-one relationship with
            // DeploymentExecution. CurrentPhase is stored as an int, and the package and worker
            // pool fields are all optional.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("PackageFeedId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageVersion")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerPoolId")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // The unique index is what makes the relationship one-to-one at the database
                    // level. A second PackageAcquisitionExecution row with the same
                    // DeploymentExecutionId is rejected by SQL Server.
                    b.HasIndex("DeploymentExecutionId")
                        .IsUnique();

                    b.ToTable("PackageAcquisitionExecution", "Executions");
                });

            // StepExecution sits between DeploymentExecution and MachineExecution in the cascade
            // chain. Its DeploymentExecutionId is nvarchar(450) because it is the indexed foreign
            // key to its parent.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.ToTable("StepExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key means EF Core supplies the key value when
                    // the entity is inserted without one, so callers need not assign Id.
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

            // ServiceMessageProperty rows hang off a ServiceMessage through an optional
            // ServiceMessageId. Name and Value are both required, so a property cannot be saved
            // without either.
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

            // Generic entity types are named here by their full closed generic type name. The
            // table name keeps the angle brackets, and EF Core quotes it when it generates SQL.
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

            // DeferredActionArgs rows refer to a WriteEventArgs through ActionArgsId and belong to
            // a SensitiveDataMaskState through SensitiveDataMaskStateId. Both references are
            // optional.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // HasColumnName overrides the conventional column name, so the property
                    // SensitiveDataMaskStateId is stored in a column named
                    // SensitiveDataMaskState<WriteEventArgs>Id. Queries written against the table
                    // must use that bracketed name.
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

            // SensitiveDataMaskState has only an optional LastSearchPath column of its own. Its
            // DeferredActionArgsList collection is stored entirely in the DeferredActionArgs
            // table.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // From this block on, each entity's relationships are declared. Each HasForeignKey
            // names a column already declared in the first pass, so no shadow key columns are
            // added.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // All three parser states use the same owned type, but each is a separate
                    // owned navigation stored in ScriptOutputFilterState's own row. By EF Core
                    // convention, owned columns are prefixed with the navigation name, giving
                    // separate DebugState, ErrorState and OutputState column sets.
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

                            // The owned type maps to its owner's table, so no separate table is
                            // created. The owner's Id, seen here as ScriptOutputFilterStateId,
                            // doubles as the owned entity's key.
                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            // WithOwner ties the owned key to the owner's primary key. An owned
                            // state is saved, loaded and deleted only together with its
                            // ScriptOutputFilterState row.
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

                    // These three required navigations mean every ScriptOutputFilterState must
                    // have all three parser states present when saved. Their BufferString values
                    // are also required, so none can be null.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // A row in this table references its current ScriptExecution optionally. It belongs to
            // exactly one MachineExecution and one TaskLogState, both required and cascading, and
            // it embeds ExecutionTargetDetails in its own row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // The null navigation name means this entity has no reference back to its
                    // MachineExecution; only the parent's CalamariExecutions collection exposes
                    // the link. Cascade plus IsRequired means deleting a MachineExecution deletes
                    // these rows, and a row cannot be saved without a parent.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Because this relationship cascades, deleting a TaskLogState also deletes
                    // every row here that points to it. DeploymentExecution's link to TaskLogState
                    // is optional and does not cascade.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is embedded in the same table and keyed by the
                    // owner's Id. Unlike the three parser states, its navigation is not marked
                    // required.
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

                    b.Navigation("CurrentScriptExecution");

                    // This navigation has no IsRequired call, so the model allows an owner without
                    // ExecutionTargetDetails.
                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            // Many ScriptExecutions may share one ScriptOutputFilterState, since the relationship
            // is WithMany with no inverse collection. The link is optional because
            // ScriptOutputFilterStateId is nullable.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            // The TaskLogState link is optional here because TaskLogStateId is nullable. No
            // cascade is configured, so deleting a TaskLogState does not remove deployments.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // This is the middle link of the cascade chain. Removing a StepExecution
                    // removes its MachineExecutions, and through them their child rows in the
                    // other execution table.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // The foreign key is named on the dependent type explicitly because, in a
                    // one-to-one relationship, EF Core cannot infer which side holds the key.
                    // Combined with the unique index, each deployment has at most one package
                    // acquisition row, removed with it by cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithOne("PackageAcquisitionExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", "DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    // This is the top link of the cascade chain. StepExecution has no navigation
                    // back to its deployment, only the StepExecutions collection on
                    // DeploymentExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // The relationship is optional with no cascade configured, so a ServiceMessage
                    // can exist with a null ScriptExecutionId. Deleting a ScriptExecution does not
                    // delete its messages through this configuration.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // This is also optional and does not cascade. Properties reach their message
                    // only through the PropertiesList collection, because there is no reference
                    // navigation on ServiceMessageProperty.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Many masker states can point to one mask state. The reference is optional,
                    // matching the nullable SensitiveDataMaskStateId column.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // The parent mask state is reached only through its DeferredActionArgsList
                    // collection. The foreign key column used here is the one renamed above to
                    // SensitiveDataMaskState<WriteEventArgs>Id.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // These final blocks declare the principal-side collection and reference navigations
            // whose foreign keys were set up earlier. Together they complete each two-way
            // relationship in the snapshot.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // Marking the principal's reference as required means a DeploymentExecution is
                    // modeled as always having its PackageAcquisitionExecution. That goes beyond
                    // the database rule, which only enforces uniqueness and the foreign key.
                    b.Navigation("PackageAcquisitionExecution")
                        .IsRequired();

                    b.Navigation("StepExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Navigation("CalamariExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });
#pragma warning restore 612, 618
        }
    }
}
