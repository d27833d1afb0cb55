using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Diagnostics;
using CalvaDor.ExecutionsV2.Persistence;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class AddIndexesToProcessExecutionIdForeignKeys : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.23")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("SensitiveValueMaskerState")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("TaskLogState", "Executions");
            });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<byte[]>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ErrorId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                })
                    .HasDatabaseName("IX_CalamariExecution_ProcessExecutionId");

                b.ToTable("CalamariExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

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
                    .HasColumnType("nvarchar(450)");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CalamariExecutionId"
                })
                    .IsUnique()
                    .HasFilter("[CalamariExecutionId] IS NOT NULL");

                b.HasIndex(new string[] {
                    "ErrorId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                })
                    .HasDatabaseName("IX_ScriptExecution_ProcessExecutionId");

                b.HasIndex(new string[] {
                    "ScriptOutputFilterStateId"
                });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                b.Property<Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("UseDeploymentTargetOnBehalfOf")
                    .HasColumnType("bit");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "MachineExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "TransientErrorDetectionExecutionId"
                });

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

                b.Property<Guid?>("CommandExecutionId")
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

                b.Property<Guid?>("ScriptOutputActionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CommandExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ScriptOutputActionExecutionId"
                });

                b.ToTable("ActionExecutorExecution", "Executions");
            });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StepId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<long?>("ExecutionTimeout")
                    .HasColumnType("bigint");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ActionTimeoutExecutionId"
                });

                b.HasIndex(new string[] {
                    "DelayExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ActionExecutorExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseActionTimeoutExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                b.UseTphMappingStrategy();
            });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseDispatcherExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionCreationExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("ShouldWait")
                    .HasColumnType("bit");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseGuidanceInterruptionCreationExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseGuidanceInterruptionCreationExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution", b =>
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

                b.Property<Guid>("ExecutionErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ExternalInterruptionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("InterruptionCreationExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("Result")
                    .HasColumnType("nvarchar(max)");

                b.Property<Guid?>("WaitForInterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionErrorId"
                });

                b.HasIndex(new string[] {
                    "InterruptionCreationExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "WaitForInterruptionExecutionId"
                });

                b.ToTable("BaseGuidanceInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseGuidanceInterruptionExecution");

                b.UseTphMappingStrategy();
            });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseInterruptionCreationExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                b.UseTphMappingStrategy();
            });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseWaitForGuidanceInterruptionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWaitForGuidanceInterruptionExecution");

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseWorkerReleasingExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseCreateChildDeploymentExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ChildDeploymentWebUrl")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ChildServerTaskId")
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentId")
                    .HasColumnType("nvarchar(max)");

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

                b.Property<string>("ReleaseDescription")
                    .HasColumnType("nvarchar(max)");

                b.Property<bool?>("ShouldDeploy")
                    .HasColumnType("bit");

                b.Property<bool>("ShouldWait")
                    .HasColumnType("bit");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseCreateChildDeploymentExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseCreateChildDeploymentExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseWaitForChildDeploymentExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentOutcome")
                    .HasColumnType("nvarchar(max)");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseWaitForChildDeploymentExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseWaitForChildDeploymentExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution", b =>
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseCommandExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseCommandExecution");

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("ShortCircuitOctoParallelExecution")
                    .HasColumnType("bit");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                })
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseDelayExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseDelayExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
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

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.Property<Guid>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForActionResumptionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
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

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForNewActionDispatcherExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForOldActionDispatcherExecution", b =>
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

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForOldActionDispatcherExecution", "Executions");
            });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessStepExecutionId"
                });

                b.ToTable("MachineExecution", "Executions");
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

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkItemId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CurrentlyExecutingStepsExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "WorkItemId"
                });

                b.ToTable("PlannedExecution_StepExecutionBase", "Executions");
            });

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                })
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("BaseScriptOutputActionExecution", "Executions");

                b.HasDiscriminator().HasValue("BaseScriptOutputActionExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("ServerActionHandlerExecution", "Executions");

                b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ApplyRetentionStepExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "TransientErrorDetectionExecutionId"
                });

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

                b.Property<byte[]>("DeploymentIdsToDelete")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("DropLocationsToDelete")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("FirstOfflineDropDeletionError")
                    .HasColumnType("varbinary(max)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProjectExecutionsDirectory")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropAsArtifactExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ArtifactName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CollectOfflineDropsAsArtifactStepExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentTargetId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StagingDirectory")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CollectOfflineDropsAsArtifactStepExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("CollectOfflineDropAsArtifactExecution", "Executions");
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CurrentExecutionId"
                });

                b.HasIndex(new string[] {
                    "CurrentlyExecutingStepsExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<Guid?>("ExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ResumeCurrentStepsExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ResumeCurrentStepsExecutionId"
                });

                b.ToTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
            });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("UpdateMachinesInDeploymentExecution", "Executions");

                b.HasDiscriminator().HasValue("UpdateMachinesInDeploymentExecution");

                b.UseTphMappingStrategy();
            });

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

                b.Property<string>("OriginalErrorAsString")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StackTrace")
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "CurrentlyExecutingStepsExecutionId"
                });

                b.HasIndex(new string[] {
                    "InnerErrorId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "PackageAcquisitionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                })
                    .HasDatabaseName("IX_AcquisitionTaskPlanExecution_ProcessExecutionId");

                b.ToTable("AcquisitionTaskPlanExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.OctoParallelForReleasePackageLocksExecution", b =>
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

                b.Property<string>("OctoParallelCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ReleasePackageLockMachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ReleasePackageLocksStepExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ReleasePackageLocksStepExecutionId"
                });

                b.ToTable("OctoParallelForReleasePackageLocksExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLockMachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("ReleasePackageLockPlan")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ReleasePackageLocksStepExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ReleasePackageLocksStepExecutionId"
                });

                b.ToTable("ReleasePackageLockMachineExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", b =>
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

                b.Property<byte[]>("OctoParallelForRetention")
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.ToTable("PackageRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.GitResourceMementoItem", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("GitResourceIdentity")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("StoredPackage")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "PackageAcquisitionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GitResourceMementoItem", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Planning.PackageMementoItem", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("PackageIdentity")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("StoredPackage")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "PackageAcquisitionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("PackageMementoItem", "Executions");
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

                b.Property<bool>("MarkedForDeletion")
                    .HasColumnType("bit");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("Plan")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProjectName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                b.Property<string>("TraceId")
                    .IsRequired()
                    .HasColumnType("char(32)");

                b.Property<byte[]>("WorkerLeases")
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("WorkerPools")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ServerTaskId"
                })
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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("ExecutionsBaseInterruption", "Executions");

                b.HasDiscriminator().HasValue("ExecutionsBaseInterruption");

                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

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

                b.Property<DateTimeOffset?>("StartTime")
                    .HasColumnType("datetimeoffset");

                b.Property<string>("TraceParent")
                    .IsRequired()
                    .HasColumnType("char(55)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ErrorId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ScriptExecutionId"
                });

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
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "ServiceMessageId"
                });

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.GuidanceForPackageAcquisitionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForPackageAcquisitionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.OctoParallelForPackageAcquisitionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlanExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("OctoParallelCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "PackageAcquisitionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "TransientErrorDetectionExecutionId"
                });

                b.ToTable("OctoParallelForPackageAcquisitionExecution", "Executions");
            });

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
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("PackageAcquisitionSinglePackageExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition.TransientErrorDetectionForPackageAcquisitionExecution", b =>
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("TransientErrorDetectionForPackageAcquisitionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.GuidanceForPackageRetentionExecution", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("ExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("InterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("RetryCount")
                    .HasColumnType("int");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "InterruptionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("GuidanceForPackageRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.OctoParallelForPackageRetentionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<byte[]>("IdempotentCalamariCommand")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<bool>("IsCompleted")
                    .HasColumnType("bit");

                b.Property<string>("PackageRetentionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.Property<Guid?>("TransientErrorDetectionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "PackageRetentionExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.HasIndex(new string[] {
                    "TransientErrorDetectionExecutionId"
                });

                b.ToTable("OctoParallelForPackageRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.PackageRetentionOnMachineExecution", b =>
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

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("PackageRetentionOnMachineExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention.TransientErrorDetectionForPackageRetentionExecution", b =>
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

                b.Property<string>("ProcessExecutionId")
                    .IsRequired()
                    .HasMaxLength(450)
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new string[] {
                    "Id"
                });

                b.HasIndex(new string[] {
                    "ExecutionId"
                });

                b.HasIndex(new string[] {
                    "ProcessExecutionId"
                });

                b.ToTable("TransientErrorDetectionForPackageRetentionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                b.Property<bool>("HasTimedOut")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                b.Property<Guid?>("GuidanceExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex(new string[] {
                    "GuidanceExecutionId"
                });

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

                b.HasIndex(new string[] {
                    "ErrorDetectedId"
                });

                b.HasIndex(new string[] {
                    "GuidanceForNewActionDispatcherExecutionId"
                });

                b.HasIndex(new string[] {
                    "WorkerLeasingExecutionId"
                });

                b.HasIndex(new string[] {
                    "WorkerReleasingExecutionId"
                });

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

                b.Property<byte[]>("Worker")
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

                b.Property<string>("CalamariExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasIndex(new string[] {
                    "CalamariExecutionId"
                });

                b.HasDiscriminator().HasValue("EventBasedCalamariCommandExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.EventBasedRawShellCommandExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                b.Property<byte[]>("Command")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<string>("ScriptExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasIndex(new string[] {
                    "ScriptExecutionId"
                });

                b.HasDiscriminator().HasValue("EventBasedRawShellCommandExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop.OfflineDropCommandExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.BaseCommandExecution");

                b.Property<byte[]>("ExecutingOperations")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("FirstError")
                    .HasColumnType("varbinary(max)");

                b.Property<byte[]>("OfflineDropBatch")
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.DeployReleaseActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                b.Property<Guid>("CreateChildDeploymentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid>("ExternalId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid>("WaitForChildDeploymentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex(new string[] {
                    "CreateChildDeploymentExecutionId"
                });

                b.HasIndex(new string[] {
                    "WaitForChildDeploymentExecutionId"
                });

                b.HasDiscriminator().HasValue("DeployReleaseActionHandlerExecution");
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

                b.Property<Guid>("HealthCheckExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid>("UpdateMachinesInDeploymentExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex(new string[] {
                    "HealthCheckExecutionId"
                });

                b.HasIndex(new string[] {
                    "UpdateMachinesInDeploymentExecutionId"
                });

                b.HasDiscriminator().HasValue("HealthCheckActionHandlerExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                b.Property<Guid>("InterruptionCreationExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.Property<Guid>("WaitForInterruptionExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex(new string[] {
                    "InterruptionCreationExecutionId"
                });

                b.HasIndex(new string[] {
                    "WaitForInterruptionExecutionId"
                });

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

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<Guid?>("NewActionDispatcherExecutionId")
                    .HasColumnType("uniqueidentifier");

                b.HasIndex(new string[] {
                    "NewActionDispatcherExecutionId"
                });

                b.HasDiscriminator().HasValue("DeploymentTargetDiscoveryStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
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

                b.ToTable("StepExecutionBase", "Executions", t =>
                {
                    t.Property("OctoParallel").HasColumnName("ProcessStepExecution_OctoParallel");
                });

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

                b.Property<byte[]>("OctoParallel")
                    .IsRequired()
                    .HasColumnType("varbinary(max)");

                b.ToTable("StepExecutionBase", "Executions", t =>
                {
                    t.Property("OctoParallel").HasColumnName("ApplyRetentionStepExecution_OctoParallel");
                });

                b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropsAsArtifactStepExecution", b =>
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

                b.HasDiscriminator().HasValue("CollectOfflineDropsAsArtifactStepExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<byte[]>("ExecutionsOctoParallelForSinglePackageExecutions")
                    .HasColumnType("varbinary(max)");

                b.Property<string>("PackageRetentionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.HasIndex(new string[] {
                    "PackageRetentionExecutionId"
                });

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

                b.Property<byte[]>("ExecutionsOctoParallelForReleasePackageLocks")
                    .HasColumnType("varbinary(max)");

                b.Property<bool>("ReleasePackageLocksHasSucceeded")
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
                    b1.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b1.Property<string>("BufferString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b1.HasKey(new string[] {
                        "ScriptOutputFilterStateId"
                    });

                    b1.ToTable("ScriptOutputFilterState", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "ScriptOutputFilterStateId"
                        });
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

                    b1.HasKey(new string[] {
                        "ScriptOutputFilterStateId"
                    });

                    b1.ToTable("ScriptOutputFilterState", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "ScriptOutputFilterStateId"
                        });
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

                    b1.HasKey(new string[] {
                        "ScriptOutputFilterStateId"
                    });

                    b1.ToTable("ScriptOutputFilterState", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "ScriptOutputFilterStateId"
                        });
                });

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

                    b1.HasKey(new string[] {
                        "CalamariExecutionId"
                    });

                    b1.ToTable("CalamariExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "CalamariExecutionId"
                        });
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForOldActionDispatcherExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "Execution")
                    .WithMany()
                    .HasForeignKey("ExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropAsArtifactExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop.CollectOfflineDropsAsArtifactStepExecution", null)
                    .WithMany("CollectOfflineDropAsArtifactExecutions")
                    .HasForeignKey("CollectOfflineDropsAsArtifactStepExecutionId");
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

                    b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion")
                        .HasColumnName("DataVersion");

                    b1.HasKey(new string[] {
                        "EventBasedWorkerLeasingExecutionId"
                    });

                    b1.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "EventBasedWorkerLeasingExecutionId"
                        });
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

                    b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion")
                        .HasColumnName("DataVersion");

                    b1.HasKey(new string[] {
                        "EventBasedWorkerReleasingExecutionId"
                    });

                    b1.ToTable("BaseWorkerReleasingExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "EventBasedWorkerReleasingExecutionId"
                        });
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
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("ScriptExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.DeployReleaseActionHandlerExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseCreateChildDeploymentExecution", "CreateChildDeploymentExecution")
                    .WithMany()
                    .HasForeignKey("CreateChildDeploymentExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments.BaseWaitForChildDeploymentExecution", "WaitForChildDeploymentExecution")
                    .WithMany()
                    .HasForeignKey("WaitForChildDeploymentExecutionId")
                    .OnDelete(DeleteBehavior.ClientCascade)
                    .IsRequired();

                b.Navigation("CreateChildDeploymentExecution");

                b.Navigation("WaitForChildDeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
            {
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

                    b1.HasKey(new string[] {
                        "ExecutionsManualInterventionInterruptionId"
                    });

                    b1.ToTable("ExecutionsBaseInterruption", "Executions");

                    b1.WithOwner()
                        .HasForeignKey(new string[] {
                            "ExecutionsManualInterventionInterruptionId"
                        });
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

                b.Navigation("PackageRetentionExecution");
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageRetention.PackageRetentionExecution", b =>
            {
                b.Navigation("OctoParallelForPackageRetentionExecutions");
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
        }
    }
}
