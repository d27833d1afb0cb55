#pragma warning disable 1591

using Microsoft.EntityFrameworkCore;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    partial class AddArgoCDSyncInterruptionFields
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "10.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            global::Microsoft.EntityFrameworkCore.SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Boolean>("IsChildContextState")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("SensitiveValueMaskerState")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskLogState", "Executions");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("Debug")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Error")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Output")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ScriptOutputFilterState", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.FinalizeProcessExecutionInvocationExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("CompletionType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ReleasePackageWorkersExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.HasIndex("ReleasePackageWorkersExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "FinalizeProcessExecutionInvocationExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Platform")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Boolean>("RunningPackageCheckFragment")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("RunningToolInstallation")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Int32>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.PrimitiveCollection<global::System.String>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Int32>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<global::System.Byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId")
                        .HasDatabaseName("IX_CalamariExecution_ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "CalamariExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("CalamariExecutionPhase")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("CollectedArtifacts")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Int32?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<global::System.Boolean>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Int64?>("IsolationMutexTimeout")
                        .HasColumnType("bigint");

                    b.Property<global::System.String>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("OutputVariables")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Boolean>("StartScriptAttemptCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Int32>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<global::System.String>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("CalamariExecutionId")
                        .IsUnique()
                        .HasFilter("[CalamariExecutionId] IS NOT NULL");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId")
                        .HasDatabaseName("IX_ScriptExecution_ProcessExecutionId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ScriptExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("DeploymentTargetOnBehalfOf")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Int32>("ExecutionOrder")
                        .HasColumnType("int");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<global::System.DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.String>("TaskLogForActionAndTargetCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.Property<global::System.Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("UseDeploymentTargetOnBehalfOf")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ActionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ActionExecutorTargetName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ActionHandlerName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("CommandExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("ScriptOutputActionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CommandExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ScriptOutputActionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ActionExecutorExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(89)
                        .HasColumnType("nvarchar(89)");

                    b.Property<global::System.Guid>("GuidanceExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Int32>("OrdinalIndex")
                        .HasColumnType("int");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("StepId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ActionResumptionExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("ActionResumptionExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("ActionExecutorExecutionSpecification")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Guid?>("ActionTimeoutExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("DelayExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Int64?>("ExecutionTimeout")
                        .HasColumnType("bigint");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Int32>("MaximumRetries")
                        .HasColumnType("int");

                    b.Property<global::System.Int32>("MinimumBackOffInSeconds")
                        .HasColumnType("int");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryAttempts")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ActionTimeoutExecutionId");

                    b.HasIndex("DelayExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ActionRetryExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("ActionExecutorExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.Int64?>("ExecutionTimeout")
                        .HasColumnType("bigint");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ActionExecutorExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseActionTimeoutExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseActionTimeoutExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseDispatcherExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionCreationExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("CreatedInterruptionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Boolean>("ShouldWait")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseGuidanceInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseGuidanceInterruptionCreationExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.Guid>("ExecutionErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ExternalInterruptionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("InterruptionCreationExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("Result")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("WaitForInterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionErrorId");

                    b.HasIndex("InterruptionCreationExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WaitForInterruptionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseGuidanceInterruptionExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseGuidanceInterruptionExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseInterruptionCreationExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForGuidanceInterruptionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("Outcome")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseWaitForGuidanceInterruptionExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseWaitForGuidanceInterruptionExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseWaitForInterruptionExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseWaitForInterruptionExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("IsUsingPackageWorker")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseWorkerLeasingExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseWorkerLeasingExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseWorkerReleasingExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseWorkerReleasingExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseCreateChildDeploymentExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ChildDeploymentWebUrl")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ChildServerTaskId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("DeploymentId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ReleaseDescription")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Boolean?>("ShouldDeploy")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("ShouldWait")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseCreateChildDeploymentExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseCreateChildDeploymentExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseWaitForChildDeploymentExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("DeploymentOutcome")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseWaitForChildDeploymentExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseWaitForChildDeploymentExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseCommandExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseCommandExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseDelayExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseDelayExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForActionDispatcherExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.Property<global::System.Guid>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForActionResumptionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForNewActionDispatcherExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForOldActionDispatcherExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForOldActionDispatcherExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "HealthCheckExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("HealthCheckExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("InContextCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("InContextDeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("MachineName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("RootCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<global::System.DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.String>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ProcessStepExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "MachineExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ResumeCurrentStepsExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseScriptOutputActionExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("BaseScriptOutputActionExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(89)
                        .HasColumnType("nvarchar(89)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ServerActionHandlerExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("ServerActionHandlerExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("ExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForMachineRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ApplyRetentionStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ChildBlockCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Int32>("CurrentRetentionPolicySetIndex")
                        .HasColumnType("int");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetentionPeriodQuantityToKeep")
                        .HasColumnType("int");

                    b.Property<global::System.String>("RetentionPeriodUnit")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("RetentionPolicySets")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("ApplyRetentionStepExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "MachineRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("DeploymentIdsToDelete")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("DropLocationsToDelete")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("FirstOfflineDropDeletionError")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProjectExecutionsDirectory")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "RetentionPolicyExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TransientErrorDetectionForMachineRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropAsArtifactExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ArtifactName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("CollectOfflineDropsAsArtifactStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("DeploymentTargetId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("StagingDirectory")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CollectOfflineDropsAsArtifactStepExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "CollectOfflineDropAsArtifactExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TransientErrorDetectionForActionDispatcherExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ResumeCurrentStepsExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ResumeCurrentStepsExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TransientErrorDetectionForActionResumptionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "UpdateMachinesInDeploymentExecution", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("UpdateMachinesInDeploymentExecution");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("InnerErrorId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "KnownExecutionError", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("ProcessExecutionId")
                        .HasDatabaseName("IX_AcquisitionTaskPlanExecution_ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "AcquisitionTaskPlanExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.OctoParallelForReleasePackageLocksExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("OctoParallelCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ReleasePackageLockMachineExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ReleasePackageLocksStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ReleasePackageLocksStepExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "OctoParallelForReleasePackageLocksExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageWorkerLeasingExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "PackageWorkerLeasingExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLockMachineExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("ReleasePackageLockPlan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ReleasePackageLocksStepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ReleasePackageLocksStepExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ReleasePackageLockMachineExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("OctoParallelForRetention")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "PackageRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.GitResourceMementoItem", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("GitResourceIdentity")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("StoredPackage")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GitResourceMementoItem", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.PackageMementoItem", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("PackageIdentity")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("StoredPackage")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "PackageMementoItem", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("ExecutionMetrics")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.Boolean>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("IsCancelling")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("IsPaused")
                        .HasColumnType("bit");

                    b.Property<global::System.DateTimeOffset>("LastModified")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.Boolean>("MarkedForDeletion")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("Plan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProjectName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(50)");

                    b.Property<global::System.String>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("SpaceName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<global::System.Byte[]>("StepsOctoParallel")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("Tags")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("TraceId")
                        .IsRequired()
                        .HasColumnType("char(32)");

                    b.Property<global::System.Byte[]>("WorkerLeases")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ServerTaskId")
                        .HasDatabaseName("IX_ServerTaskId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ProcessExecutions", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.DateTimeOffset?>("Completed")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ExecutionsBaseInterruption", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("ExecutionsBaseInterruption");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<global::System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionIdNavigation")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<global::System.DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<global::System.String>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ProcessExecutionIdNavigation");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "StepExecutionBase", "Executions");

                    b.HasDiscriminator<global::System.String>("Discriminator").HasValue("StepExecutionBase");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.ExecutionsDependencyActionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("GitResourceDependency")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Boolean>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("IsRequiredOnServer")
                        .HasColumnType("bit");

                    b.Property<global::System.Byte[]>("MachineRequiringPackageExecutions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("MachinesRequiringPackage")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("NoPackageDependency")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("PackageDependency")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Guid?>("PackageWorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("WorkersRequiringPackages")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageWorkerLeasingExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ExecutionsDependencyActionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.DischargePackageWorkerExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("LeaseId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("LeasePoolId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("OctoParallelCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ReleasePackageWorkersExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Boolean?>("Succeeded")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("WorkerId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ReleasePackageWorkersExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "DischargePackageWorkerExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageLocksOnPackageWorkerExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("OctoParallelCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ReleasePackageWorkersExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Boolean?>("Succeeded")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("WorkerId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ReleasePackageWorkersExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ReleasePackageLocksOnPackageWorkerExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageWorkersExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("DischargePackageWorkersOctoParallel")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("ReleasePackageLocksOnWorkersOctoParallel")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("TaskLogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ReleasePackageWorkersExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ScriptExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ServiceMessage", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("ServiceMessageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("Value")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("ServiceMessageId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "ServiceMessageProperty", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.GuidanceForPackageAcquisitionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("ExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForPackageAcquisitionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.OctoParallelForPackageAcquisitionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("AcquisitionTaskPlanExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("OctoParallelCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "OctoParallelForPackageAcquisitionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.PackageAcquisitionSinglePackageExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("AcquisitionTaskPlanExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "PackageAcquisitionSinglePackageExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.TransientErrorDetectionForPackageAcquisitionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TransientErrorDetectionForPackageAcquisitionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.GuidanceForPackageRetentionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.String>("ExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Int32>("RetryCount")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "GuidanceForPackageRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.OctoParallelForPackageRetentionExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("IdempotentCalamariCommand")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("PackageRetentionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("PackageRetentionExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "OctoParallelForPackageRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.PackageRetentionOnMachineExecution", b =>
                {
                    b.Property<global::System.String>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "PackageRetentionOnMachineExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.TransientErrorDetectionForPackageRetentionExecution", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("ProcessExecutionId")
                        .IsRequired()
                        .HasMaxLength(450)
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("ProcessExecutionId");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "TransientErrorDetectionForPackageRetentionExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ArgoCD.VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                    b.HasDiscriminator().HasValue("VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                    b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<global::System.Boolean>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<global::System.Guid?>("GuidanceExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("GuidanceExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<global::System.Guid?>("ErrorDetectedId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("GuidanceForNewActionDispatcherExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Boolean>("IsExecutingOnDeploymentTarget")
                        .HasColumnType("bit");

                    b.Property<global::System.Boolean>("RequiresRetentionPolicyPlanning")
                        .HasColumnType("bit");

                    b.Property<global::System.Byte[]>("TargetManifest")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Guid?>("WorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("WorkerReleasingExecutionId")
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

                    b.Property<global::System.String>("ExternalInterruptionId")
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

                    b.Property<global::System.Byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                    b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.EventBasedCreateChildDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseCreateChildDeploymentExecution");

                    b.HasDiscriminator().HasValue("EventBasedCreateChildDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.EventBasedWaitForChildDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseWaitForChildDeploymentExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForChildDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                    b.Property<global::System.String>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasIndex("CalamariExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedCalamariCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedRawShellCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                    b.Property<global::System.Byte[]>("Command")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("ScriptExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasIndex("ScriptExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedRawShellCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.NoOpCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                    b.HasDiscriminator().HasValue("NoOpCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop.OfflineDropCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                    b.Property<global::System.Byte[]>("ExecutingOperations")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("FirstError")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Byte[]>("OfflineDropBatch")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("OfflineDropCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.ResilientDelayExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution");

                    b.HasDiscriminator().HasValue("ResilientDelayExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenHealthCheckExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution");

                    b.Property<global::System.String>("HealthCheckId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventDrivenHealthCheckExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.EventBasedScriptOutputActionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution");

                    b.HasDiscriminator().HasValue("EventBasedScriptOutputActionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ArgoCD.EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.String>("VerifyArgoCDApplicationHealthyExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ArgoCD.VerifyArgoCDPullRequestsMergedActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.HasDiscriminator().HasValue("VerifyArgoCDPullRequestsMergedActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.DeployReleaseActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.Guid>("CreateChildDeploymentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid>("ExternalId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid>("WaitForChildDeploymentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("CreateChildDeploymentExecutionId");

                    b.HasIndex("WaitForChildDeploymentExecutionId");

                    b.HasDiscriminator().HasValue("DeployReleaseActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.String>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedTriggerArgoCDSyncActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.Guid>("TriggerArgoCDSyncExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasDiscriminator().HasValue("EventBasedTriggerArgoCDSyncActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.Guid>("HealthCheckExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid>("UpdateMachinesInDeploymentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("HealthCheckExecutionId");

                    b.HasIndex("UpdateMachinesInDeploymentExecutionId");

                    b.HasDiscriminator().HasValue("HealthCheckActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.Jira.EventBasedJiraServiceDeskActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.HasDiscriminator().HasValue("EventBasedJiraServiceDeskActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<global::System.Guid>("InterruptionCreationExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid>("WaitForInterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("InterruptionCreationExecutionId");

                    b.HasIndex("WaitForInterruptionExecutionId");

                    b.HasDiscriminator().HasValue("ManualActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

                    b.Property<global::System.String>("PersistUpdatedExecutionMachineVariablesCommandId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsArgoCDApplicationSyncInterruption", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                    b.Property<global::System.String>("Outcome")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("ExecutionsArgoCDApplicationSyncInterruption");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                    b.Property<global::System.Boolean?>("CanProceed")
                        .HasColumnType("bit");

                    b.Property<global::System.String>("Notes")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution.DeploymentTargetDiscoveryStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.String>("AuthenticationMethod")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.String>("AuthenticationType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Guid?>("NewActionDispatcherExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("NewActionDispatcherExecutionId");

                    b.HasDiscriminator().HasValue("DeploymentTargetDiscoveryStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "StepExecutionBase", "Executions", t =>
                        {
                            t.Property("OctoParallel")
                                .HasColumnName("ProcessStepExecution_OctoParallel");
                        });

                    b.HasDiscriminator().HasValue("ProcessStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b, "StepExecutionBase", "Executions", t =>
                        {
                            t.Property("OctoParallel")
                                .HasColumnName("ApplyRetentionStepExecution_OctoParallel");
                        });

                    b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropsAsArtifactStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("CollectOfflineDropsAsArtifactStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("ExecutionsOctoParallelForSinglePackageExecutions")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.String>("PackageRetentionExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<global::System.Guid?>("PackageWorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("PackageRetentionExecutionId");

                    b.HasIndex("PackageWorkerLeasingExecutionId");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<global::System.Byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<global::System.Byte[]>("ExecutionsOctoParallelForReleasePackageLocks")
                        .HasColumnType("varbinary(max)");

                    b.Property<global::System.Boolean>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<global::System.String>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<global::System.String>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ScriptOutputFilterStateId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "ErrorState", b1 =>
                        {
                            b1.Property<global::System.String>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<global::System.String>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ScriptOutputFilterStateId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "OutputState", b1 =>
                        {
                            b1.Property<global::System.String>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<global::System.String>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("State")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ScriptOutputFilterStateId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.FinalizeProcessExecutionInvocationExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("ProcessCompletionExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.FinalizeProcessExecutionInvocationExecution", "ProcessExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageWorkersExecution", "ReleasePackageWorkersExecution")
                        .WithMany()
                        .HasForeignKey("ReleasePackageWorkersExecutionId");

                    b.Navigation("Error");

                    b.Navigation("ReleasePackageWorkersExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
                        {
                            b1.Property<global::System.String>("CalamariExecutionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<global::System.String>("Architecture")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("BootstrapperName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.Int32?>("OperatingSystemMajorVersion")
                                .HasColumnType("int");

                            b1.Property<global::System.Int32?>("OperatingSystemMinorVersion")
                                .HasColumnType("int");

                            b1.Property<global::System.String>("OperatingSystemName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.Boolean>("SupportsSetSid")
                                .HasColumnType("bit");

                            b1.HasKey("CalamariExecutionId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "CalamariExecution", "Executions");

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
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                        .WithMany()
                        .HasForeignKey("ExecutionErrorId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForOldActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("ResumeCurrentStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", "ProcessExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropAsArtifactExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropsAsArtifactStepExecution", null)
                        .WithMany("CollectOfflineDropAsArtifactExecutions")
                        .HasForeignKey("CollectOfflineDropsAsArtifactStepExecutionId");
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

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                        .WithMany("WrappedActionResumptionExecutions")
                        .HasForeignKey("ResumeCurrentStepsExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.OctoParallelForReleasePackageLocksExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", null)
                        .WithMany("OctoParallelForReleasePackageLocksExecutions")
                        .HasForeignKey("ReleasePackageLocksStepExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLockMachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", null)
                        .WithMany("ReleasePackageLockMachineExecutions")
                        .HasForeignKey("ReleasePackageLocksStepExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.GitResourceMementoItem", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("GitResourceMemento")
                        .HasForeignKey("PackageAcquisitionExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.PackageMementoItem", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("PackageMemento")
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

                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("CurrentlyExecutingStepsExecutions")
                        .HasForeignKey("ProcessExecutionIdNavigation");

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.ExecutionsDependencyActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageWorkerLeasingExecution", null)
                        .WithMany("DependencyActionExecutions")
                        .HasForeignKey("PackageWorkerLeasingExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.DischargePackageWorkerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageWorkersExecution", null)
                        .WithMany("DischargePackageWorkerExecutions")
                        .HasForeignKey("ReleasePackageWorkersExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageLocksOnPackageWorkerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageWorkersExecution", null)
                        .WithMany("ReleasePackageLocksOnPackageWorkersExecutions")
                        .HasForeignKey("ReleasePackageWorkersExecutionId");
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

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.GuidanceForPackageRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.PackageRetentionOnMachineExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId");

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.OctoParallelForPackageRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", null)
                        .WithMany("OctoParallelForPackageRetentionExecutions")
                        .HasForeignKey("PackageRetentionExecutionId");

                    b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.TransientErrorDetectionForPackageRetentionExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId");

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.TransientErrorDetectionForPackageRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.GuidanceForPackageRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForOldActionDispatcherExecution", "GuidanceExecution")
                        .WithMany()
                        .HasForeignKey("GuidanceExecutionId");

                    b.Navigation("GuidanceExecution");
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
                            b1.Property<global::System.Guid>("EventBasedWorkerLeasingExecutionId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<global::System.String>("WorkerId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerPoolId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerTaskLeaseId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerTaskLeaseName")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.Byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsConcurrencyToken()
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .HasColumnType("rowversion")
                                .HasColumnName("DataVersion");

                            b1.HasKey("EventBasedWorkerLeasingExecutionId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "BaseWorkerLeasingExecution", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("EventBasedWorkerLeasingExecutionId");
                        });

                    b.Navigation("WorkerLeasedDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                        {
                            b1.Property<global::System.Guid>("EventBasedWorkerReleasingExecutionId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<global::System.String>("WorkerId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerPoolId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerTaskLeaseId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("WorkerTaskLeaseName")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.Byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsConcurrencyToken()
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .HasColumnType("rowversion")
                                .HasColumnName("DataVersion");

                            b1.HasKey("EventBasedWorkerReleasingExecutionId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "BaseWorkerReleasingExecution", "Executions");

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
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "ScriptExecution")
                        .WithMany()
                        .HasForeignKey("ScriptExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("ScriptExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.DeployReleaseActionHandlerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseCreateChildDeploymentExecution", "CreateChildDeploymentExecution")
                        .WithMany()
                        .HasForeignKey("CreateChildDeploymentExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseWaitForChildDeploymentExecution", "WaitForChildDeploymentExecution")
                        .WithMany()
                        .HasForeignKey("WaitForChildDeploymentExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("CreateChildDeploymentExecution");

                    b.Navigation("WaitForChildDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", "HealthCheckExecution")
                        .WithMany()
                        .HasForeignKey("HealthCheckExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", "UpdateMachinesInDeploymentExecution")
                        .WithMany()
                        .HasForeignKey("UpdateMachinesInDeploymentExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("HealthCheckExecution");

                    b.Navigation("UpdateMachinesInDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", "InterruptionCreationExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionCreationExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", "WaitForInterruptionExecution")
                        .WithMany()
                        .HasForeignKey("WaitForInterruptionExecutionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("InterruptionCreationExecution");

                    b.Navigation("WaitForInterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Users.ExecutionsUser", "ResponsibleUser", b1 =>
                        {
                            b1.Property<global::System.String>("ExecutionsManualInterventionInterruptionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<global::System.String>("DisplayName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("EmailAddress")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("Id")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<global::System.String>("Username")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ExecutionsManualInterventionInterruptionId");

                            global::Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions.ToTable(b1, "ExecutionsBaseInterruption", "Executions");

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", "PackageRetentionExecution")
                        .WithMany()
                        .HasForeignKey("PackageRetentionExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageWorkerLeasingExecution", "PackageWorkerLeasingExecution")
                        .WithMany()
                        .HasForeignKey("PackageWorkerLeasingExecutionId");

                    b.Navigation("PackageRetentionExecution");

                    b.Navigation("PackageWorkerLeasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.Navigation("WrappedActionResumptionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageWorkerLeasingExecution", b =>
                {
                    b.Navigation("DependencyActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", b =>
                {
                    b.Navigation("OctoParallelForPackageRetentionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Navigation("CurrentlyExecutingStepsExecutions");

                    b.Navigation("Interruptions");

                    b.Navigation("ProcessCompletionExecution");

                    b.Navigation("ResumeCurrentStepsExecution");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers.ReleasePackageWorkersExecution", b =>
                {
                    b.Navigation("DischargePackageWorkerExecutions");

                    b.Navigation("ReleasePackageLocksOnPackageWorkersExecutions");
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropsAsArtifactStepExecution", b =>
                {
                    b.Navigation("CollectOfflineDropAsArtifactExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Navigation("AcquisitionTaskPlanExecutions");

                    b.Navigation("GitResourceMemento");

                    b.Navigation("OctoParallelForPackageAcquisitionSinglePackageExecution");

                    b.Navigation("PackageMemento");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
                {
                    b.Navigation("OctoParallelForReleasePackageLocksExecutions");

                    b.Navigation("ReleasePackageLockMachineExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
