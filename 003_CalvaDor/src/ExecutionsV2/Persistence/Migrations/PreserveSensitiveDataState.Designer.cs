using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240627034140_PreserveSensitiveDataState")]
    public class PreserveSensitiveDataState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            migrationBuilder.DropIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            migrationBuilder.DropColumn(
                name: "SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>");

            migrationBuilder.AddColumn<string>(
                name: "SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                type: "nvarchar(450)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                column: "SensitiveDataMaskStateId");

            migrationBuilder.AddForeignKey(
                name: "FK_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                column: "SensitiveDataMaskStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>");

            migrationBuilder.DropIndex(
                name: "IX_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>");

            migrationBuilder.DropColumn(
                name: "SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>");

            migrationBuilder.AddColumn<string>(
                name: "SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                type: "nvarchar(450)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "SensitiveValueMaskerState<WriteEventArgs>Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "SensitiveValueMaskerState<WriteEventArgs>Id",
                principalSchema: "Executions",
                principalTable: "SensitiveValueMaskerState<WriteEventArgs>",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.6")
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

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Error")
                        .HasColumnType("int");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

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

                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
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

                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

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

                    b.HasKey("Id");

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

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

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

                    b.HasKey("Id");

                    b.ToTable("DeploymentExecution", "Executions");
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
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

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

                            b1.ToTable("ExecutionTargetDetails", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("CalamariExecutionId");
                        });

                    b.Navigation("CurrentScriptExecution");

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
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
#pragma warning restore 612, 618
        }
    }
}
