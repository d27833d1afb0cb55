using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240813003106_PackageAcquisitionRegister")]
    public partial class PackageAcquisitionRegister
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Error")
                        .HasColumnType("int");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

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

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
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

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    b.Property<string>("MachineExecutionId")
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

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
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

                    b.Property<string>("DeploymentTaskController")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<DateTimeOffset>("LastModified")
                        .HasColumnType("datetimeoffset");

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

                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("FailureOccurredAtStepLevel")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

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

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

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

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("AcquisitionTaskPlans")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DependenciesRequiredByAction")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("PackageAcquisitionHasSucceeded")
                        .HasColumnType("bit");

                    b.Property<string>("StagedPackages")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Step")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("StepExecution");
                });

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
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

                            b1.Property<int>("State")
                                .HasColumnType("int");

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

                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("CalamariExecutionsForRegisteringPackages")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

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

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DeploymentExecution");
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
                        .HasForeignKey("ActionArgsId");

                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Navigation("StepExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Navigation("CalamariExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Navigation("CalamariExecutionsForRegisteringPackages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
