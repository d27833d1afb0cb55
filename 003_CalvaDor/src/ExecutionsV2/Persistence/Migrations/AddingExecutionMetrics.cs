/*
 * Moves the Executions schema forward by one step. Up makes StepExecutionBase.ProcessExecutionId
 * NOT NULL and adds a required ExecutionMetrics blob to ProcessExecutions, and Down undoes both in
 * reverse order. EF Core runs Up or Down against a MigrationBuilder, which only records
 * operations; the SQL Server provider turns those operations into statements when the migration is
 * applied. BuildTargetModel describes the whole entity model as it stands once Up has run, so both
 * schema changes reappear there as IsRequired properties. That model is built in passes:
 * properties, keys, indexes and tables first, then TPH subtypes, then relationships, then leftover
 * navigations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// Binds the migration to ExecutionsDbContext, so migration commands and Database.Migrate for
    /// that context apply it, while other contexts in the assembly ignore it. EF Core applies
    /// migrations in the ordinal order of their Migration ids. Once Up completes, the id is written
    /// to the migrations history table. Renaming the id therefore makes EF Core treat this as a
    /// new, unapplied migration and try to run Up again.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250826041549_AddingExecutionMetrics")]
    public class AddingExecutionMetrics : Migration
    {
        /// <summary>
        /// Up assumes the state this migration starts from: ProcessExecutionId is nullable on
        /// StepExecutionBase, and ProcessExecutions has no ExecutionMetrics column. If either does
        /// not hold, the generated SQL fails. On SQL Server, EF Core runs each migration inside a
        /// transaction by default, so a failure here leaves no history row and the migration stays
        /// pending.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tightens the column from nullable (oldNullable: true) to NOT NULL and keeps its
            // nvarchar(450) type. This matches the IsRequired ProcessExecutionId in the
            // StepExecutionBase block of BuildTargetModel. When a nullable column becomes
            // non-nullable and a defaultValue is given, the SQL Server generator first updates
            // existing NULLs to that value and then alters the column. Without that step, any row
            // still holding NULL would make the ALTER fail. The width of 450 characters is 450 × 2
            // = 900 bytes, which keeps the column within SQL Server's 900-byte clustered index key
            // limit so it can stay indexed.
            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: true);

            // Adds ExecutionMetrics as a NOT NULL varbinary(max) column. Rows already in
            // ProcessExecutions need some value for a NOT NULL column, and defaultValue supplies
            // one for them. The target model sets no store default for this property, so rows
            // inserted later through EF Core carry the entity's own value. The default therefore
            // matters mainly for rows that existed before Up ran and for raw SQL inserts.
            migrationBuilder.AddColumn<byte[]>(
                name: "ExecutionMetrics",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[] {});
        }

        /// <summary>
        /// Reverts Up in the opposite order: first the metrics column goes, then ProcessExecutionId
        /// accepts NULL again. Down restores the shape of the schema, not its data. Rows whose NULL
        /// was replaced during Up keep the replacement value after Down.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every metrics value stored since Up ran is lost with the column. Nothing in this
            // method copies the values elsewhere before the drop.
            migrationBuilder.DropColumn(
                name: "ExecutionMetrics",
                schema: "Executions",
                table: "ProcessExecutions");

            // Loosens the column back to nullable with the same nvarchar(450) type. No
            // defaultValue is passed, so the operation carries no default for the column. Existing
            // values are left as they are.
            migrationBuilder.AlterColumn<string>(
                name: "ProcessExecutionId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(450)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)");
        }

        /// <summary>
        /// Describes the complete model after this migration without touching the live entity
        /// classes. Types are named by full name strings, and properties are named by string with
        /// their CLR type, so later renames or removals of classes do not break this method. EF
        /// Core tooling reads it through Migration.TargetModel, for example to rebuild the model
        /// snapshot when the migration after this one is removed. Editing it by hand changes what
        /// the tooling believes the schema looks like at this point.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Executions becomes the default schema, and every ToTable call below also names
            // Executions explicitly, so each table lands in that schema either way. A
            // MaxIdentifierLength of 128 is SQL Server's limit for identifiers. EF Core shortens
            // any generated key, index or constraint name that would exceed it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.19")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the default value-generation strategy for numeric keys. Every key in
            // this model is a string or a Guid, so this setting turns no column shown here into an
            // IDENTITY column.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows hang off a ProcessExecution through the optional
            // ProcessExecutionId and can also point at a SensitiveValueMaskerState; both
            // relationships are configured in the relationship pass further down. Both foreign key
            // columns are nvarchar(450) so they can be index keys. CorrelationId is nvarchar(max),
            // and SQL Server cannot use such a column as an index key.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // No value generation is configured for this string key, so the application
                    // must set Id before adding the entity. EF Core cannot track an entity whose
                    // key is null. The same holds for every other string Id in this model.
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

                    // These two indexes back the foreign keys declared in the relationship pass.
                    // EF Core adds an index for each foreign key by convention, which is why most
                    // FK columns in this model have a matching HasIndex even where no query is
                    // shown using it.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // ScriptOutputFilterState keeps three nvarchar(max) text columns in its own row. It
            // also owns three ServiceMessageParserState values (DebugState, ErrorState,
            // OutputState), configured in the relationship pass. Those owned values add their
            // columns to this same table instead of getting tables of their own.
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

            // CalamariExecution is keyed by string and has two relationships of its own, to
            // KnownExecutionError through ErrorId and to ProcessExecution through
            // ProcessExecutionId. ActionExecutionId, MachineExecutionId, StepExecutionId and
            // ChildTaskLogStateId are plain nvarchar(max) values with no foreign key or index. The
            // database therefore does not check that they name existing rows, and lookups by them
            // scan the table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // CalamariExecutionParameters, like the other byte[] columns in this model, is
                    // an opaque varbinary(max) blob. How its content is encoded is not part of
                    // this model, and SQL queries cannot filter on anything inside it. IsRequired
                    // only stops NULL from being stored.
                    b.Property<byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion is a SQL Server rowversion that the database sets on insert and
                    // changes on each update, which is why it is marked
                    // ValueGeneratedOnAddOrUpdate. As a concurrency token, its original value goes
                    // into the WHERE clause of each UPDATE and DELETE EF Core sends for the row.
                    // Example: two workers load the same row with DataVersion X. The first save
                    // succeeds and the row's version moves past X, so the second save matches zero
                    // rows and SaveChanges throws DbUpdateConcurrencyException. The same mechanism
                    // applies to every entity below that declares DataVersion.
                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    // ErrorId is optional and links to KnownExecutionError with Cascade,
                    // configured in the relationship pass. Deleting that error row deletes this
                    // CalamariExecution too. Through its own cascades, that delete then removes
                    // the ScriptExecution, its ServiceMessages and their properties.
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

                    // ProcessExecutionId is a required FK to ProcessExecution with Cascade. It is
                    // nvarchar(450) so it can be indexed, and it matches the width of
                    // ProcessExecution's string key. Deleting a ProcessExecution removes its
                    // CalamariExecution rows at the database level.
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

                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    // Worker is the only optional blob on this entity. NULL is allowed here, while
                    // the other varbinary columns on CalamariExecution are IsRequired.
                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution is the dependent side of a one-to-one with CalamariExecution.
            // CalamariExecutionId is required, nvarchar(450) and carries the unique index below,
            // so a CalamariExecution has at most one ScriptExecution row. Its ProcessExecutionId
            // and StepExecutionId are nvarchar(max) copies with no foreign key, unlike the
            // required FK on CalamariExecution.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

                    // TimeSpan maps to the SQL Server time type, which holds 00:00:00 through
                    // 23:59:59.9999999. A timeout of 25 hours, or a negative one, cannot be stored
                    // in this column and fails when SaveChanges sends it. The same limit applies
                    // to every ExecutionTimeout column below.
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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ScriptOutputFilterStateId is optional and points at ScriptOutputFilterState.
                    // No OnDelete is set for this relationship, so its delete behavior follows the
                    // ClientSetNull default described in the relationship pass.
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

                    // The index is unique on a NOT NULL column, so SQL Server applies it to every
                    // row with no filter. Inserting a second ScriptExecution for the same
                    // CalamariExecutionId fails with a duplicate key error; the existing row is
                    // not replaced.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // ActionExecution rows belong to a MachineExecution through the optional
            // MachineExecutionId with Cascade. They may also point at a
            // TransientErrorDetectionForActionDispatcherExecution with Restrict. ExecutionOrder is
            // a plain int with no index or unique constraint, so the database neither sorts nor
            // de-duplicates actions by it; any order comes from the values written and from
            // queries that sort on it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    // DeploymentTargetOnBehalfOf is an optional blob, and
                    // UseDeploymentTargetOnBehalfOf is a separate bit. No constraint ties the two
                    // together, so a row can carry the flag without the blob, or the blob without
                    // the flag.
                    b.Property<byte[]>("DeploymentTargetOnBehalfOf")
                        .HasColumnType("varbinary(max)");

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

            // The Guid key of ActionExecutorExecution has no value generation configured, unlike
            // the few Guid keys below marked ValueGeneratedOnAdd. The application must assign Id
            // itself before saving, and two inserts with the same Id collide on the primary key.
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

                    // CalamariCommandExecutionId links to BaseCalamariCommandExecution with
                    // Cascade. ScriptOutputActionExecutionId links to
                    // BaseScriptOutputActionExecution with no OnDelete set. Deleting a command
                    // execution therefore deletes this executor row, while deleting a script
                    // output action does not.
                    b.Property<Guid?>("CalamariCommandExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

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

            // ActionRetryExecution keeps its retry bookkeeping in three ints: MaximumRetries,
            // MinimumBackOffInSeconds and RetryAttempts. There are no check constraints, so the
            // database itself enforces no range on them and no relation between RetryAttempts and
            // MaximumRetries. It points at an optional timeout execution with Cascade and an
            // optional delay execution with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    // ActionExecutorExecutionSpecification is a required blob. It is not a foreign
                    // key to ActionExecutorExecution, so the database does not relate it to any
                    // executor row.
                    b.Property<byte[]>("ActionExecutorExecutionSpecification")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("ActionTimeoutExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("DelayExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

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

            // BaseActionTimeoutExecution is the root of a table-per-hierarchy mapping. Subtypes
            // share the BaseActionTimeoutExecution table, and the Discriminator column holds the
            // type name EF Core uses to pick the CLR type when reading a row. The only subtype
            // configured here is EventBasedActionTimeoutExecution. It writes
            // "EventBasedActionTimeoutExecution" (32 characters) into this nvarchar(34) column,
            // and its HasTimedOut column is added to the same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("ActionExecutorExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    // The width set by HasMaxLength caps every discriminator value in this
                    // hierarchy. A new subtype whose name is longer than 34 characters would not
                    // fit unless this width changes in a later migration.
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseActionTimeoutExecution");

                    // UseTphMappingStrategy stores the whole hierarchy in one table. Columns that
                    // belong to a subtype are nullable in the database, even when the property is
                    // required or non-nullable, because rows of other types leave them empty. EF
                    // Core enforces IsRequired only for entities of the type that declares the
                    // property.
                    b.UseTphMappingStrategy();
                });

            // The dispatcher hierarchy has two subtypes configured below:
            // EventBasedOldActionDispatcherExecution and NewActionDispatcherExecution.
            // ProcessExecutionId is declared here on the base type as required. Its index and its
            // relationship to ProcessExecution are configured in the NewActionDispatcherExecution
            // blocks, not on the base.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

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

                    b.ToTable("BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // The Guid key here is ValueGeneratedOnAdd, so EF Core's SQL Server provider fills in
            // a sequential Guid on the client when the entity is added without an Id already set.
            // This hierarchy has no DataVersion column, so updates to its rows are saved without
            // any concurrency check. It has no foreign key to ProcessExecution, so deleting a
            // process does not remove these rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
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

                    b.ToTable("BaseInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseInterruptionCreationExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionExecution has two required relationships, both Cascade:
            // ExecutionErrorId to KnownExecutionError and ProcessExecutionId to ProcessExecution.
            // Deleting either parent removes the interruption row. The three guidance tables point
            // back here with Restrict, so an interruption still named by a guidance row blocks
            // such a delete.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<Guid>("ExecutionErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // IsInterruptionOutcomeRetryExecution is stored on the base table. It
                    // therefore exists on every interruption row, whichever subtype the
                    // discriminator names.
                    b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseInterruptionExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWaitForInterruptionExecution follows the same pattern as the creation hierarchy:
            // a ValueGeneratedOnAdd Guid key, no concurrency token, and no link to
            // ProcessExecution. ManualActionHandlerExecution references it with Restrict, so a
            // wait row still referenced by a handler cannot be deleted on its own.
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseWaitForInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // Worker leasing rows are deleted with their ProcessExecution by cascade. The
            // EventBased subtype adds a Worker blob and stores its owned WorkerLeasedDetails in
            // extra columns of this same table. NewActionDispatcherExecution points here through
            // WorkerLeasingExecutionId with Restrict, so deleting a leasing row by itself fails
            // while a dispatcher still names it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // IsUsingPackageWorker sits on the base table, so every leasing row has it,
                    // whichever subtype it is.
                    b.Property<bool>("IsUsingPackageWorker")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseWorkerLeasingExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWorkerReleasingExecution mirrors the leasing hierarchy: the same required
            // ProcessExecution cascade, the same rowversion, and the same Restrict reference from
            // NewActionDispatcherExecution. It lacks the IsUsingPackageWorker flag and the Worker
            // blob.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseWorkerReleasingExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseCalamariCommandExecution has no foreign key of its own. Its EventBased subtype
            // adds a CalamariExecutionId that cascades from CalamariExecution, and
            // ActionExecutorExecution references these rows with Cascade. Deleting a
            // CalamariExecution therefore removes its command rows, then the executor rows that
            // reference those, then the BaseActionTimeoutExecution rows of those executors, then
            // the ActionRetryExecution rows of those timeouts.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseCalamariCommandExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseCalamariCommandExecution");

                    b.UseTphMappingStrategy();
                });

            // CurrentlyExecutingStepsExecution is tied one-to-one to a ProcessExecution through
            // the unique index below. ProcessExecution exposes it as the
            // CurrentlyExecutingStepsExecution navigation. Deleting the process cascades to this
            // row, then to its StepsExecutionParallelSlot rows. Its PlannedExecutions are linked
            // with Restrict, so they do not cascade.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // OnTaskFailure is stored as free nvarchar(max) text. The database applies no
                    // list of allowed values, so any string EF Core writes is accepted.
                    b.Property<string>("OnTaskFailure")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    // Because ProcessExecutionId is NOT NULL and unique, inserting a second
                    // CurrentlyExecutingStepsExecution for the same process fails with a duplicate
                    // key error. Code that replaces the row must delete the old one first.
                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // BaseDelayExecution hangs off a StepExecutionBase through an optional StepExecutionId
            // with Cascade. ResilientDelayExecution is its only subtype. ActionRetryExecution
            // references delays with Restrict, so deleting a delay that a retry still names fails.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseDelayExecution");

                    b.UseTphMappingStrategy();
                });

            // GuidanceForActionDispatcherExecution links to a BaseDispatcherExecution (Execution,
            // Cascade) and optionally to a BaseInterruptionExecution (Restrict).
            // RelatedDocumentIds is one required nvarchar(max) value rather than a child table, so
            // the database cannot index or join on its entries. RetryCount is an int with no check
            // constraint.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

                    b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
                });

            // This entity has the same columns as GuidanceForActionDispatcherExecution but lives
            // in its own table. Its ExecutionId cascades from ActionRetryExecution instead of from
            // BaseDispatcherExecution, so a row in one guidance table is never a row in the other.
            // NewActionDispatcherExecution points at this table with Restrict.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

            // HealthCheckExecution is a TPH root with a ValueGeneratedOnAdd Guid key and no
            // DataVersion, and it cascades from ProcessExecution through a required
            // ProcessExecutionId. EventDrivenHealthCheckExecution adds a HealthCheckId column to
            // this table. HealthCheckActionHandlerExecution references these rows with Restrict.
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("HealthCheckExecution");

                    b.UseTphMappingStrategy();
                });

            // MachineExecution is keyed by string. It belongs to a StepExecutionBase through the
            // required StepExecutionId with Cascade, and it owns its ActionExecutions through the
            // MachineExecutionId cascade. PlannedExecution<MachineExecution>.WorkItem also
            // cascades from it, so deleting a MachineExecution removes the planned entries that
            // name it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<string>("InContextCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // InContextDeploymentTargetId is the only optional string on this entity. The
                    // other string columns (InContextCorrelationId, MachineName,
                    // RootCorrelationId) are required, so they cannot be NULL.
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

            // A MachineExecutionParallelSlot belongs to a ParallelMachineExecution with Cascade.
            // Through CurrentExecutionId it can point at the PlannedExecution<MachineExecution> it
            // currently holds. That second link is Restrict, so a planned execution cannot be
            // deleted while a slot still names it; clear or change CurrentExecutionId first.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("MachineExecutionParallelSlot", "Executions");
                });

            // ParallelMachineExecution optionally belongs to a ProcessExecution with Cascade. Its
            // ParallelExecutionSlots cascade from it, but its PlannedExecutions and any
            // ProcessStepExecution pointing at it use Restrict. Deleting it, directly or through
            // its process, fails while such rows still reference it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

            // A generic entity type is mapped once per type argument, each to its own table. The
            // table name keeps the angle brackets, so raw SQL must quote it as
            // [PlannedExecution<MachineExecution>]. WorkItemId names the MachineExecution to run,
            // with Cascade, and ParallelMachineExecutionId ties the entry to its parent with
            // Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // This is the step-level counterpart of the table above. WorkItemId cascades from a
            // StepExecutionBase. CurrentlyExecutingStepsExecutionId and ErrorId use Restrict, and
            // ErrorId has no navigation property on this type.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

            // BaseScriptOutputActionExecution requires a StepExecutionId and cascades from
            // StepExecutionBase. EventBasedScriptOutputActionExecution is its only subtype and
            // adds no columns. ActionExecutorExecution points at it through
            // ScriptOutputActionExecutionId with no OnDelete set.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("BaseScriptOutputActionExecution");

                    b.UseTphMappingStrategy();
                });

            // ServerActionHandlerExecution is a TPH root with a ValueGeneratedOnAdd Guid key, no
            // DataVersion and no foreign key of its own. Its three subtypes configured below
            // (Email, HealthCheck and Manual handlers) add their columns to this table.
            // EventBasedOldActionDispatcherExecution references it with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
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

                    b.HasKey("Id");

                    b.ToTable("ServerActionHandlerExecution", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("ServerActionHandlerExecution");

                    b.UseTphMappingStrategy();
                });

            // Unlike the other two guidance tables, GuidanceForMachineRetentionExecution's
            // ExecutionId is a required nvarchar(450) string. It cascades from
            // RetentionPolicyExecution, whose key is a string. Its InterruptionExecutionId to
            // BaseInterruptionExecution is Restrict, as in the other guidance tables.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

            // MachineRetentionExecution is keyed by string. It optionally belongs to an
            // ApplyRetentionStepExecution with Cascade and may point at a
            // TransientErrorDetectionForMachineRetentionExecution with Restrict.
            // CurrentRetentionPolicySetIndex and RetentionPolicySets are stored independently, and
            // no constraint ties the int to the blob's content.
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
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // RetentionPeriodQuantityToKeep is an int and RetentionPeriodUnit is free
                    // text. The database checks neither the range of the number nor the set of
                    // allowed units.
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

            // RetentionPolicyExecution is keyed by string and requires a StepExecutionId, so
            // deleting the step removes it. It heads a cascade chain: deleting it removes its
            // GuidanceForMachineRetentionExecution rows, and those removals delete their
            // TransientErrorDetectionForMachineRetentionExecution rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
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

            // TransientErrorDetectionForMachineRetentionExecution requires an ExecutionId and
            // cascades from GuidanceForMachineRetentionExecution. MachineRetentionExecution points
            // here with Restrict, so the cascade from a policy down to this row fails while a
            // machine retention row still names it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<Guid>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
                });

            // StepsExecutionParallelSlot mirrors MachineExecutionParallelSlot at step level. It
            // belongs to a CurrentlyExecutingStepsExecution with Cascade, and through a Restrict
            // link it names the PlannedExecution<StepExecutionBase> it currently holds.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.ToTable("StepsExecutionParallelSlot", "Executions");
                });

            // TransientErrorDetectionForActionDispatcherExecution optionally cascades from
            // GuidanceForActionDispatcherExecution through ExecutionId. ActionExecution references
            // it with Restrict, so the cascade from a guidance row stops with a constraint error
            // while an action still names the detection row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
                });

            // UpdateMachinesInDeploymentExecution is a TPH root with a ValueGeneratedOnAdd Guid
            // key and no concurrency token, and it cascades from ProcessExecution.
            // HealthCheckActionHandlerExecution requires a link to it with Cascade, so deleting
            // one of these rows also deletes the handler rows that name it.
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

                    b.HasDiscriminator<string>("Discriminator").HasValue("UpdateMachinesInDeploymentExecution");

                    b.UseTphMappingStrategy();
                });

            // KnownExecutionError forms chains through InnerErrorId, which points at another
            // KnownExecutionError with Restrict. Example: error A has inner error B. Deleting B
            // while A still names it fails, so delete A first, or clear A's InnerErrorId. Message
            // and OriginalErrorAsString are required, while ExceptionTypeFullName and StackTrace
            // may be NULL.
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

            // AcquisitionTaskPlanExecution optionally belongs to a PackageAcquisitionExecution
            // with Cascade. That parent is a StepExecutionBase subtype, so the foreign key targets
            // the shared StepExecutionBase table. ProcessExecutionId and StepExecutionId here are
            // nvarchar(max) values with no foreign key.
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

            // ProcessExecution is the root most of this model hangs from. Each relationship to it
            // in this model is Cascade, so deleting a ProcessExecution reaches task log states,
            // Calamari and step executions, interruptions, worker leasing and releasing, health
            // checks, and the parallel and currently-executing bookkeeping. Its ExecutionMetrics
            // property is the column Up adds.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    // ExecutionMetrics is IsRequired here and NOT NULL in the database after Up.
                    // The AddColumn in Up creates exactly this column, so the type and nullability
                    // here must match that operation.
                    b.Property<byte[]>("ExecutionMetrics")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // FinalStepCompletedAt is the only nullable timestamp. Created and
                    // LastModified are required datetimeoffset columns, which keep their UTC
                    // offset when stored.
                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelling")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsPaused")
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

                    // ServerTaskId is capped at 50 characters, unlike most strings in this model.
                    // SQL Server rejects a longer value with a truncation error rather than
                    // shortening it. The index IX_ServerTaskId is not unique, so several
                    // ProcessExecutions can share one ServerTaskId.
                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Tags")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // WorkerLeases is the one optional blob on ProcessExecution. Plan, Tags,
                    // WorkerPools and ExecutionMetrics are required, so writing NULL to any of
                    // them fails.
                    b.Property<byte[]>("WorkerLeases")
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ServerTaskId")
                        .HasDatabaseName("IX_ServerTaskId");

                    b.ToTable("ProcessExecutions", "Executions");
                });

            // StepExecutionBase is a TPH root with four subtypes: ProcessStepExecution,
            // ApplyRetentionStepExecution, PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution. ProcessExecutionId is declared here, but its
            // relationship and index to ProcessExecution are configured on ProcessStepExecution.
            // ErrorId links to KnownExecutionError with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // The discriminator values written here are at most 34 characters.
                    // "ReleasePackageLocksStepExecution" is the longest configured value, at 32
                    // characters.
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

                    // This is the column Up tightens to NOT NULL; IsRequired here corresponds to
                    // nullable: false in that AlterColumn. Every row in the shared table needs a
                    // value, whichever subtype the row is.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator<string>("Discriminator").HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // ServiceMessage has a ValueGeneratedOnAdd Guid key and optionally belongs to a
            // ScriptExecution with Cascade. Its PropertiesList children cascade from it in turn.
            // Deleting a ScriptExecution therefore removes its messages and then their properties.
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

            // ServiceMessageProperty requires both Name and Value but only optionally names its
            // ServiceMessage. A property row with a NULL ServiceMessageId is allowed and belongs
            // to no message.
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

            // SensitiveValueMaskerState<WriteEventArgs> is stored in a table whose name keeps its
            // angle brackets, so raw SQL must quote it. SensitiveValues is required text.
            // SensitiveDataMaskStateId is optional and has no OnDelete set, so the ClientSetNull
            // default applies.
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

            // WriteEventArgs is keyed by string. Category and CorrelationId are required, and
            // ProgressPercentage is an int without a range check, so values outside 0 to 100 are
            // not rejected by the database. DeferredActionArgs rows that point at it through
            // ActionArgsId are deleted with it.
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

            // DeferredActionArgs<WriteEventArgs> points at a WriteEventArgs and at a
            // SensitiveDataMaskState, both with Cascade. Order is a plain int with no index or
            // unique constraint. Loading DeferredActionArgsList does not sort by Order, so any
            // ordering must be applied in the query.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property SensitiveDataMaskStateId is stored in a column named
                    // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL, and any index or
                    // constraint name derived from the column, uses that column name rather than
                    // the property name.
                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SerialisedText")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ActionArgsId");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
                });

            // SensitiveDataMaskState<WriteEventArgs> has only a string key and an optional
            // LastSearchPath. Its DeferredActionArgsList children cascade from it.
            // SensitiveValueMaskerState rows that reference it use the ClientSetNull default.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // From here on, each block adds a subtype to a TPH hierarchy configured above.
            // HasBaseType places the subtype in its base type's table, its own properties become
            // extra nullable columns there, and HasDiscriminator().HasValue sets the string stored
            // in Discriminator for its rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<bool>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            // EventBasedOldActionDispatcherExecution adds an optional link to a
            // ServerActionHandlerExecution with Restrict. The handler row therefore cannot be
            // deleted while this dispatcher still names it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ServerActionHandlerExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ServerActionHandlerExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // NewActionDispatcherExecution adds five foreign keys to the dispatcher table. Only
            // its ProcessExecution link cascades; ErrorDetected,
            // GuidanceForNewActionDispatcherExecution and the worker leasing and releasing links
            // use Restrict. Deleting one of those targets alone fails while a dispatcher still
            // refers to it.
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

                    // TargetManifest is IsRequired, yet in the shared table its column is nullable
                    // because EventBasedOldActionDispatcherExecution rows leave it empty. EF Core
                    // demands a value only when saving a NewActionDispatcherExecution.
                    b.Property<byte[]>("TargetManifest")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("WorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("WorkerReleasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ErrorDetectedId");

                    b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                    // The index on ProcessExecutionId is declared on this subtype, but the column
                    // belongs to BaseDispatcherExecution. The resulting index covers the column in
                    // the shared table.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            // SourceInterruptionId is required for this subtype. As a TPH subtype column it stays
            // nullable in the BaseInterruptionCreationExecution table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                    b.Property<string>("SourceInterruptionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
                });

            // NoOpEventBasedInterruptionExecution has no columns of its own. Its rows differ from
            // base rows only by the Discriminator value, and that value is what makes EF Core
            // materialize this type.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            // EventBasedWaitForInterruptionExecution adds no columns either. Its discriminator
            // value alone tells its rows apart from base rows in the
            // BaseWaitForInterruptionExecution table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
                });

            // The Worker blob here is added to the BaseWorkerLeasingExecution table and is NULL
            // for rows of other types. The owned WorkerLeasedDetails for this subtype is
            // configured in the relationship pass.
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

            // CalamariExecutionId is an optional nvarchar(450) column on the command execution
            // table. In the relationship pass it becomes a Cascade link to CalamariExecution.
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

            // HealthCheckId is required text for this subtype and a nullable column in the
            // HealthCheckExecution table.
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

            // EmailId is required for email handler rows. It is free nvarchar(max) text with no
            // foreign key, so the database does not check that it names anything.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<string>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            // HealthCheckExecutionId and UpdateMachinesInDeploymentExecutionId are non-nullable
            // Guid properties on this subtype. In the shared ServerActionHandlerExecution table
            // their columns accept NULL for the other handler types. The relationship pass makes
            // both links required, with Restrict and Cascade respectively.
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

            // ManualActionHandlerExecution requires links to an interruption creation row and a
            // wait-for-interruption row, both with Restrict. Those two rows must exist before the
            // handler is saved, and they cannot be deleted while the handler names them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<Guid>("InterruptionCreationExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("WaitForInterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("InterruptionCreationExecutionId");

                    b.HasIndex("WaitForInterruptionExecutionId");

                    b.HasDiscriminator().HasValue("ManualActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

                    b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
                });

            // ProcessStepExecution configures the ProcessExecution relationship and its index for
            // the StepExecutionBase.ProcessExecutionId column, the column Up makes NOT NULL. It
            // also adds an optional ParallelMachineExecutionId with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    // DataVersion is declared on each of the four StepExecutionBase subtypes
                    // rather than on the base, and all four map to the same DataVersion column of
                    // the shared table. An entity whose discriminator is StepExecutionBase itself
                    // has no concurrency token in this model.
                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasDiscriminator().HasValue("ProcessStepExecution");
                });

            // ApplyRetentionStepExecution adds a required OctoParallel blob to the shared step
            // table. Its MachineRetentionExecutions collection cascades from it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
                });

            // PackageAcquisitionExecution adds CurrentPhase as required free text with no list of
            // allowed values, plus a required DependenciesRequiredByActionBeforeLeasing blob. Its
            // AcquisitionTaskPlanExecutions cascade from it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("CurrentPhase")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // ReleasePackageLocksStepExecution adds a single bit column,
            // ReleasePackageLocksHasSucceeded, next to the shared DataVersion.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .IsConcurrencyToken()
                        .HasColumnType("rowversion");

                    b.Property<bool>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // From here on, the blocks add relationships. HasOne with a navigation name gives the
            // dependent a reference property, and HasOne(..., null) creates the foreign key
            // without one. OnDelete sets both the SQL ON DELETE action and how EF Core treats
            // tracked dependents. Where OnDelete is left out, an optional relationship gets
            // ClientSetNull: the database takes no action, EF Core nulls the FK only on dependents
            // it is tracking, and untracked dependents make the delete fail.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // TaskLogStates is the collection on ProcessExecution. ProcessExecutionId is
                    // optional, so a TaskLogState can exist without a process. When one is set,
                    // deleting the process deletes the state.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // SensitiveValueMaskerState has no OnDelete here, so the ClientSetNull default
                    // applies. Deleting a masker state that untracked TaskLogState rows still
                    // reference fails at the database.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            // ServiceMessageParserState is owned three times under different navigation names.
            // Each occurrence is a separate owned entity type sharing the ScriptOutputFilterState
            // table. With no HasColumnName, the owned columns take the navigation name as a
            // prefix, for example DebugState_BufferString and DebugState_State.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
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

                            // The owned state's key is ScriptOutputFilterStateId. Through table
                            // splitting that key is the owner's Id column, so one
                            // ScriptOutputFilterState row holds exactly one DebugState and adds no
                            // separate key column.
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

                    // IsRequired on these owned navigations makes each parser state a required
                    // dependent. EF Core expects DebugState, ErrorState and OutputState to be
                    // present whenever a ScriptOutputFilterState is saved, and reads all three
                    // from the same row.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // CalamariExecution links to KnownExecutionError through Error with Cascade, and to
            // ProcessExecution through a required foreign key with Cascade and no navigation. It
            // also owns an optional ExecutionTargetDetails stored in its own table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The properties of ExecutionTargetDetails become columns of the
                    // CalamariExecution table, prefixed with the navigation name by default. Its
                    // CalamariExecutionId key maps onto the owner's Id column. All of its columns
                    // are nullable apart from SupportsSetSid's underlying bit, which the owned
                    // type declares non-nullable.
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
                    // WithOne("CurrentScriptExecution") together with the unique index makes this
                    // a one-to-one. The foreign key sits on ScriptExecution. It is required and
                    // cascades, so deleting a CalamariExecution removes its ScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict here differs from CalamariExecution's Cascade to the same
                    // KnownExecutionError table. Deleting an error still referenced by a
                    // ScriptExecution fails, even though a CalamariExecution pointing at that same
                    // error would be removed.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // No OnDelete is set, so ClientSetNull applies. A ScriptOutputFilterState can
                    // be removed only after the ScriptExecutions that reference it are tracked and
                    // nulled, or have their reference cleared.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    // ActionExecutions is the collection on MachineExecution. MachineExecutionId
                    // is optional, so an ActionExecution can exist without a machine. When one is
                    // set, deleting the machine deletes the action.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    // The executor owns the lifetime link to its command execution through
                    // Cascade. ScriptOutputActionExecution has no OnDelete and so takes the
                    // ClientSetNull default.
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
                    // A timeout row deleted by cascade takes its ActionRetryExecution with it. A
                    // delay row, by contrast, cannot be deleted while a retry still names it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                        .WithMany()
                        .HasForeignKey("ActionTimeoutExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                        .WithMany()
                        .HasForeignKey("DelayExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ActionTimeoutExecution");

                    b.Navigation("DelayExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    // ActionExecutorExecutionId is optional with Cascade. Deleting an executor
                    // removes its timeout rows of every subtype in the hierarchy, because the
                    // foreign key sits on the base table.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionExecutorExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    // ExecutionErrorId is a required non-nullable Guid, so each interruption must
                    // reference an existing KnownExecutionError when it is saved. Deleting that
                    // error cascades to the interruption.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    // The leasing row has no navigation back to its ProcessExecution, and
                    // ProcessExecution has no collection of leasing rows. The link exists only
                    // through the ProcessExecutionId column and its cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    // Releasing rows link to ProcessExecution the same way as leasing rows: a
                    // required ProcessExecutionId, Cascade, and no navigation on either side.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    // The foreign key is named on the CurrentlyExecutingStepsExecution side.
                    // Together with the unique index, this means
                    // ProcessExecution.CurrentlyExecutingStepsExecution resolves to at most one
                    // row.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("CurrentlyExecutingStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    // StepExecutionId is optional here. A delay with no step is allowed, and one
                    // attached to a step goes with it when the step is deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    // Execution cascades from BaseDispatcherExecution, so deleting a dispatcher
                    // removes its guidance rows. That removal then reaches the
                    // transient-error-detection rows of those guidance rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // InterruptionExecution uses Restrict, so an interruption referenced by
                    // guidance must be detached before it can be deleted, including when its
                    // ProcessExecution is being deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    // In this table, Execution cascades from ActionRetryExecution. Deleting a
                    // retry removes its new-dispatcher guidance rows, unless a
                    // NewActionDispatcherExecution still points at them with Restrict.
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
                    // Health check executions go with their ProcessExecution. The Restrict link
                    // from HealthCheckActionHandlerExecution still blocks this cascade while a
                    // handler names the health check.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    // StepExecutionId is required, so every MachineExecution must belong to an
                    // existing step. Deleting the step deletes its machine executions and, through
                    // them, their action executions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    // CurrentExecution uses Restrict, and ParallelExecutionSlots on the parent
                    // uses Cascade. Deleting the parent removes its slots, but deleting a planned
                    // execution alone fails while a slot holds it.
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
                    // ProcessExecutionId is optional on ParallelMachineExecution, so such a row
                    // can exist without a process. When one is set, the row is removed with the
                    // process.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    // PlannedExecutions is a collection on ParallelMachineExecution, linked with
                    // Restrict. Planned entries must be removed or detached before their parent is
                    // deleted, whether the parent is deleted directly or through its
                    // ProcessExecution's cascade.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // WorkItem cascades from MachineExecution, so a planned entry disappears with
                    // the MachineExecution it names. A slot still holding that planned entry
                    // blocks the delete, because of the slot's Restrict link.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
                    // PlannedExecutions on CurrentlyExecutingStepsExecution uses Restrict, and its
                    // ParallelExecutionSlots cascade. The same order of deletes applies as for the
                    // machine-level parallel tables.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The error link here has no navigation property, and it uses Restrict. A
                    // planned step entry blocks deletion of the KnownExecutionError it names.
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
                    // Script output action executions require a step and cascade from it, for
                    // every subtype in their hierarchy.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    // Execution here is required and cascades from RetentionPolicyExecution.
                    // Unlike the other two guidance tables, a guidance row cannot exist without
                    // its policy execution.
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
                    // MachineRetentionExecutions is the collection on ApplyRetentionStepExecution.
                    // Because that parent is a StepExecutionBase subtype, the foreign key targets
                    // the shared step table's Id.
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
                    // RetentionPolicyExecution requires its step and is deleted with it. That
                    // delete starts the guidance and transient-error-detection cascade described
                    // above.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    // Execution is required with Cascade, so a detection row cannot exist without
                    // its guidance row and is removed along with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    // CurrentExecution points at the step-level planned entry with Restrict.
                    // ParallelExecutionSlots on CurrentlyExecutingStepsExecution cascades, so
                    // deleting the parent clears its slots first.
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
                    // Execution is optional with Cascade. A detection row with no guidance is
                    // allowed, and one attached to guidance goes with it on delete.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    // UpdateMachinesInDeploymentExecution requires a ProcessExecution and is
                    // deleted with it. That delete cascades further to any
                    // HealthCheckActionHandlerExecution that names it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // InnerError is a self-reference with Restrict. EF Core will not cascade
                    // through a chain of errors, so each link must be removed from the outermost
                    // error inward.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    // AcquisitionTaskPlanExecutions is the collection on
                    // PackageAcquisitionExecution. The foreign key is optional with Cascade, so
                    // plans with no acquisition are allowed, and attached ones are deleted with
                    // it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // StepExecutionBase.Error uses Restrict, so deleting a KnownExecutionError
                    // still named by any step fails, whatever the step's subtype.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // ServiceMessages is the collection on ScriptExecution. Together with
                    // PropertiesList below, deleting a ScriptExecution removes its messages and
                    // then their properties in one cascade.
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
                    // No OnDelete is set, so ClientSetNull applies. Deleting a
                    // SensitiveDataMaskState that untracked masker states still reference fails at
                    // the database.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Both links here cascade. Deleting either the WriteEventArgs or the owning
                    // SensitiveDataMaskState removes the DeferredActionArgs row.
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
                    // ServerActionHandlerExecution is reachable only from the old dispatcher
                    // subtype. Restrict keeps a handler row alive for as long as such a dispatcher
                    // names it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                        .WithMany()
                        .HasForeignKey("ServerActionHandlerExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ServerActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    // Every link from NewActionDispatcherExecution except the one to
                    // ProcessExecution uses Restrict. Deleting the dispatcher itself leaves its
                    // error, guidance and worker rows in place; it does not remove them.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                        .WithMany()
                        .HasForeignKey("ErrorDetectedId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                        .WithMany()
                        .HasForeignKey("GuidanceForNewActionDispatcherExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // WorkerLeasingExecution and WorkerReleasingExecution point at the base types
                    // of their hierarchies, so a dispatcher may reference a row of any subtype in
                    // those tables.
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
                    // WorkerLeasedDetails is an owned value split into the
                    // BaseWorkerLeasingExecution table. Its key EventBasedWorkerLeasingExecutionId
                    // maps onto the owner's Id column, and its four strings are IsRequired for the
                    // owned type.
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

                            // This shadow property maps onto the table's existing DataVersion
                            // rowversion column. A change made only to the owned details still
                            // checks and refreshes the row's version in the same way as a change
                            // to the owner.
                            b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .IsConcurrencyToken()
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
                    // The releasing subtype owns its own WorkerLeasedDetails, with the same four
                    // columns and the same shared DataVersion, in the BaseWorkerReleasingExecution
                    // table. The two owned types are separate, so leasing and releasing rows keep
                    // separate copies of the details.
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

                            b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .IsConcurrencyToken()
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
                    // CalamariExecution is optional here with Cascade, so deleting a
                    // CalamariExecution removes the event-based command executions that name it.
                    // That removal then cascades on to their executors.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    // HealthCheckExecution is required but Restrict, while
                    // UpdateMachinesInDeploymentExecution is required with Cascade. The handler
                    // goes with its update row but blocks deletion of its health check.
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
                    // Both links are required with Restrict. The interruption creation row and the
                    // wait row must exist before the handler is saved and must outlive it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", "InterruptionCreationExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionCreationExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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
                    // ParallelMachineExecution is optional with Restrict. A step pointing at it
                    // blocks that parallel execution's delete, including the delete that cascades
                    // from its ProcessExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This is the FK for the column Up makes NOT NULL. It is required and
                    // cascades, so deleting a ProcessExecution removes its ProcessStepExecution
                    // rows, and through them their machine executions and other step children.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ParallelMachineExecution");
                });

            // IsRequired on CurrentScriptExecution marks the dependent side of the
            // CalamariExecution–ScriptExecution one-to-one as required in the model. With the
            // unique index, EF Core expects exactly one ScriptExecution per CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            // These Navigation calls only register the collections named in the WithMany calls
            // above. They add no columns, keys or constraints.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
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

            // CurrentlyExecutingStepsExecution and TaskLogStates are the only navigations
            // ProcessExecution exposes. Its other dependents are reachable only by querying their
            // ProcessExecutionId columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Navigation("CurrentlyExecutingStepsExecution");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            // DeferredActionArgsList is loaded in no particular order, because no ordering is
            // configured on this navigation.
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
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
