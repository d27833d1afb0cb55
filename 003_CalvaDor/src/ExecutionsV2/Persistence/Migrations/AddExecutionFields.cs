/*
 * Schema migration for the "Executions" schema on SQL Server. Up first hands the builder to
 * MigrationHelper, then renames two columns and adds columns to the StepExecutionBase,
 * ScriptExecution and ActionExecution tables, giving each new NOT NULL column a default so rows
 * already present can take it. Down drops the same columns and then puts the two old column names
 * back. BuildTargetModel does not touch the database; it records the full entity model as it
 * stands after Up, with properties first, then relationships and owned types, then navigations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20241029195140_AddExecutionFields")]
    public class AddExecutionFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The helper is called before any other operation, so whatever operations it adds to
            // migrationBuilder are queued ahead of the renames and new columns and run first. Down
            // has no matching call.
            MigrationHelper.StopAllInProgressResilientExecutionsAndDeleteData(migrationBuilder);

            // RenameColumn changes only the name, so the values already stored stay in place. The
            // column keeps its type and nullability, which the target model shows as nullable
            // nvarchar(max) on MachineExecution.
            migrationBuilder.RenameColumn(
                name: "MachineId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "DeploymentTargetId");

            // This column is renamed in place, so PlannedActionId starts out holding whatever
            // ServerTaskCorrelationId held. The target model marks it required nvarchar(max),
            // which is what the column already was.
            migrationBuilder.RenameColumn(
                name: "ServerTaskCorrelationId",
                schema: "Executions",
                table: "ActionExecution",
                newName: "PlannedActionId");

            // StepExecutionBase stores every step type in one table, told apart by Discriminator.
            // OnTaskFailure belongs only to StepExecution, so rows of PackageAcquisitionExecution
            // or ReleasePackageLocksStepExecution have no value for it. That is why the column is
            // nullable here even though the StepExecution property is a non-nullable int.
            migrationBuilder.AddColumn<int>(
                name: "OnTaskFailure",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "int",
                rowVersion: false,
                nullable: true
            );

            // Nullable for the same shared-table reason as OnTaskFailure. Rows that already exist
            // get NULL, including StepExecution rows, until they are written again.
            migrationBuilder.AddColumn<int>(
                name: "Parallelism",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "int",
                rowVersion: false,
                nullable: true
            );

            // SQL Server cannot add a NOT NULL column to a table that already has rows unless a
            // default is given. With defaultValue "" every existing ScriptExecution row reads an
            // empty string here, and the target model marks the property IsRequired to match.
            migrationBuilder.AddColumn<string>(
                name: "CollectedArtifacts",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: false,
                defaultValue: ""
            );

            // Same pattern as CollectedArtifacts: required in the target model, so existing rows
            // are filled with "" rather than left NULL.
            migrationBuilder.AddColumn<string>(
                name: "OutputVariables",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: false,
                defaultValue: ""
            );

            // Nullable with no default, so existing rows get NULL, which matches the optional
            // string property in the target model.
            migrationBuilder.AddColumn<string>(
                name: "ResultMessage",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: true
            );

            // Required in the target model, so existing rows get "" and new rows must supply a
            // value.
            migrationBuilder.AddColumn<string>(
                name: "ScriptOutputActions",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: false,
                defaultValue: ""
            );

            // This is a new column on ActionExecution, separate from the MachineExecution column
            // renamed to the same name above. It is nullable, so current rows hold NULL.
            migrationBuilder.AddColumn<string>(
                name: "DeploymentTargetId",
                schema: "Executions",
                table: "ActionExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: true
            );

            // A bit column that is NOT NULL with default false, so every ActionExecution row
            // already present reads as false until it is updated.
            migrationBuilder.AddColumn<bool>(
                name: "ExecuteOnDeploymentTarget",
                schema: "Executions",
                table: "ActionExecution",
                type: "bit",
                rowVersion: false,
                nullable: false,
                defaultValue: false
            );

            // Added the same way as ExecuteOnDeploymentTarget: existing rows read false.
            migrationBuilder.AddColumn<bool>(
                name: "HasCompleted",
                schema: "Executions",
                table: "ActionExecution",
                type: "bit",
                rowVersion: false,
                nullable: false,
                defaultValue: false
            );

            // Required in the target model, so existing ActionExecution rows get "" to satisfy NOT
            // NULL.
            migrationBuilder.AddColumn<string>(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "ActionExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: false,
                defaultValue: ""
            );

            // Existing rows get false through the column default.
            migrationBuilder.AddColumn<bool>(
                name: "PlanForRetentionPolicyPlanning",
                schema: "Executions",
                table: "ActionExecution",
                type: "bit",
                rowVersion: false,
                nullable: false,
                defaultValue: false
            );

            // Optional string, so existing rows hold NULL and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "WorkerName",
                schema: "Executions",
                table: "ActionExecution",
                type: "nvarchar(max)",
                rowVersion: false,
                nullable: true
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are dropped in the order Up added them, and the values in them are lost.
            // Running Up again fills these columns with their defaults or NULL, not with the
            // dropped data.
            migrationBuilder.DropColumn(
                name: "OnTaskFailure",
                schema: "Executions",
                table: "StepExecutionBase"
            );

            migrationBuilder.DropColumn(
                name: "Parallelism",
                schema: "Executions",
                table: "StepExecutionBase"
            );

            migrationBuilder.DropColumn(
                name: "CollectedArtifacts",
                schema: "Executions",
                table: "ScriptExecution"
            );

            migrationBuilder.DropColumn(
                name: "OutputVariables",
                schema: "Executions",
                table: "ScriptExecution"
            );

            migrationBuilder.DropColumn(
                name: "ResultMessage",
                schema: "Executions",
                table: "ScriptExecution"
            );

            migrationBuilder.DropColumn(
                name: "ScriptOutputActions",
                schema: "Executions",
                table: "ScriptExecution"
            );

            // This drops only the ActionExecution column that Up added. The MachineExecution
            // column of the same name is renamed back further down and keeps its data.
            migrationBuilder.DropColumn(
                name: "DeploymentTargetId",
                schema: "Executions",
                table: "ActionExecution"
            );

            migrationBuilder.DropColumn(
                name: "ExecuteOnDeploymentTarget",
                schema: "Executions",
                table: "ActionExecution"
            );

            migrationBuilder.DropColumn(
                name: "HasCompleted",
                schema: "Executions",
                table: "ActionExecution"
            );

            migrationBuilder.DropColumn(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "ActionExecution"
            );

            migrationBuilder.DropColumn(
                name: "PlanForRetentionPolicyPlanning",
                schema: "Executions",
                table: "ActionExecution"
            );

            migrationBuilder.DropColumn(
                name: "WorkerName",
                schema: "Executions",
                table: "ActionExecution"
            );

            // The renames come after all drops and undo the two renames in Up. The data in both
            // columns is kept, only the names change.
            migrationBuilder.RenameColumn(
                name: "DeploymentTargetId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "MachineId");

            // Restores the old name on ActionExecution. DeploymentTargetId on this table has
            // already been dropped, so this table now matches what it was before Up.
            migrationBuilder.RenameColumn(
                name: "PlannedActionId",
                schema: "Executions",
                table: "ActionExecution",
                newName: "ServerTaskCorrelationId");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // MaxIdentifierLength of 128 is the SQL Server limit on names. EF shortens any
            // generated table, key or index name longer than that. Tables without an explicit
            // schema fall into "Executions".
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets identity seed 1 and increment 1 for integer key columns that use SQL Server
            // identity. The keys in this model are strings or Guids, so this only sets the
            // default.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            // Entities are referred to by full type name string, not by CLR type, so this model
            // still loads if those classes later change. The Entity blocks further down for the
            // same names add relationships and navigations to the same entity rather than defining
            // new ones.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // String keys and indexed string columns use nvarchar(450). A SQL Server index key
                // can be at most 900 bytes, and 450 two-byte characters fill that exactly. Columns
                // that are neither keys nor indexed, such as CorrelationId, stay nvarchar(max).
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            // Debug, Error and Output are nullable ints. The three ServiceMessageParserState
            // values of the same names are configured later as owned types stored in this same
            // table.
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

            // ActionExecution after Up: PlannedActionId replaces ServerTaskCorrelationId, and
            // DeploymentTargetId, ExecuteOnDeploymentTarget, HasCompleted, LogCorrelationId,
            // PlanForRetentionPolicyPlanning and WorkerName are new. Only MachineExecutionId is
            // indexed, as the foreign key to MachineExecution, so it is nvarchar(450) while
            // DeploymentExecutionId and StepExecutionId are nvarchar(max).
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

                b.Property<bool>("HasIFailed")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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
            
            // ActionExecutionId is nullable and carries a unique index, which makes the link to
            // ActionExecution optional and one-to-one.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionId")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ChildTaskLogStateId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // SQL Server sets a rowversion column itself on every insert and update. Because
                // it is a concurrency token, EF adds the value it last read to the WHERE clause of
                // UPDATE and DELETE, and raises DbUpdateConcurrencyException when no row matches.
                // This happens, for example, when another writer changed the row after it was
                // loaded.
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

                // A plain unique index on SQL Server treats NULL as a value, so a second row with
                // a NULL ActionExecutionId would break it. The IS NOT NULL filter leaves any
                // number of unlinked rows allowed while each ActionExecution still has at most one
                // CalamariExecution.
                b.HasIndex("ActionExecutionId")
                    .IsUnique()
                    .HasFilter("[ActionExecutionId] IS NOT NULL");

                b.ToTable("CalamariExecution", "Executions");
            });
            
            // The four columns added by Up appear here: CollectedArtifacts, OutputVariables and
            // ScriptOutputActions as required strings, and ResultMessage as optional.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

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

                // There is no filter here because CalamariExecutionId is required. Each
                // CalamariExecution has at most one ScriptExecution row, which is its
                // CurrentScriptExecution.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique();

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // Root of the deletion chain. Removing a DeploymentExecution cascades to its
            // StepExecutionBase rows, which reach MachineExecution and ActionExecution through the
            // cascades configured below.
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
            
            // DeploymentTargetId is the column renamed from MachineId by Up. StepExecutionId is
            // indexed nvarchar(450) because it is the required foreign key to StepExecution.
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

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            // CalamariExecutionForRegisteringPackageId and PackageAcquisitionExecutionId are
            // optional foreign keys, so both are nullable nvarchar(450) with their own indexes.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlan")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

            // Base of a table-per-hierarchy mapping. Every step type is a row in
            // StepExecutionBase, and Discriminator holds the type's name, for example
            // "StepExecution".
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // Discriminator values must fit in 34 characters. The longest value set in this
                // model, ReleasePackageLocksStepExecution, is 32.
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

                RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
            });

            // The Guid key is generated on add, so EF supplies a new Guid when a ServiceMessage is
            // inserted without one.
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

            // Generic entity names keep their type arguments. The table name itself contains angle
            // brackets, which is valid because EF quotes identifiers for SQL Server.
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

                // HasColumnName overrides the default column name, so the shadow property
                // SensitiveDataMaskStateId is stored in the column
                // "SensitiveDataMaskState<WriteEventArgs>Id".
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

            

            // Derived types declare only their own properties; their columns go into the
            // StepExecutionBase table. Each derived type here declares its own DataVersion, and
            // those map to the one DataVersion column in that shared table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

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

            // OnTaskFailure and Parallelism are non-nullable ints on StepExecution, but their
            // columns are nullable because other step types in the same table leave them empty.
            // Reading a StepExecution row that still holds NULL from before Up cannot fill these
            // int properties.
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

            // The DeploymentExecution relationship has no navigation on this side (null) and no
            // OnDelete. Because the foreign key is optional, EF's default applies: it nulls the
            // key on tracked dependents and does not set a cascade in the database.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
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
                // An owned type stored in the owner's table, a pattern called table splitting. Its
                // key is the owner's Id, and by EF's default naming its columns are prefixed with
                // the navigation name, such as DebugState_BufferString. The same
                // ServiceMessageParserState type is owned three times, under DebugState,
                // ErrorState and OutputState.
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

                // Marking the owned navigations required means each ScriptOutputFilterState row
                // must carry all three parser states. Without this, EF would read a set of
                // all-NULL owned columns back as a missing instance.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                // Required foreign key with cascade: deleting a MachineExecution deletes its
                // ActionExecution rows in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
            
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // The unique filtered index above backs this one-to-one link. The optional foreign
                // key has no cascade, so deleting an ActionExecution does not delete its
                // CalamariExecution in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                    .WithOne("CalamariExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                // ExecutionTargetDetails is owned by CalamariExecution and stored in the same
                // table. Its navigation is not marked required, so a CalamariExecution can have no
                // details. In that case all of these columns are NULL, which is why
                // SupportsSetSid, though a bool, still maps to a column that allows NULL.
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
                // Required and cascading: removing a CalamariExecution removes its
                // ScriptExecution, and through the optional ServiceMessages link below its
                // messages are orphaned rather than deleted.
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
                // The principal is StepExecution, a derived type, yet its rows live in
                // StepExecutionBase. The foreign key therefore points at that table, and the
                // cascade removes MachineExecutions when their step row is deleted.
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
                // This cascade starts the chain from DeploymentExecution to StepExecutionBase,
                // then through the MachineExecution and ActionExecution cascades above, so
                // deleting a deployment removes all of those rows.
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
                // ActionArgs is many-to-one to WriteEventArgs with an optional key, so several
                // DeferredActionArgs rows may point to the same WriteEventArgs.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            
            // These last blocks only attach the navigation names on the principal side of
            // relationships already configured above; they add no columns or keys.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Navigation("CalamariExecution");
            });
            
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Required on the principal side, so EF expects each CalamariExecution to have its
                // CurrentScriptExecution when the relationship is loaded.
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

            // MachineExecutions is the collection side of the required, cascading foreign key from
            // MachineExecution.StepExecutionId configured above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });
        }
    }
}
