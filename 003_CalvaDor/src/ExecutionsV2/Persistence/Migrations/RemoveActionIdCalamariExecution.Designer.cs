using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

#nullable disable
#pragma warning disable 219, 612, 618

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20241114071143_RemoveActionIdCalamariExecution")]
public partial class RemoveActionIdCalamariExecution : Migration
{
    /// <summary>
    /// Describes the whole Executions model as it stands after this step, so the tooling can diff
    /// the next model change against it; CalamariExecution carries no ActionId property here to
    /// match Up.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Every table lands in the Executions schema unless a mapping names another; the 128 limit
        // is the SQL Server identifier length that generated names must fit.
        modelBuilder.HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.10")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Integer keys would default to IDENTITY columns, though every key in this model is a
        // string or a Guid.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // Key strings use nvarchar(450) because SQL Server caps index keys at 900 bytes
                // and each nvarchar character takes two, so 450 × 2 = 900.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Sized at 450 rather than max because it is both indexed and a foreign key to
                // DeploymentExecutions.
                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                // Points at the masker state row; nullable, so a log state may exist without one.
                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // The three nullable counters sit beside the owned parser states mapped to this
                // same table further down.
                b.Property<int?>("Debug")
                    .HasColumnType("int");

                b.Property<int?>("Error")
                    .HasColumnType("int");

                b.Property<int?>("Output")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.ToTable("ScriptOutputFilterState", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("ActionExecutionOrder")
                    .HasColumnType("int");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("DeploymentTargetId")
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("ExecuteOnDeploymentTarget")
                    .HasColumnType("bit");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                // Column name kept exactly as the property reads; renaming it here without a
                // matching migration would make the model and the database disagree.
                b.Property<bool>("HasIFailed")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Required and length-limited because it is the foreign key to MachineExecution,
                // which cascades its deletes down to these rows.
                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("PlanForRetentionPolicyPlanning")
                    .HasColumnType("bit");

                b.Property<string>("PlannedActionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Nullable 450-length key for the one-to-one link to ActionExecution; the filtered
                // unique index below lets any number of rows leave it null.
                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // SQL Server rewrites a rowversion on every update, and EF sends the read value in
                // the WHERE clause, so a stale save affects zero rows and raises a concurrency
                // exception instead of overwriting.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Stored as a plain int, so changing the numbering of whatever enum backs it
                // changes the meaning of rows already saved.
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
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                // The filter excludes nulls so only rows with an action link must be unique;
                // without it SQL Server would allow just one null row.
                b.HasIndex("ActionExecutionId")
                    .IsUnique()
                    .HasFilter("[ActionExecutionId] IS NOT NULL");

                b.ToTable("CalamariExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                // Required and unique: each script execution belongs to exactly one
                // CalamariExecution and no two script executions share a parent.
                b.Property<string>("CalamariExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CollectedArtifacts")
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

                // Nullable so a script that has not finished can be told apart from one that
                // exited with 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // bigint lets the line counter run past the int limit of 2,147,483,647 on very
                // long logs.
                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                b.Property<string>("MachineExecutionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("OutputVariables")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ResultMessage")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ScriptOutputActions")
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

                // datetimeoffset keeps the UTC offset alongside the time, so values written from
                // different time zones still compare correctly.
                b.Property<DateTimeOffset>("Created")
                    .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentPlanning")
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

                b.Property<string>("WorkerLeases")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("DeploymentExecutions", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("DeploymentTargetId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Sized at 450 because it is the cascading foreign key to StepExecution rows in
                // the StepExecutionBase table.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlan")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Optional reference to a CalamariExecution; it has no cascade, so a referenced
                // CalamariExecution row cannot be deleted while this row still points at it.
                b.Property<string>("CalamariExecutionForRegisteringPackageId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("FailureOccurred")
                    .HasColumnType("bit");

                b.Property<bool>("IsDownloadingOnAgent")
                    .HasColumnType("bit");

                b.Property<bool>("OutputVariableProgressTracked")
                    .HasColumnType("bit");

                b.Property<string>("PackageAcquisitionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("PackageHasBeenRegisteredSuccessfully")
                    .HasColumnType("bit");

                b.Property<string>("StagedPackage")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("CalamariExecutionForRegisteringPackageId");

                b.HasIndex("PackageAcquisitionExecutionId");

                b.ToTable("AcquisitionTaskPlanExecution", "Executions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // Holds the concrete type name for the shared table; 34 characters is the fixed
                // limit, so a new subtype with a longer name needs a migration that widens it.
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

                // Rows of the base type itself are tagged with its own name; subtypes below
                // register their own values.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                // Table-per-hierarchy: PackageAcquisitionExecution,
                // ReleasePackageLocksStepExecution and StepExecution all share the
                // StepExecutionBase table, with subtype columns left null on other rows.
                b.UseTphMappingStrategy();
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Guid keys are generated on the client when a row is added, so no identity column
                // is needed.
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

                // Generic type names become table names with angle brackets, so raw SQL has to
                // bracket-quote them.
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

                // The column name is set explicitly because the default would not carry the
                // generic argument in the name.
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

                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                // Every subtype maps DataVersion into the single shared column; SQL Server allows
                // one rowversion column per table, so they must keep the same name and type.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByAction")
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

                b.Property<int>("OnTaskFailure")
                    .HasColumnType("int");

                b.Property<int>("Parallelism")
                    .HasColumnType("int");

                b.Property<string>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerNameResolver")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("StepExecution");
            });

        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // No navigation on this side; the log states hang off
                // DeploymentExecution.TaskLogStates and the link uses the default delete
                // behaviour, not cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("DeploymentExecutionId");

                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // Three owned parser states share one CLR type, so each is told apart by
                    // navigation name and stored as prefixed columns in ScriptOutputFilterState
                    // rather than in its own table.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            // The owner key doubles as the owned key, which makes this a strict
                            // one-to-one that lives and dies with the owning row.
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

                    // Required owned navigations mean loading a filter state always materialises
                    // all three parser states; their required columns stay non-null.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                // Deleting a MachineExecution removes its ActionExecutions along with it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // No cascade here, so removing an ActionExecution while a CalamariExecution still
                // refers to it is refused unless the reference is cleared first.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                    .WithOne("CalamariExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                // Target details are stored as extra nullable columns on the CalamariExecution
                // table, not as a separate table.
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
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                // Cascade: deleting a CalamariExecution removes its current script execution too.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // Cascade from StepExecution, so with the cascades above, deleting a
                // DeploymentExecution chains down through steps, machines and actions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("AcquisitionTaskPlanExecutions")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                b.Navigation("CalamariExecutionForRegisteringPackage");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Cascade from DeploymentExecution to every step row of any subtype in the shared
                // table.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DeploymentExecution");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Optional link without cascade, so service messages stop a ScriptExecution row
                // from being deleted until they are removed first.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Navigation("CalamariExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Required navigation: a CalamariExecution is expected to always have its current
                // ScriptExecution loaded with it.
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

                b.Navigation("TaskLogStates");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Navigation("ActionExecutions");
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
                b.Navigation("AcquisitionTaskPlanExecutions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });
#pragma warning restore 612, 618
    }
}
