using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class PackageAcquisitionSideEffects : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This snapshot records the model as the PackageAcquisitionSideEffects migration
            // leaves it, and the next migration is diffed against it. It must match the entity
            // configuration at that point, so edit it only together with the migration it belongs
            // to. Every table here is created in the Executions schema, and string entity names
            // keep it independent of later renames of the CLR types. Warnings 612 and 618 are
            // obsolete-member warnings, silenced because obsolete types can still be part of the
            // model.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.22")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Identity columns only matter for integer keys. Every key in this model is a string
            // or a Guid, so the Id values come from the application or from EF rather than from
            // the database.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState rows hang off a ProcessExecution through the TaskLogStates collection.
            // Its foreign key is nullable, so a state row can exist without an owning process
            // execution.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // The key has no ValueGeneratedOnAdd, so the application must set Id before
                // inserting. nvarchar(450) keeps the key indexable: SQL Server limits an index key
                // to 900 bytes, and 450 UTF-16 characters take exactly that.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                // The foreign key to ProcessExecutions is nvarchar(450) because a column that is
                // indexed or used as a key cannot be nvarchar(max).
                b.Property<string>("ProcessExecutionId")
                    .HasColumnType("nvarchar(450)");

                // This is opaque serialized state. The database never reads inside it, so nothing
                // can filter or index on it.
                b.Property<byte[]>("SensitiveValueMaskerState")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TaskLogState", "Executions");
            });

            // ScriptOutputFilterState also holds three owned ServiceMessageParserState values,
            // configured further down. Those values share this table, so one row carries the
            // Debug, Error and Output parser states together.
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

                // Unlike TaskLogState, this ProcessExecutionId is required and has no relationship
                // configured. It is only an indexed value used for lookups and never enforced
                // against ProcessExecutions.
                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ScriptOutputFilterState", "Executions");
            });

            // A CalamariExecution holds at most one ScriptExecution through
            // CurrentScriptExecution. Its link to a KnownExecutionError through ErrorId is
            // optional. ExecutionTargetDetails is owned and stored in this same table.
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

                // ChildTaskLogStateId is nvarchar(max) and has no relationship. A task log state
                // is therefore found by value, not through a foreign key, and nothing stops it
                // from pointing at a row that does not exist.
                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // rowversion is set by SQL Server on every insert and update. As a concurrency
                // token it goes into the WHERE clause of each UPDATE and DELETE. If another writer
                // changed the row first, no row matches and EF throws DbUpdateConcurrencyException
                // instead of overwriting. The same pattern repeats on every DataVersion declared
                // as rowversion below.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // When ErrorId is null, no error has been recorded for this execution. It is
                // indexed because it is a foreign key to KnownExecutionError.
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

                // The attempt counters are plain ints with no bounds in the schema. Any limit on
                // retries has to be enforced by the code that increments them.
                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                // This is a required string, so an empty value has to be stored as an empty string
                // rather than null.
                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                // Worker is nullable serialized data. A null means no worker value has been stored
                // for this execution.
                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.ToTable("CalamariExecution", "Executions");
            });

            // ScriptExecution rows belong to a CalamariExecution through CurrentScriptExecution.
            // They can point to one shared ScriptOutputFilterState and to an optional
            // KnownExecutionError, and they own ServiceMessages through
            // ServiceMessage.ScriptExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                // The link to CalamariExecution is nullable, so a script execution can exist on
                // its own. When it is set, the filtered unique index below allows only one script
                // per Calamari execution.
                b.Property<string>("CalamariExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CalamariExecutionPhase")
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("CollectedArtifacts")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                // ExitCode is nullable, so a null is kept apart from a real exit code of 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // IsolationMutexTimeout is stored as a nullable bigint. Its unit is whatever the
                // entity's value conversion writes, and a null is kept apart from 0.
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

                b.Property<string>("ScriptOutputFilterStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("StartScriptAttemptCompleted")
                    .HasColumnType("bit");

                // StatusCheckIteration is an unbounded int counter. The schema puts no ceiling on
                // it.
                b.Property<int>("StatusCheckIteration")
                    .HasColumnType("int");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                // This filtered unique index is what backs the one-to-one with CalamariExecution.
                // Two script rows cannot share a non-null CalamariExecutionId, but any number of
                // rows may have a null one. Without the filter, a second unlinked script row would
                // violate uniqueness on NULL.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique()
                    .HasFilter("[CalamariExecutionId] IS NOT NULL");

                b.HasIndex("ErrorId");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // ActionExecution rows hang off a MachineExecution through ActionExecutions. They can
            // reference a TransientErrorDetectionForActionDispatcherExecution. Its Id is a string,
            // while most other execution tables use Guid keys.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<byte[]>("DeploymentTargetOnBehalfOf")
                    .HasColumnType("varbinary(max)");

                // ExecutionOrder is a plain int with no uniqueness constraint. Two actions can
                // share a value, so the order among them is the application's job.
                b.Property<int>("ExecutionOrder")
                    .HasColumnType("int");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("PlannedActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // The fixed char widths follow W3C trace context. A span id is 16 hex characters,
                // and a traceparent is "00-" plus a 32-character trace id, "-", the 16-character
                // span id, "-" and 2 flag characters: 2+1+32+1+16+1+2 = 55.
                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                // This optional link to transient error detection is indexed because it is a
                // foreign key.
                b.Property<Guid?>("TransientErrorDetectionExecutionId")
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

            // ActionExecutorExecution has a Guid key that the application supplies. It can point
            // to a BaseCommandExecution and to a BaseScriptOutputActionExecution, so a row of
            // either TPH hierarchy can be referenced through the base type.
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

                b.Property<Guid?>("CommandExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<Guid?>("ScriptOutputActionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("CommandExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ScriptOutputActionExecutionId");

                b.ToTable("ActionExecutorExecution", "Executions");
            });

            // ActionResumptionExecution is the root of a TPH hierarchy. The Discriminator column
            // decides which CLR type is built for each row, and base rows store
            // "ActionResumptionExecution". Its Id is a string, which is why the guidance row that
            // points here uses an nvarchar(450) foreign key rather than a Guid.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The longest value stored here is "ManualActionHandlerResumptionExecution", which
                // has 38 characters and fits in 55. Adding a subtype with a longer name means
                // widening this column in a new migration.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                // GuidanceExecutionId is a required Guid with no relationship or index, so it is
                // never checked against any table.
                b.Property<Guid>("GuidanceExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // OrdinalIndex is an unconstrained int. Uniqueness and ordering per step are not
                // enforced by the schema.
                b.Property<int>("OrdinalIndex")
                    .HasColumnType("int");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<string>("StepId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ActionResumptionExecution", "Executions");

                b.HasDiscriminator().HasValue("ActionResumptionExecution");

                b.UseTphMappingStrategy();
            });

            // ActionRetryExecution can reference a timeout execution and a delay execution, both
            // through their TPH base types, so a row of any subtype can sit behind these links.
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("DelayExecutionId")
                    .HasColumnType("uniqueidentifier");

                // ExecutionTimeout is a nullable bigint. A null means no timeout has been stored,
                // which is not the same as a timeout of 0.
                b.Property<long?>("ExecutionTimeout")
                    .HasColumnType("bigint");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are plain ints with no
                // check constraints. Negative values and attempts above the maximum are not
                // rejected by the database.
                b.Property<int>("MaximumRetries")
                    .HasColumnType("int");

                b.Property<int>("MinimumBackOffInSeconds")
                    .HasColumnType("int");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<int>("RetryAttempts")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.HasIndex("ActionTimeoutExecutionId");

                b.HasIndex("DelayExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ActionRetryExecution", "Executions");
            });

            // BaseActionTimeoutExecution is a TPH root. EventBasedActionTimeoutExecution adds
            // HasTimedOut to this same table, and that column stays null for base rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("ActionExecutorExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // The discriminator is only 34 characters wide. The longest value,
                // "EventBasedActionTimeoutExecution", takes 32 of them, which leaves 2 spare. A
                // subtype name of 35 or more characters would fail on insert until the column is
                // widened.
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
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ActionExecutorExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseActionTimeoutExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                b.UseTphMappingStrategy();
            });

            // BaseDispatcherExecution is a TPH root for EventBasedOldActionDispatcherExecution and
            // NewActionDispatcherExecution. Every column a subtype adds lives in this one table
            // and is null for rows of the other types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // The longest dispatcher discriminator is
                // "EventBasedOldActionDispatcherExecution", which has 38 characters and fits in
                // 55.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseDispatcherExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                b.UseTphMappingStrategy();
            });

            // This TPH root has no DataVersion, so updates to these rows are not checked for
            // concurrent changes. EventBasedGuidanceInterruptionCreationExecution is 47 characters
            // long and must fit in the 55-wide discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionCreationExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // CreatedInterruptionId is a free string with no relationship to
                // ExecutionsBaseInterruption.
                b.Property<string>("CreatedInterruptionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseGuidanceInterruptionCreationExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseGuidanceInterruptionCreationExecution");

                b.UseTphMappingStrategy();
            });

            // BaseGuidanceInterruptionExecution always points to exactly one KnownExecutionError.
            // It can also point to its creation step and its wait step through their TPH bases.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // The longest value here, "BaseGuidanceInterruptionExecution", takes 33 of the 34
                // available characters. A longer subtype name would not fit.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                // ExecutionErrorId is a non-nullable Guid, which makes the error relationship
                // required.
                b.Property<Guid>("ExecutionErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("InterruptionCreationExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<string>("Result")
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("WaitForInterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("ExecutionErrorId");

                b.HasIndex("InterruptionCreationExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("WaitForInterruptionExecutionId");

                b.ToTable("BaseGuidanceInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseGuidanceInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // ValueGeneratedOnAdd on a Guid key lets EF generate the Id on the client when it is
            // left at Guid.Empty. Tables without it rely on the caller to set a unique Id. This
            // root also has no DataVersion.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseInterruptionCreationExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                b.UseTphMappingStrategy();
            });

            // This TPH root has no DataVersion. Outcome is a nullable string and carries no
            // constraint on its values.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForGuidanceInterruptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("Outcome")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWaitForGuidanceInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWaitForGuidanceInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // Here the Id is generated by EF when left at Guid.Empty, and there is no concurrency
            // token.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWaitForInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWaitForInterruptionExecution");

                b.UseTphMappingStrategy();
            });

            // BaseWorkerLeasingExecution is a TPH root. The EventBased subtype adds Worker and
            // owns WorkerLeasedDetails, and both of those are also stored in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // "EventBasedWorkerLeasingExecution" has 32 characters, within the width of 34.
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
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWorkerLeasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                b.UseTphMappingStrategy();
            });

            // The matching releasing hierarchy uses a table of the same shape, also with a 34-wide
            // discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // "EventBasedWorkerReleasingExecution" is exactly 34 characters long: 5+5+6+9+9.
                // This column has no spare room for a longer subtype name.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseWorkerReleasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                b.UseTphMappingStrategy();
            });

            // BaseCommandExecution is a TPH root for Calamari commands and raw shell commands. The
            // subtype columns CalamariExecutionId, Command and ScriptExecutionId share this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // Both "EventBasedCalamariCommandExecution" and
                // "EventBasedRawShellCommandExecution" are exactly 34 characters long, the full
                // width of this column.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseCommandExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseCommandExecution");

                b.UseTphMappingStrategy();
            });

            // There is at most one CurrentlyExecutingStepsExecution per process execution. This is
            // enforced by the unique index on ProcessExecutionId and the one-to-one relationship
            // with ProcessExecution. It owns PlannedExecutions, ParallelExecutionSlots and
            // AllErrors.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                // OnTaskFailure is a required string with no check constraint. Its allowed values
                // come from the entity's conversion, not from the schema.
                b.Property<string>("OnTaskFailure")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey("Id");

                // This unique index turns the ProcessExecution navigation into a true one-to-one.
                // A second row for the same process execution is rejected with a unique-key
                // violation.
                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
            });

            // BaseDelayExecution is a TPH root. "ResilientDelayExecution" has 23 characters, well
            // inside the width of 34.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseDelayExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDelayExecution");

                b.UseTphMappingStrategy();
            });

            // This guidance table points to a BaseDispatcherExecution through ExecutionId, so the
            // row behind it may be an old or a new dispatcher.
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // ExecutionId is a Guid because the dispatcher key is a Guid. The matching
                // guidance tables use nvarchar(450) where the target key is a string.
                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // RelatedDocumentIds is a required nvarchar(max). Any list is packed into one
                // string by the entity's conversion, and an empty list still has to be a non-null
                // value.
                b.Property<string>("RelatedDocumentIds")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // RetryCount is an unconstrained int.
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

            // This guidance table points to ActionResumptionExecution, whose key is a string, so
            // ExecutionId is nvarchar(450).
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ActionIsRequiredToRun")
                    .HasColumnType("bit");

                b.Property<string>("ActionName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Here DataVersion is an ordinary required varbinary(max) and not a rowversion
                // concurrency token. The application writes the value, and updates to these rows
                // are not version-checked.
                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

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

                // TransientErrorDetectionExecutionId is a required Guid with no relationship or
                // index, so the database never checks it.
                b.Property<Guid>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("InterruptionExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("GuidanceForActionResumptionExecution", "Executions");
            });

            // GuidanceForNewActionDispatcherExecution points to an ActionRetryExecution through
            // ExecutionId, and NewActionDispatcherExecution points back here through its own
            // foreign key. Both links are nullable, so either row can be inserted first.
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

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

            // HealthCheckExecution is a TPH root with an EF-generated Guid key.
            // "EventDrivenHealthCheckExecution" has 31 characters, within the width of 34.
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
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("HealthCheckExecution", "Executions");

                b.HasDiscriminator().HasValue("HealthCheckExecution");

                b.UseTphMappingStrategy();
            });

            // MachineExecution has a string key and belongs to a ProcessStepExecution through
            // MachineExecutions. It owns ActionExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // InContextCorrelationId and RootCorrelationId are required strings with no
                // relationships. Any match to task log rows is made by value.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // This foreign key is nullable, so a machine execution can exist with no parent
                // step.
                b.Property<string>("ProcessStepExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("RootCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ProcessStepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            // This entity is a closed generic type, so EF needs an explicit table name. The angle
            // brackets in the type name cannot be used in a table name, hence
            // PlannedExecution_StepExecutionBase.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The parent CurrentlyExecutingStepsExecution is optional. A null means the
                // planned execution is not in any running set.
                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // WorkItemId points into the StepExecutionBase TPH table, so the work item can be
                // any step subtype.
                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("WorkItemId");

                b.ToTable("PlannedExecution_StepExecutionBase", "Executions");
            });

            // ResumeCurrentStepsExecution has no DataVersion. It is one-to-one with
            // ProcessExecution through a unique ProcessExecutionId, and it owns
            // WrappedActionResumptionExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("ResumeCurrentStepsExecution", "Executions");
            });

            // BaseScriptOutputActionExecution is a TPH root.
            // "EventBasedScriptOutputActionExecution" has 37 characters and fits in 55.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("BaseScriptOutputActionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseScriptOutputActionExecution");

                b.UseTphMappingStrategy();
            });

            // ServerActionHandlerExecution is a TPH root for the Email, HealthCheck and Manual
            // handlers. All of their extra columns live in this table and are null for rows of
            // other types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // The longest handler discriminator, "HealthCheckActionHandlerExecution", is 33
                // characters long, one short of the width of 34.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("ServerActionHandlerExecution", "Executions");

                b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                b.UseTphMappingStrategy();
            });

            // This guidance table serves the retention step. Its ExecutionId is nvarchar(450)
            // because RetentionPolicyExecution has a string key.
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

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

            // MachineRetentionExecution belongs to an ApplyRetentionStepExecution through
            // MachineRetentionExecutions, and can point to a transient error detection row.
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

                // CurrentRetentionPolicySetIndex is an int index into the serialized
                // RetentionPolicySets below. The schema does not check it against the number of
                // sets, so an out-of-range value is only caught when the blob is read.
                b.Property<int>("CurrentRetentionPolicySetIndex")
                    .HasColumnType("int");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // The quantity is an unconstrained int paired with a free-string unit, and no
                // check constraint limits either one.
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

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId");

                b.ToTable("MachineRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("RetentionPolicyExecution", "Executions");
            });

            // The detection, guidance and execution tables form a chain: the detection row points
            // to guidance, guidance points to the policy execution, and each link is nullable.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
            });

            // StepsExecutionParallelSlot is a slot in a CurrentlyExecutingStepsExecution.
            // CurrentExecutionId names the planned execution it currently holds, and a null means
            // the slot is free.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // Neither foreign key is unique, so nothing in the schema stops two slots from
                // holding the same planned execution.
                b.Property<Guid?>("CurrentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("CurrentExecutionId");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("StepsExecutionParallelSlot", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
            });

            // This row belongs to a ResumeCurrentStepsExecution through a required string foreign
            // key, and deleting the parent cascades to it on the client.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // As in GuidanceForActionResumptionExecution, DataVersion here is an ordinary
                // application-written varbinary(max) and not a rowversion concurrency token.
                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<string>("ResumeCurrentStepsExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ResumeCurrentStepsExecutionId");

                b.ToTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
            });

            // UpdateMachinesInDeploymentExecution is a TPH root with an EF-generated Guid key.
            // "EventDrivenUpdateMachinesInDeploymentExecution" has 46 characters and fits in 55.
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
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("UpdateMachinesInDeploymentExecution", "Executions");

                b.HasDiscriminator().HasValue("UpdateMachinesInDeploymentExecution");

                b.UseTphMappingStrategy();
            });

            // KnownExecutionError links to itself through InnerErrorId, forming a chain of nested
            // errors that ends where InnerErrorId is null. Nothing in the schema prevents a cycle.
            // Errors are also collected per running step set through AllErrors.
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

                b.Property<Guid?>("InnerErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // OriginalErrorAsString is required while ExceptionTypeFullName and StackTrace are
                // nullable, so an error can be recorded without an exception behind it.
                b.Property<string>("OriginalErrorAsString")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<string>("StackTrace")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("CurrentlyExecutingStepsExecutionId");

                b.HasIndex("InnerErrorId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("KnownExecutionError", "Executions");
            });

            // AcquisitionTaskPlanExecution belongs to a PackageAcquisitionExecution through
            // AcquisitionTaskPlanExecutions. ProcessExecutionId and StepExecutionId are
            // nvarchar(max) here, so they are neither indexed nor foreign keys, and queries on
            // them scan the table.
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

            // ProcessExecutions is the root of a running deployment. TaskLogStates, Interruptions,
            // and the one-to-one CurrentlyExecutingStepsExecution and ResumeCurrentStepsExecution
            // all hang off its string Id.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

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

                b.Property<bool>("MarkedForDeletion")
                    .HasColumnType("bit");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("Plan")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // The table carries its own ProcessExecutionId column, indexed separately from Id.
                // The two are different columns, and the schema does not require them to be equal.
                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<string>("ProjectName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ServerTaskId is capped at 50 characters, so longer ids fail on insert. The index
                // has an explicit name, IX_ServerTaskId, and changing that name means a drop and
                // create in a migration.
                b.Property<string>("ServerTaskId")
                    .IsRequired()
                    .HasColumnType("nvarchar(50)");

                b.Property<string>("SpaceId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("SpaceName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("SpanId")
                    .IsRequired()
                    .HasColumnType("char(16)");

                b.Property<byte[]>("Tags")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // TraceId is the 32-hex-character W3C trace id, the same value that sits inside
                // the 55-character traceparent columns elsewhere.
                b.Property<string>("TraceId")
                    .IsRequired()
                    .HasColumnType("char(32)");

                // WorkerLeases is nullable while WorkerPools is required, so a process may have no
                // leases but must always store a pools value.
                b.Property<byte[]>("WorkerLeases")
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("WorkerPools")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ServerTaskId")
                    .HasDatabaseName("IX_ServerTaskId");

                b.ToTable("ProcessExecutions", "Executions");
            });

            // ExecutionsBaseInterruption is a TPH root. Its link to ProcessExecution is optional,
            // and there is no concurrency token. "ExecutionsManualInterventionInterruption" has 40
            // characters and fits in 55.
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

            // StepExecutionBase is the TPH table for every step type. The root declares no
            // DataVersion, and each subtype that needs one maps it onto the same shared
            // DataVersion rowversion column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // The longest step discriminator, "DeploymentTargetDiscoveryStepExecution", has 38
                // characters and fits in 55.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(55)
                    .HasColumnType("nvarchar(55)");

                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // PlannedStep is required serialized data, so every step row must carry its plan.
                b.Property<byte[]>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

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

                b.HasIndex("ProcessExecutionId");

                b.ToTable("StepExecutionBase", "Executions");

                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

            // ServiceMessage belongs to a ScriptExecution through ServiceMessages, and owns its
            // properties through ServiceMessageProperty.ServiceMessageId. The key is generated by
            // EF when left at Guid.Empty.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                // This foreign key is nullable, so a message can be stored with no script
                // execution attached.
                b.Property<string>("ScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            // This is the package-acquisition version of the guidance table. Its ExecutionId is
            // nvarchar(450) because PackageAcquisitionSinglePackageExecution has a string key.
            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.GuidanceForPackageAcquisitionExecution", b =>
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("IsGuidanceEnabled")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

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

                b.ToTable("GuidanceForPackageAcquisitionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.OctoParallelForPackageAcquisitionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // AcquisitionTaskPlanExecutionId is an nvarchar(max) string with no relationship,
                // so it is not indexed and not checked against AcquisitionTaskPlanExecution.
                b.Property<string>("AcquisitionTaskPlanExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("OctoParallelCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The parent PackageAcquisitionExecution is optional. It is a row in the
                // StepExecutionBase TPH table reached through
                // OctoParallelForPackageAcquisitionSinglePackageExecution.
                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.Property<Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("PackageAcquisitionExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId");

                b.ToTable("OctoParallelForPackageAcquisitionExecution", "Executions");
            });

            // This row has no link to the octo-parallel row or to the task plan beyond the
            // unindexed AcquisitionTaskPlanExecutionId string.
            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.PackageAcquisitionSinglePackageExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlanExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("PackageAcquisitionSinglePackageExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.TransientErrorDetectionForPackageAcquisitionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)")
                    .HasMaxLength(450);

                b.HasKey("Id");

                b.HasIndex("ExecutionId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("TransientErrorDetectionForPackageAcquisitionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
            {
                // This is a TPH subtype with no extra columns. It differs from the base only by
                // its discriminator value.
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                // HasTimedOut is declared as a non-nullable bool on the subtype, but it shares the
                // root table. EF makes the column nullable so that rows of other types can leave
                // it null.
                b.Property<bool>("HasTimedOut")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                // The same TPH rule applies to this Guid and its index: both live in
                // BaseDispatcherExecution and stay null for NewActionDispatcherExecution rows.
                b.Property<Guid?>("ServerActionHandlerExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ServerActionHandlerExecutionId");

                b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
            });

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

                // TargetManifest is required on the subtype. The shared column still has to accept
                // null for old-dispatcher rows, so the requirement is enforced by EF and not by
                // the database.
                b.Property<byte[]>("TargetManifest")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // The leasing and releasing links are separate nullable foreign keys, so a
                // dispatcher can have a lease with no release yet.
                b.Property<Guid?>("WorkerLeasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("WorkerReleasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ErrorDetectedId");

                b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                b.HasIndex("WorkerLeasingExecutionId");

                b.HasIndex("WorkerReleasingExecutionId");

                b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedGuidanceInterruptionCreationExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionCreationExecution");

                // Both interruption-creation subtypes declare an ExternalInterruptionId, but in
                // different root tables, so the columns do not collide.
                b.Property<string>("ExternalInterruptionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EventBasedGuidanceInterruptionCreationExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceInterruptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution");

                b.HasDiscriminator().HasValue("GuidanceInterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                b.Property<string>("ExternalInterruptionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForGuidanceInterruptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForGuidanceInterruptionExecution");

                b.HasDiscriminator().HasValue("EventBasedWaitForGuidanceInterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

                // Worker lives in BaseWorkerLeasingExecution and is null for base leasing rows.
                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedCalamariCommandExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                // CalamariExecutionId shares BaseCommandExecution with the raw-shell columns. The
                // two command kinds point at different tables, a Calamari execution or a script
                // execution.
                b.Property<string>("CalamariExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasIndex("CalamariExecutionId");

                b.HasDiscriminator().HasValue("EventBasedCalamariCommandExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedRawShellCommandExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                b.Property<byte[]>("Command")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // ScriptExecutionId is required for raw-shell commands, but the shared column
                // stays nullable for Calamari command rows.
                b.Property<string>("ScriptExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasIndex("ScriptExecutionId");

                b.HasDiscriminator().HasValue("EventBasedRawShellCommandExecution");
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                b.Property<string>("EmailId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                // The handler subtypes' required Guid foreign keys share
                // ServerActionHandlerExecution. They are required only for rows of the owning
                // subtype, while other handler rows leave them null.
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

                b.Property<string>("PersistUpdatedExecutionMachineVariablesCommandId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                // CanProceed is a nullable bool, so there are three states: null means no decision
                // yet, then true or false.
                b.Property<bool?>("CanProceed")
                    .HasColumnType("bit");

                b.Property<string>("Notes")
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution.DeploymentTargetDiscoveryStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<string>("AuthenticationMethod")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("AuthenticationType")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // DataVersion is repeated on each step subtype, and all of these map to the one
                // DataVersion rowversion column of StepExecutionBase. A subtype that omits it gets
                // no concurrency check.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                b.Property<Guid?>("NewActionDispatcherExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("NewActionDispatcherExecutionId");

                b.HasDiscriminator().HasValue("DeploymentTargetDiscoveryStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // ProcessStepExecution and ApplyRetentionStepExecution both have an OctoParallel
                // property in the same TPH table. This one is renamed to
                // ProcessStepExecution_OctoParallel so each type keeps its own column. Dropping
                // the rename would make the two share one column, while the retention step keeps
                // the column named OctoParallel.
                b.Property<byte[]>("OctoParallel")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                // The table-specific override only renames the column. The entity still maps to
                // StepExecutionBase in the Executions schema.
                b.ToTable("StepExecutionBase", "Executions", t =>
                    {
                        t.Property("OctoParallel")
                            .HasColumnName("ProcessStepExecution_OctoParallel");
                    });

                b.HasDiscriminator().HasValue("ProcessStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // This OctoParallel takes the plain column name, and the shared column is nullable
                // in the database even though it is required here.
                b.Property<byte[]>("OctoParallel")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // The package acquisition step uses a different property name,
                // ExecutionsOctoParallel, so it gets its own column with no rename needed.
                b.Property<byte[]>("ExecutionsOctoParallel")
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
                    .HasColumnType("rowversion")
                    .ValueGeneratedOnAddOrUpdate();

                // ReleasePackageLocksHasSucceeded is a bool on the subtype, stored in a shared
                // column that is null for other step types.
                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

            // The relationship blocks below run after every entity is declared, because a foreign
            // key needs both ends to exist in the model.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("ProcessExecutionId");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // DebugState, ErrorState and OutputState are owned values of the same type, split
                // into this table. EF prefixes their columns by navigation name, for example
                // DebugState_BufferString. Their key, ScriptOutputFilterStateId, is the owner's
                // Id, so no extra column is stored.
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

                // The owned states are marked required, so EF expects all three whenever a
                // ScriptOutputFilterState is loaded or saved.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // ExecutionTargetDetails is owned and optional. Its columns sit in
                // CalamariExecution, and when all of them are null it loads as null.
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
                // This is the one-to-one side whose uniqueness comes from the filtered index on
                // ScriptExecution.CalamariExecutionId.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("Error");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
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
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution", "CommandExecution")
                    .WithMany()
                    .HasForeignKey("CommandExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", "ScriptOutputActionExecution")
                    .WithMany()
                    .HasForeignKey("ScriptOutputActionExecutionId");

                b.Navigation("CommandExecution");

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", b =>
            {
                // ClientCascade deletes dependents only for entities EF is already tracking. The
                // database foreign key itself does not cascade. Deleting an error that still has
                // untracked guidance rows pointing at it fails at the database instead of removing
                // them.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                    .WithMany()
                    .HasForeignKey("ExecutionErrorId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionCreationExecution", "InterruptionCreationExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionCreationExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForGuidanceInterruptionExecution", "WaitForInterruptionExecution")
                    .WithMany()
                    .HasForeignKey("WaitForInterruptionExecutionId");

                b.Navigation("ExecutionError");

                b.Navigation("InterruptionCreationExecution");

                b.Navigation("WaitForInterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
            {
                // The one-to-one with ProcessExecution cascades only on the client. Delete the
                // dependent rows as tracked entities, or the database rejects deleting the process
                // row.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithOne("CurrentlyExecutingStepsExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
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

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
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

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("ProcessStepExecutionId");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
            {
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

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
            {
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

                // Removing a tracked ResumeCurrentStepsExecution also removes the wrapped
                // resumption rows EF has loaded. Rows that are not loaded block the delete.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                    .WithMany("WrappedActionResumptionExecutions")
                    .HasForeignKey("ResumeCurrentStepsExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("Execution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                    .WithMany("AllErrors")
                    .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                // The self-reference has no cascade, so deleting an error that another error names
                // as inner is rejected while that reference remains.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                    .WithMany()
                    .HasForeignKey("InnerErrorId");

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

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.GuidanceForPackageAcquisitionExecution", b =>
            {
                b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.PackageAcquisitionSinglePackageExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
                    .WithMany()
                    .HasForeignKey("InterruptionExecutionId");

                b.Navigation("Execution");

                b.Navigation("InterruptionExecution");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.OctoParallelForPackageAcquisitionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("OctoParallelForPackageAcquisitionSinglePackageExecution")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.TransientErrorDetectionForPackageAcquisitionExecution", "TransientErrorDetectionExecution")
                    .WithMany()
                    .HasForeignKey("TransientErrorDetectionExecutionId");

                b.Navigation("TransientErrorDetectionExecution");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.TransientErrorDetectionForPackageAcquisitionExecution", b =>
            {
                b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.GuidanceForPackageAcquisitionExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId");

                b.Navigation("Execution");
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

                    // The owned details share the leasing table, and SQL Server allows only one
                    // rowversion column per table. This shadow property maps onto the owner's
                    // existing DataVersion column, so owner and owned part use the same version
                    // and no second rowversion is added.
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

                    // As with leasing, this shadow property shares the owner table's DataVersion
                    // rowversion column, since the table cannot hold a second one.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedCalamariCommandExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionId");

                b.Navigation("CalamariExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedRawShellCommandExecution", b =>
            {
                // Deleting a tracked ScriptExecution also deletes the raw shell commands EF has
                // loaded for it. If any remain untracked, the database rejects the delete.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "ScriptExecution")
                    .WithMany()
                    .HasForeignKey("ScriptExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("ScriptExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
            {
                // Both required links cascade only on the client. The database foreign keys reject
                // deleting a referenced health check or machine update while handler rows still
                // point at it.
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
                // ResponsibleUser is owned and stored in ExecutionsBaseInterruption. Username is
                // required only when a user is present, and the column is nullable in the database
                // for rows without one.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution.DeploymentTargetDiscoveryStepExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", "NewActionDispatcherExecution")
                    .WithMany()
                    .HasForeignKey("NewActionDispatcherExecutionId");

                b.Navigation("NewActionDispatcherExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // The required flag applies to the dependent navigation. EF expects a current
                // script execution whenever the Calamari execution is saved through this
                // navigation, even though the database link is nullable.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
            {
                b.Navigation("MachineRetentionExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.Navigation("AcquisitionTaskPlanExecutions");

                b.Navigation("OctoParallelForPackageAcquisitionSinglePackageExecution");
            });
#pragma warning restore 612, 618
        }
    }
}
