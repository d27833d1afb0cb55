/*
 * Adds three columns to the DeploymentExecutions table in the Executions schema, and removes them
 * again on rollback, as an Entity Framework Core migration bound to ExecutionsDbContext. Up and
 * Down mirror each other column for column, so applying Up and then Down leaves the table as it
 * was. BuildTargetModel records the whole model as it stands once this migration is applied:
 * tables, column types, keys, indexes, owned types, and relationships with their delete rules. The
 * three new columns appear again in the DeploymentExecution entity there with the same types, so
 * Up and that recorded model must change together.
 */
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
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// EF sorts migrations by this id string and writes it to the migrations history table once Up
    /// succeeds. Changing the string makes EF treat the migration as new and unapplied.
    /// </summary>
    [Migration("20240718011241_AddWorkerLeaseColumns")]
    [DbContext(typeof(ExecutionsDbContext))]
    public class AddWorkerLeaseColumns : Migration
    {
        /// <summary>
        /// Each AddColumn targets the same schema and table name that the recorded model gives
        /// DeploymentExecution. A mismatch would alter a different table from the one the model
        /// describes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows that already exist get NULL, and no time has to be
            // invented for them. The model maps it as DateTimeOffset?.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "FinalStepCompletedAt",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "datetimeoffset",
                nullable: true);

            // SQL Server rejects adding a NOT NULL column to a table with rows unless a default is
            // supplied. defaultValue false therefore fills every existing row with 0.
            migrationBuilder.AddColumn<bool>(
                name: "PackageLocksExist",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Same pattern as PackageLocksExist: a NOT NULL bit whose existing rows start at
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "WorkersToRelease",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Drops exactly the three columns Up added, discarding whatever values they hold. No
        /// index, key or relationship in the model below uses them, so they can go in any order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FinalStepCompletedAt",
                schema: "Executions",
                table: "DeploymentExecutions");

            migrationBuilder.DropColumn(
                name: "PackageLocksExist",
                schema: "Executions",
                table: "DeploymentExecutions");

            migrationBuilder.DropColumn(
                name: "WorkersToRelease",
                schema: "Executions",
                table: "DeploymentExecutions");
        }

        /// <summary>
        /// Names every entity type by its full name as a string, so the recorded model stays fixed
        /// even if those types change later. Entity blocks come first, then relationships and owned
        /// types, then principal-side navigations.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Executions is the fallback schema for tables given none, and every ToTable below
            // also names it. 128 is SQL Server's identifier length limit, which EF uses to shorten
            // long generated names for keys and indexes.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the value strategy for integer keys. Every key in this model is a
            // string or a Guid, so no table here gets an identity column from it.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // String keys and foreign keys are nvarchar(450) because SQL Server caps an index key
            // at 900 bytes. At 2 bytes per nvarchar character, 450 characters is the longest
            // indexable string.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // EF indexes each foreign-key column by convention. This index backs the
                    // optional link to the masker state configured in the relationship section.
                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // Holds three nullable ints here. The relationship section adds three owned parser
            // states, whose columns live in this same table.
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

            // Three of its columns are real foreign keys (CurrentScriptExecutionId,
            // MachineExecutionId, TaskLogStateId), each nvarchar(450) and indexed. The other id
            // columns are unindexed nvarchar(max) with no relationship, so the database neither
            // checks them nor can seek on them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // IsRequired on a string property makes the column NOT NULL. Saving a null
                    // here fails in the database.
                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // SQL Server writes a fresh rowversion on every insert and update. As a
                    // concurrency token, EF adds it to the WHERE clause of its UPDATE and DELETE
                    // statements. If another writer changed the row first, no row matches and
                    // SaveChanges throws DbUpdateConcurrencyException instead of overwriting.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // A deployment id kept as free text. nvarchar(max) cannot be an index key,
                    // which fits its having neither an index nor a foreign key.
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

                    // Required and indexed because it is the foreign key to the parent
                    // MachineExecution, whose deletion cascades to these rows.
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

                    // Required, so each row must reference an existing TaskLogState. Deleting that
                    // log state deletes this row through the cascade rule set further down.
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

                    b.HasKey("Id");

                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // Apart from ScriptOutputFilterStateId, its id columns are unindexed nvarchar(max)
            // with no foreign key. Rows are reached through
            // CalamariExecution.CurrentScriptExecutionId and own the ServiceMessages collection.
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

                    // Nullable, so a row can be stored with no exit code, unlike the NOT NULL
                    // IsComplete flag.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    // Mapped to bigint, so the value is a 64-bit long rather than a 32-bit int.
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

                    b.HasKey("Id");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // Root of the cascade chain. Deleting a row deletes its PackageAcquisitionExecution
            // and StepExecutions, which in turn deletes their MachineExecutions and then those
            // rows' CalamariExecutions.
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

                    // One of the three columns Up adds. It is nullable here just as in Up, while
                    // PackageLocksExist and WorkersToRelease are non-nullable bools.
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

                    // Optional here, unlike CalamariExecution.TaskLogStateId. The column is
                    // nullable, and its relationship sets no delete rule, so deleting a log state
                    // does not delete deployments.
                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("WorkersToRelease")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    // The only plural table name in the model. Up and Down address exactly this
                    // name.
                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // Has no DataVersion column, so EF writes these rows without a concurrency check. The
            // same holds for StepExecution and the other entities without a rowversion.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // nvarchar(450) and indexed because it is the required foreign key to
                    // StepExecution.
                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // Keyed by its own Id but tied to exactly one deployment through the unique index
            // below.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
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
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    // The unique index makes the foreign key one-to-one. Inserting a second row
                    // for the same DeploymentExecutionId fails with a duplicate-key error from SQL
                    // Server.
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

            // EF generates the Guid Id when the entity is added, so the key never depends on SQL
            // Server identity.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable foreign key, so a message row can exist without a parent
                    // ScriptExecution.
                    b.Property<string>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptExecutionId");

                    b.ToTable("ServiceMessage", "Executions");
                });

            // Name and Value are both NOT NULL. The only link upward is the nullable
            // ServiceMessageId.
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

            // A closed generic type mapped as its own entity. Its table name keeps the angle
            // brackets, which SQL Server accepts because EF quotes every identifier.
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

                    // Backs the optional link to SensitiveDataMaskState configured further down.
                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // Has no foreign key of its own. It is reached only through
            // DeferredActionArgs.ActionArgs.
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

            // Points two ways: to one WriteEventArgs row through ActionArgsId, and to its owning
            // mask state through the renamed SensitiveDataMaskStateId column.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    // A plain int with no index or ordering rule in the model. Any order among the
                    // entries in DeferredActionArgsList has to come from a query sorting on this
                    // column.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property keeps the name SensitiveDataMaskStateId while the column is
                    // named SensitiveDataMaskState<WriteEventArgs>Id. LINQ uses the property name,
                    // and EF maps it to this column, which the index below also covers.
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

            // The principal of DeferredActionArgsList and the target of
            // SensitiveValueMaskerState.SensitiveDataMaskState. LastSearchPath is its only other
            // column, and it is nullable.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // The same entity names are opened again here. Each Entity call adds relationships and
            // navigations to the type declared above rather than creating a second type.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // Optional many-to-one: many log states may share one masker state. With no
                    // delete rule, EF's default for optional keys applies: tracked dependents get
                    // their key nulled, the database takes no action, and a delete that leaves
                    // untracked dependents fails on the foreign key.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // The same owned type is mapped three times under different navigations. Each
                    // copy is stored as extra columns in the ScriptOutputFilterState table and
                    // loads together with its owner.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            // The owner's Id serves as key and foreign key, so there is exactly
                            // one DebugState per ScriptOutputFilterState row.
                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // Same shape as DebugState. EF prefixes the columns with the navigation name,
                    // which keeps these apart from the other two copies.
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

                    // The third copy, kept apart from the other two by the OutputState prefix on
                    // its columns.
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

                    // All three parser states are marked required, so EF expects each
                    // ScriptOutputFilterState to carry them whenever it is saved or materialized.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Optional many-to-one: several CalamariExecution rows may point at one
                    // ScriptExecution. With no delete rule, deleting it nulls the reference only
                    // on tracked rows and does not cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // Null navigation name: CalamariExecution has no reference back to its parent,
                    // which reaches it through MachineExecution.CalamariExecutions. Cascade makes
                    // the database delete these rows with their MachineExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a TaskLogState deletes every CalamariExecution that references it.
                    // A DeploymentExecution sharing that log state is not deleted, because its
                    // link is optional.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Owned details stored as columns of the CalamariExecution table and keyed by
                    // the owner's Id. Unlike the parser states, this navigation is not marked
                    // required, so a CalamariExecution can be saved without it.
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

                    // Dependent-side navigations for the two relationships and the owned type
                    // named above. The MachineExecution link has none because its HasOne passed
                    // null.
                    b.Navigation("CurrentScriptExecution");

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    // Optional link. Many script executions may share one output filter state, and
                    // no delete rule is set.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // Optional and without a delete rule, matching the nullable TaskLogStateId
                    // column declared for DeploymentExecution.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // Cascade: deleting a StepExecution deletes its MachineExecutions, and through
                    // the earlier rule their CalamariExecutions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // In a one-to-one link, EF cannot infer which side holds the key. Naming
                    // PackageAcquisitionExecution in HasForeignKey makes it the dependent, and the
                    // unique index keeps it to one row per deployment.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithOne("PackageAcquisitionExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", "DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    // Required cascade from the deployment. This is the first link in the chain
                    // that removes steps, machine executions and CalamariExecution rows together.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Optional with no delete rule, so deleting a ScriptExecution does not delete
                    // its messages in the database. EF nulls ScriptExecutionId only on messages it
                    // tracks.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // The same optional shape one level down. Properties hang off a ServiceMessage
                    // through the nullable ServiceMessageId and are listed by PropertiesList.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Optional many-to-one from masker state to data mask state, with no delete
                    // rule.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Optional many-to-one, so several deferred entries may point at the same
                    // WriteEventArgs row.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // Fills the mask state's DeferredActionArgsList through the renamed
                    // foreign-key column. There is no navigation back from the entry.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // Principal-side navigations, declared after every relationship above so each name
            // resolves to one already configured.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // The deployment's single PackageAcquisitionExecution and its StepExecutions
                    // collection. Both are removed with the deployment by the cascade rules above.
                    b.Navigation("PackageAcquisitionExecution");

                    b.Navigation("StepExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // Collection side of the cascade from MachineExecution to its
                    // CalamariExecutions.
                    b.Navigation("CalamariExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    // Collection side of the cascade from StepExecution to its MachineExecutions.
                    b.Navigation("MachineExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Collection side of the optional ServiceMessage to ServiceMessageProperty
                    // link.
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Collection side of the optional link from a data mask state to its deferred
                    // entries.
                    b.Navigation("DeferredActionArgsList");
                });
#pragma warning restore 612, 618
        }
    }
}
