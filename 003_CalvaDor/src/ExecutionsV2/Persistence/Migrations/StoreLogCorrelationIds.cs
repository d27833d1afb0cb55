/*
 * Describes, for Entity Framework Core on SQL Server, how to move the Executions schema to a state
 * where step, machine and Calamari execution rows carry a required LogCorrelationId string and
 * deployment executions can point at a TaskLogState. Up drops one foreign key, adds the new
 * columns, calls a data-migration helper, makes CalamariExecution.TaskLogStateId required, then
 * rebuilds the index and foreign keys. Down undoes those schema steps in reverse dependency order.
 * BuildTargetModel records the full entity model expected once Up has run; EF compares against it
 * when scaffolding later migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute binds this migration to ExecutionsDbContext, and the Migration id is
    /// the key EF sorts migrations by and writes to the history table once Up succeeds.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240715010552_StoreLogCorrelationIds")]
    public class StoreLogCorrelationIds : Migration
    {
        /// <summary>
        /// Order matters: the helper at the middle of this method can only see the columns added
        /// before it, and the CalamariExecution foreign key must stay dropped while its column
        /// changes nullability.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not alter a column that a foreign key constraint depends on, so the
            // constraint is dropped here and recreated with cascade delete near the end of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                table: "CalamariExecution",
                schema: "Executions");

            // A non-nullable column added to a table that already has rows needs a default, so
            // every existing StepExecution row starts with an empty string until the helper writes
            // a real value.
            migrationBuilder.AddColumn<string>(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "StepExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Same as for StepExecution: existing MachineExecution rows get an empty string and
            // are visible to the helper call below, because this column is created before it.
            migrationBuilder.AddColumn<string>(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Nullable so existing DeploymentExecutions rows stay valid without a value;
            // nvarchar(450) rather than max keeps the 900-byte SQL Server index key limit, since
            // the index created below covers this column.
            migrationBuilder.AddColumn<string>(
                name: "TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "nvarchar(450)",
                nullable: true);
            
            // Runs after the StepExecution, MachineExecution and DeploymentExecutions columns
            // exist but before CalamariExecution.TaskLogStateId becomes required and before
            // CalamariExecution.LogCorrelationId is added, so whatever it writes can use only the
            // former three.
            MigrationHelper.DataMigrationForStoreLogCorrelationIds(migrationBuilder);
            
            // Going from nullable to required with a default makes the EF SQL Server generator
            // update rows that are still NULL to the empty string before the NOT NULL change;
            // without the default the ALTER would fail on any such row.
            migrationBuilder.AlterColumn<string>(
                name: "TaskLogStateId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: true);

            // Added after the helper call, so every pre-existing CalamariExecution row keeps the
            // empty-string default here; only rows written by the application afterwards carry a
            // real LogCorrelationId.
            migrationBuilder.AddColumn<string>(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Indexes the new foreign key column so lookups and deletes that touch TaskLogState do
            // not scan DeploymentExecutions.
            migrationBuilder.CreateIndex(
                name: "IX_DeploymentExecutions_TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions",
                column: "TaskLogStateId");

            // Recreated with Cascade: deleting a TaskLogState row now also deletes every
            // CalamariExecution row that references it, which the earlier constraint restored by
            // Down does not do.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "TaskLogStateId",
                principalSchema: "Executions",
                principalTable: "TaskLogState",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No onDelete is passed, so the default NoAction applies: deleting a TaskLogState
            // still referenced by a DeploymentExecutions row fails instead of cascading.
            migrationBuilder.AddForeignKey(
                name: "FK_DeploymentExecutions_TaskLogState_TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions",
                column: "TaskLogStateId",
                principalSchema: "Executions",
                principalTable: "TaskLogState",
                principalColumn: "Id");
        }

        /// <summary>
        /// Reverses Up; constraints and the index go first because SQL Server refuses to drop a
        /// column that a foreign key or index still references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys on TaskLogStateId columns are dropped before their columns are
            // changed or removed.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                schema: "Executions",
                table: "CalamariExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_DeploymentExecutions_TaskLogState_TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions");

            // Must come before the DeploymentExecutions.TaskLogStateId column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_DeploymentExecutions_TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions");

            // Dropping these columns discards every stored LogCorrelationId and every
            // DeploymentExecutions.TaskLogStateId value; nothing in Down copies them elsewhere, so
            // a later Up starts again from the empty-string defaults and whatever the helper
            // writes.
            migrationBuilder.DropColumn(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "StepExecution");

            migrationBuilder.DropColumn(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "MachineExecution");

            migrationBuilder.DropColumn(
                name: "TaskLogStateId",
                schema: "Executions",
                table: "DeploymentExecutions");

            migrationBuilder.DropColumn(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "CalamariExecution");

            // Makes CalamariExecution.TaskLogStateId nullable again; values stored while it was
            // required, including empty strings written by Up, are left as they are.
            migrationBuilder.AlterColumn<string>(
                name: "TaskLogStateId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)");

            // Restored without onDelete, so it uses NoAction, the rule that applied before Up
            // swapped it for Cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "TaskLogStateId",
                principalSchema: "Executions",
                principalTable: "TaskLogState",
                principalColumn: "Id");
        }

        /// <summary>
        /// Describes the whole model after Up, not just the changes; EF reads it to learn the
        /// target state of this migration, so it must agree with the entity configuration in
        /// ExecutionsDbContext.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Tables without an explicit schema fall into Executions; 128 is the SQL Server limit
            // on identifier length, used when EF shortens long generated key, index and constraint
            // names.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes integer keys on SQL Server default to IDENTITY columns; every key in this
            // model is a string or a Guid, so it only matters for integer keys added later.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows link optionally to a masker state; both ids are nvarchar(450)
            // because one is the key and the other is indexed.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // Three nullable ints plus, further down, three owned parser states stored in the same
            // ScriptOutputFilterState table.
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

            // Main row for one Calamari run on a machine; several id columns here are
            // nvarchar(max) with no index, meaning they are stored values without database-level
            // relationships, unlike MachineExecutionId, CurrentScriptExecutionId and
            // TaskLogStateId.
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

                    // rowversion is set by SQL Server on every insert and update; as a concurrency
                    // token EF adds it to the WHERE clause of updates, so saving a row someone
                    // else changed after it was read throws DbUpdateConcurrencyException.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // nvarchar(max) cannot be an index key column in SQL Server, so this and the
                    // other max-length ids cannot be used for indexed lookups or foreign keys
                    // without changing their type.
                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Error")
                        .HasColumnType("int");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    // Required here to match the non-nullable column Up adds with an empty-string
                    // default.
                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Sized 450 because it is indexed and is the foreign key to MachineExecution
                    // configured below.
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

                    // Now required, matching the AlterColumn in Up; a CalamariExecution cannot be
                    // saved without a TaskLogState id.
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

                    // One index per foreign key column; the relationships that use them are
                    // declared in the second half of this method.
                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // Holds the progress of one script run; its ServiceMessages collection and the
            // optional filter state link are configured below.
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

                    // Stored as bigint since the property is a long.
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

            // Root of the execution tree: steps hang off it, and deleting it cascades through
            // steps, machines and Calamari executions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // datetimeoffset keeps the UTC offset along with the time value.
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

                    // Optional, unlike the CalamariExecution column, matching the nullable column
                    // added in Up.
                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // Belongs to one StepExecution through the indexed StepExecutionId and owns the
            // CalamariExecutions collection.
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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // Only its DeploymentExecutionId is indexed and linked; LogCorrelationId is required
            // to match the column Up adds.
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

            // Guid key with ValueGeneratedOnAdd, so EF supplies an id on insert when the entity
            // does not set one; ScriptExecutionId is nullable, so a message can exist without a
            // script execution.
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

            // Each property optionally belongs to one ServiceMessage through the nullable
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

            // A closed generic entity, so the model name carries the full type argument, and the
            // table name keeps the angle brackets.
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

                    // Table names with angle brackets are legal in SQL Server only as quoted
                    // identifiers, which EF emits; raw SQL against this table must quote it too.
                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // Stored rows of write events; Category is an int column and CorrelationId is
            // required.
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

            // Order is a plain int column; anything relying on a sequence of deferred actions has
            // to sort by it explicitly, since SQL Server returns rows in no fixed order.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property name is mapped to a column name containing the generic suffix,
                    // so SQL written by hand must use SensitiveDataMaskState<WriteEventArgs>Id,
                    // not the property name.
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

            // Only an id and a nullable LastSearchPath are stored; its DeferredActionArgsList
            // collection is configured at the end of this method.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // From here on, each entity block adds relationships and navigations to the properties
            // declared above; splitting them this way lets every entity exist before any foreign
            // key points at it.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // Three owned instances of the same parser-state type share the
                    // ScriptOutputFilterState table, so EF keeps their columns apart by prefixing
                    // them with the navigation name, for example DebugState_BufferString.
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

                            // The owned type's key doubles as its foreign key to the owner, so
                            // each parser state is the same row as its ScriptOutputFilterState and
                            // cannot exist alone.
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

                    // Required owned navigations mean the three parser states are always present;
                    // EF can then map their non-nullable properties to NOT NULL columns.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // CurrentScriptExecution is optional and has no delete behaviour set here, so deleting
            // a ScriptExecution is not configured to cascade into CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // Cascade from MachineExecution: removing a machine execution removes its
                    // Calamari executions, closing the chain from DeploymentExecution down.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Matches the Cascade foreign key Up creates; deleting the TaskLogState
                    // deletes the CalamariExecution that uses it.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is stored in CalamariExecution's own columns, keyed
                    // by the owner's id; its navigation is not marked required, so a row may carry
                    // no target details.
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

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            // Optional and without delete behaviour, in line with the NoAction foreign key Up adds
            // to DeploymentExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            // Required with cascade: a MachineExecution cannot exist without its StepExecution and
            // is deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Required with cascade from DeploymentExecution, the top link of the deletion chain
            // deployment, step, machine, Calamari execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Optional link, so service messages can outlive or precede a script execution; no
            // cascade is configured here.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            // ActionArgs is a navigation to a WriteEventArgs row; the mask-state link has no
            // navigation on this side and is reached through the owner's DeferredActionArgsList.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // These last blocks declare the collection navigations on the principal side of
            // relationships set up above, so EF can load, for example, a DeploymentExecution
            // together with its StepExecutions.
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
