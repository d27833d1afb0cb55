using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250828101918_AddResumableExecutions")]
public partial class AddResumableExecutions : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Every table below names the "Executions" schema explicitly, so this default only affects
        // objects that are built without a schema of their own.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.19")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Every key in this model is a string or a Guid, so this identity-column convention does
        // not turn any shown column into an identity column.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // Holds log state for a task. When the owning ProcessExecution is deleted, these rows are
        // deleted with it, but only rows whose ProcessExecutionId is set; rows with a null
        // ProcessExecutionId are left alone.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // String keys and indexed string foreign keys use nvarchar(450) because a SQL
                // Server index key is limited to 900 bytes, and 450 characters at 2 bytes each is
                // exactly 900. An nvarchar(max) column cannot be an index key at all.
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

        // The three parser states declared further down are stored in this same table, next to
        // Debug, Error and Output.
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

        // ProcessExecutionId is required, and deleting the process execution deletes the row. The
        // row must always have exactly one CurrentScriptExecution, which is enforced by the
        // required navigation further down.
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

                // The database assigns a new rowversion on every insert and update. EF adds the
                // value it last read to the WHERE clause of each UPDATE and DELETE, so a row that
                // someone else changed in the meantime matches zero rows and raises
                // DbUpdateConcurrencyException instead of being silently overwritten.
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

                b.Property<byte[]>("Worker")
                    .HasColumnType("varbinary(max)");

                // Several identifiers here, such as StepExecutionId and MachineExecutionId, are
                // nvarchar(max) without a foreign key, so the database neither checks them nor
                // cascades deletes through them.
                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.HasIndex("ProcessExecutionId");

                b.ToTable("CalamariExecution", "Executions");
            });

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

                // The SQL time type only holds values from 00:00:00 up to just under 24:00:00. A
                // negative TimeSpan, or one of a day or more, cannot be stored in this column.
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

                // This unique index is what makes the CalamariExecution link one-to-one: each
                // CalamariExecution can own at most one ScriptExecution.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique();

                // Unlike CalamariExecution, this error link uses Restrict. A KnownExecutionError
                // that is still referenced here cannot be deleted until the reference is cleared
                // or the row is removed.
                b.HasIndex("ErrorId");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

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

                // Same time-type range as elsewhere: the timeout has to be under 24 hours and must
                // not be negative.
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

        // All resumption subtypes share this table, and the Discriminator column tells them apart.
        // The longest value shown, "ManualActionHandlerResumptionExecution", is 38 characters,
        // which fits within nvarchar(55).
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                // The unique index allows at most one resumption row per guidance row. Together
                // with the required cascade link further down, this makes the relationship
                // one-to-one.
                b.HasIndex("GuidanceExecutionId")
                    .IsUnique();

                b.ToTable("ActionResumptionExecution", "Executions");

                b.HasDiscriminator().HasValue("ActionResumptionExecution");

                b.UseTphMappingStrategy();
            });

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

                // MaximumRetries and RetryAttempts are plain ints with no check constraint, so the
                // database does not stop RetryAttempts from exceeding MaximumRetries.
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

                // The discriminator is only 34 characters wide. "EventBasedActionTimeoutExecution"
                // is 32 characters, so any new subtype name here must stay at 34 characters or
                // fewer, or inserts will fail with truncation.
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

        // This base table holds dispatcher subtypes. NewActionDispatcherExecution adds its own
        // columns and indexes to the same table.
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.ToTable("BaseDispatcherExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                b.UseTphMappingStrategy();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
            {
                // ValueGeneratedOnAdd on a Guid key means EF fills in a new Guid when an entity is
                // added with the default key value.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Width 34: "EventBasedWorkerLeasingExecution" is 32 characters, so longer subtype
                // names will not fit.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Width 34: "EventBasedWorkerReleasingExecution" is exactly 34 characters, so this
                // column has no room for a longer discriminator value.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // Width 34: "EventBasedCalamariCommandExecution" is exactly 34 characters, which
                // fills the column completely.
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

                // The unique index allows at most one CurrentlyExecutingStepsExecution per process
                // execution.
                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
            });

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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ActionIsRequiredToRun")
                    .HasColumnType("bit");

                b.Property<string>("ActionName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // This DataVersion is a plain required varbinary(max), not a rowversion
                // concurrency token. The database does not generate it, so the code must set a
                // value on every insert, and EF does not check it for concurrency on updates.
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

                // This column is required and has a unique index. Each
                // TransientErrorDetectionForActionResumptionExecution therefore has at most one
                // guidance row, and deleting it deletes that row.
                b.Property<Guid>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey("Id");

                b.HasIndex("InterruptionExecutionId");

                b.HasIndex("TransientErrorDetectionExecutionId")
                    .IsUnique();

                b.ToTable("GuidanceForActionResumptionExecution", "Executions");
            });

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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // Width 34: "EventDrivenHealthCheckExecution" is 31 characters.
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

        // The table name contains angle brackets. Any raw SQL that uses it must quote it as
        // [PlannedExecution<MachineExecution>].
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

                b.ToTable("PlannedExecution<MachineExecution>", "Executions");
            });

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

                // The table name contains angle brackets and must be bracket-quoted in raw SQL.
                b.ToTable("PlannedExecution<StepExecutionBase>", "Executions");
            });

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

                // The unique index allows at most one ResumeCurrentStepsExecution per process
                // execution. This row is the anchor for resuming an interrupted run.
                b.HasIndex("ProcessExecutionId")
                    .IsUnique();

                b.ToTable("ResumeCurrentStepsExecution", "Executions");
            });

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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // Width 34: "HealthCheckActionHandlerExecution" is 33 characters, leaving room for
                // only one more character in future subtype names.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                // As with GuidanceForActionResumptionExecution, this DataVersion is an ordinary
                // required varbinary(max). The code has to supply it on insert, and it plays no
                // part in concurrency checks.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                // Width 55: "EventDrivenUpdateMachinesInDeploymentExecution" is 46 characters.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ErrorType")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ExceptionTypeFullName")
                    .HasColumnType("nvarchar(max)");

                // InnerErrorId lets errors form a chain. Because the self-reference uses Restrict,
                // an error that is still some other error's inner error cannot be deleted first;
                // the outer error must be removed or unlinked before it.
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

                // ServerTaskId is limited to nvarchar(50) so that it can be indexed. Values longer
                // than 50 characters will fail on insert.
                b.Property<string>("ServerTaskId")
                    .IsRequired()
                    .HasColumnType("nvarchar(50)");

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

                b.HasIndex("ServerTaskId")
                    .HasDatabaseName("IX_ServerTaskId");

                b.ToTable("ProcessExecutions", "Executions");
            });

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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Width 34: "ReleasePackageLocksStepExecution" is 32 characters.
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

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.ToTable("StepExecutionBase", "Executions");

                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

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

                b.Property<int>("Order")
                    .HasColumnType("int");

                // The column name contains angle brackets, giving
                // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL must bracket-quote it.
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

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
            {
                // This subtype has no columns of its own. It is told apart from its base only by
                // its Discriminator value.
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                // HasTimedOut is stored in the BaseActionTimeoutExecution table. Rows of other
                // discriminators leave it at its default value.
                b.Property<bool>("HasTimedOut")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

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

                b.Property<byte[]>("TargetManifest")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<Guid?>("WorkerLeasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid?>("WorkerReleasingExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ErrorDetectedId");

                b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                // This index is on the ProcessExecutionId column of the shared
                // BaseDispatcherExecution table, but it is declared through this subtype.
                b.HasIndex("ProcessExecutionId");

                b.HasIndex("WorkerLeasingExecutionId");

                b.HasIndex("WorkerReleasingExecutionId");

                b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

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

                // Worker lives in the BaseWorkerLeasingExecution table and only has meaning for
                // rows of this discriminator.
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

                // The column is nullable in the shared table because rows of other discriminators
                // have no value for it.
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

                // These Guid columns are non-nullable in the CLR type, but other
                // ServerActionHandlerExecution subtypes share the same table and leave them unset.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                b.Property<bool>("CanProceed")
                    .HasColumnType("bit");

                b.Property<string>("Notes")
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                // ProcessStepExecution, ApplyRetentionStepExecution, PackageAcquisitionExecution
                // and ReleasePackageLocksStepExecution each declare DataVersion. In this shared
                // table they all map to a single DataVersion rowversion column, so the same
                // concurrency check applies to every one of these subtypes.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("ParallelMachineExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex("ParallelMachineExecutionId");

                // This index is on the ProcessExecutionId column of the StepExecutionBase table.
                // The base type declares no index on it, so only this subtype declares one.
                b.HasIndex("ProcessExecutionId");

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

                // OctoParallel is required for ApplyRetentionStepExecution rows only. Rows of
                // other subtypes leave it empty in the shared table.
                b.Property<byte[]>("OctoParallel")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
            });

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

        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // There is no navigation property on TaskLogState itself; the collection is
                // reached through ProcessExecution.TaskLogStates.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);

                // No delete behaviour is set here, so the default for an optional link applies.
                // The masker state can be removed without deleting the TaskLogState.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // All three parser states are stored in the ScriptOutputFilterState table, keyed
                // by the owner's Id. By convention their columns get navigation-name prefixes such
                // as DebugState_BufferString, which keeps the three sets of columns from clashing.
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

                // Because the owned navigations are required, EF expects all three parser states
                // to be present whenever a filter state is saved or loaded.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Deleting a KnownExecutionError deletes every CalamariExecution that points at
                // it. Other tables that point at errors use Restrict instead.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany()
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The target details are stored as extra columns in the CalamariExecution row.
                // They share its key, so they have no lifetime of their own.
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
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Switching this link to Cascade could give SQL Server two cascade paths from
                // KnownExecutionError to ScriptExecution, one of them through CalamariExecution,
                // which SQL Server rejects when the foreign keys are created.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);

                // Restrict: a transient-error detection row cannot be deleted while an
                // ActionExecution still refers to it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                    .WithMany()
                    .HasForeignKey("TransientErrorDetectionExecutionId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.Navigation("TransientErrorDetectionExecution");
            });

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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
            {
                // This required one-to-one link cascades, so deleting the guidance row deletes its
                // resumption row as well.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", null)
                    .WithOne("Execution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", "GuidanceExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                    .WithMany()
                    .HasForeignKey("ActionTimeoutExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);

                // The delay link uses Restrict while the timeout link uses Cascade. A delay still
                // referenced by a retry must be detached or deleted last.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                    .WithMany()
                    .HasForeignKey("DelayExecutionId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.Navigation("ActionTimeoutExecution");

                b.Navigation("DelayExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
            {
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

                // Deleting a process execution deletes all of its interruption executions. A
                // guidance row that still points at one of them through a Restrict link blocks
                // that delete.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany()
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ExecutionError");
            });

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
                // This link is one-to-one, backed by the unique index on ProcessExecutionId.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithOne("CurrentlyExecutingStepsExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
            {
                // StepExecutionId is optional, so delays with no step are never removed by this
                // cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                    .WithMany()
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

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

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", null)
                    .WithOne("Execution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", "TransientErrorDetectionExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("InterruptionExecution");
            });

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
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                    .WithMany()
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
            {
                // Restrict: a planned execution cannot be deleted while a parallel slot still
                // marks it as the current execution, so the slot must be cleared first.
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
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany()
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
            {
                // Restrict here, while slots use Cascade. Deleting a ParallelMachineExecution
                // fails while planned executions still point at it.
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
                // Restrict: the CurrentlyExecutingStepsExecution cannot be deleted while planned
                // step executions still point at it, even though its slots cascade.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                // This link is one-to-one, backed by the unique index. Deleting the process
                // removes its resumption anchor, and the cascade continues through the wrapped
                // resumption executions to their guidance and resumption rows.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithOne("ResumeCurrentStepsExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", "ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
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
                // The cascade chain runs RetentionPolicyExecution, then guidance, then transient
                // detection. MachineRetentionExecution reaches the detection rows only through a
                // Restrict link, so those references must be cleared before that chain can delete
                // them.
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
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("Execution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                    .WithMany("WrappedActionResumptionExecutions")
                    .HasForeignKey("ResumeCurrentStepsExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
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
                // A self-referencing cascade would form a cycle, which SQL Server does not accept
                // for cascading foreign keys.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
            {
                // Interruptions whose ProcessExecutionId is null are not deleted along with a
                // process.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany("Interruptions")
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade);
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Restrict: an error attached to a step cannot be deleted while the step still
                // references it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.Navigation("Error");
            });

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

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId")
                    .OnDelete(DeleteBehavior.Cascade);

                // Deleting a mask state deletes its deferred args, which are tracked in the column
                // with the angle-bracket name.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("ActionArgs");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                // Restrict: a server action handler execution cannot be deleted while an old
                // dispatcher still points at it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                    .WithMany()
                    .HasForeignKey("ServerActionHandlerExecutionId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.Navigation("ServerActionHandlerExecution");
            });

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

                // The lease and release links both use Restrict, so those executions must outlive
                // the dispatcher or be unlinked from it first.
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

                        // The owned details share the BaseWorkerLeasingExecution row. Mapping a
                        // shadow property onto the same DataVersion column means an update that
                        // changes only the owned columns is still checked against the row's
                        // rowversion.
                        b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                            .IsConcurrencyToken()
                            .IsRequired()
                            .ValueGeneratedOnAddOrUpdate()
                            .HasColumnType("rowversion")
                            .HasColumnName("DataVersion");

                        b1.HasKey("EventBasedWorkerLeasingExecutionId");

                        // The owned columns live in the owner's shared table. Their required flags
                        // only hold when the details are present.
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

                        // This follows the same table-sharing rule as the leasing details: the
                        // owned type takes part in the shared DataVersion concurrency check.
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

                // Deleting the UpdateMachinesInDeploymentExecution cascades to this handler
                // execution, but the health-check link is Restrict, so a HealthCheckExecution that
                // is still referenced cannot be deleted.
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
                // Both links are required and use Restrict. The interruption-creation and wait
                // executions have to be deleted after this handler execution, never before it.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
            {
                // The user is stored in the ExecutionsBaseInterruption row. Username is required
                // whenever a responsible user is set.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                    .WithMany()
                    .HasForeignKey("ParallelMachineExecutionId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Deleting the process cascades to process step rows through this link. The
                // Restrict link to ParallelMachineExecution means that execution cannot be deleted
                // while steps still refer to it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                    .WithMany()
                    .HasForeignKey("ProcessExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ParallelMachineExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // A CalamariExecution is expected to always have its CurrentScriptExecution, which
                // exists at most once because of the unique index on
                // ScriptExecution.CalamariExecutionId.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.Navigation("Execution")
                    .IsRequired();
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
            {
                b.Navigation("WrappedActionResumptionExecutions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                // Each TransientErrorDetectionForActionResumptionExecution is expected to have
                // exactly one guidance row, matching the required unique link declared earlier.
                b.Navigation("Execution")
                    .IsRequired();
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
