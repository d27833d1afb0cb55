/*
 * Adds a non-nullable IsPaused flag to the Executions.ProcessExecutions table, and removes it
 * again on rollback, as an Entity Framework Core migration bound to ExecutionsDbContext. Up and
 * Down are exact inverses. Up creates a bit column that defaults to false, and Down drops that
 * column together with every stored pause flag. BuildTargetModel changes nothing in the database.
 * It describes the SQL Server model the context has once Up has run: every entity in the
 * Executions schema with its columns, keys, indexes, table-per-hierarchy discriminators, owned
 * types and foreign keys with their delete behaviours. Up touches only IsPaused, and the rest of
 * the target model restates tables that Up leaves unchanged.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250812102310_ProcessExecutionPausedState")]
    public partial class ProcessExecutionPausedState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is created as bit NOT NULL. ProcessExecutions may already hold rows, so
            // SQL Server needs a value to put in each of them. With defaultValue false, every
            // existing row receives 0, and a process execution that existed before the migration
            // reads back as not paused. Without the default, adding a NOT NULL column to a table
            // that has rows would fail.
            migrationBuilder.AddColumn<bool>(
                name: "IsPaused",
                schema: "Executions",
                table: "ProcessExecutions",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping the column, so any pause state stored in it is lost.
            // Running Up again does not restore that state, because Up refills every row with
            // false. The name, schema and table here must match the AddColumn call exactly;
            // otherwise the rollback targets a column that does not exist and fails.
            migrationBuilder.DropColumn(
                name: "IsPaused",
                schema: "Executions",
                table: "ProcessExecutions");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Entities without an explicit schema are placed in Executions, and every ToTable call
            // below also names Executions directly. The 128 limit matches SQL Server's maximum
            // identifier length. Names that EF derives for keys, indexes and foreign keys are
            // shortened to fit it, which matters here because many table and entity names are
            // long.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.18")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This sets SQL Server IDENTITY as the default value-generation strategy for integer
            // keys in this model. Every key declared below is a Guid or a string. Their values
            // therefore come from the application, or from EF when the entity is added, where a
            // Guid key is marked ValueGeneratedOnAdd.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows are keyed by a string Id and link to a process execution and a
            // masker state through two nullable, indexed columns. Those columns and the key use
            // nvarchar(450), the size EF uses for string keys and indexed strings on SQL Server.
            // At two bytes per character, 450 characters keep an index key within 900 bytes.
            // Unindexed text such as CorrelationId stays nvarchar(max), which cannot serve as an
            // index key.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    // ProcessExecutionId is nullable, so a TaskLogState can exist without a
                    // process execution. When it is set, the relationship further down deletes the
                    // row together with its ProcessExecution.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // ScriptOutputFilterState declares three nullable text columns of its own here. The
            // three parser-state parts attached later with OwnsOne (DebugState, ErrorState and
            // OutputState) are stored in this same table and use this Id as their key. A single
            // row therefore carries the filter text together with all three parser states.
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

            // Most CalamariExecution columns are plain, but CalamariExecutionParameters and Worker
            // are opaque varbinary(max) values. SQL cannot filter on them or index them. Only
            // ErrorId and ProcessExecutionId are indexed, matching the two foreign keys declared
            // for this entity further down. The other id-like columns, such as StepExecutionId,
            // MachineExecutionId and ActionExecutionId, are plain nvarchar(max) text with no
            // relationship behind them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // The column is required, so a CalamariExecution cannot be saved with a null
                    // parameters blob. An empty byte array is still accepted.
                    b.Property<byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion is the optimistic-concurrency token that recurs across these
                    // entities. SQL Server writes a new rowversion value on every insert and
                    // update, and EF reads it back after each save. On UPDATE or DELETE, EF adds a
                    // WHERE clause comparing DataVersion with the value it loaded. If two handlers
                    // load a row at version A and the first save moves it to B, the second save
                    // matches zero rows, and SaveChanges throws DbUpdateConcurrencyException
                    // instead of overwriting.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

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

                    // ProcessExecutionId is required and indexed because it is the foreign key to
                    // ProcessExecutions. That foreign key is declared with cascade delete below,
                    // so deleting a process execution also removes its CalamariExecution rows. It
                    // must be nvarchar(450) rather than max for the index to be possible.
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

                    // These attempt counters are int NOT NULL. A newly created row therefore
                    // stores 0 unless the entity sets another value, and no check constraint stops
                    // negative values.
                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    // No value generation is configured for the string Id, so the application must
                    // assign it before the entity is added. Key columns are NOT NULL, so a null Id
                    // cannot be saved. Two rows with the same Id collide on the primary key.
                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution holds the state of one script run for a CalamariExecution. Its
            // required CalamariExecutionId carries a unique index below, which makes this table
            // the dependent side of a one-to-one relationship. A second ScriptExecution for the
            // same CalamariExecution is rejected by the index, so this table cannot keep several
            // runs for one CalamariExecution.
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

                    // ExitCode is nullable, so NULL can be told apart from a real exit code of 0.
                    // The completion state itself is the separate IsComplete bit; the database
                    // does not tie the two together.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // The SQL Server time type only holds values from zero up to just under 24
                    // hours. A TimeSpan of a day or more, or a negative one, cannot be stored in
                    // this column or in the other ExecutionTimeout columns of this model.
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

                    // ScriptExecution also carries ProcessExecutionId, but as nvarchar(max) with
                    // no index and no relationship. Deleting a process execution removes
                    // ScriptExecution rows only through CalamariExecution, as traced at the
                    // relationship section, and not through this column.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ScriptOutputFilterStateId is a nullable, indexed foreign key, and its
                    // relationship below names no delete behaviour. For an optional relationship
                    // EF then uses ClientSetNull, which is NO ACTION in the database. Deleting a
                    // filter state that is still referenced therefore fails, unless EF has first
                    // nulled the tracked references.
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

                    // IsUnique is what turns this foreign key into a one-to-one link: SQL Server
                    // rejects a second row with the same CalamariExecutionId. Because the column
                    // is required, the filtered-NULL exception that unique indexes allow never
                    // applies here.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // ActionExecution rows hang under a MachineExecution through the nullable, indexed
            // MachineExecutionId column. Each row carries an int ExecutionOrder. No index or
            // uniqueness constraint covers ExecutionOrder, so the database does not stop two rows
            // under the same machine execution from sharing a value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // DeploymentTargetOnBehalfOf is a nullable blob, and
                    // UseDeploymentTargetOnBehalfOf is a separate NOT NULL bit. The database does
                    // not relate the two, so a row may store the flag as true while the blob is
                    // NULL, or the reverse.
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

            // ActionExecutorExecution has a Guid key with no ValueGeneratedOnAdd, so EF never
            // creates the Id itself and the caller must assign it before the entity is added. Both
            // links below are optional Guid columns. CalamariCommandExecutionId deletes this row
            // with its command execution. ScriptOutputActionExecutionId keeps the default optional
            // behaviour.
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

                    b.Property<Guid?>("CalamariCommandExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // ExecutionTimeout is a nullable time value, bounded like the timeout
                    // described for ScriptExecution. NULL means no value is stored.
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

            // ActionRetryExecution keeps its retry bookkeeping as three independent NOT NULL ints:
            // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts. No check constraint in
            // this model keeps RetryAttempts at or below MaximumRetries or keeps any of them
            // non-negative. The specification it executes is an opaque required blob.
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

                    // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are stored as
                    // given, and the database performs no arithmetic on them. For example, it
                    // cannot itself compute a back-off total from MinimumBackOffInSeconds and
                    // RetryAttempts.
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

            // BaseActionTimeoutExecution is the root of a table-per-hierarchy family. It and its
            // subtype EventBasedActionTimeoutExecution, declared further down, share this one
            // table. The Discriminator column records which CLR type each row materialises as, and
            // columns that only the subtype declares, such as HasTimedOut, also live in this
            // table.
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

                    // The discriminator is capped at 34 characters, so every type name stored in
                    // it must fit. EventBasedActionTimeoutExecution has 32 characters and
                    // BaseActionTimeoutExecution has 26. A future subtype with a name longer than
                    // 34 characters would need the column widened first; otherwise SQL Server
                    // rejects its inserts as truncated data.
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

                    // Rows of the root type itself store the value BaseActionTimeoutExecution.
                    // When a query targets a subtype, EF adds a filter on this column, so rows of
                    // other types in the shared table are not returned.
                    b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseDispatcherExecution is another table-per-hierarchy root, with a required
            // ProcessExecutionId. The relationship to ProcessExecutions and the index on that
            // column are configured on the NewActionDispatcherExecution subtype further down, not
            // here.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // The cap here is 55 characters. EventBasedOldActionDispatcherExecution is the
                    // longest value stored in this table at 38 characters, and it would not fit
                    // the 34-character cap used elsewhere. NewActionDispatcherExecution has 28
                    // characters and BaseDispatcherExecution has 23.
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

                    b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // Unlike most execution tables, this one has no DataVersion column. EF applies no
            // concurrency check to updates of these rows, so when two contexts save the same row,
            // the last save wins. The Guid Id is ValueGeneratedOnAdd: when the entity is added
            // with its Id left at the default, EF creates a new Guid before the insert.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // EventBasedInterruptionCreationExecution has 39 characters and the root name
                    // has 33, so this hierarchy needs more than 34 characters and uses 55.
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

                    b.ToTable("BaseInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionExecution roots a hierarchy whose rows must reference a
            // KnownExecutionError through the required ExecutionErrorId. They also belong to a
            // process execution through the required ProcessExecutionId. Both foreign keys are
            // indexed and cascade on delete, as declared in the relationship section.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // 55 characters are needed here because NoOpEventBasedInterruptionExecution
                    // has 35, one more than the 34-character cap used by other hierarchies.
                    // BaseInterruptionExecution has 25.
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

            // BaseWaitForInterruptionExecution follows the same pattern as the
            // interruption-creation table. It has no DataVersion, its Guid Id is generated on add,
            // and it has a required, indexed ProcessExecutionId that is deleted together with its
            // process execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // The stored values are EventBasedWaitForInterruptionExecution, at 38
                    // characters, and the root name, at 32, so the column needs more than 34
                    // characters.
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

                    b.ToTable("BaseWaitForInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWaitForInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWorkerLeasingExecution rows belong to a process execution. This table is also
            // shared by the Worker blob of EventBasedWorkerLeasingExecution and by the owned
            // WorkerLeasedDetails part, declared further down. All three map into the same row and
            // share the one DataVersion column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // EventBasedWorkerLeasingExecution has 32 characters and
                    // BaseWorkerLeasingExecution has 26, so both fit within 34.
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

            // BaseWorkerReleasingExecution mirrors the leasing table without IsUsingPackageWorker.
            // Its subtype stores its own owned WorkerLeasedDetails copy in this table, separate
            // from the leasing table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // 34 is exactly the length of EventBasedWorkerReleasingExecution, so this
                    // column has no spare room for a longer subtype name.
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

            // BaseCalamariCommandExecution has no process or step column of its own. Its rows are
            // reached from ActionExecutorExecution, and the EventBasedCalamariCommandExecution
            // subtype adds the link to a CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // EventBasedCalamariCommandExecution also has exactly 34 characters, which
                    // fills this cap completely. The root name has 28.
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

            // CurrentlyExecutingStepsExecution has a unique index on its required
            // ProcessExecutionId, so each process execution has at most one such row. That row is
            // what the ProcessExecution.CurrentlyExecutingStepsExecution navigation loads. Its
            // step slots and planned executions hang off it through the ParallelExecutionSlots and
            // PlannedExecutions collections.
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

                    // With this unique index, inserting a second CurrentlyExecutingStepsExecution
                    // for the same process execution fails instead of creating a duplicate.
                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // BaseDelayExecution rows optionally belong to a step through the nullable, indexed
            // StepExecutionId. The relationship cascades, so deleting a step removes its delay
            // rows, and rows with NULL are unaffected. ResilientDelayExecution is the only
            // subtype, at 23 characters.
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

            // GuidanceForActionDispatcherExecution points at a BaseDispatcherExecution through
            // ExecutionId and, optionally, at an interruption through InterruptionExecutionId.
            // Both are nullable and indexed. Deleting the dispatcher removes this row, while a
            // referenced interruption cannot be deleted while this row points at it.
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

                    // RelatedDocumentIds is a single required text value, not a child table. The
                    // database cannot query or constrain the individual ids inside it.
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

            // This table has the same columns as GuidanceForActionDispatcherExecution, but its
            // ExecutionId points at ActionRetryExecution rather than at a dispatcher. Rows of the
            // two kinds are never mixed, even though their shapes match.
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

            // HealthCheckExecution is a table-per-hierarchy root without DataVersion, with a
            // generated Guid Id and a required process link that cascades.
            // EventDrivenHealthCheckExecution adds a required HealthCheckId. Because it sits in
            // the shared table, that column is nullable in the database, and EF enforces it only
            // for rows of the subtype.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // EventDrivenHealthCheckExecution has 31 characters and HealthCheckExecution
                    // has 20, so both fit within 34.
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

            // MachineExecution has a string key that the caller assigns, and a required, indexed
            // StepExecutionId that cascades from StepExecutionBase. Its ActionExecutions
            // collection is filled from ActionExecution.MachineExecutionId, so deleting a machine
            // execution also removes its action executions.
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

            // MachineExecutionParallelSlot represents one slot of a ParallelMachineExecution.
            // CurrentExecutionId is NULL while the slot holds nothing. When set, it names a
            // PlannedExecution<MachineExecution> row, and that row cannot be deleted while the
            // slot still references it.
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

                    // Deleting the owning ParallelMachineExecution deletes its slots through this
                    // column. A slot with NULL here is not removed by that cascade.
                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("MachineExecutionParallelSlot", "Executions");
                });

            // ParallelMachineExecution has a nullable ProcessExecutionId, so it can exist without
            // a process execution. When the column is set, the row is deleted together with that
            // ProcessExecution.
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

            // EF maps the closed generic type PlannedExecution<MachineExecution> as its own
            // entity. WorkItemId links each row to the MachineExecution it plans and cascades, and
            // ParallelMachineExecutionId groups the rows under a parallel execution with Restrict.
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

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    // The table name contains angle brackets. EF quotes it with square brackets in
                    // the SQL it emits, and hand-written SQL must quote it the same way, for
                    // example [Executions].[PlannedExecution<MachineExecution>].
                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // PlannedExecution<StepExecutionBase> is the step-level counterpart of the planned
            // machine execution. Its WorkItem is a StepExecutionBase, with cascade. It is grouped
            // under a CurrentlyExecutingStepsExecution with Restrict, and it may reference a
            // KnownExecutionError through ErrorId, which has no navigation property.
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

            // BaseScriptOutputActionExecution rows must belong to a step through the required,
            // indexed StepExecutionId, and they are deleted with that step. The discriminator
            // holds up to 55 characters; EventBasedScriptOutputActionExecution, at 37, would not
            // fit 34.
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

            // ServerActionHandlerExecution roots a hierarchy of the Email, HealthCheck and Manual
            // handler executions. It has no DataVersion and no process column, and its Guid Id is
            // generated on add. Each subtype's own columns live in this one table and are NULL for
            // rows of the other subtypes.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // HealthCheckActionHandlerExecution is the longest value stored here at 33
                    // characters, one below the cap. ManualActionHandlerExecution has 28 and
                    // EmailActionHandlerExecution has 27.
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

            // GuidanceForMachineRetentionExecution has the same shape as the other guidance
            // tables, with one difference: its ExecutionId is a required nvarchar(450) string
            // pointing at a RetentionPolicyExecution. In the other guidance tables ExecutionId is
            // an optional Guid. Here every row must have its policy execution, and it is deleted
            // with that execution.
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

                    // This is a string key, because RetentionPolicyExecution is keyed by a string.
                    // nvarchar(450) keeps it indexable and matches that key's column type.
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

            // MachineRetentionExecution stores CurrentRetentionPolicySetIndex as a plain int and
            // RetentionPolicySets as an opaque required blob. The database therefore cannot check
            // that the index lies within the stored sets. RetentionPeriodQuantityToKeep and
            // RetentionPeriodUnit are also separate columns, with no constraint pairing them.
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

                    // This int is NOT NULL, so a new row stores 0 unless the entity sets another
                    // value.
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

            // RetentionPolicyExecution has a string key and a required StepExecutionId that
            // cascades from StepExecutionBase. Deleting the step therefore removes its policy
            // executions, and through them their guidance rows.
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

            // TransientErrorDetectionForMachineRetentionExecution requires ExecutionId, a Guid
            // that points at a GuidanceForMachineRetentionExecution and cascades with it.
            // MachineRetentionExecution refers back to this table with Restrict.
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

            // StepsExecutionParallelSlot mirrors MachineExecutionParallelSlot for steps. Its
            // optional CurrentExecutionId names a PlannedExecution<StepExecutionBase> with
            // Restrict, and its optional CurrentlyExecutingStepsExecutionId places it in a
            // parent's ParallelExecutionSlots collection with cascade.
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

            // TransientErrorDetectionForActionDispatcherExecution optionally points at a
            // GuidanceForActionDispatcherExecution through ExecutionId and is deleted with it.
            // ActionExecution refers to this table with Restrict.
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

            // UpdateMachinesInDeploymentExecution is a table-per-hierarchy root without
            // DataVersion, with a generated Guid Id. Its required ProcessExecutionId cascades, so
            // deleting a process execution removes these rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // The only subtype, EventDrivenUpdateMachinesInDeploymentExecution, has 46
                    // characters, which fits within 55 but not within 34.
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

            // KnownExecutionError has no DataVersion and no key generation, so the caller assigns
            // its Guid Id. Message and OriginalErrorAsString are required, while
            // ExceptionTypeFullName and StackTrace may be NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    // InnerErrorId lets errors form a chain through a self-reference with
                    // Restrict. For example, if error B has InnerErrorId set to A, deleting A is
                    // refused while B still points at it.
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

            // AcquisitionTaskPlanExecution optionally belongs to a PackageAcquisitionExecution and
            // is deleted with it. ProcessExecutionId and StepExecutionId are plain nvarchar(max)
            // text with no index or foreign key, so they are not kept consistent by the database.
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

            // ProcessExecution is the principal for most tables in this schema, and it is the
            // entity whose IsPaused property this migration adds. Created and LastModified are
            // non-nullable datetimeoffset values that keep their UTC offset. FinalStepCompletedAt
            // is nullable.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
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

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    // IsCancelling, IsCancelled, IsCompleted and IsPaused are four independent bit
                    // columns with no constraint between them, so any combination of them can be
                    // stored.
                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelling")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // This is the model side of the column that Up adds. It is bit NOT NULL with
                    // the name IsPaused, matching the AddColumn call in type, nullability and
                    // table, so the target model agrees with the database once Up has run.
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

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Tags")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // WorkerLeases is the only nullable blob on this entity. Plan, Tags and
                    // WorkerPools are required and cannot be NULL.
                    b.Property<byte[]>("WorkerLeases")
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    // ProcessExecutions is the table that Up and Down alter. Unlike most tables
                    // here, its name is not the entity type name.
                    b.ToTable("ProcessExecutions", "Executions");
                });

            // StepExecutionBase roots the step hierarchy, whose subtypes are ProcessStepExecution,
            // ApplyRetentionStepExecution, PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution. The root declares no DataVersion. Each subtype
            // declares its own DataVersion, and all four map to the single rowversion column of
            // this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // ReleasePackageLocksStepExecution has 32 characters, the longest value stored
                    // here and within the cap. The other names have between 17 and 27 characters.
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

                    // ProcessExecutionId is nullable, and both its index and its relationship are
                    // declared on ProcessStepExecution, not on this root.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // ServiceMessage rows have a generated Guid Id and optionally belong to a
            // ScriptExecution through the ServiceMessages collection, with cascade. Their
            // name/value pairs live in ServiceMessageProperty, linked by the PropertiesList
            // collection with cascade.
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

            // SensitiveValueMaskerState<WriteEventArgs> is a closed generic entity with a string
            // key. Its required SensitiveValues text is stored as a single nvarchar(max) value,
            // and its optional SensitiveDataMaskStateId links it to a mask state.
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

            // WriteEventArgs rows are referenced by DeferredActionArgs. ProgressPercentage is a
            // NOT NULL int, and no check constraint limits it to 0 through 100.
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

            // DeferredActionArgs<WriteEventArgs> rows belong to a SensitiveDataMaskState through
            // its DeferredActionArgsList collection. Each row carries an int Order, which no
            // unique index covers, and optionally references a WriteEventArgs. Both links cascade.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The model property is SensitiveDataMaskStateId, but its column is named
                    // SensitiveDataMaskState<WriteEventArgs>Id. Hand-written SQL must use this
                    // bracketed column name, not the property name.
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

            // SensitiveDataMaskState<WriteEventArgs> has only a key and a nullable LastSearchPath.
            // Its deferred actions are stored in their own table, and SensitiveValueMaskerState
            // rows refer to it without a declared delete behaviour.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // This subtype stores HasTimedOut in the shared BaseActionTimeoutExecution table.
            // Because the column belongs only to the subtype, it is nullable there and NULL for
            // rows of the base type.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<bool>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            // This subtype adds an optional, indexed link to a ServerActionHandlerExecution.
            // Because the link uses Restrict, that handler execution cannot be deleted while this
            // row references it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ServerActionHandlerExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ServerActionHandlerExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // NewActionDispatcherExecution adds a required TargetManifest blob and four optional
            // Guid links: to an error, to a guidance row, and to worker leasing and releasing
            // executions. All four use Restrict. It is also the only dispatcher subtype with a
            // configured relationship to ProcessExecutions.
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

                    // The index is declared from the subtype but covers the ProcessExecutionId
                    // column of the whole shared BaseDispatcherExecution table.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                    b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
                });

            // Worker is a nullable blob added to the shared leasing table. It is NULL for rows of
            // the base type.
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

            // HealthCheckId is required for this subtype only. In the shared table, the column is
            // nullable for rows of the base type.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<string>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            // HealthCheckActionHandlerExecution needs two Guid links. Deleting the
            // HealthCheckExecution is refused while this row exists, whereas deleting the
            // UpdateMachinesInDeploymentExecution also deletes this row. Email and Manual rows
            // store NULL in both columns.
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

            // ProcessStepExecution adds a nullable, indexed ParallelMachineExecutionId with
            // Restrict, and it carries the process link and the index for the ProcessExecutionId
            // column inherited from the root.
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

                    // This index covers ProcessExecutionId for every row of the shared
                    // StepExecutionBase table, not only for process steps.
                    b.HasIndex("ProcessExecutionId");

                    b.HasDiscriminator().HasValue("ProcessStepExecution");
                });

            // ApplyRetentionStepExecution adds a required OctoParallel blob and owns
            // MachineRetentionExecutions through ApplyRetentionStepExecutionId with cascade.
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

            // PackageAcquisitionExecution adds a required CurrentPhase text column and a required
            // blob of dependencies. Its AcquisitionTaskPlanExecutions collection is deleted with
            // it.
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

            // From here the model declares relationships, now that every entity's columns exist. A
            // TaskLogState belongs to at most one ProcessExecution and appears in its
            // TaskLogStates collection, and deleting the process execution deletes these rows.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No delete behaviour is named here, so the optional default ClientSetNull
                    // applies, which is NO ACTION in the database. Deleting a masker state that a
                    // TaskLogState still references fails, unless EF has nulled the tracked
                    // references first.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // The same owned type is attached three times, as DebugState, ErrorState and
                    // OutputState, all in the ScriptOutputFilterState table. EF keeps the columns
                    // apart by prefixing each with its navigation name, for example
                    // DebugState_BufferString. Each part uses the owner's Id as its own key.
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

                    // Marking the three navigations as required means a ScriptOutputFilterState
                    // must always be saved with all three parser states. Together with their
                    // required BufferString and State values, this keeps those columns NOT NULL.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // CalamariExecution to Error uses cascade. Deleting a KnownExecutionError
                    // deletes every CalamariExecution that points at it, and that delete continues
                    // into the dependents of those rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is stored inside the CalamariExecution table and
                    // keyed by its Id. Its navigation is not marked required, so a
                    // CalamariExecution can be saved without target details.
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
                    // This is the one-to-one relationship that the unique index enforces. Deleting
                    // a CalamariExecution deletes its ScriptExecution, which deletes its
                    // ServiceMessages and then their properties. So deleting a ProcessExecution
                    // runs through CalamariExecution, then ScriptExecution, then ServiceMessage,
                    // then ServiceMessageProperty.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Unlike CalamariExecution, ScriptExecution uses Restrict for Error. A
                    // KnownExecutionError that is still referenced by a ScriptExecution cannot be
                    // deleted directly.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            // Deleting a MachineExecution cascades to its ActionExecutions. The optional link from
            // MachineExecution only affects rows where the column is set.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A TransientErrorDetectionForActionDispatcherExecution cannot be deleted
                    // while an ActionExecution still points at it. The reference must be cleared
                    // first.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    // Deleting a BaseCalamariCommandExecution removes the ActionExecutorExecution
                    // rows that point at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", "CalamariCommandExecution")
                        .WithMany()
                        .HasForeignKey("CalamariCommandExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No delete behaviour is set here, so the optional default ClientSetNull
                    // applies, as for the other unnamed links.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", "ScriptOutputActionExecution")
                        .WithMany()
                        .HasForeignKey("ScriptOutputActionExecutionId");

                    b.Navigation("CalamariCommandExecution");

                    b.Navigation("ScriptOutputActionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    // ActionRetryExecution is deleted together with its timeout execution. Its
                    // DelayExecution link uses Restrict, so a delay row cannot be deleted while a
                    // retry row still refers to it.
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
                    // This link completes a cascade chain. Deleting an ActionExecutorExecution
                    // deletes its BaseActionTimeoutExecution rows, and those deletions in turn
                    // delete the ActionRetryExecution rows whose ActionTimeoutExecutionId points
                    // at them.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionExecutorExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
                {
                    // This link is required and cascades. Every interruption-creation row belongs
                    // to a process execution and is removed with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    // Deleting a KnownExecutionError cascades to the interruption rows that name
                    // it. Guidance tables point at interruptions with Restrict, so the whole
                    // delete is refused while any guidance row still references an affected
                    // interruption.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // The leasing and releasing tables each require a process execution and are removed
            // with it. NewActionDispatcherExecution points at them with Restrict, which can block
            // that cascade while such references remain.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    // This is a one-to-one relationship whose foreign key is on
                    // CurrentlyExecutingStepsExecution and whose navigation is on
                    // ProcessExecution. The unique index ensures at most one such row per process
                    // execution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("CurrentlyExecutingStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    // This is an optional cascade: only delay rows with a StepExecutionId are
                    // removed when their step is deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    // Guidance rows are deleted along with their dispatcher execution. Their
                    // reference to an interruption uses Restrict.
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
                    // GuidanceForNewActionDispatcherExecution is deleted together with its
                    // ActionRetryExecution.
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
                    // This link is required and cascades. Each MachineExecution must belong to a
                    // step, and deleting the step also deletes its machine executions and their
                    // action executions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    // A slot's CurrentExecution uses Restrict. Deleting a MachineExecution would
                    // cascade to the PlannedExecution<MachineExecution> rows whose WorkItemId
                    // names it, but that delete is refused while a slot's CurrentExecutionId still
                    // points at one of those planned rows.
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
                    // This is an optional cascade: only parallel machine executions with a
                    // ProcessExecutionId are removed with their process execution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    // PlannedExecutions uses Restrict to its ParallelMachineExecution, whereas the
                    // slots cascade from it. A parallel machine execution can therefore only be
                    // deleted once its planned executions have been detached or removed.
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
                    // The step-level counterpart uses the same split. Planned executions refer to
                    // CurrentlyExecutingStepsExecution with Restrict, the KnownExecutionError link
                    // also uses Restrict, and WorkItem cascades from StepExecutionBase.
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
                    // Required and cascading: each machine-retention guidance row must have its
                    // RetentionPolicyExecution and is deleted with it.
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
                    // Deleting an ApplyRetentionStepExecution deletes its
                    // MachineRetentionExecutions, but only rows where
                    // ApplyRetentionStepExecutionId is set.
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
                    // Required and cascading: deleting a GuidanceForMachineRetentionExecution
                    // removes its transient-error rows, subject to the Restrict link from
                    // MachineRetentionExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    // A step slot cannot let its current planned execution be deleted while it
                    // still references it. The slot itself is deleted with its parent.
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
                    // An optional cascade: deleting a GuidanceForActionDispatcherExecution removes
                    // the transient-error detection rows that point at it.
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
                    // This is the self-reference behind the error chain. It uses Restrict, so an
                    // error must be deleted before the error it wraps can be deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    // An optional cascade from PackageAcquisitionExecution: plan rows with NULL in
                    // PackageAcquisitionExecutionId stay when a package acquisition is deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Deleting a ScriptExecution removes its ServiceMessages, and through the next
                    // relationship their properties.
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
                    // No delete behaviour is set here, so the optional default ClientSetNull
                    // applies to this reference.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Both links cascade. A deferred action row is removed with its
                    // WriteEventArgs, or with its mask state.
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
                    // Restrict: a ServerActionHandlerExecution cannot be deleted while an
                    // old-style dispatcher references it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                        .WithMany()
                        .HasForeignKey("ServerActionHandlerExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ServerActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    // Every optional link from NewActionDispatcherExecution uses Restrict, except
                    // the required process link, which cascades. Deleting a process execution
                    // removes these dispatchers, but an error, guidance row, or leasing or
                    // releasing execution that a dispatcher references cannot be deleted on its
                    // own.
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
                    // WorkerLeasedDetails is stored in the BaseWorkerLeasingExecution table and
                    // shares the owner's Guid key. Its four required strings belong to this
                    // subtype's rows only.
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

                            // Because the owned part shares a table that has a rowversion token,
                            // EF maps this shadow property onto the same DataVersion column.
                            // Saving a change to the owned details alone still checks and
                            // refreshes the row's version.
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
                    // The releasing subtype stores its own WorkerLeasedDetails copy, with the same
                    // DataVersion sharing, in BaseWorkerReleasingExecution.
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
                    // Deleting a CalamariExecution removes the EventBasedCalamariCommandExecution
                    // rows that point at it, and through them their ActionExecutorExecution rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    // HealthCheckExecution uses Restrict, while
                    // UpdateMachinesInDeploymentExecution uses cascade. Both are required for this
                    // subtype, as described for its columns.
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
                    // Both interruption links are required and use Restrict. A creation or
                    // wait-for-interruption row cannot be deleted while a manual handler
                    // references it.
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
                    // Restrict to ParallelMachineExecution and cascade from ProcessExecution.
                    // Deleting the process execution removes its process steps through
                    // ProcessExecutionId.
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

            // This marks the one-to-one CurrentScriptExecution as requiring its dependent
            // ScriptExecution. The database cannot enforce this, because the foreign key sits on
            // ScriptExecution, so only EF checks it.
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

            // ProcessExecution exposes only these two navigations. Its other dependent tables link
            // to it without a navigation property, and they are reached only by querying their
            // ProcessExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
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

            // MachineRetentionExecutions and AcquisitionTaskPlanExecutions are the collections
            // that the cascading links above fill for these step subtypes.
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
