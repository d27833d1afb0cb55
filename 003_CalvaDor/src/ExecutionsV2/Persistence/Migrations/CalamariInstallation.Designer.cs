using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Model;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240423085848_CalamariInstallation")]
    public class CalamariInstallation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            MigrationHelper.DataMigrationForCalamariInstallation(migrationBuilder);

            migrationBuilder.AddColumn<string>(
                name: "BootstrapperScriptGeneratorName",
                table: "MachineExecution",
                type: "nvarchar(max)",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Error",
                table: "MachineExecution",
                type: "int",
                schema: "dbo",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "ExecutionTargetDetails",
                table: "MachineExecution",
                type: "nvarchar(max)",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Platform",
                table: "MachineExecution",
                type: "nvarchar(max)",
                schema: "dbo",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "RunningPackageCheckFragment",
                table: "MachineExecution",
                type: "bit",
                schema: "dbo",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "RunningToolInstallation",
                table: "MachineExecution",
                type: "bit",
                schema: "dbo",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ToolFlavourIdsRequired",
                table: "MachineExecution",
                type: "nvarchar(max)",
                schema: "dbo",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ToolInstallationAttempts",
                table: "MachineExecution",
                type: "int",
                schema: "dbo",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "ToolExecutionAttempts",
                table: "MachineExecution",
                type: "int",
                schema: "dbo",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "BootstrapperScriptGeneratorName", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "Error", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "ExecutionTargetDetails", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "Platform", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "RunningPackageCheckFragment", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "RunningToolInstallation", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "ToolFlavourIdsRequired", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "ToolInstallationAttempts", table: "MachineExecution", schema: "dbo");

            migrationBuilder.DropColumn(name: "ToolExecutionAttempts", table: "MachineExecution", schema: "dbo");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("dbo")
                .HasAnnotation("ProductVersion", "8.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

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

                b.ToTable("DeploymentExecution", "dbo");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecutions.MachineExecution", b =>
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

                b.Property<string>("ExecutionTargetDetails")
                    .HasColumnType("nvarchar(max)");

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

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.HasIndex("CurrentScriptExecutionId");

                b.HasIndex("DeploymentExecutionId");

                b.ToTable("MachineExecution", "dbo");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecutions.ScriptExecution", b =>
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

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<long>("LastLogLine")
                    .HasColumnType("bigint");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServiceMessages")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("StatusCheckIteration")
                    .HasColumnType("int");

                b.Property<int?>("exitCode")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.ToTable("ScriptExecution", "dbo");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecutions.MachineExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecutions.ScriptExecution", "CurrentScriptExecution")
                    .WithMany()
                    .HasForeignKey("CurrentScriptExecutionId");

                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("CurrentScriptExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });
        }
    }
}
