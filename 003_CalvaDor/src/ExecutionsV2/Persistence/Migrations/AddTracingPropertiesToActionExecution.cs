/*
 * Adds three tracing columns to the Executions.ActionExecution table and records the EF Core model
 * that results. Up adds SpanId and TraceParent as non-null fixed-length strings, with an
 * empty-string default to fill rows already present. It also adds StartTime as a nullable
 * datetimeoffset. Down drops the same three columns and discards whatever they hold.
 * BuildTargetModel rebuilds the whole Executions model from string entity names in three passes:
 * first columns, keys, indexes and TPH discriminators, then relationships and owned types, then
 * principal-side navigations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// EF Core finds this migration through these attributes. DbContext binds it to
    /// ExecutionsDbContext. The Migration id fixes where it falls in the ordered list of
    /// migrations, and it is the key written to the migrations history table once Up succeeds. If
    /// the id changes after the migration has been applied to a database, EF treats it as new there
    /// and runs Up again, which fails because the columns already exist.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250916053303_AddTracingPropertiesToActionExecution")]
    public class AddTracingPropertiesToActionExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SpanId is added as NOT NULL. SQL Server accepts that on a table that already has
            // rows only when a default is given, so the empty-string default fills the existing
            // ActionExecution rows. char(16) is fixed length: a longer value fails on insert with
            // a truncation error, and a shorter one is padded with trailing spaces when stored.
            // The type and nullability must match the SpanId entry for ActionExecution in
            // BuildTargetModel, or the next scaffolded migration will try to alter the column.
            migrationBuilder.AddColumn<string>(
                name: "SpanId",
                schema: "Executions",
                table: "ActionExecution",
                type: "char(16)",
                nullable: false,
                defaultValue: "");

            // StartTime is nullable, so no default is needed. Rows that existed before this
            // migration read back as null, and code that reads StartTime from ActionExecution has
            // to handle that. datetimeoffset keeps the UTC offset alongside the time, matching the
            // DateTimeOffset? property in the target model.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "StartTime",
                schema: "Executions",
                table: "ActionExecution",
                type: "datetimeoffset",
                nullable: true);

            // TraceParent follows the SpanId pattern: NOT NULL with an empty-string default so
            // existing rows can be filled, and fixed at char(55). A value longer than 55
            // characters cannot be stored, and a shorter one is space-padded. Rows created before
            // this migration hold the default, not a recorded value, so IsRequired being satisfied
            // says nothing about whether a trace was captured.
            migrationBuilder.AddColumn<string>(
                name: "TraceParent",
                schema: "Executions",
                table: "ActionExecution",
                type: "char(55)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping the three columns. Values recorded in them are lost,
            // and running Up again brings back only the defaults and nulls. Each drop names the
            // Executions schema explicitly, matching the AddColumn calls.
            migrationBuilder.DropColumn(
                name: "SpanId",
                schema: "Executions",
                table: "ActionExecution"
                );

            // StartTime has no default constraint, so dropping it needs only the column drop. For
            // SpanId and TraceParent, the SQL Server migrations generator first removes the
            // default constraint that Up created, because SQL Server refuses to drop a column that
            // still has one.
            migrationBuilder.DropColumn(
                name: "StartTime",
                schema: "Executions",
                table: "ActionExecution"
                );

            // After this drop ActionExecution is back to its shape before the migration. The order
            // of the three drops does not matter, because no index, key or foreign key in the
            // model refers to these columns.
            migrationBuilder.DropColumn(
                name: "TraceParent",
                schema: "Executions",
                table: "ActionExecution"
                );
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // BuildTargetModel describes the full model as it stands once Up has run. Entity types
            // are named by strings, not CLR types, so this stays valid if those classes are later
            // renamed or removed. EF Core scaffolds new migrations against the model snapshot, not
            // this method, so it should describe only this point in time. HasDefaultSchema makes
            // Executions the schema for tables that name none. MaxIdentifierLength 128 is the
            // length EF shortens generated key, index and constraint names to.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.20")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets SQL Server identity columns as the value-generation strategy for numeric keys
            // generated by convention. Every key in this model is a string or a Guid, so no column
            // here takes an identity from it.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState opens the first pass, which only declares columns, keys and indexes.
            // Its foreign keys to ProcessExecution and to the masker state are added in the
            // relationship pass further down, after the entities they point at have been declared.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys, and string columns used in an index or foreign key, are
                    // nvarchar(450). At 2 bytes per character that is 900 bytes, the SQL Server
                    // limit for a clustered index key. nvarchar(max) columns cannot be index keys
                    // at all.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // CorrelationId is required but not indexed, so it can be nvarchar(max). A
                    // lookup by it has no index to seek on.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    // ProcessExecutionId and SensitiveValueMaskerStateId are nullable, so a
                    // TaskLogState row can exist with neither a process execution nor a masker
                    // state.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // These two indexes back the foreign keys declared later. SQL Server does not
                    // index foreign key columns on its own, so without them, joins and cascade
                    // checks on these columns would scan the table.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // ScriptOutputFilterState holds three nullable text columns here. Its three
            // ServiceMessageParserState parts are owned types declared in the relationship pass.
            // They are stored as extra columns in this same ScriptOutputFilterState table, not in
            // tables of their own.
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

            // CalamariExecution is keyed by a string Id and belongs to one ProcessExecution
            // through the required ProcessExecutionId. Its one-to-one CurrentScriptExecution and
            // its owned ExecutionTargetDetails columns are configured further down.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // ActionExecutionId, MachineExecutionId and StepExecutionId are plain
                    // nvarchar(max) strings with no relationship configured. The database does not
                    // check that the rows they name exist, and it cannot index these columns.
                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // Required byte[] properties such as CalamariExecutionParameters map to NOT
                    // NULL varbinary(max). EF sends the array as given, so the caller must set a
                    // non-null array before SaveChanges, or the insert is rejected.
                    b.Property<byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion is a SQL Server rowversion, which the database changes on each
                    // insert and update. As a concurrency token, EF puts the value it loaded into
                    // the WHERE clause of its UPDATE and DELETE. If another writer changed the row
                    // first, no row matches and SaveChanges throws DbUpdateConcurrencyException,
                    // so two writers cannot silently overwrite the same row. The same
                    // configuration appears on many entities below.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // ErrorId is optional. When set, it points to a KnownExecutionError, and the
                    // cascade configured later means that deleting that error also deletes this
                    // CalamariExecution.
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

                    // ProcessExecutionId is required and indexed, hence nvarchar(450). It is the
                    // foreign key whose cascade removes this row when its ProcessExecution is
                    // deleted.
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

                    // ToolExecutionAttempts and ToolInstallationAttempts are non-nullable int
                    // columns, so a new object is inserted with 0 unless code sets them. The
                    // database enforces no upper or lower bound on them.
                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    // Worker is nullable varbinary(max), unlike the required binary columns above,
                    // so a row without a worker stores NULL here.
                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution is the dependent side of a one-to-one with CalamariExecution.
            // CalamariExecutionId is required and has a unique index, so each CalamariExecution
            // can have at most one ScriptExecution row.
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

                    // ExitCode is int? mapped to a nullable int, so null stays distinct from an
                    // exit code of 0.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // IsolationMutexTimeout maps TimeSpan? to the SQL Server time type. That type
                    // holds only values from 00:00:00 up to just under 24 hours, so a timeout of a
                    // day or more, or a negative one, cannot be stored.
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

                    // ScriptOutputFilterStateId is an optional link to ScriptOutputFilterState. It
                    // is nvarchar(450) because it is indexed.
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

                    // This unique index is what makes the CalamariExecution link one-to-one in the
                    // database. Inserting a second ScriptExecution with the same
                    // CalamariExecutionId fails with a duplicate key error.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // ActionExecution is the entity this migration changes. Its block lists SpanId,
            // StartTime and TraceParent exactly as Up creates them, and those three entries have
            // to stay in step with the AddColumn calls.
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

                    // ExecutionOrder is a non-null int with no index and no unique constraint, so
                    // two action executions can hold the same value.
                    b.Property<int>("ExecutionOrder")
                        .HasColumnType("int");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // MachineExecutionId is nullable, so an ActionExecution can exist outside any
                    // MachineExecution. When it is set, deleting that MachineExecution deletes
                    // this row through the cascade configured later.
                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SpanId is required char(16), as Up adds it. IsRequired only means NOT NULL,
                    // so rows filled by Up's default satisfy it even though no span was recorded
                    // for them.
                    b.Property<string>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    // StartTime is the only one of the three new columns that allows NULL.
                    b.Property<DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    // TraceParent is required char(55), matching Up. Because the column is fixed
                    // length, values read back from the database are 55 characters long, including
                    // any trailing padding.
                    b.Property<string>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    // TransientErrorDetectionExecutionId is an optional Guid link to
                    // TransientErrorDetectionForActionDispatcherExecution. The relationship is
                    // Restrict, so that detection row cannot be deleted while this ActionExecution
                    // still points at it.
                    b.Property<Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("UseDeploymentTargetOnBehalfOf")
                        .HasColumnType("bit");

                    b.Property<string>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Both indexes back foreign keys. Neither covers the three tracing columns, so
                    // queries that filter by SpanId or TraceParent have no index to use.
                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    b.ToTable("ActionExecution", "Executions");
                });

            // ActionExecutorExecution has a Guid key without ValueGeneratedOnAdd, so EF does not
            // generate the Id, and the creating code must assign one before the entity is added.
            // Keys that do carry ValueGeneratedOnAdd, such as BaseInterruptionCreationExecution's,
            // get a Guid from EF when the entity is added.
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

                    // ExecutionTimeout is subject to the same under-24-hour range of the time type
                    // as IsolationMutexTimeout.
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

            // ActionResumptionExecution is the root of a table-per-hierarchy set. It and
            // ManualActionHandlerResumptionExecution share the ActionResumptionExecution table,
            // and the Discriminator column tells EF which CLR type each row is materialised as.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // The discriminator column is nvarchar(55). The longest value in this
                    // hierarchy, ManualActionHandlerResumptionExecution, is 38 characters. A
                    // subtype whose discriminator value exceeds 55 characters could not be saved
                    // at this length.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<Guid>("GuidanceExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("OrdinalIndex")
                        .HasColumnType("int");

                    b.Property<string>("StepId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // GuidanceExecutionId is unique, so each GuidanceForActionResumptionExecution
                    // has at most one resumption row. The required relationship configured later
                    // deletes that row when the guidance row is deleted.
                    b.HasIndex("GuidanceExecutionId")
                        .IsUnique();

                    b.ToTable("ActionResumptionExecution", "Executions");

                    // Rows of the base type itself carry ActionResumptionExecution as their
                    // discriminator value.
                    b.HasDiscriminator().HasValue("ActionResumptionExecution");

                    // UseTphMappingStrategy keeps the base type and its derived types in one
                    // table. Columns that only a derived type declares become nullable there,
                    // because rows of the other types leave them empty.
                    b.UseTphMappingStrategy();
                });

            // ActionRetryExecution has a caller-assigned Guid key and optional links to a timeout
            // execution and a delay execution. Those links are configured later with Cascade and
            // Restrict respectively.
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
                    // columns with no check constraint, so the database itself accepts any value,
                    // including negatives.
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

            // The hierarchy rooted here adds EventBasedActionTimeoutExecution and its HasTimedOut
            // column. This Discriminator is capped at 34 characters, and
            // EventBasedActionTimeoutExecution uses 32 of them.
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

                    // The 34-character limit covers both values stored here:
                    // BaseActionTimeoutExecution is 26 characters and the derived value is 32.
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

                    b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseDispatcherExecution shares its table with EventBasedOldActionDispatcherExecution
            // and NewActionDispatcherExecution. The longest of their discriminator values,
            // EventBasedOldActionDispatcherExecution, is 38 characters and fits the 55-character
            // column.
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

                    // ProcessExecutionId is required on the base type. The relationship to
                    // ProcessExecution and the index on this column are declared on the
                    // NewActionDispatcherExecution subtype further down, not here.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.ToTable("BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionCreationExecution has no DataVersion, so its rows get no concurrency
            // check. Its Guid key is generated by EF when the entity is added, unlike the
            // caller-assigned keys elsewhere.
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

                    b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionExecution must belong to a ProcessExecution and must reference a
            // KnownExecutionError through ExecutionErrorId. Both relationships cascade, so
            // deleting either parent removes the interruption row.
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

            // BaseWaitForInterruptionExecution, like the creation execution above, is a minimal
            // TPH root: an EF-generated Guid key, a discriminator and IsCompleted, with no
            // concurrency token.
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

            // The BaseWorkerLeasingExecution table also stores the Worker column and the owned
            // WorkerLeasedDetails of EventBasedWorkerLeasingExecution. That subtype's name is 32
            // characters, within the 34-character discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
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

            // This discriminator column is capped at 34 characters, and
            // EventBasedWorkerReleasingExecution is exactly 34 long (10 + 6 + 9 + 9 for
            // EventBased, Worker, Releasing, Execution). A longer subtype value would not fit.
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

            // EventBasedCalamariCommandExecution is also exactly 34 characters (10 + 8 + 7 + 9),
            // filling this 34-character Discriminator.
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

            // CurrentlyExecutingStepsExecution is the principal for step slots, planned step
            // executions and errors. Its ProcessExecutionId is nvarchar(max) with no relationship,
            // so the database does not check it. ProcessExecution points back to this entity
            // through its own nullable CurrentlyExecutingStepsExecutionId.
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
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // BaseDelayExecution's StepExecutionId is optional. When it is set, deleting that
            // StepExecutionBase row deletes the delay through the cascade configured later.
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

            // GuidanceForActionDispatcherExecution points to a BaseDispatcherExecution through
            // ExecutionId and optionally to an interruption execution.
            // GuidanceForNewActionDispatcherExecution and GuidanceForMachineRetentionExecution
            // repeat this column set, but they have their own tables and point at other execution
            // types.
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

                    // RelatedDocumentIds is one required nvarchar(max) string rather than a child
                    // table, so the database cannot index, query or constrain the individual ids
                    // it holds.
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

            // GuidanceForActionResumptionExecution repeats the guidance columns and adds a
            // required one-to-one link to TransientErrorDetectionForActionResumptionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ActionIsRequiredToRun")
                        .HasColumnType("bit");

                    b.Property<string>("ActionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Here DataVersion is a required varbinary(max) with no concurrency token and
                    // no value generation. The database does not fill it, and EF does not compare
                    // it on update, so a non-null array has to be set before the row is inserted.
                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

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

                    // TransientErrorDetectionExecutionId is a non-null Guid with a unique index,
                    // the dependent side of a one-to-one. Each detection execution has at most one
                    // guidance row pointing at it, and deleting the detection execution deletes
                    // that row.
                    b.Property<Guid>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId")
                        .IsUnique();

                    b.ToTable("GuidanceForActionResumptionExecution", "Executions");
                });

            // GuidanceForNewActionDispatcherExecution has the same guidance columns. Its
            // ExecutionId points to an ActionRetryExecution, as configured in the relationship
            // pass, and deleting that retry execution deletes this row.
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

            // HealthCheckExecution is a TPH root for EventDrivenHealthCheckExecution, whose
            // HealthCheckId column sits in this same table. EF generates the Guid key when the
            // entity is added.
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

            // MachineExecution uses the same SpanId, StartTime and TraceParent column types that
            // Up gives ActionExecution. It is the principal of the ActionExecutions collection.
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

                    b.Property<string>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    // StepExecutionId is required and indexed. The cascade from StepExecutionBase
                    // deletes machine executions along with their step, and from there their
                    // ActionExecution rows.
                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // MachineExecutionParallelSlot ties a ParallelMachineExecution to the planned machine
            // execution it currently holds. CurrentExecutionId may be null. Its Restrict link
            // stops that planned execution from being deleted while a slot still refers to it.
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

            // ParallelMachineExecution's ProcessExecutionId is nullable here, so a row can exist
            // without a process. When it is set, deleting the process cascades to this row.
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

            // The generic type PlannedExecution<T> appears twice, once per type argument. Each
            // closed type is a separate entity with its own table, and its full generic name
            // serves as the entity name string.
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

                    // The table name contains angle brackets, which SQL Server accepts only as a
                    // delimited identifier. EF quotes it, but hand-written SQL has to write it in
                    // brackets, for example [Executions].[PlannedExecution<MachineExecution>].
                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // The StepExecutionBase variant adds CurrentlyExecutingStepsExecutionId and ErrorId.
            // WorkItemId links to the step with Cascade, while the two added links are Restrict.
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

            // ResumeCurrentStepsExecution has a string key. The unique index on ProcessExecutionId
            // limits it to at most one row per ProcessExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.ToTable("ResumeCurrentStepsExecution", "Executions");
                });

            // BaseScriptOutputActionExecution must belong to a StepExecutionBase row, and deleting
            // the step deletes it. ActionExecutorExecution refers to it through an optional link
            // with EF's default delete behaviour.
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

            // ServerActionHandlerExecution's subtypes are EmailActionHandlerExecution,
            // HealthCheckActionHandlerExecution and ManualActionHandlerExecution. The longest,
            // HealthCheckActionHandlerExecution, is 33 characters against the 34-character
            // discriminator.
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

                    b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                    b.UseTphMappingStrategy();
                });

            // GuidanceForMachineRetentionExecution's ExecutionId is a required string pointing to
            // a RetentionPolicyExecution. That makes it nvarchar(450), where the other guidance
            // tables use a Guid.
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

            // MachineRetentionExecution belongs optionally to an ApplyRetentionStepExecution,
            // which deletes it by cascade. It may also reference a
            // TransientErrorDetectionForMachineRetentionExecution through a Restrict link.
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

                    // CurrentRetentionPolicySetIndex is a plain int stored next to the
                    // RetentionPolicySets blob. Nothing in the schema ties this index to the
                    // number of sets held in that blob.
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

            // RetentionPolicyExecution requires a StepExecutionBase row and is deleted with it.
            // The GuidanceForMachineRetentionExecution rows that point at it are then deleted by
            // their own cascade.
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

            // This detection execution must point at a GuidanceForMachineRetentionExecution, and
            // deleting that guidance row deletes it. The chain runs from RetentionPolicyExecution
            // to guidance to detection. MachineRetentionExecution refers to the detection row with
            // Restrict, so a cascade that reaches a detection row still referenced by a machine
            // retention row fails.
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

            // StepsExecutionParallelSlot mirrors MachineExecutionParallelSlot for steps. It
            // belongs to a CurrentlyExecutingStepsExecution, which deletes it by cascade. Its
            // optional CurrentExecutionId points to a PlannedExecution<StepExecutionBase> with
            // Restrict.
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

            // TransientErrorDetectionForActionDispatcherExecution optionally wraps a
            // GuidanceForActionDispatcherExecution through ExecutionId. ActionExecution refers to
            // it with Restrict.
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

            // This entity has the same plain varbinary(max) DataVersion as its guidance row, with
            // no concurrency check. It must belong to a ResumeCurrentStepsExecution. Deleting a
            // ProcessExecution cascades to its ResumeCurrentStepsExecution, then to these rows,
            // then to their guidance rows, then to the ActionResumptionExecution rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ResumeCurrentStepsExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ResumeCurrentStepsExecutionId");

                    b.ToTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
                });

            // The one subtype of UpdateMachinesInDeploymentExecution,
            // EventDrivenUpdateMachinesInDeploymentExecution, is 46 characters, within the
            // 55-character discriminator. The root belongs to a ProcessExecution and is deleted
            // with it.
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

            // KnownExecutionError rows can chain through InnerErrorId and can be listed under a
            // CurrentlyExecutingStepsExecution or a ParallelMachineExecution through AllErrors.
            // All three links are Restrict. A steps execution, a parallel execution or an inner
            // error cannot be deleted while a KnownExecutionError row still refers to it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    // InnerErrorId points back into this same table. When one error wraps another,
                    // the outer row holds the inner row's Id, so the outer row has to be deleted
                    // or unlinked before the inner one can go.
                    b.Property<Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("InnerErrorId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // AcquisitionTaskPlanExecution optionally belongs to a PackageAcquisitionExecution,
            // which deletes it by cascade. Its ProcessExecutionId and StepExecutionId are unlinked
            // nvarchar(max) strings.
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

            // ProcessExecution is the root that many execution rows hang from. Deleting one
            // cascades to its task log states, CalamariExecutions, interruptions, worker leasing,
            // worker releasing, health check, machine-update, parallel machine and new-dispatcher
            // executions, its ResumeCurrentStepsExecution and its ProcessStepExecution rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Created and LastModified are non-null datetimeoffset columns, so a new row
                    // gets the CLR default value unless code sets them. FinalStepCompletedAt is
                    // the nullable timestamp.
                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("ExecutionMetrics")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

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

                    // ServerTaskId is capped at nvarchar(50) instead of the 450 used for other
                    // indexed strings, so an id longer than 50 characters cannot be saved.
                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ProcessExecution stores SpanId as char(16) and TraceId as char(32), but no
                    // TraceParent. The step, machine and action tables store SpanId and
                    // TraceParent but no TraceId.
                    b.Property<string>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<byte[]>("Tags")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("TraceId")
                        .IsRequired()
                        .HasColumnType("char(32)");

                    b.Property<byte[]>("WorkerLeases")
                        .HasColumnType("varbinary(max)");

                    b.Property<byte[]>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    // The index gets the explicit name IX_ServerTaskId instead of EF's
                    // conventional IX_ProcessExecutions_ServerTaskId. Scripts or hints that name
                    // this index have to use IX_ServerTaskId.
                    b.HasIndex("ServerTaskId")
                        .HasDatabaseName("IX_ServerTaskId");

                    // The table is named ProcessExecutions, plural, unlike the entity name.
                    b.ToTable("ProcessExecutions", "Executions");
                });

            // ExecutionsBaseInterruption is a TPH root. Its subtype
            // ExecutionsManualInterventionInterruption adds CanProceed, Notes and an owned
            // ResponsibleUser, all stored in this table. ProcessExecutionId is optional and
            // cascades.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<DateTimeOffset?>("Completed")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("ExecutionsBaseInterruption", "Executions");

                    b.HasDiscriminator().HasValue("ExecutionsBaseInterruption");

                    b.UseTphMappingStrategy();
                });

            // StepExecutionBase is the TPH root for ProcessStepExecution,
            // ApplyRetentionStepExecution, PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution, all in one table. The longest discriminator value,
            // ReleasePackageLocksStepExecution, is 32 of the 34 characters allowed.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // SpanId, StartTime and TraceParent here use the same types as the columns Up
                    // adds to ActionExecution.
                    b.Property<string>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // ServiceMessage and ServiceMessageProperty have EF-generated Guid keys. A message
            // belongs optionally to a ScriptExecution and a property to its message, and deletes
            // cascade down that chain.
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

            // SensitiveValueMaskerState<WriteEventArgs> is another closed generic entity with a
            // bracketed table name. It optionally references a
            // SensitiveDataMaskState<WriteEventArgs>, and TaskLogState references it in turn.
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

            // WriteEventArgs has its own table, which DeferredActionArgs rows point at. Deleting a
            // WriteEventArgs row deletes those rows by cascade.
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

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    // Order is a non-null int with no unique constraint, so two deferred rows can
                    // share the same Order value.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property is SensitiveDataMaskStateId, but its column is named
                    // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL has to use the bracketed
                    // column name, while LINQ queries use the property name.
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

            // SensitiveDataMaskState<WriteEventArgs> is the principal of DeferredActionArgsList
            // and is referenced by masker states. Deleting it deletes its deferred rows by
            // cascade.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // Derived TPH types are declared after the roots, so HasBaseType always names an
            // entity already in the model. ManualActionHandlerResumptionExecution adds no columns,
            // only its discriminator value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                    b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
                });

            // HasTimedOut is a non-null bool on the subtype. Its column sits in the shared table,
            // so EF makes it nullable there, and rows of the base type hold NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<bool>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            // EventBasedOldActionDispatcherExecution adds an optional, indexed
            // ServerActionHandlerExecutionId to the dispatcher table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ServerActionHandlerExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ServerActionHandlerExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // NewActionDispatcherExecution adds links to a detected error, a guidance row, and
            // worker leasing and releasing executions. It also adds the required TargetManifest
            // blob.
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

                    // TargetManifest is required on this subtype. In the shared table, though, its
                    // column has to allow NULL for base and EventBasedOldActionDispatcherExecution
                    // rows, so the database cannot enforce NOT NULL for this subtype alone.
                    b.Property<byte[]>("TargetManifest")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("WorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("WorkerReleasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ErrorDetectedId");

                    b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                    // The ProcessExecutionId index is declared on this subtype, together with its
                    // cascade from ProcessExecution, even though the column belongs to the base
                    // dispatcher type.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            // EventBasedInterruptionCreationExecution adds a required SourceInterruptionId, an
            // unlinked nvarchar(max) string.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                    b.Property<string>("SourceInterruptionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
                });

            // NoOpEventBasedInterruptionExecution adds no columns. Only its discriminator value
            // sets its rows apart in the BaseInterruptionExecution table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            // EventBasedWaitForInterruptionExecution likewise adds nothing but its discriminator
            // value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
                });

            // Worker on EventBasedWorkerLeasingExecution is a nullable binary column in the worker
            // leasing table, next to the owned WorkerLeasedDetails columns.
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

            // CalamariExecutionId links this command execution to a CalamariExecution with
            // Cascade, so deleting the CalamariExecution removes it. In the shared table the
            // column is nullable, and base rows leave it empty.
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

            // EventDrivenHealthCheckExecution's required HealthCheckId becomes a nullable column
            // in the HealthCheckExecution table, empty for base rows.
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

            // EmailActionHandlerExecution adds only a required EmailId string, which has no
            // relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<string>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            // HealthCheckActionHandlerExecution has two non-nullable Guid foreign keys. In the
            // shared ServerActionHandlerExecution table they become nullable columns, empty for
            // email and manual rows.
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

            // ManualActionHandlerExecution has two non-nullable Guid links, which are likewise
            // nullable in the shared table for the other handler types.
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

            // CanProceed is bool?, so a manual intervention row can hold true, false or NULL.
            // Notes is optional free text.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                    b.Property<bool?>("CanProceed")
                        .HasColumnType("bit");

                    b.Property<string>("Notes")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
                });

            // ProcessStepExecution declares DataVersion itself instead of inheriting it. Each step
            // subtype declares the same name and type, so they share one rowversion DataVersion
            // column in the StepExecutionBase table. Rows with the base discriminator have no
            // concurrency token in the model.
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

            // ApplyRetentionStepExecution adds the required OctoParallel blob and its own
            // DataVersion token, and is the principal of MachineRetentionExecutions.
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

            // PackageAcquisitionExecution adds the required CurrentPhase string and
            // DependenciesRequiredByActionBeforeLeasing blob, and owns the
            // AcquisitionTaskPlanExecutions collection.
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

            // ReleasePackageLocksStepExecution adds only a success flag alongside its DataVersion.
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

            // The relationship pass starts here. Each block reopens an entity declared above to
            // add foreign keys, owned types and dependent-side navigations. OnDelete on each link
            // sets the action on the database foreign key.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // Passing null means TaskLogState has no navigation to its ProcessExecution,
                    // only the TaskLogStates collection on the other side. The cascade removes log
                    // states together with their process.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete means EF's default for an optional relationship: the database
                    // foreign key takes no action. Deleting a masker state that log states still
                    // refer to fails, unless EF has those log states loaded and sets their key to
                    // null first.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // ServiceMessageParserState is owned three times under different navigations.
                    // EF prefixes the owned columns with the navigation name, such as
                    // DebugState_BufferString and DebugState_State, so the three copies do not
                    // clash in the one table.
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

                            // The owned part's key is its owner's Id, so it is a one-to-one stored
                            // in the owner's row and never gets a row of its own.
                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // ErrorState uses the same layout, stored in ErrorState_ columns of the same
                    // table.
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

                    // OutputState completes the three copies, stored in OutputState_ columns.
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

                    // Marking the three owned navigations required makes EF expect all three parts
                    // whenever a ScriptOutputFilterState is saved. The owned parts' required
                    // properties then map to NOT NULL columns.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // CalamariExecution depends on both KnownExecutionError and ProcessExecution with
            // cascading deletes. Removing either parent removes the execution and, through the
            // one-to-one cascade, its ScriptExecution.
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

                    // ExecutionTargetDetails is an optional owned part stored in the
                    // CalamariExecution table. It is not marked required, so its columns allow
                    // NULL, and a row without details leaves them all NULL.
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

            // ScriptExecution is deleted with its CalamariExecution. It references its error with
            // Restrict and links to a filter state with EF's optional default.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict here means a KnownExecutionError cannot be deleted while a
                    // ScriptExecution still points at it, even though CalamariExecution cascades
                    // from the same error table.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // No OnDelete, so deleting a filter state does not touch ScriptExecution rows
                    // in the database. EF clears the key only on ScriptExecution rows it is
                    // tracking.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            // ActionExecution is removed with its MachineExecution and holds a Restrict link to
            // its transient error detection execution. Neither relationship involves the three
            // columns this migration adds.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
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

            // ActionExecutorExecution cascades from its CalamariCommandExecution, so deleting the
            // command row deletes the executor row. Its ScriptOutputActionExecution link uses EF's
            // default optional behaviour.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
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

            // With WithOne, EF cannot infer which side holds the key, so HasForeignKey names the
            // dependent type, ActionResumptionExecution. Deleting the guidance row deletes its
            // resumption row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", null)
                        .WithOne("Execution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", "GuidanceExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Deleting a timeout execution deletes the retry executions that use it. A delay
            // execution, on the other hand, cannot be deleted while a retry execution still points
            // at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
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

            // A timeout execution cascades from its ActionExecutorExecution, which cascades from
            // its CalamariCommandExecution. Deleting one command row can therefore reach timeout,
            // retry and GuidanceForNewActionDispatcherExecution rows several links away.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionExecutorExecution");
                });

            // Both links are required and cascade, so an interruption execution always has an
            // error and a process. Guidance rows point at it with Restrict, which blocks its
            // deletion while they remain.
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

            // Worker leasing executions must belong to a ProcessExecution and are deleted with it.
            // NewActionDispatcherExecution points at them with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Worker releasing executions follow the same rule as leasing executions: required
            // process, deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // A delay's link to its step is optional and cascading. ActionRetryExecution's
            // Restrict link to the delay can make that cascade fail when a step is deleted.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a dispatcher execution cascades to its guidance rows and on to the
            // detection rows that wrap them. An ActionExecution's Restrict reference to such a
            // detection row makes that delete fail.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The detection execution is the principal here. Deleting it cascades to this
                    // guidance row, and from there to its ActionResumptionExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", null)
                        .WithOne("Execution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", "TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("InterruptionExecution");
                });

            // ExecutionId refers to an ActionRetryExecution and cascades. InterruptionExecutionId
            // is optional and Restrict, as in the other guidance types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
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

            // HealthCheckExecution must belong to a process and goes with it.
            // HealthCheckActionHandlerExecution refers to it with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // The link is required, so each MachineExecution row must name an existing
            // StepExecutionBase row. Deleting the step cascades to its machine executions, and
            // then to their ActionExecution rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // CurrentExecution is Restrict, while the owning ParallelMachineExecution cascades, so
            // deleting the parallel execution removes its slots with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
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

            // The process link is optional, so ProcessExecutionId can be null. When it is set,
            // deleting the process cascades here.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Planned machine entries are listed under a ParallelMachineExecution with Restrict
            // and point to their MachineExecution work item with Cascade. Deleting a machine
            // execution removes its planned entries, but a parallel execution cannot be deleted
            // while planned entries still point at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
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

            // The step variant is Restrict towards both CurrentlyExecutingStepsExecution and
            // KnownExecutionError, and cascades from its StepExecutionBase work item.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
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

            // ResumeCurrentStepsExecution is the dependent side of a required one-to-one with
            // ProcessExecution, backed by the unique ProcessExecutionId index, and is deleted with
            // the process.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("ResumeCurrentStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", "ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Script output action executions must belong to a step and are removed with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This guidance type requires a RetentionPolicyExecution and is deleted with it. Its
            // interruption link is Restrict, as in the other guidance types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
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

            // Deleting an ApplyRetentionStepExecution deletes its MachineRetentionExecutions. The
            // Restrict link blocks deleting a detection row while a machine retention row still
            // uses it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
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

            // RetentionPolicyExecution requires its step and is deleted along with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Detection rows require their guidance row and are removed when it is.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            // Deleting a CurrentlyExecutingStepsExecution deletes its slots. Its Restrict links
            // from planned executions and errors make that delete fail while any of those still
            // refer to it.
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

            // The link to the guidance row is optional. When it is set, deleting the guidance row
            // deletes this detection row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Execution");
                });

            // Detection rows belong to a ResumeCurrentStepsExecution through
            // WrappedActionResumptionExecutions and are deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                        .WithMany("WrappedActionResumptionExecutions")
                        .HasForeignKey("ResumeCurrentStepsExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // UpdateMachinesInDeploymentExecution is deleted with its process.
            // HealthCheckActionHandlerExecution cascades from it in turn.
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
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The self-reference has no cascade, so deleting an outer error leaves its
                    // inner error in place.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("InnerError");
                });

            // AcquisitionTaskPlanExecution rows hang off PackageAcquisitionExecution's
            // AcquisitionTaskPlanExecutions collection and are deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // ProcessExecution points at its CurrentlyExecutingStepsExecution with Restrict, so
            // that steps execution cannot be deleted while a process still refers to it. The
            // reverse ProcessExecutionId on CurrentlyExecutingStepsExecution is not a foreign key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "CurrentlyExecutingStepsExecution")
                        .WithMany()
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("CurrentlyExecutingStepsExecution");
                });

            // Interruptions are optional children of a process through the Interruptions
            // collection and are deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("Interruptions")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // A step's error link is Restrict, so a KnownExecutionError cannot be deleted while a
            // step row points at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Error");
                });

            // Deleting a ScriptExecution deletes its service messages, and each of those deletes
            // its properties, so a single delete removes the whole message tree.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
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

            // The masker state's link to its mask state uses EF's optional default, with no action
            // at the database level.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            // DeferredActionArgs depends on two rows, each of which cascades to it: its
            // WriteEventArgs, and the SensitiveDataMaskState that lists it in
            // DeferredActionArgsList.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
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

            // Restrict means a ServerActionHandlerExecution cannot be deleted while an
            // EventBasedOldActionDispatcherExecution row refers to it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                        .WithMany()
                        .HasForeignKey("ServerActionHandlerExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ServerActionHandlerExecution");
                });

            // Only the process link cascades. The error, guidance, leasing and releasing links are
            // Restrict, so those rows cannot be deleted while a NewActionDispatcherExecution still
            // points at them.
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

            // WorkerLeasedDetails is an optional owned part of EventBasedWorkerLeasingExecution.
            // It is stored in WorkerLeasedDetails_ columns of the BaseWorkerLeasingExecution table
            // and keyed by the owner's Id.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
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

                            // The owned part shares its owner's table, so EF adds this shadow
                            // property mapped to the same DataVersion column. A save that changes
                            // only the owned columns therefore still checks and refreshes the
                            // row's rowversion.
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

            // The releasing subtype owns the same WorkerLeasedDetails type. It is stored in the
            // BaseWorkerReleasingExecution table, with its own mapping to that table's DataVersion
            // token.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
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

            // This navigation gives a command execution direct access to its CalamariExecution,
            // whose deletion removes it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CalamariExecution");
                });

            // The health check link is Restrict while the machine-update link cascades. Deleting
            // an UpdateMachinesInDeploymentExecution removes its handler rows, but a
            // HealthCheckExecution still in use cannot be deleted.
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

            // Both links are required and Restrict, so neither the interruption creation execution
            // nor the wait execution can be deleted while this handler row points at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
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

            // ResponsibleUser is an optional owned ExecutionsUser stored in the
            // ExecutionsBaseInterruption table and keyed by the interruption's Id.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Users.ExecutionsUser", "ResponsibleUser", b1 =>
                        {
                            b1.Property<string>("ExecutionsManualInterventionInterruptionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("DisplayName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("EmailAddress")
                                .HasColumnType("nvarchar(max)");

                            // The owned user's Id is an ordinary nullable column, not a key. The
                            // key is ExecutionsManualInterventionInterruptionId.
                            b1.Property<string>("Id")
                                .HasColumnType("nvarchar(max)");

                            // Username is the only required member of ResponsibleUser. Its column
                            // is still nullable in the shared table, because the owned part is
                            // optional and other interruption types store no user.
                            b1.Property<string>("Username")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ExecutionsManualInterventionInterruptionId");

                            b1.ToTable("ExecutionsBaseInterruption", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ExecutionsManualInterventionInterruptionId");
                        });

                    b.Navigation("ResponsibleUser");
                });

            // ProcessStepExecution is deleted with its process and refers to its
            // ParallelMachineExecution with Restrict. That blocks deleting a parallel execution
            // still used by a step.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ParallelMachineExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // The last pass adds principal-side navigations once every relationship
                    // exists. Marking CurrentScriptExecution required tells EF that a
                    // CalamariExecution is expected to have its ScriptExecution, though the
                    // database can only enforce the dependent's foreign key.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    // ServiceMessages is the collection side of the cascade from ScriptExecution
                    // to its messages.
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    // These three collections are the inverse sides of the AllErrors,
                    // ParallelExecutionSlots and PlannedExecutions links declared on the
                    // dependents.
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    // Execution is required on GuidanceForActionResumptionExecution, matching the
                    // one-to-one with ActionResumptionExecution.
                    b.Navigation("Execution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    // ActionExecutions is the collection through which a MachineExecution reaches
                    // the rows that receive this migration's tracing columns.
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    // ParallelMachineExecution exposes the same three collections as
                    // CurrentlyExecutingStepsExecution.
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    // WrappedActionResumptionExecutions lists the detection rows that cascade from
                    // this resume execution.
                    b.Navigation("WrappedActionResumptionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    // Execution is required here, the principal end of the one-to-one with
                    // GuidanceForActionResumptionExecution.
                    b.Navigation("Execution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    // ProcessExecution's navigations cover only Interruptions,
                    // ResumeCurrentStepsExecution and TaskLogStates. Its other children were
                    // configured with null navigations and can be reached only by querying their
                    // tables.
                    b.Navigation("Interruptions");

                    b.Navigation("ResumeCurrentStepsExecution");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // PropertiesList is the collection side of the cascade from a ServiceMessage
                    // to its properties.
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // DeferredActionArgsList is the collection side of the cascade from a mask
                    // state to its deferred rows.
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    // MachineRetentionExecutions is declared on the ApplyRetentionStepExecution
                    // subtype, not on StepExecutionBase, so only that step type exposes it.
                    b.Navigation("MachineRetentionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // AcquisitionTaskPlanExecutions is likewise a subtype-only collection on
                    // PackageAcquisitionExecution.
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
        }
    }
}
