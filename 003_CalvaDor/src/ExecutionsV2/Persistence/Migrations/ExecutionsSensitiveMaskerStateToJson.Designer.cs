using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class ExecutionsSensitiveMaskerStateToJson : Migration
    {
        /// <summary>
        /// Declares the schema this migration leaves behind. Later migrations are diffed against
        /// this model, so any edit here changes which tables, columns, keys and indexes the tooling
        /// thinks the database has. Each entity is declared twice: first its columns, keys and
        /// indexes, then its relationships and owned types further down. A change to one half
        /// without the other produces a different diff.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Every table lands in the Executions schema. Each ToTable call below also names the
            // schema, so changing the default alone moves nothing. MaxIdentifierLength 128 is SQL
            // Server's limit on identifier length; EF shortens longer constraint and index names
            // to fit, and those shortened names are what later diffs will compare against.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.20")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);
            // Makes integer keys SQL Server IDENTITY columns by default. Every key in this model
            // is a string or a Guid, so no column here becomes an identity.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // nvarchar(450) is 900 bytes, which is SQL Server's key size limit for a clustered
                // index. Key and indexed string columns use this width. nvarchar(max) columns
                // cannot be index keys.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // nvarchar(max) means this column cannot be used as an index key. Indexing it
                // later needs a type change to a bounded length.
                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                // Nullable, so a TaskLogState can exist with no owning ProcessExecution. The
                // relationship below is optional.
                b.Property<string>("ProcessExecutionId")
                    .HasColumnType("nvarchar(450)");

                // Required binary blob holding the sensitive value masker's state. The column
                // stays varbinary(max), so however the state is encoded, it is written and read as
                // bytes. A change to this column's type or nullability is what the next model diff
                // picks up as a column alteration, and existing rows must then convert.
                b.Property<byte[]>("SensitiveValueMaskerState")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                // Supports lookup of a process execution's task log states and the foreign key
                // declared further down.
                b.HasIndex("ProcessExecutionId");

                b.ToTable("TaskLogState", "Executions");
            });

            // ScriptOutputFilterState also carries three owned parser states (DebugState,
            // ErrorState, OutputState) declared with its relationships. Their columns live in this
            // same table.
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

                // The required ProcessExecutionId appears on nearly every table at nvarchar(450),
                // so it can be indexed and match ProcessExecution's key width.
                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Nearly every table indexes ProcessExecutionId, which supports loading or
                // removing everything that belongs to one process execution.
                b.HasIndex("ProcessExecutionId");

                b.ToTable("ScriptOutputFilterState", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                // Required serialized blob. Its structure is opaque to the database, so changes to
                // its shape need no migration but must stay readable by the code that deserializes
                // it.
                b.Property<byte[]>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // Required here but with no index or foreign key, so the database does not check
                // that the referenced task log state exists.
                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // rowversion is an 8-byte value that SQL Server assigns on every insert and
                // update. Being a concurrency token, it is added to the WHERE clause of EF's
                // UPDATE and DELETE statements. If another writer changed the row first, zero rows
                // match and EF throws DbUpdateConcurrencyException instead of overwriting.
                // ValueGeneratedOnAddOrUpdate makes EF read the new value back after each save.
                // The application never writes this column.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<System.Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("HasPassedPrecheck")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Stored as nvarchar(max) with no relationship here, unlike ActionExecution's
                // indexed MachineExecutionId.
                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("Platform")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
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

                // Plain int counters. They start at the CLR default of 0 and are bounded only by
                // int.MaxValue.
                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                // Nullable binary. A null means no worker value was stored for this execution.
                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                // Index for the optional Error relationship declared further down.
                b.HasIndex("ErrorId");

                b.ToTable("CalamariExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                // nvarchar(450) so the unique index below can be built on it.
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

                b.Property<System.Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                // Nullable so "not yet exited" (null) can be told apart from an exit code of 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Nullable bigint. How the number is interpreted is up to the entity's own
                // conversion.
                b.Property<long?>("IsolationMutexTimeout")
                    .HasColumnType("bigint");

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

                // Optional reference to a ScriptOutputFilterState. A null means no filter state is
                // attached.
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

                // Unique index: at most one ScriptExecution per CalamariExecution, backing the
                // one-to-one CurrentScriptExecution relationship. Inserting a second row with the
                // same CalamariExecutionId fails with a duplicate key error.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique();

                b.HasIndex("ErrorId");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // ActionExecution keys are strings. Their values are supplied by the application,
            // since no value generation is configured.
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

                // Ordering value for action executions. Nothing here makes it unique.
                b.Property<int>("ExecutionOrder")
                    .HasColumnType("int");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // Optional foreign key to MachineExecution, indexed below. A null means the action
                // execution is not listed under any machine execution.
                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("PlannedActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Fixed-width trace fields follow W3C Trace Context: a span id is 16 hex
                // characters, and a traceparent is "00-" + 32-character trace id + "-" +
                // 16-character span id + "-" + 2-character flags, i.e. 2+1+32+1+16+1+2 = 55. char
                // pads shorter values with trailing spaces, so values must be full length to
                // round-trip unchanged.
                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<System.DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                    .HasColumnType("nvarchar(max)");

                // char(55) fits exactly one traceparent header value of version 00. A longer value
                // is rejected or truncated.
                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                // Optional link to a TransientErrorDetectionForActionDispatcherExecution, indexed
                // for the relationship declared further down.
                b.Property<System.Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("UseDeploymentTargetOnBehalfOf")
                    .HasColumnType("bit");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
            {
                // Guid key with no ValueGeneratedOnAdd. EF assigns nothing, so the caller must set
                // a unique Guid. Two rows left at Guid.Empty collide on the primary key.
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ActionExecutorTargetName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ActionHandlerName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Optional references to TPH hierarchies. Each may point at any subtype row in
                // those tables.
                b.Property<System.Guid?>("CalamariCommandExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<System.Guid?>("ScriptOutputActionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("CalamariCommandExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ScriptOutputActionExecutionId");

                b.ToTable("ActionExecutorExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Discriminator values are type names such as
                // "ManualActionHandlerResumptionExecution" (38 characters). Any name over 55
                // characters needs a wider column.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<System.Guid>("GuidanceExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<int>("OrdinalIndex")
                    .HasColumnType("int");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StepId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ActionResumptionExecution", "Executions");

                // TPH: this type and ManualActionHandlerResumptionExecution share one table, told
                // apart by Discriminator. Any property a subtype adds becomes a nullable column
                // here, even if the subtype marks it required.
                b.HasDiscriminator().HasValue("ActionResumptionExecution");

                // Table-per-hierarchy is set explicitly. Switching strategy would split this table
                // and move data, which a migration would have to handle.
                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // Required serialized specification, stored as varbinary(max).
                b.Property<byte[]>("ActionExecutorExecutionSpecification")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<System.Guid?>("ActionTimeoutExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<System.Guid?>("DelayExecutionId")
                    .HasColumnType("uniqueidentifier");

                // Nullable bigint. A null means no timeout is recorded.
                b.Property<long?>("ExecutionTimeout")
                    .HasColumnType("bigint");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // Retry bounds are plain ints. The database puts no range or ordering check
                // between MaximumRetries and RetryAttempts.
                b.Property<int>("MaximumRetries")
                    .HasColumnType("int");

                b.Property<int>("MinimumBackOffInSeconds")
                    .HasColumnType("int");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryAttempts")
                    .HasColumnType("int");

                b.HasKey("Id");

                // Indexes back the optional timeout and delay relationships declared further down.
                b.HasIndex("ActionTimeoutExecutionId");

                b.HasIndex("DelayExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ActionRetryExecution", "Executions");
            });

            // TPH base for action timeouts. EventBasedActionTimeoutExecution adds HasTimedOut as a
            // nullable bit column in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("ActionExecutorExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Longest value here is "EventBasedActionTimeoutExecution" (32 characters) within
                // nvarchar(34).
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<long?>("ExecutionTimeout")
                    .HasColumnType("bigint");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Backs the optional link to ActionExecutorExecution.
                b.HasIndex("ActionExecutorExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseActionTimeoutExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base shared by EventBasedOldActionDispatcherExecution and
            // NewActionDispatcherExecution. Their extra columns, including TargetManifest, are
            // nullable at the database level because other subtypes leave them empty.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
            {
                b.Property<System.Guid>("Id")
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseDispatcherExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                b.UseTphMappingStrategy();
            });

            // No DataVersion on this table, so concurrent saves of the same row are not detected.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
            {
                // ValueGeneratedOnAdd lets EF create the Guid when the key is still default at
                // insert. Tables without it need the caller to assign the key.
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseInterruptionCreationExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base for interruption executions. Unlike its siblings it has a required foreign
            // key to a KnownExecutionError.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
            {
                b.Property<System.Guid>("Id")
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

                // Non-nullable Guid. Every interruption execution must reference an existing
                // KnownExecutionError, enforced by the required relationship declared further
                // down.
                b.Property<System.Guid>("ExecutionErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Index for the required ExecutionError foreign key.
                b.HasIndex("ExecutionErrorId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // No concurrency token on this hierarchy, and the key is generated by EF on add.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWaitForInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWaitForInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base for worker leasing. The event-based subtype stores a Worker blob and an
            // owned WorkerLeasedDetails in this same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Longest value "EventBasedWorkerLeasingExecution" is 32 characters, within 34.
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWorkerLeasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base for worker releasing. The owned WorkerLeasedDetails of the event-based
            // subtype is stored in these rows too.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // nvarchar(34) fits "EventBasedWorkerReleasingExecution" (34 characters) with
                // nothing to spare.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWorkerReleasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base for Calamari command executions. The event-based subtype adds an indexed
            // CalamariExecutionId column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // nvarchar(34) is filled exactly by "EventBasedCalamariCommandExecution"
                // (5+5+8+7+9 = 34 characters).
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseCalamariCommandExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseCalamariCommandExecution");

                b.UseTphMappingStrategy();
            });

            // One per process execution: the unique index on ProcessExecutionId below and the
            // one-to-one relationship from ProcessExecution enforce this.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Stored flag. The database does not tie it to OnTaskFailure.
                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                // Unique: a second CurrentlyExecutingStepsExecution for the same process execution
                // fails on insert.
                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
            });

            // TPH base for delays. ResilientDelayExecution is the only subtype shown, and it adds
            // no columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseDelayExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDelayExecution");

                b.UseTphMappingStrategy();
            });

            // Guidance rows reference a BaseDispatcherExecution through ExecutionId and optionally
            // an interruption execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
            {
                b.Property<System.Guid>("Id")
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

                // Optional Guid reference to the dispatcher hierarchy, indexed below.
                b.Property<System.Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Stored as a single nvarchar(max) string. Any list structure inside it is handled
                // by the entity's conversion, not the database.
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

                b.HasIndex("ProcessExecutionId");

                b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
            });

            // Shape mirrors GuidanceForActionDispatcherExecution, but ExecutionId is a string
            // because it references ActionResumptionExecution's string key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ActionIsRequiredToRun")
                    .HasColumnType("bit");

                b.Property<string>("ActionName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Unlike most tables here, DataVersion on this table is an ordinary required
                // varbinary(max). It is not a rowversion and not a concurrency token, so the
                // database never assigns it, the application must supply a non-null value on
                // insert, and saves do not compare it.
                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // nvarchar(450) to match ActionResumptionExecution's nvarchar(450) key. A Guid
                // column could not hold that key.
                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<System.Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                // Non-nullable Guid. No relationship or index is configured for it here, so the
                // database does not check what it refers to.
                b.Property<System.Guid>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("InterruptionExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("GuidanceForActionResumptionExecution", "Executions");
            });

            // Same shape as the other guidance tables. Here ExecutionId points to
            // ActionRetryExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
            {
                b.Property<System.Guid>("Id")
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

                b.Property<System.Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                b.HasIndex("ProcessExecutionId");

                b.ToTable("GuidanceForNewActionDispatcherExecution", "Executions");
            });

            // TPH base for health checks. EventDrivenHealthCheckExecution adds HealthCheckId as a
            // nullable column in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // Longest value "EventDrivenHealthCheckExecution" is 31 characters, within 34.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("HealthCheckExecution", "Executions");

                b.HasDiscriminator().HasValue("HealthCheckExecution");

                b.UseTphMappingStrategy();
            });

            // String key. ActionExecution rows point here through MachineExecutionId to form the
            // ActionExecutions collection.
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

                // Nullable: a machine execution need not be tied to a deployment target.
                b.Property<string>("InContextDeploymentTargetId")
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("MachineName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("RootCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<System.DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            // Parallel slots belong to a ParallelMachineExecution and may point at the
            // PlannedExecution currently running in them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // A null means the slot currently has no planned execution assigned.
                b.Property<System.Guid?>("CurrentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<System.Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("CurrentExecutionId");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("MachineExecutionParallelSlot", "Executions");
            });

            // Owns the planned executions, slots and errors that point here through their
            // ParallelMachineExecutionId columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ParallelMachineExecution", "Executions");
            });

            // Closed generic entity. Its CLR name contains angle brackets, so the table name below
            // is set explicitly.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
            {
                b.Property<System.Guid>("Id")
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

                b.Property<System.Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Optional link to the MachineExecution this plan entry runs. A null means it is
                // not yet bound to one.
                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("WorkItemId");

                // Explicit name avoids a table name derived from the generic type name. Both
                // closed generics get their own table.
                b.ToTable("PlannedExecution_MachineExecution", "Executions");
            });

            // Same generic type closed over StepExecutionBase, stored separately from the machine
            // variant.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Nullable, so a planned step execution may exist outside any
                // CurrentlyExecutingStepsExecution.
                b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("WorkItemId");

                // Separate table from PlannedExecution_MachineExecution, even though both come
                // from the same generic type.
                b.ToTable("PlannedExecution_StepExecutionBase", "Executions");
            });

            // At most one per process execution, enforced by the unique index below and the
            // one-to-one relationship from ProcessExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Unique: inserting a second ResumeCurrentStepsExecution for one process execution
                // fails.
                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("ResumeCurrentStepsExecution", "Executions");
            });

            // TPH base for script output actions. The event-based subtype adds no columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
            {
                b.Property<System.Guid>("Id")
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseScriptOutputActionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseScriptOutputActionExecution");

                b.UseTphMappingStrategy();
            });

            // TPH base for server-side action handlers: email, health check and manual subtypes.
            // Subtype foreign keys live as nullable columns in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // The longest value stored here is "HealthCheckActionHandlerExecution" at 33
                // characters, one below the nvarchar(34) limit.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ServerActionHandlerExecution", "Executions");

                b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                b.UseTphMappingStrategy();
            });

            // Retention guidance; ExecutionId is a string because RetentionPolicyExecution has a
            // string key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasColumnType("nvarchar(450)");

                b.Property<System.Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                b.HasIndex("ProcessExecutionId");

                b.ToTable("GuidanceForMachineRetentionExecution", "Executions");
            });

            // Rows are collected under an ApplyRetentionStepExecution through
            // ApplyRetentionStepExecutionId. A null means the row belongs to none.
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

                // Index into the serialized RetentionPolicySets. The database does not check it
                // against that blob's contents.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Quantity and unit are stored separately. The database does not check that they
                // make sense together.
                b.Property<int>("RetentionPeriodQuantityToKeep")
                    .HasColumnType("int");

                b.Property<string>("RetentionPeriodUnit")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("RetentionPolicySets")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<System.Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("ApplyRetentionStepExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId");

                b.ToTable("MachineRetentionExecution", "Executions");
            });

            // Has only bookkeeping columns. Guidance rows reference it as their Execution.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("RetentionPolicyExecution", "Executions");
            });

            // Optional link to a GuidanceForMachineRetentionExecution. MachineRetentionExecution
            // points back here through its own TransientErrorDetectionExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<System.Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
            });

            // Same slot pattern as MachineExecutionParallelSlot, owned by
            // CurrentlyExecutingStepsExecution instead.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("CurrentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("CurrentExecutionId");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("StepsExecutionParallelSlot", "Executions");
            });

            // Optional link to a GuidanceForActionDispatcherExecution. ActionExecution points here
            // through TransientErrorDetectionExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<System.Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
            });

            // Each row must belong to a ResumeCurrentStepsExecution, and is deleted with it when
            // tracked (see the relationship below).
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // As on GuidanceForActionResumptionExecution, DataVersion is a plain required
                // varbinary(max). The caller must set it, and saves do not compare it.
                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<System.Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                // Required string foreign key, nvarchar(450) to match
                // ResumeCurrentStepsExecution's key.
                b.Property<string>("ResumeCurrentStepsExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ResumeCurrentStepsExecutionId");

                b.ToTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
            });

            // TPH base. EventDrivenUpdateMachinesInDeploymentExecution adds a command id as a
            // nullable column in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
            {
                b.Property<System.Guid>("Id")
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("UpdateMachinesInDeploymentExecution", "Executions");

                b.HasDiscriminator().HasValue("UpdateMachinesInDeploymentExecution");

                b.UseTphMappingStrategy();
            });

            // Errors may nest through InnerErrorId and may be gathered under either a
            // CurrentlyExecutingStepsExecution or a ParallelMachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ErrorType")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ExceptionTypeFullName")
                    .HasColumnType("nvarchar(max)");

                // Self-reference: an error chain ends at the row whose InnerErrorId is null. The
                // database does not prevent cycles.
                b.Property<System.Guid?>("InnerErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Required full text of the original error. nvarchar(max) imposes no practical
                // size limit.
                b.Property<string>("OriginalErrorAsString")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<System.Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StackTrace")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("InnerErrorId");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("KnownExecutionError", "Executions");
            });

            // Rows hang off a PackageAcquisitionExecution through PackageAcquisitionExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("AcquisitionTaskPlan")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                // Stored as nvarchar(max) here, not nvarchar(450), so it cannot be indexed or used
                // as a foreign key as it stands.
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

            // Root of the model. Its navigations gather task log states, interruptions and the
            // single current and resume step executions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Non-nullable timestamps. Both store the offset with the value.
                b.Property<System.DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<byte[]>("ExecutionMetrics")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<System.DateTimeOffset?>("FinalStepCompletedAt")
                    .HasColumnType("datetimeoffset");

                b.Property<bool>("IsCancelled")
                    .HasColumnType("bit");

                b.Property<bool>("IsCancelling")
                    .HasColumnType("bit");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsPaused")
                    .HasColumnType("bit");

                b.Property<System.DateTimeOffset>("LastModified")
                    .HasColumnType("datetimeoffset");

                b.Property<bool>("MarkedForDeletion")
                    .HasColumnType("bit");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("Plan")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // A ProcessExecution also carries its own ProcessExecutionId column, indexed
                // below, separate from Id.
                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Bounded at 50 characters, unlike most id columns. Longer server task ids are
                // rejected or truncated on write.
                b.Property<string>("ServerTaskId")
                    .IsRequired()
                    .HasColumnType("nvarchar(50)");

                b.Property<string>("SpaceId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<byte[]>("Tags")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // char(32) holds a full W3C trace id of 32 hex characters.
                b.Property<string>("TraceId")
                    .IsRequired()
                    .HasColumnType("char(32)");

                // The only nullable blob on this table. A null means no worker leases are stored.
                b.Property<byte[]>("WorkerLeases")
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("WorkerPools")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                // Explicit index name. Renaming it in the model becomes a rename in the next
                // migration.
                b.HasIndex("ServerTaskId")
                    .HasDatabaseName("IX_ServerTaskId");

                b.ToTable("ProcessExecutions", "Executions");
            });

            // TPH base for interruptions. The manual-intervention subtype adds CanProceed, Notes
            // and an owned ResponsibleUser, all stored in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<System.DateTimeOffset?>("Completed")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                // Nullable here, unlike most tables, so an interruption may exist without a
                // process execution.
                b.Property<string>("ProcessExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ExecutionsBaseInterruption", "Executions");

                b.HasDiscriminator().HasValue("ExecutionsBaseInterruption");

                b.UseTphMappingStrategy();
            });

            // TPH base for step executions. Four subtypes add their own columns, all nullable in
            // this shared table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // The TPH discriminator holds the CLR subtype name, and nvarchar(34) leaves no
                // spare room. "ReleasePackageLocksStepExecution" is 32 characters. A new subtype
                // with a longer name needs the column widened first, or inserts of that subtype
                // are truncated or rejected.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<System.Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Required serialized plan for the step.
                b.Property<byte[]>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<System.DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("StepExecutionBase", "Executions");

                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

            // Keys are EF-generated Guids. Rows attach optionally to a ScriptExecution.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ScriptExecutionId");

                b.ToTable("ServiceMessage", "Executions");
            });

            // Each property optionally belongs to a ServiceMessage through ServiceMessageId,
            // forming its PropertiesList.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<System.Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            // Adds no columns. Only its discriminator value tells its rows apart.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                // Declared as bool, but as a TPH subtype column it is nullable in the table. It is
                // null on rows of other subtypes.
                b.Property<bool>("HasTimedOut")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                // Subtype-only nullable column, indexed for the relationship to
                // ServerActionHandlerExecution.
                b.Property<System.Guid?>("ServerActionHandlerExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ServerActionHandlerExecutionId");

                b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                b.Property<System.Guid?>("ErrorDetectedId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("GuidanceForNewActionDispatcherExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsExecutingOnDeploymentTarget")
                    .HasColumnType("bit");

                b.Property<bool>("RequiresRetentionPolicyPlanning")
                    .HasColumnType("bit");

                // Marked required, but as a TPH subtype column it is nullable in the database. EF
                // requires a value only when saving a NewActionDispatcherExecution.
                b.Property<byte[]>("TargetManifest")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<System.Guid?>("WorkerLeasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid?>("WorkerReleasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ErrorDetectedId");

                b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                b.HasIndex("WorkerLeasingExecutionId");

                b.HasIndex("WorkerReleasingExecutionId");

                b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                // Required for this subtype only. Other rows in the shared table leave it null.
                b.Property<string>("SourceInterruptionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

                // Nullable blob on the shared leasing table. Only this subtype writes it.
                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
            });

            // "EventBasedWorkerReleasingExecution" is 34 characters, which is exactly the width of
            // the nvarchar(34) discriminator on BaseWorkerReleasingExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
            });

            // "EventBasedCalamariCommandExecution" is exactly 34 characters, which fills the
            // nvarchar(34) discriminator on BaseCalamariCommandExecution. Renaming this type to
            // anything longer requires widening that column in the same migration.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution");

                // nvarchar(450) to match CalamariExecution's string key and allow the index below.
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

                // Required for EventDrivenHealthCheckExecution only. Null on other rows of
                // HealthCheckExecution.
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

                // Required only for email handler rows.
                b.Property<string>("EmailId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                // Non-nullable Guids in the model, but nullable in the shared
                // ServerActionHandlerExecution table because other subtypes leave them empty.
                b.Property<System.Guid>("HealthCheckExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid>("UpdateMachinesInDeploymentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("HealthCheckExecutionId");

                b.HasIndex("UpdateMachinesInDeploymentExecutionId");

                b.HasDiscriminator().HasValue("HealthCheckActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                // Required in the model. Stored in nullable columns of the shared table for the
                // same TPH reason.
                b.Property<System.Guid>("InterruptionCreationExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<System.Guid>("WaitForInterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("InterruptionCreationExecutionId");

                b.HasIndex("WaitForInterruptionExecutionId");

                b.HasDiscriminator().HasValue("ManualActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

                // Required only for this subtype. Null on other rows of
                // UpdateMachinesInDeploymentExecution.
                b.Property<string>("PersistUpdatedExecutionMachineVariablesCommandId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                // Three-state flag: null means no decision has been recorded yet.
                b.Property<bool?>("CanProceed")
                    .HasColumnType("bit");

                b.Property<string>("Notes")
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                // ProcessStepExecution, ApplyRetentionStepExecution, PackageAcquisitionExecution
                // and ReleasePackageLocksStepExecution each declare a DataVersion of the same name
                // and type. Because they share the StepExecutionBase table, all four map to one
                // rowversion column. The base entity declares none, so the token is only checked
                // when saving one of these subtypes.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Nullable. Only ProcessStepExecution rows use this column in the shared table.
                b.Property<System.Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ParallelMachineExecutionId");

                b.HasDiscriminator().HasValue("ProcessStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Required for ApplyRetentionStepExecution rows. Nullable in the table for other
                // subtypes.
                b.Property<byte[]>("OctoParallel")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                // Phase stored as text. Renaming a phase value breaks reading of existing rows.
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

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // No navigation on TaskLogState. The principal exposes TaskLogStates. No delete
                // behavior is set, so EF's default for an optional relationship applies: tracked
                // dependents get their foreign key nulled, and the database constraint takes no
                // cascading action.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("ProcessExecutionId");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // Three owned parser states split into the ScriptOutputFilterState table. By EF's
                // naming convention their columns are prefixed with the navigation name, e.g.
                // DebugState_BufferString. They share the owner's key, so no extra table or join
                // is involved.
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

                    // The owned type's key is the owner's key. There is exactly one DebugState per
                    // filter state row.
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

                // Required owned navigations: EF always materializes all three states, and their
                // required columns are non-null in the table.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Optional error link. No delete behavior is set, so deleting a tracked
                // KnownExecutionError nulls ErrorId on tracked CalamariExecutions, and the
                // database blocks deleting an error still referenced by untracked rows.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // Optional owned details stored as prefixed columns in the CalamariExecution
                // table. Because it is optional, its columns are nullable there, including
                // SupportsSetSid.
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
                // One-to-one with the foreign key on ScriptExecution, backed by the unique index
                // on CalamariExecutionId. ClientCascade deletes the script execution only when EF
                // is tracking it. The database constraint does not cascade, so deleting a
                // CalamariExecution whose script execution is not loaded fails on the constraint.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // Many script executions may share one filter state. The reference is optional.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("Error");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
                // Optional collection membership. Removing a tracked MachineExecution nulls
                // MachineExecutionId on tracked action executions instead of deleting them.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                    .WithMany()
                    .HasForeignKey("TransientErrorDetectionExecutionId");

                b.Navigation("TransientErrorDetectionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
            {
                // Optional links into TPH hierarchies. They may target any subtype row.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", "CalamariCommandExecution")
                    .WithMany()
                    .HasForeignKey("CalamariCommandExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", "ScriptOutputActionExecution")
                    .WithMany()
                    .HasForeignKey("ScriptOutputActionExecutionId");

                b.Navigation("CalamariCommandExecution");

                b.Navigation("ScriptOutputActionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                    .WithMany()
                    .HasForeignKey("ActionTimeoutExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                    .WithMany()
                    .HasForeignKey("DelayExecutionId");

                b.Navigation("ActionTimeoutExecution");

                b.Navigation("DelayExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                    .WithMany()
                    .HasForeignKey("ActionExecutorExecutionId");

                b.Navigation("ActionExecutorExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
            {
                // Required with ClientCascade: deleting a tracked KnownExecutionError also deletes
                // tracked interruption executions that use it. Untracked ones make the delete fail
                // at the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                    .WithMany()
                    .HasForeignKey("ExecutionErrorId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("ExecutionError");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                // One-to-one backed by the unique ProcessExecutionId index. The dependent is
                // removed with the ProcessExecution only when EF has it loaded.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithOne("CurrentlyExecutingStepsExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
            {
                // Guidance points at a dispatcher and optionally at an interruption. Neither link
                // cascades.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
            {
                // CurrentExecution refers to a planned execution. Clearing a slot means setting it
                // back to null.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                    .WithMany()
                    .HasForeignKey("CurrentExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("ParallelExecutionSlots")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("CurrentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
            {
                // No navigation on this side. The principal exposes PlannedExecutions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("PlannedExecutions")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                    .WithMany()
                    .HasForeignKey("WorkItemId");

                b.Navigation("WorkItem");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
                // Optional membership in the step execution's PlannedExecutions collection. No
                // cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("PlannedExecutions")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                    .WithMany()
                    .HasForeignKey("WorkItemId");

                b.Navigation("WorkItem");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                // Same one-to-one pattern as CurrentlyExecutingStepsExecution: unique foreign key
                // and client-side cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithOne("ResumeCurrentStepsExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", "ProcessExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
            {
                // Membership in MachineRetentionExecutions. Optional, so the foreign key is nulled
                // rather than the row deleted when the parent is removed while tracked.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", null)
                    .WithMany("MachineRetentionExecutions")
                    .HasForeignKey("ApplyRetentionStepExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", "TransientErrorDetectionExecution")
                    .WithMany()
                    .HasForeignKey("TransientErrorDetectionExecutionId");

                b.Navigation("TransientErrorDetectionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.Navigation("Execution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", "CurrentExecution")
                    .WithMany()
                    .HasForeignKey("CurrentExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("ParallelExecutionSlots")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                b.Navigation("CurrentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.Navigation("Execution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                // Required with ClientCascade: tracked wrapped resumptions are deleted with their
                // ResumeCurrentStepsExecution. Untracked ones block the delete at the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                    .WithMany("WrappedActionResumptionExecutions")
                    .HasForeignKey("ResumeCurrentStepsExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("Execution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                // An error can belong to a step execution's or a parallel machine execution's
                // AllErrors. Each link is optional, and a row may have neither.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("AllErrors")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                // Self-referencing, optional. Deleting an error that is another's InnerError nulls
                // that link on tracked rows only.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                    .WithMany()
                    .HasForeignKey("InnerErrorId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                    .WithMany("AllErrors")
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("InnerError");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("AcquisitionTaskPlanExecutions")
                    .HasForeignKey("PackageAcquisitionExecutionId");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
            {
                // Optional. Interruptions whose ProcessExecutionId is null are not part of any
                // Interruptions collection.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("Interruptions")
                    .HasForeignKey("ProcessExecutionId");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.Navigation("Error");
            });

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                    .WithMany()
                    .HasForeignKey("ServerActionHandlerExecutionId");

                b.Navigation("ServerActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
            {
                // Optional links from the dispatcher subtype. They are stored in the nullable
                // subtype columns of BaseDispatcherExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                    .WithMany()
                    .HasForeignKey("ErrorDetectedId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                    .WithMany()
                    .HasForeignKey("GuidanceForNewActionDispatcherExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", "WorkerLeasingExecution")
                    .WithMany()
                    .HasForeignKey("WorkerLeasingExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", "WorkerReleasingExecution")
                    .WithMany()
                    .HasForeignKey("WorkerReleasingExecutionId");

                b.Navigation("ErrorDetected");

                b.Navigation("GuidanceForNewActionDispatcherExecution");

                b.Navigation("WorkerLeasingExecution");

                b.Navigation("WorkerReleasingExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
            {
                // Owned details stored in the BaseWorkerLeasingExecution row, keyed by the owner's
                // Id. Optional, so their required-looking columns are nullable in the shared
                // table.
                b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                {
                    b1.Property<System.Guid>("EventBasedWorkerLeasingExecutionId")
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

                    // The owned details share the BaseWorkerLeasingExecution row, and that table
                    // carries a rowversion. EF therefore adds this shadow property, mapped onto
                    // the same DataVersion column, so a save that touches only the owned part
                    // still checks and refreshes the row's version. The property name must stay
                    // exactly as written, because EF looks the token up by it. The column name
                    // must stay DataVersion, or a second rowversion column is added, and SQL
                    // Server allows only one per table.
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
                b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                {
                    b1.Property<System.Guid>("EventBasedWorkerReleasingExecutionId")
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

                    // Same shared rowversion as the leasing case, here on the
                    // BaseWorkerReleasingExecution table. The Guid key column is the one the
                    // owner's TPH row already uses, so the owned details and the subtype are a
                    // single row.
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
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionId");

                b.Navigation("CalamariExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
            {
                // Both links are required and client-cascaded: deleting a tracked health check or
                // update-machines execution deletes tracked handler executions that reference it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", "HealthCheckExecution")
                    .WithMany()
                    .HasForeignKey("HealthCheckExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", "UpdateMachinesInDeploymentExecution")
                    .WithMany()
                    .HasForeignKey("UpdateMachinesInDeploymentExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("HealthCheckExecution");

                b.Navigation("UpdateMachinesInDeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
            {
                // Required links with ClientCascade. Deleting a tracked interruption-creation or
                // wait execution removes the tracked manual handler execution too.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", "InterruptionCreationExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionCreationExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", "WaitForInterruptionExecution")
                    .WithMany()
                    .HasForeignKey("WaitForInterruptionExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("InterruptionCreationExecution");

                b.Navigation("WaitForInterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
            {
                // Owned user stored as prefixed columns in ExecutionsBaseInterruption. Its Id is
                // an ordinary column, not a key. The key is the owner's id.
                b.OwnsOne("CalvaDor.ExecutionsV2.Model.Users.ExecutionsUser", "ResponsibleUser", b1 =>
                {
                    b1.Property<string>("ExecutionsManualInterventionInterruptionId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("DisplayName")
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("EmailAddress")
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("Id")
                        .HasColumnType("nvarchar(max)");

                    // Username is required within the owned user. The column is still nullable in
                    // the shared table because the user is optional and other subtypes have none.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                // Optional link from a process step to its parallel machine execution. No cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                    .WithMany()
                    .HasForeignKey("ParallelMachineExecutionId");

                b.Navigation("ParallelMachineExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Marks the one-to-one dependent as required from the principal's side. The
                // database cannot enforce this, because the foreign key sits on ScriptExecution,
                // so a CalamariExecution row can exist without one.
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                b.Navigation("AllErrors");

                b.Navigation("ParallelExecutionSlots");

                b.Navigation("PlannedExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
            {
                b.Navigation("ActionExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
            {
                b.Navigation("AllErrors");

                b.Navigation("ParallelExecutionSlots");

                b.Navigation("PlannedExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                b.Navigation("WrappedActionResumptionExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                b.Navigation("CurrentlyExecutingStepsExecution");

                b.Navigation("Interruptions");

                b.Navigation("ResumeCurrentStepsExecution");

                b.Navigation("TaskLogStates");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Navigation("PropertiesList");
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
