/*
 * Extends the Executions schema so that ManualActionHandlerExecution rows can point at an
 * interruption-creation record and a wait-for-interruption record. Up adds two nullable Guid
 * columns to the shared ServerActionHandlerExecution table and creates one table for each new
 * entity hierarchy. It then indexes the new columns and links them to the new tables with
 * restricting foreign keys. Down removes the same objects in reverse dependency order.
 * BuildTargetModel records the whole entity model as it stands once Up has run: its
 * table-per-hierarchy discriminators, rowversion concurrency tokens, owned types and delete
 * behaviours across every table in the Executions schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// Binds this migration to ExecutionsDbContext. EF Core tooling and Database.Migrate apply it
    /// only to databases managed through that context, so these schema changes never reach a
    /// database owned by another context.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250818035618_AddManualActionHandlerExecution")]
    public class AddManualActionHandlerExecution : Migration
    {
        /// <summary>
        /// Runs in four stages: add the referencing columns, create the referenced tables, index
        /// the columns, then add the foreign keys. Each key needs both its column and its principal
        /// table to exist, so the AddForeignKey calls must stay last. The column and table stages
        /// do not refer to each other, which is why their relative order carries no constraint.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable although ManualActionHandlerExecution declares the property as a
            // non-nullable Guid. ServerActionHandlerExecution is mapped table-per-hierarchy, so
            // email and health-check handler rows share this table and hold no value here. Because
            // the column is nullable, existing rows simply get NULL, and the column can be added
            // to a populated table without a default value.
            migrationBuilder.AddColumn<Guid>(
                name: "InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                type: "uniqueidentifier",
                nullable: true);

            // Same reasoning as the column above: only rows whose Discriminator is
            // ManualActionHandlerExecution are expected to carry a value, and every row already in
            // the table, whatever its type, starts out with NULL here.
            migrationBuilder.AddColumn<Guid>(
                name: "WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                type: "uniqueidentifier",
                nullable: true);

            // Root table for the interruption-creation hierarchy. SourceInterruptionId is created
            // nullable even though EventBasedInterruptionCreationExecution marks it required,
            // because a row with the base discriminator has no such value. Discriminator allows 55
            // characters; the longer of its two values, EventBasedInterruptionCreationExecution,
            // takes 39. Id has no database default, so the key is supplied on insert by EF Core or
            // the caller, never by SQL Server.
            migrationBuilder.CreateTable(
                name: "BaseInterruptionCreationExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                    SourceInterruptionId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // On SQL Server a primary key defaults to the clustered index, so rows of this
                    // table are stored in Id order, and a lookup by key or a foreign key check
                    // against it is a direct seek.
                    table.PrimaryKey("PK_BaseInterruptionCreationExecution", x => x.Id);
                });

            // Root table for the wait-for-interruption hierarchy, holding only the key, the type
            // name and a completion flag. Its discriminator values fit the 55-character column:
            // BaseWaitForInterruptionExecution takes 32 characters and
            // EventBasedWaitForInterruptionExecution takes 38. A subtype whose name exceeds 55
            // characters needs the column widened before its rows can be saved.
            migrationBuilder.CreateTable(
                name: "BaseWaitForInterruptionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Like the table above, this one gets no rowversion column. Updates to these
                    // rows are therefore saved without the DataVersion concurrency check that most
                    // execution tables in this model carry.
                    table.PrimaryKey("PK_BaseWaitForInterruptionExecution", x => x.Id);
                });

            // SQL Server does not index foreign key columns on its own. Without this index,
            // deleting a BaseInterruptionCreationExecution row would scan
            // ServerActionHandlerExecution to confirm no row still references it, and so would any
            // query that looks up the handler rows pointing at a given creation record.
            migrationBuilder.CreateIndex(
                name: "IX_ServerActionHandlerExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "InterruptionCreationExecutionId");

            // The index is non-unique, so several handler rows may reference the same wait record.
            // The schema alone does not make this link one-to-one, which matches the WithMany
            // mapping declared for it in the model.
            migrationBuilder.CreateIndex(
                name: "IX_ServerActionHandlerExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "WaitForInterruptionExecutionId");

            // Restrict becomes ON DELETE NO ACTION on SQL Server. A creation row that a handler
            // row still points at cannot be deleted, so the handler row must be removed or
            // repointed first. The constraint name is 97 characters long, within the 128-character
            // identifier limit recorded in the model annotations.
            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "InterruptionCreationExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseInterruptionCreationExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same rule for the wait record; this constraint name is 95 characters, also under
            // 128. When the constraint is added, SQL Server checks existing rows against it, and
            // the NULLs that every existing row holds in the new column satisfy a foreign key, so
            // the check passes on a populated table.
            migrationBuilder.AddForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution",
                column: "WaitForInterruptionExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseWaitForInterruptionExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up in dependency order. Keys go first, because SQL Server refuses to drop a
        /// table that a foreign key still references. The tables follow, then the indexes, because
        /// a column cannot be dropped while an index covers it, and the columns go last. Every
        /// creation and wait row, and every link held in the two columns, is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must precede the DropTable of BaseInterruptionCreationExecution; with the order
            // swapped, that drop fails while this constraint still points at the table.
            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseInterruptionCreationExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Removed before BaseWaitForInterruptionExecution is dropped, for the same reason as
            // the key above.
            migrationBuilder.DropForeignKey(
                name: "FK_ServerActionHandlerExecution_BaseWaitForInterruptionExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Deletes every interruption-creation row together with its SourceInterruptionId
            // values; nothing copies them elsewhere before the table goes.
            migrationBuilder.DropTable(
                name: "BaseInterruptionCreationExecution",
                schema: "Executions");

            // Both foreign keys are gone at this point, so no constraint blocks this drop.
            migrationBuilder.DropTable(
                name: "BaseWaitForInterruptionExecution",
                schema: "Executions");

            // The index must go before its column, because SQL Server rejects dropping a column
            // that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_ServerActionHandlerExecution_InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Same ordering rule for the index on the wait column.
            migrationBuilder.DropIndex(
                name: "IX_ServerActionHandlerExecution_WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Drops the link column. If Up runs again later, every handler row starts once more
            // with NULL here.
            migrationBuilder.DropColumn(
                name: "InterruptionCreationExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");

            // Down deletes no ServerActionHandlerExecution rows: rows with the
            // ManualActionHandlerExecution discriminator remain, with only their two link columns
            // removed.
            migrationBuilder.DropColumn(
                name: "WaitForInterruptionExecutionId",
                schema: "Executions",
                table: "ServerActionHandlerExecution");
        }

        /// <summary>
        /// Describes the complete model as it stands after Up, not just the objects this migration
        /// touches; EF Core reads it as this migration's target model. Entities are configured in
        /// three passes: properties, keys, indexes and discriminators first, then relationships and
        /// owned types, then the remaining inverse navigations. An entity therefore appears up to
        /// three times.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Executions becomes the schema for any table not given one, and each ToTable call
            // below also passes it explicitly. MaxIdentifierLength 128 is SQL Server's limit on
            // the names of tables, columns, keys and indexes.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.19")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets SQL Server IDENTITY as the default strategy for generated numeric keys. Every
            // key in this model is a Guid or a string, so no column below actually becomes an
            // identity column.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows hang off a ProcessExecution through ProcessExecutionId, with a
            // cascading delete set further down, and may reference a SensitiveValueMaskerState.
            // Both link columns are nvarchar(450) so that they can be indexed.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys are nvarchar(450) throughout this model: 450 two-byte characters
                    // make 900 bytes, the size SQL Server allows for a clustered index key. An
                    // nvarchar(max) column cannot be an index key at all.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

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

            // The three ServiceMessageParserState values owned further down are stored in this
            // same table. One row here therefore carries the Debug, Error and Output text plus a
            // buffer and a state for each of the three streams.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Debug")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Error")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Output")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // CalamariExecution has a string key and several byte[] properties stored as
            // varbinary(max). The model treats those bytes as opaque, so their format is fixed
            // only by the code that reads and writes them. Its ExecutionTargetDetails are owned
            // and share this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion is a SQL Server rowversion: the database sets a new value on
                    // every insert and update of the row, and EF Core reads it back. As a
                    // concurrency token, its last-read value goes into the WHERE clause of each
                    // UPDATE and DELETE. If another writer changed the row first, no row matches
                    // and SaveChanges throws DbUpdateConcurrencyException. Most entities below
                    // repeat this pattern.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // Optional link to a KnownExecutionError. The relationship configured later
                    // cascades, so deleting that error row also deletes this CalamariExecution.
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

                    // Unlike most string columns on this entity, ProcessExecutionId is capped at
                    // 450 characters because it is both indexed and a required foreign key to
                    // ProcessExecution.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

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

                    // ToolExecutionAttempts and ToolInstallationAttempts are plain int counters
                    // with no range set in the model, so nothing at the database level stops a
                    // negative value from being stored.
                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    // These indexes back the ErrorId and ProcessExecutionId foreign keys declared
                    // later, so deleting either principal finds its dependent CalamariExecution
                    // rows without a table scan.
                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution rows belong one-to-one to a CalamariExecution, where the link is
            // exposed as CurrentScriptExecution. The unique index on CalamariExecutionId below
            // enforces at most one script row per CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CalamariExecutionPhase")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("CollectedArtifacts")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // The SQL Server time type holds values from 00:00:00 up to 23:59:59.9999999,
                    // so a TimeSpan of 24 hours or more, or a negative one, cannot be saved here;
                    // a 25-hour timeout, for example, is outside that range.
                    b.Property<TimeSpan?>("IsolationMutexTimeout")
                        .HasColumnType("time");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("OutputVariables")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // This ProcessExecutionId is nvarchar(max), with no index and no relationship,
                    // so it is not checked against ProcessExecution. Script rows are removed on
                    // process deletion only through the chain ProcessExecution, then
                    // CalamariExecution, then ScriptExecution, each of which cascades.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("StartScriptAttemptCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    // IsUnique makes the CurrentScriptExecution relationship one-to-one in the
                    // database: inserting a second ScriptExecution with the same
                    // CalamariExecutionId fails with a duplicate key error.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // ActionExecution rows belong to a MachineExecution through MachineExecutionId, which
            // is optional here yet cascades on delete. They may also point at a
            // TransientErrorDetectionForActionDispatcherExecution through a restricting key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("DeploymentTargetOnBehalfOf")
                        .HasColumnType("varbinary(max)");

                    // ExecutionOrder is a plain int with no unique index, so two actions under one
                    // machine execution may hold the same value; the schema enforces no order
                    // among them.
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

            // This Guid key has no ValueGeneratedOnAdd, unlike BaseInterruptionCreationExecution
            // below, so EF Core never generates it. The code that creates the entity must assign
            // the Id, and saving two instances with the same Id conflicts on the primary key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ActionExecutorTargetName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ActionHandlerName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // CalamariCommandExecutionId and ScriptOutputActionExecutionId are optional
                    // links into two table-per-hierarchy roots, so either one can reference a row
                    // of any subtype stored in those tables.
                    b.Property<Guid?>("CalamariCommandExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // The same time-column range applies as on ScriptExecution: ExecutionTimeout
                    // must stay at or above zero and below 24 hours.
                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<Guid?>("ScriptOutputActionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CalamariCommandExecutionId");

                    b.HasIndex("ScriptOutputActionExecutionId");

                    b.ToTable("ActionExecutorExecution", "Executions");
                });

            // ActionRetryExecution holds an executor specification as required bytes and links
            // optionally to a timeout execution and a delay execution. The two links delete
            // differently: removing the timeout deletes this row, while a referenced delay row
            // cannot be deleted until this row stops pointing at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("ActionExecutorExecutionSpecification")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("ActionTimeoutExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("DelayExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are plain int
                    // columns. The model sets no range or relation among them, so if one must stay
                    // within another, only the code that updates the row keeps it there.
                    b.Property<int>("MaximumRetries")
                        .HasColumnType("int");

                    b.Property<int>("MinimumBackOffInSeconds")
                        .HasColumnType("int");

                    b.Property<int>("RetryAttempts")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ActionTimeoutExecutionId");

                    b.HasIndex("DelayExecutionId");

                    b.ToTable("ActionRetryExecution", "Executions");
                });

            // Root of a table-per-hierarchy: BaseActionTimeoutExecution and
            // EventBasedActionTimeoutExecution rows share this table and are told apart by
            // Discriminator. The subtype's HasTimedOut becomes a nullable column here.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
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

                    // Discriminator is capped at 34 characters for this hierarchy.
                    // EventBasedActionTimeoutExecution uses 32 of them, so a subtype name longer
                    // than 34 characters needs the column widened before its rows can be saved.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ActionExecutorExecutionId");

                    b.ToTable("BaseActionTimeoutExecution", "Executions");

                    // Rows saved as the root type carry the string BaseActionTimeoutExecution. EF
                    // Core filters queries on a subtype by that subtype's own value, such as
                    // EventBasedActionTimeoutExecution.
                    b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                    // UseTphMappingStrategy makes the table-per-hierarchy mapping explicit; each
                    // entity below that declares a discriminator makes the same call.
                    b.UseTphMappingStrategy();
                });

            // BaseDispatcherExecution hosts EventBasedOldActionDispatcherExecution and
            // NewActionDispatcherExecution rows. Subtype columns such as TargetManifest and
            // ServerActionHandlerExecutionId live here as nullable columns.
            // EventBasedOldActionDispatcherExecution, at 38 characters, fits the 55-character
            // discriminator.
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

                    // ProcessExecutionId is required on every dispatcher row, yet its index and
                    // foreign key are declared on NewActionDispatcherExecution. In the database
                    // both belong to this shared column and cover rows of either subtype.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.ToTable("BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // Matches the table created in Up: key, discriminator and IsCompleted, with
            // SourceInterruptionId contributed by the EventBased subtype further down. No
            // DataVersion is mapped, so EF Core saves these rows without an optimistic concurrency
            // check.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
                {
                    // ValueGeneratedOnAdd means EF Core generates the Guid itself when the entity
                    // is added without a key set, so callers need not assign one.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionExecution requires both an error and a process. ExecutionErrorId is
            // a non-nullable Guid with a cascading foreign key, so deleting that
            // KnownExecutionError deletes the interruption, and deleting its ProcessExecution does
            // too.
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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // The wait-for-interruption root carries nothing beyond a key, a discriminator and a
            // completion flag. Its one subtype adds no columns, so the discriminator alone
            // distinguishes the two kinds of row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseWaitForInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWaitForInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWorkerLeasingExecution rows belong to a ProcessExecution and are deleted with
            // it. The owned WorkerLeasedDetails of the EventBased subtype are stored in this same
            // table and share its DataVersion column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // EventBasedWorkerLeasingExecution is 32 characters long and fits this
                    // 34-character discriminator.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsUsingPackageWorker")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                    b.UseTphMappingStrategy();
                });

            // Mirrors the leasing hierarchy. Its subtype name, EventBasedWorkerReleasingExecution,
            // is exactly 34 characters and fills the discriminator column with no room left, so
            // any longer subtype name would need a wider column.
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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseWorkerReleasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                    b.UseTphMappingStrategy();
                });

            // Same exact fit: EventBasedCalamariCommandExecution is 34 characters against
            // nvarchar(34). Only that subtype adds a column, CalamariExecutionId, which is
            // nullable in this table because root-type rows have none.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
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

                    b.ToTable("BaseCalamariCommandExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseCalamariCommandExecution");

                    b.UseTphMappingStrategy();
                });

            // At most one CurrentlyExecutingStepsExecution exists per ProcessExecution. The unique
            // index on ProcessExecutionId below enforces this, and the row is mapped as the
            // process's CurrentlyExecutingStepsExecution navigation.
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

                    b.Property<string>("OnTaskFailure")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // Delay executions may hang off a step execution through the optional StepExecutionId,
            // and are deleted when that step row is deleted. ResilientDelayExecution, the only
            // subtype, adds no columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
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

                    b.Property<string>("StepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("BaseDelayExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDelayExecution");

                    b.UseTphMappingStrategy();
                });

            // This entity and GuidanceForNewActionDispatcherExecution below have identical columns
            // but different principals: here ExecutionId points at a BaseDispatcherExecution,
            // there at an ActionRetryExecution. Each may also reference a
            // BaseInterruptionExecution, which its restricting key then keeps from being deleted.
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

                    // RelatedDocumentIds is one required nvarchar(max) string, so the database
                    // sees a single unindexed value rather than separate ids it could constrain or
                    // join on.
                    b.Property<string>("RelatedDocumentIds")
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

                    b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
                });

            // Same shape as the entity above; only the principal of ExecutionId differs, as
            // configured in the relationships section.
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

                    b.Property<string>("RelatedDocumentIds")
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

            // HealthCheckExecution is a hierarchy root whose Guid key EF Core generates on add and
            // which requires a ProcessExecutionId. EventDrivenHealthCheckExecution adds a required
            // HealthCheckId, which is nullable in the shared table; at 31 characters its name fits
            // the 34-character discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("HealthCheckExecution", "Executions");

                    b.HasDiscriminator().HasValue("HealthCheckExecution");

                    b.UseTphMappingStrategy();
                });

            // MachineExecution uses a string key and belongs to a step execution through a
            // required, cascading StepExecutionId. Its ActionExecutions collection is the inverse
            // of ActionExecution.MachineExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // A parallel slot optionally points at the PlannedExecution<MachineExecution> it is
            // currently running and belongs to a ParallelMachineExecution. Nothing makes
            // CurrentExecutionId unique, so the schema alone would let two slots hold the same
            // planned execution.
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

            // Unlike most process links here, ParallelMachineExecution's ProcessExecutionId is
            // optional, yet it still cascades. Rows holding NULL are never reached by a process
            // deletion.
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

                    b.Property<string>("OnTaskFailure")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("ParallelMachineExecution", "Executions");
                });

            // A closed generic type is mapped as its own entity, and the table name includes the
            // angle brackets, so hand-written SQL must quote it, for example
            // [Executions].[PlannedExecution<MachineExecution>].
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

                    // WorkItemId links to the MachineExecution being planned and cascades, so
                    // deleting a machine execution removes the plans that carry it.
                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // Step-level counterpart of the entity above. It also records an optional ErrorId, and
            // its WorkItem is a StepExecutionBase.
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

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("ErrorId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<StepExecutionBase>", "Executions");
                });

            // Script output action executions must belong to a step execution, since
            // StepExecutionId is required, and are deleted with it. The EventBased subtype is the
            // only one and adds no columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("BaseScriptOutputActionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseScriptOutputActionExecution");

                    b.UseTphMappingStrategy();
                });

            // This is the table Up altered. Its subtypes are EmailActionHandlerExecution,
            // HealthCheckActionHandlerExecution and ManualActionHandlerExecution, and the last
            // one's InterruptionCreationExecutionId and WaitForInterruptionExecutionId columns now
            // live here. The root maps no process link and no DataVersion.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // Of the four discriminator values, HealthCheckActionHandlerExecution is the
                    // longest at 33 characters, and ManualActionHandlerExecution takes 28, so the
                    // new subtype fits the 34-character column without widening.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ServerActionHandlerExecution", "Executions");

                    b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                    b.UseTphMappingStrategy();
                });

            // Follows the other guidance entities, except that ExecutionId is a required string
            // pointing at a RetentionPolicyExecution's string key, and deleting that policy
            // execution cascades to this row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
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

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("RelatedDocumentIds")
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

                    b.ToTable("GuidanceForMachineRetentionExecution", "Executions");
                });

            // MachineRetentionExecution rows belong to an ApplyRetentionStepExecution and hold
            // RetentionPolicySets as required bytes. CurrentRetentionPolicySetIndex is an int the
            // model does not bound, so keeping it within range is left to the code that uses it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ApplyRetentionStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ChildBlockCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CurrentRetentionPolicySetIndex")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RetentionPeriodQuantityToKeep")
                        .HasColumnType("int");

                    b.Property<string>("RetentionPeriodUnit")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("RetentionPolicySets")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("ApplyRetentionStepExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    b.ToTable("MachineRetentionExecution", "Executions");
                });

            // RetentionPolicyExecution has a string key and a required, cascading StepExecutionId;
            // GuidanceForMachineRetentionExecution rows in turn depend on it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("RetentionPolicyExecution", "Executions");
                });

            // Its required ExecutionId points at a GuidanceForMachineRetentionExecution and
            // cascades. Deleting a step therefore removes its retention policy executions, then
            // their guidance, then these detection rows. That chain is blocked while a
            // MachineRetentionExecution still references a detection row, because that key
            // restricts.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<Guid>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
                });

            // Step-level twin of MachineExecutionParallelSlot: it belongs to a
            // CurrentlyExecutingStepsExecution and may point at the
            // PlannedExecution<StepExecutionBase> it currently runs.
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

            // Optional ExecutionId to a GuidanceForActionDispatcherExecution. ActionExecution rows
            // refer back to these detection rows through a restricting key.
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

            // A hierarchy root with a 55-character discriminator. Its only subtype,
            // EventDrivenUpdateMachinesInDeploymentExecution, is 46 characters long.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("UpdateMachinesInDeploymentExecution", "Executions");

                    b.HasDiscriminator().HasValue("UpdateMachinesInDeploymentExecution");

                    b.UseTphMappingStrategy();
                });

            // KnownExecutionError rows can chain through InnerErrorId to another
            // KnownExecutionError. Many entities point here with mixed delete rules, so deleting
            // an error cascades to some referencing rows and is blocked by others. No DataVersion
            // is mapped.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("InnerErrorId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // Acquisition plans optionally belong to a PackageAcquisitionExecution and cascade
            // with it. Their ProcessExecutionId and StepExecutionId are unindexed nvarchar(max)
            // values with no foreign key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.ToTable("AcquisitionTaskPlanExecution", "Executions");
                });

            // ProcessExecution is the principal for most of the model. Deleting one cascades to
            // TaskLogState, CalamariExecution, interruption, worker leasing and releasing,
            // CurrentlyExecutingStepsExecution, dispatcher, health check, machine update,
            // ParallelMachineExecution and ProcessStepExecution rows. Restricting keys further
            // down those chains can still block it. The table name is the plural
            // ProcessExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Created and LastModified are datetimeoffset, so each value keeps its UTC
                    // offset. The model sets no default for either, so the application supplies
                    // both.
                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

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

                    b.Property<byte[]>("Plan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Tags")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("WorkerLeases")
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.ToTable("ProcessExecutions", "Executions");
                });

            // Root for ProcessStepExecution, ApplyRetentionStepExecution,
            // PackageAcquisitionExecution and ReleasePackageLocksStepExecution. The root maps no
            // DataVersion, while each of those four subtypes declares its own DataVersion
            // property.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // The longest step discriminator, ReleasePackageLocksStepExecution, is 32
                    // characters, within the 34 allowed.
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

                    b.Property<byte[]>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ProcessExecutionId is optional on the root. ProcessStepExecution indexes it
                    // and cascades on process deletion, so step rows holding NULL here are not
                    // removed with any process.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // ServiceMessage rows optionally belong to a ScriptExecution and cascade with it.
            // Their properties live in ServiceMessageProperty and are reached through
            // PropertiesList.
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

            // Each property row holds one required Name and Value and is deleted with its
            // ServiceMessage. Nothing makes Name unique within a message, so repeated names are
            // stored as separate rows.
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

            // A masker optionally links to a SensitiveDataMaskState<WriteEventArgs> and keeps its
            // SensitiveValues as one required string. TaskLogState rows in turn reference maskers.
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

            // WriteEventArgs rows are referenced by DeferredActionArgs through ActionArgsId, and
            // deleting one cascades to those entries.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ProgressPercentage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("WriteEventArgs", "Executions");
                });

            // A deferred entry belongs to a SensitiveDataMaskState and wraps one WriteEventArgs.
            // Order is a plain int that is not unique, so any ordering among a state's entries is
            // kept by the code that reads them.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The foreign key property is SensitiveDataMaskStateId, but HasColumnName
                    // stores it as SensitiveDataMaskState<WriteEventArgs>Id, so SQL against this
                    // table must quote that column name, angle brackets included.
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

            // Owns the DeferredActionArgsList collection and records LastSearchPath as optional
            // text.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // The subtypes below declare only what they add, and HasBaseType places them in the
            // base table. A property such as HasTimedOut becomes a nullable column there even
            // though its CLR type is a non-nullable bool.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<bool>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            // ServerActionHandlerExecutionId links this dispatcher subtype to a
            // ServerActionHandlerExecution through a restricting key, so a handler row cannot be
            // deleted while a dispatcher still points at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ServerActionHandlerExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ServerActionHandlerExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // Adds the worker leasing, worker releasing, guidance and detected-error links, each
            // optional and restricting. TargetManifest is required only in the model; the shared
            // column stays nullable because old-style dispatcher rows leave it NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ErrorDetectedId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("GuidanceForNewActionDispatcherExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsExecutingOnDeploymentTarget")
                        .HasColumnType("bit");

                    b.Property<bool>("RequiresRetentionPolicyPlanning")
                        .HasColumnType("bit");

                    b.Property<byte[]>("TargetManifest")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("WorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("WorkerReleasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ErrorDetectedId");

                    b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                    // This index on the inherited ProcessExecutionId is built over the whole
                    // dispatcher table, so lookups by process use it for rows of either subtype.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            // Required in the model for this subtype only. Up created the column as nullable, so
            // the database accepts NULL for every row, and rows of the root type hold NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                    b.Property<string>("SourceInterruptionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
                });

            // Adds no columns; only its discriminator value distinguishes it from the base type.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            // The one wait-for-interruption subtype. Its rows differ from root-type rows only in
            // their discriminator value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
                });

            // Worker bytes are optional. The leased worker's ids and lease details come from the
            // owned WorkerLeasedDetails stored in the same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                    b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
                });

            // Adds an indexed CalamariExecutionId. The cascading key configured later deletes
            // these rows together with their CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution");

                    b.Property<string>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasIndex("CalamariExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedCalamariCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.ResilientDelayExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution");

                    b.HasDiscriminator().HasValue("ResilientDelayExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenHealthCheckExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution");

                    b.Property<string>("HealthCheckId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventDrivenHealthCheckExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.EventBasedScriptOutputActionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution");

                    b.HasDiscriminator().HasValue("EventBasedScriptOutputActionExecution");
                });

            // EmailId is required for email handler rows, but it sits in a column that every
            // ServerActionHandlerExecution row shares, which is why the column is nullable in the
            // table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<string>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            // Health-check handler rows require both a HealthCheckExecution and an
            // UpdateMachinesInDeploymentExecution. Deleting the update execution cascades to the
            // handler row, while a referenced health check cannot be deleted.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<Guid>("HealthCheckExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("UpdateMachinesInDeploymentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("HealthCheckExecutionId");

                    b.HasIndex("UpdateMachinesInDeploymentExecutionId");

                    b.HasDiscriminator().HasValue("HealthCheckActionHandlerExecution");
                });

            // The subtype that Up adds columns for. Each row links to one interruption-creation
            // record and one wait record, both required Guids in the model, indexed and stored in
            // the two columns Up added to the shared table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<Guid>("InterruptionCreationExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("WaitForInterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    // These are the indexes that CreateIndex builds in Up. Their names there
                    // follow the IX_Table_Column pattern for this table.
                    b.HasIndex("InterruptionCreationExecutionId");

                    b.HasIndex("WaitForInterruptionExecutionId");

                    // Rows written for this subtype carry ManualActionHandlerExecution in
                    // Discriminator. A row whose Discriminator holds a value the model does not
                    // know cannot be materialized by EF Core.
                    b.HasDiscriminator().HasValue("ManualActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

                    b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
                });

            // Links optionally to a ParallelMachineExecution and indexes the inherited
            // ProcessExecutionId, the column on which the cascade from ProcessExecution is
            // configured.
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

                    b.HasIndex("ProcessExecutionId");

                    b.HasDiscriminator().HasValue("ProcessStepExecution");
                });

            // Owns the MachineRetentionExecutions collection and stores a required byte payload,
            // which is nullable in the shared step table like other subtype columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
                });

            // Tracks CurrentPhase as required text, holds dependency data as required bytes, and
            // owns AcquisitionTaskPlanExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("CurrentPhase")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // ReleasePackageLocksHasSucceeded becomes a nullable bit column in the shared table,
            // which reads NULL for rows of other step types.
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

            // Relationships start here. A TaskLogState is deleted with its ProcessExecution, which
            // reaches it through the TaskLogStates collection.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete is given for this optional link, so EF Core's default applies.
                    // The database does not cascade, and EF sets SensitiveValueMaskerStateId to
                    // NULL only on TaskLogState rows it is tracking; if an untracked row still
                    // references the masker, the database rejects the delete.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // Each parser state is an owned type split into the ScriptOutputFilterState
                    // table, so saving a filter state writes all three states into the same row.
                    // EF Core prefixes their columns with the navigation name, for example
                    // DebugState_BufferString.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            // The owned state's key is its owner's Id, so each filter state has
                            // exactly one DebugState, and that state cannot be shared with another
                            // owner.
                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // ErrorState repeats the shape and the owner-keyed mapping of DebugState.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "ErrorState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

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

                            b1.Property<string>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // Marking the three navigations required makes the parser states required
                    // dependents, which keeps their BufferString and State columns NOT NULL in the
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
                    // Deleting a KnownExecutionError cascades to every CalamariExecution that
                    // reports it. From there the cascade reaches its ScriptExecution and that
                    // script's ServiceMessage rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A null navigation name means CalamariExecution exposes no property for its
                    // process, only the required ProcessExecutionId; the cascading key still
                    // deletes it together with the process.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is owned and stored in CalamariExecution's own row,
                    // keyed by CalamariExecutionId. Its navigation is not marked required, so the
                    // details are optional.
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
                    // WithOne together with a HasForeignKey that names ScriptExecution makes
                    // ScriptExecution the dependent side of the one-to-one, and the cascade
                    // deletes it with its CalamariExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Unlike the CalamariExecution error link, this one restricts: a
                    // KnownExecutionError that a ScriptExecution still references cannot be
                    // deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional and with no OnDelete, so EF Core's default for optional
                    // relationships applies and the database does not cascade. Because the
                    // relationship is WithMany, several script rows may share one filter state.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    // Optional but cascading: an ActionExecution holding a MachineExecutionId is
                    // deleted with that machine execution, while one holding NULL is untouched.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict keeps a detection row from being deleted while any ActionExecution
                    // still points at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    // Deleting a BaseCalamariCommandExecution of any subtype deletes the executors
                    // that reference it. The script output action link has no OnDelete, so it does
                    // not cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", "CalamariCommandExecution")
                        .WithMany()
                        .HasForeignKey("CalamariCommandExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", "ScriptOutputActionExecution")
                        .WithMany()
                        .HasForeignKey("ScriptOutputActionExecutionId");

                    b.Navigation("CalamariCommandExecution");

                    b.Navigation("ScriptOutputActionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    // Deletion chain to keep in mind: removing an ActionExecutorExecution cascades
                    // to the BaseActionTimeoutExecution rows that reference it, then to the
                    // ActionRetryExecution rows here, then to
                    // GuidanceForNewActionDispatcherExecution rows. That last step is blocked
                    // while a NewActionDispatcherExecution still references the guidance row
                    // through its restricting key.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                        .WithMany()
                        .HasForeignKey("ActionTimeoutExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The delay link restricts, so a BaseDelayExecution cannot be deleted while a
                    // retry row points at it. Delays also cascade from step executions, so
                    // deleting a step is blocked while such a retry still holds one of its delays.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                        .WithMany()
                        .HasForeignKey("DelayExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ActionTimeoutExecution");

                    b.Navigation("DelayExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    // First link of the executor deletion chain described on ActionRetryExecution:
                    // timeouts are deleted with their ActionExecutorExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionExecutorExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                        .WithMany()
                        .HasForeignKey("ExecutionErrorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ExecutionError");
                });

            // Leasing and releasing executions have no navigation to their process; the cascading
            // key is their only tie to it. NewActionDispatcherExecution references both through
            // restricting keys.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // One-to-one: the process's CurrentlyExecutingStepsExecution navigation pairs with the
            // unique index on ProcessExecutionId, and the row is deleted with its process.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("CurrentlyExecutingStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    // The guidance's Execution may be a dispatcher row of any subtype and is
                    // deleted with it. The interruption link restricts, so an interruption that
                    // guidance still references cannot be deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    // Here Execution is an ActionRetryExecution, the last cascading link of the
                    // executor chain described above.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    // Required and cascading: a MachineExecution cannot exist without its step.
                    // Deleting the step deletes its machine executions and, through
                    // MachineExecutionId, their ActionExecutions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    // CurrentExecution restricts, so a planned machine execution occupying a slot
                    // cannot be deleted until the slot releases it by clearing CurrentExecutionId.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CurrentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    // Optional yet cascading: only parallel machine executions that hold a
                    // ProcessExecutionId are removed with the process.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    // Restrict here means deleting a ParallelMachineExecution fails while
                    // PlannedExecutions rows still point at it, even though its slots would
                    // cascade; those plans must be removed or detached first. WorkItem, by
                    // contrast, cascades from its MachineExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
                    // Same arrangement at step level: remaining plans block deleting their
                    // CurrentlyExecutingStepsExecution, an error referenced here cannot be
                    // deleted, and deleting the WorkItem step removes the plan.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", null)
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    // The retention guidance requires its RetentionPolicyExecution and is deleted
                    // with it, the middle link of the chain noted on
                    // TransientErrorDetectionForMachineRetentionExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    // Retention rows holding an ApplyRetentionStepExecutionId are removed with
                    // that step; the link to transient error detection restricts.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", null)
                        .WithMany("MachineRetentionExecutions")
                        .HasForeignKey("ApplyRetentionStepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CurrentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    // Deleting a GuidanceForActionDispatcherExecution cascades to its detection
                    // rows. An ActionExecution holding TransientErrorDetectionExecutionId then
                    // blocks that cascade through its restricting key.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // With Restrict, an error still named as another error's InnerError can only
                    // be deleted after that outer error. A cascade here would form a cycle, which
                    // SQL Server does not accept for a cascading foreign key.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // Step executions that report an error keep it in place: the restricting key
                    // blocks deleting that KnownExecutionError.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Deleting a ScriptExecution cascades to its ServiceMessages and, through the
                    // next relationship, to their properties.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Optional with EF Core's default delete behaviour, so deleting a mask state
                    // does not cascade to the maskers that reference it.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // DeferredActionArgs rows cascade from both their WriteEventArgs and their
                    // SensitiveDataMaskState, so deleting either one deletes the entry.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionArgs");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                        .WithMany()
                        .HasForeignKey("ServerActionHandlerExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ServerActionHandlerExecution");
                });

            // Every link on NewActionDispatcherExecution except the process link restricts.
            // Guidance, errors and leasing or releasing executions that a dispatcher references
            // cannot be deleted before it, while the process link cascades.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                        .WithMany()
                        .HasForeignKey("ErrorDetectedId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                        .WithMany()
                        .HasForeignKey("GuidanceForNewActionDispatcherExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The required process link is configured on the subtype, although
                    // ProcessExecutionId lives in the base table; in the database the constraint
                    // applies to that shared column.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", "WorkerLeasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerLeasingExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", "WorkerReleasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerReleasingExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ErrorDetected");

                    b.Navigation("GuidanceForNewActionDispatcherExecution");

                    b.Navigation("WorkerLeasingExecution");

                    b.Navigation("WorkerReleasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
                    // WorkerLeasedDetails is owned by the leasing subtype and split into
                    // BaseWorkerLeasingExecution, with a key that mirrors the owner's Id.
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                        {
                            b1.Property<Guid>("EventBasedWorkerLeasingExecutionId")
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

                            // An owned type that shares a table with a concurrency token must map
                            // that token too. This shadow property reads the same DataVersion
                            // column, so updates made only to the owned details are also
                            // concurrency-checked.
                            b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsConcurrencyToken()
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .HasColumnType("rowversion")
                                .HasColumnName("DataVersion");

                            b1.HasKey("EventBasedWorkerLeasingExecutionId");

                            b1.ToTable("BaseWorkerLeasingExecution", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("EventBasedWorkerLeasingExecutionId");
                        });

                    b.Navigation("WorkerLeasedDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    // The releasing subtype owns its own WorkerLeasedDetails, stored in
                    // BaseWorkerReleasingExecution, so the leasing and releasing hierarchies never
                    // share a details row.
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

                            // Same shared-token mapping as on the leasing details, pointing at
                            // BaseWorkerReleasingExecution's DataVersion.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    // Because CalamariExecution itself cascades from ProcessExecution, deleting a
                    // process removes these command executions. Through ActionExecutorExecution's
                    // cascading key, the executors that use them go too.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", "HealthCheckExecution")
                        .WithMany()
                        .HasForeignKey("HealthCheckExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", "UpdateMachinesInDeploymentExecution")
                        .WithMany()
                        .HasForeignKey("UpdateMachinesInDeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("HealthCheckExecution");

                    b.Navigation("UpdateMachinesInDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    // Model side of Up's first foreign key: required for manual handler rows, with
                    // Restrict keeping the creation record in place while any handler row points
                    // at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", "InterruptionCreationExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionCreationExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Matches Up's second key: deleting a wait record that a manual handler row
                    // still references is rejected.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", "WaitForInterruptionExecution")
                        .WithMany()
                        .HasForeignKey("WaitForInterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("InterruptionCreationExecution");

                    b.Navigation("WaitForInterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    // The parallel machine link restricts, so a ParallelMachineExecution used by a
                    // step cannot be deleted; the process link cascades on the shared
                    // ProcessExecutionId column.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ParallelMachineExecution");
                });

            // The remaining blocks only configure inverse navigations. CurrentScriptExecution is
            // marked required, while the foreign key and cascade for it were set on
            // ScriptExecution above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    // Slots in ParallelExecutionSlots are deleted with this entity, while rows in
                    // PlannedExecutions block its deletion, as configured on the slot and plan
                    // entities.
                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    // Both navigations are inverses of relationships set earlier:
                    // CurrentlyExecutingStepsExecution is a single reference and TaskLogStates a
                    // collection.
                    b.Navigation("CurrentlyExecutingStepsExecution");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.Navigation("MachineRetentionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // Inverse of AcquisitionTaskPlanExecution's optional cascading key; plans
                    // without a PackageAcquisitionExecutionId are not reached from here.
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
