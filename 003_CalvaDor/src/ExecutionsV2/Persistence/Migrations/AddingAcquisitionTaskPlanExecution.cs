/*
 * Reshapes the Executions schema so that acquisition task-plan state lives in a new
 * AcquisitionTaskPlanExecution table instead of in four nvarchar(max) columns on StepExecutionBase
 * and a link column on CalamariExecution. Up first removes the old link's constraint and index. It
 * then creates the new table with optional foreign keys to StepExecutionBase and
 * CalamariExecution, hands over to MigrationHelper while old and new shapes coexist, and only then
 * drops the old columns. Down brings back the old columns and link, empty, and drops the new
 * table. BuildTargetModel records the full entity model as it stands once Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <summary>
/// DbContext ties this migration to ExecutionsDbContext, so only that context's migrator applies
/// it. The Migration ID sorts it among the other migrations by its leading digits, and the ID is
/// written to the migrations history table once Up succeeds.
/// </summary>
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20240918032417_AddingAcquisitionTaskPlanExecution")]
public class AddingAcquisitionTaskPlanExecution : Migration
{
    /// <summary>
    /// Runs in a fixed order: constraints that depend on the old CalamariExecution column go first,
    /// then the new table and its indexes, then the data step, and the column drops last. Moving
    /// the drops above the helper call would remove anything the helper needs from the old columns
    /// before it runs.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The foreign key and index on CalamariExecution.PackageAcquisitionExecutionId are removed
        // first because SQL Server refuses to drop a column that a constraint or index still
        // references. The column itself is dropped at the end of Up.
        migrationBuilder.DropForeignKey("FK_CalamariExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            "CalamariExecution",
            "Executions");

        migrationBuilder.DropIndex("IX_CalamariExecution_PackageAcquisitionExecutionId",
            "CalamariExecution",
            "Executions");

        // Key and indexed columns are nvarchar(450) so they stay within SQL Server's 900-byte
        // index key limit (450 characters × 2 bytes). StepExecutionId and DeploymentExecutionId
        // are nvarchar(max), so they carry no index. The four bit columns are NOT NULL with no
        // default, so every insert, including any made by the data step, must supply them.
        migrationBuilder.CreateTable("AcquisitionTaskPlanExecution",
            table => new
            {
                Id = table.Column<string>("nvarchar(450)", nullable: false),
                StepExecutionId = table.Column<string>("nvarchar(max)", nullable: false),
                DeploymentExecutionId = table.Column<string>("nvarchar(max)", nullable: false),
                AcquisitionTaskPlan = table.Column<string>("nvarchar(max)", nullable: false),
                PackageAcquisitionExecutionId = table.Column<string>("nvarchar(450)", nullable: true),
                StagedPackage = table.Column<string>("nvarchar(max)", nullable: true),
                FailureOccurred = table.Column<bool>("bit", nullable: false),
                OutputVariableProgressTracked = table.Column<bool>("bit", nullable: false),
                IsDownloadingOnAgent = table.Column<bool>("bit", nullable: false),
                PackageHasBeenRegisteredSuccessfully = table.Column<bool>("bit", nullable: false),
                CalamariExecutionForRegisteringPackageId = table.Column<string>("nvarchar(450)", nullable: true)
            },
            constraints: table =>
            {
                // Id is the only key, so nothing at the database level stops two rows carrying the
                // same AcquisitionTaskPlan for the same PackageAcquisitionExecutionId.
                table.PrimaryKey("PK_AcquisitionTaskPlanExecution", x => x.Id);
                // Optional link to a CalamariExecution row. No onDelete is given, so the
                // constraint uses NoAction: deleting a CalamariExecution that is still referenced
                // here fails until the reference is cleared.
                table.ForeignKey(
                    "FK_AcquisitionTaskPlanExecution_CalamariExecution_CalamariExecutionForRegisteringPackageId",
                    x => x.CalamariExecutionForRegisteringPackageId,
                    "CalamariExecution",
                    "Id",
                    "Executions");
                // PackageAcquisitionExecutionId points at StepExecutionBase because
                // PackageAcquisitionExecution rows live in that table under table-per-hierarchy
                // mapping. The constraint only checks that the Id exists, not that the row's
                // Discriminator is PackageAcquisitionExecution. The column is nullable and
                // NoAction on delete.
                table.ForeignKey(
                    "FK_AcquisitionTaskPlanExecution_StepExecutionBase_PackageAcquisitionExecutionId",
                    x => x.PackageAcquisitionExecutionId,
                    "StepExecutionBase",
                    "Id",
                    "Executions");
            },
            schema: "Executions");

        // One index per foreign-key column, matching the HasIndex calls in the target model. They
        // let SQL Server find dependent rows when a referenced CalamariExecution or
        // StepExecutionBase row is deleted or joined.
        migrationBuilder.CreateIndex("IX_AcquisitionTaskPlanExecution_CalamariExecutionForRegisteringPackageId",
            "AcquisitionTaskPlanExecution",
            "CalamariExecutionForRegisteringPackageId",
            "Executions");

        // Supports loading a package acquisition's plans by PackageAcquisitionExecutionId, the
        // lookup behind the AcquisitionTaskPlanExecutions collection in the model.
        migrationBuilder.CreateIndex("IX_AcquisitionTaskPlanExecution_PackageAcquisitionExecutionId",
            "AcquisitionTaskPlanExecution",
            "PackageAcquisitionExecutionId",
            "Executions");

        // Placed after the new table and its indexes exist and before the old StepExecutionBase
        // and CalamariExecution columns are dropped, so at this point both shapes are present in
        // the same migration run.
        MigrationHelper.DataMigrationForAddingAcquisitionTaskPlanExecution(migrationBuilder);
        
        // We're now keeping track of the task plans for each package acquisition. We don't want two sources of truth.
        // So I'm deleting the columns from StepExecutionBase.
        migrationBuilder.DropColumn("AcquisitionTaskPlans", "StepExecutionBase", "Executions");
        migrationBuilder.DropColumn("IsDownloadingOnAgentDictionary", "StepExecutionBase", "Executions");
        migrationBuilder.DropColumn("OutputVariableProgressTrackerDictionary", "StepExecutionBase", "Executions");
        migrationBuilder.DropColumn("StagedPackages", "StepExecutionBase", "Executions");

        // This column can be dropped only now, because its foreign key and index were removed at
        // the top of Up. Afterwards CalamariExecution no longer links to a step; the link runs the
        // other way, through
        // AcquisitionTaskPlanExecution.CalamariExecutionForRegisteringPackageId.
        migrationBuilder.DropColumn("PackageAcquisitionExecutionId", "CalamariExecution", "Executions");
    }

    /// <summary>
    /// Reverses the schema only. The re-added columns are nullable and come back NULL for every
    /// existing row. Whatever AcquisitionTaskPlanExecution held is discarded with the table, since
    /// nothing here copies it back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its own primary key, foreign keys and indexes, so they
        // need no separate calls before the old columns return.
        migrationBuilder.DropTable("AcquisitionTaskPlanExecution", "Executions");
        migrationBuilder.AddColumn<string>("AcquisitionTaskPlans", "StepExecutionBase", "nvarchar(max)", schema: "Executions", nullable: true);
        migrationBuilder.AddColumn<string>("IsDownloadingOnAgentDictionary", "StepExecutionBase", "nvarchar(max)", schema: "Executions", nullable: true);
        migrationBuilder.AddColumn<string>("OutputVariableProgressTrackerDictionary", "StepExecutionBase", "nvarchar(max)", schema: "Executions", nullable: true);
        migrationBuilder.AddColumn<string>("StagedPackages", "StepExecutionBase", "nvarchar(max)", schema: "Executions", nullable: true);
        // Same nvarchar(450) type the column had before Up, which lets the index and foreign key
        // below be built on it.
        migrationBuilder.AddColumn<string>("PackageAcquisitionExecutionId", "CalamariExecution", "nvarchar(450)", schema: "Executions", nullable: true);

        // The index and foreign key must follow the AddColumn above, since both reference the
        // re-added column.
        migrationBuilder.CreateIndex("IX_CalamariExecution_PackageAcquisitionExecutionId",
            "CalamariExecution",
            "PackageAcquisitionExecutionId",
            "Executions");

        // Recreated with the default NoAction delete behaviour. Every existing row holds NULL in
        // the new column, and NULL never violates a foreign key, so adding the constraint cannot
        // fail on existing data.
        migrationBuilder.AddForeignKey("FK_CalamariExecution_StepExecutionBase_PackageAcquisitionExecutionId",
            "CalamariExecution",
            "PackageAcquisitionExecutionId",
            "StepExecutionBase",
            "Executions",
            "Executions",
            principalColumn: "Id");
    }

    /// <summary>
    /// Describes the entire model as it stands after Up; EF Core reads it as metadata and runs no
    /// SQL from it. Entity blocks with columns, keys and indexes come first, then relationship
    /// blocks, then navigation-only blocks. Repeated Entity calls for one type merge into a single
    /// configuration.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Entities without an explicit schema default to Executions. The 128-character identifier
        // limit matches SQL Server, and EF Core shortens generated constraint and index names
        // longer than that. The longest name here,
        // FK_AcquisitionTaskPlanExecution_CalamariExecution_CalamariExecutionForRegisteringPackageId,
        // is 90 characters.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.8")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Makes identity the default value-generation strategy for integer keys. Every key in this
        // model is a string or a Guid, so no column here becomes an identity column because of it.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // The nullable DeploymentExecutionId and SensitiveValueMaskerStateId are indexed, which is
        // why they are nvarchar(450). CorrelationId is required but not indexed, so it stays
        // nvarchar(max).
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("CorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("DeploymentExecutionId").HasColumnType("nvarchar(450)");
            b.Property<bool>("IsChildContextState").HasColumnType("bit");
            b.Property<string>("SensitiveValueMaskerStateId").HasColumnType("nvarchar(450)");
            b.HasKey("Id");
            b.HasIndex("DeploymentExecutionId");
            b.HasIndex("SensitiveValueMaskerStateId");
            b.ToTable("TaskLogState", "Executions");
        });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            // Debug, Error and Output are nullable ints, so a row can leave any of them as NULL
            // rather than zero.
            b.Property<int?>("Debug").HasColumnType("int");
            b.Property<int?>("Error").HasColumnType("int");
            b.Property<int?>("Output").HasColumnType("int");
            b.HasKey("Id");
            b.ToTable("ScriptOutputFilterState", "Executions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("ActionId").HasColumnType("nvarchar(max)");
            b.Property<string>("BootstrapperScriptGeneratorName").HasColumnType("nvarchar(max)");
            b.Property<string>("CalamariExecutionParameters").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ChildTaskLogStateId").IsRequired().HasColumnType("nvarchar(max)");
            // DataVersion is a SQL Server rowversion that the server changes on every update. As a
            // concurrency token, EF Core adds it to the WHERE clause of updates and deletes, and a
            // mismatch raises DbUpdateConcurrencyException instead of overwriting another writer's
            // change.
            b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired().ValueGeneratedOnAddOrUpdate().HasColumnType("rowversion");
            b.Property<string>("DeploymentExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int>("Error").HasColumnType("int");
            b.Property<bool>("HasCompleted").HasColumnType("bit");
            b.Property<bool>("HasPassedPrecheck").HasColumnType("bit");
            b.Property<string>("LogCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            // MachineExecutionId is nullable, so a CalamariExecution row may exist without a
            // MachineExecution parent.
            b.Property<string>("MachineExecutionId").HasColumnType("nvarchar(450)");
            b.Property<string>("MachineId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("Platform").HasColumnType("nvarchar(max)");
            b.Property<bool>("RunningPackageCheckFragment").HasColumnType("bit");
            b.Property<bool>("RunningToolInstallation").HasColumnType("bit");
            b.Property<string>("ServerTaskCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("StepExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int>("ToolExecutionAttempts").HasColumnType("int");
            b.Property<string>("ToolFlavourIdsRequired").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int>("ToolInstallationAttempts").HasColumnType("int");
            b.Property<string>("Worker").HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("MachineExecutionId");
            // PackageAcquisitionExecutionId no longer appears among CalamariExecution's
            // properties, matching the column dropped at the end of Up.
            b.ToTable("CalamariExecution", "Executions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("CalamariExecutionId").IsRequired().HasColumnType("nvarchar(450)");
            b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired().ValueGeneratedOnAddOrUpdate().HasColumnType("rowversion");
            b.Property<string>("DeploymentExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int?>("ExitCode").HasColumnType("int");
            b.Property<bool>("IsComplete").HasColumnType("bit");
            b.Property<string>("IsolationMutexName").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<long>("LastLogLine").HasColumnType("bigint");
            b.Property<string>("MachineExecutionId").HasColumnType("nvarchar(max)");
            b.Property<string>("MachineId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ScriptOutputFilterStateId").HasColumnType("nvarchar(450)");
            b.Property<string>("ServerTaskCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int>("StatusCheckIteration").HasColumnType("int");
            b.Property<string>("StepExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("Worker").HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            // Unique, so at most one ScriptExecution row exists per CalamariExecution. This backs
            // the one-to-one CurrentScriptExecution relationship configured further down.
            b.HasIndex("CalamariExecutionId").IsUnique();
            b.HasIndex("ScriptOutputFilterStateId");
            b.ToTable("ScriptExecution", "Executions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            // Created, LastModified and FinalStepCompletedAt are datetimeoffset, so stored values
            // keep their offset. Only FinalStepCompletedAt may be NULL.
            b.Property<DateTimeOffset>("Created").HasColumnType("datetimeoffset");
            b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired().ValueGeneratedOnAddOrUpdate().HasColumnType("rowversion");
            b.Property<string>("DeploymentPlanning").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<DateTimeOffset?>("FinalStepCompletedAt").HasColumnType("datetimeoffset");
            b.Property<bool>("HasCompleted").HasColumnType("bit");
            b.Property<bool>("IsCancelled").HasColumnType("bit");
            b.Property<DateTimeOffset>("LastModified").HasColumnType("datetimeoffset");
            b.Property<string>("Name").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ServerTaskCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ServerTaskId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("SpaceId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("WorkerLeases").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.ToTable("DeploymentExecutions", "Executions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("DeploymentExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<bool>("HasIFailed").HasColumnType("bit");
            b.Property<string>("LogCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ServerTaskCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            // Unlike most StepExecutionId columns, this one is nvarchar(450), because it is the
            // indexed foreign key to StepExecution.
            b.Property<string>("StepExecutionId").IsRequired().HasColumnType("nvarchar(450)");
            b.Property<string>("WorkerLeasingExecution").HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("StepExecutionId");
            b.ToTable("MachineExecution", "Executions");
        });

        // Mirrors the CreateTable call in Up: the same eleven columns, key and two indexes, with
        // the four flags as non-nullable bit.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("AcquisitionTaskPlan").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("CalamariExecutionForRegisteringPackageId").HasColumnType("nvarchar(450)");
            b.Property<string>("DeploymentExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<bool>("FailureOccurred").HasColumnType("bit");
            b.Property<bool>("IsDownloadingOnAgent").HasColumnType("bit");
            b.Property<bool>("OutputVariableProgressTracked").HasColumnType("bit");
            b.Property<string>("PackageAcquisitionExecutionId").HasColumnType("nvarchar(450)");
            b.Property<bool>("PackageHasBeenRegisteredSuccessfully").HasColumnType("bit");
            b.Property<string>("StagedPackage").HasColumnType("nvarchar(max)");
            b.Property<string>("StepExecutionId").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("CalamariExecutionForRegisteringPackageId");
            b.HasIndex("PackageAcquisitionExecutionId");
            b.ToTable("AcquisitionTaskPlanExecution", "Executions");
        });

        // Root of a table-per-hierarchy mapping. StepExecutionBase, PackageAcquisitionExecution,
        // ReleasePackageLocksStepExecution and StepExecution share the StepExecutionBase table,
        // and Discriminator names the type of each row.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("DeploymentExecutionId").IsRequired().HasColumnType("nvarchar(450)");
            // Discriminator is capped at 34 characters. The longest value set in this model,
            // ReleasePackageLocksStepExecution, is 32 characters, so it fits.
            b.Property<string>("Discriminator").IsRequired().HasMaxLength(34).HasColumnType("nvarchar(34)");
            b.Property<bool>("FailureOccurredAtStepLevel").HasColumnType("bit");
            b.Property<string>("LogCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("DeploymentExecutionId");
            b.ToTable("StepExecutionBase", "Executions");
            // Rows saved as the base type itself get the Discriminator value StepExecutionBase.
            b.HasDiscriminator().HasValue("StepExecutionBase");
            b.UseTphMappingStrategy();
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
        {
            // Guid keys marked ValueGeneratedOnAdd are given a value by EF Core on insert when
            // none has been set, so callers need not assign one.
            b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("uniqueidentifier");
            b.Property<string>("Name").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ScriptExecutionId").HasColumnType("nvarchar(450)");
            b.HasKey("Id");
            b.HasIndex("ScriptExecutionId");
            b.ToTable("ServiceMessage", "Executions");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
        {
            b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("uniqueidentifier");
            b.Property<string>("Name").IsRequired().HasColumnType("nvarchar(max)");
            // ServiceMessageId is a nullable Guid, so a property row can exist without a parent
            // message.
            b.Property<Guid?>("ServiceMessageId").HasColumnType("uniqueidentifier");
            b.Property<string>("Value").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("ServiceMessageId");
            b.ToTable("ServiceMessageProperty", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("SensitiveDataMaskStateId").HasColumnType("nvarchar(450)");
            b.Property<string>("SensitiveValues").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("SensitiveDataMaskStateId");
            // These table names contain angle brackets, which SQL Server accepts only as delimited
            // identifiers. EF Core brackets them in the SQL it produces, and hand-written SQL
            // against these tables must do the same.
            b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<int>("Category").HasColumnType("int");
            b.Property<string>("CorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<int>("ProgressPercentage").HasColumnType("int");
            b.HasKey("Id");
            b.ToTable("WriteEventArgs", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("ActionArgsId").HasColumnType("nvarchar(450)");
            b.Property<int>("Order").HasColumnType("int");
            // The property SensitiveDataMaskStateId is stored in a column named
            // SensitiveDataMaskState<WriteEventArgs>Id, so hand-written queries must use the
            // column name, not the property name.
            b.Property<string>("SensitiveDataMaskStateId").HasColumnType("nvarchar(450)").HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");
            b.Property<string>("SerialisedText").IsRequired().HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.HasIndex("ActionArgsId");
            b.HasIndex("SensitiveDataMaskStateId");
            b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id").HasColumnType("nvarchar(450)");
            b.Property<string>("LastSearchPath").HasColumnType("nvarchar(max)");
            b.HasKey("Id");
            b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
        {
            // This derived type adds its columns to the shared StepExecutionBase table rather than
            // getting a table of its own. Its rows are identified by the Discriminator value
            // PackageAcquisitionExecution.
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
            b.Property<int>("CurrentPhase").HasColumnType("int");
            b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired().ValueGeneratedOnAddOrUpdate().HasColumnType("rowversion");
            b.Property<string>("DependenciesRequiredByAction").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("Step").IsRequired().HasColumnType("nvarchar(max)");
            b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
            // DataVersion is declared on both PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution under the same name in the same table, so both map
            // to one column. SQL Server allows only one rowversion column per table.
            b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired().ValueGeneratedOnAddOrUpdate().HasColumnType("rowversion");
            b.Property<bool>("ReleasePackageLocksHasSucceeded").HasColumnType("bit");
            b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
            b.Property<string>("PlannedStep").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("ServerTaskCorrelationId").IsRequired().HasColumnType("nvarchar(max)");
            b.Property<string>("WorkerNameResolver").IsRequired().HasColumnType("nvarchar(max)");
            b.HasDiscriminator().HasValue("StepExecution");
        });

        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
        {
            // Optional link: DeploymentExecutionId is nullable and no Cascade is set. Unlike step
            // executions, these rows are not removed by a database cascade when their
            // DeploymentExecution is deleted.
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
            // Three owned ServiceMessageParserState values are stored in the
            // ScriptOutputFilterState row itself, keyed by the owner's Id. EF Core prefixes their
            // columns with the navigation name, for example DebugState_BufferString and
            // DebugState_State, so the three copies do not collide.
            b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
            {
                b1.Property<string>("ScriptOutputFilterStateId").HasColumnType("nvarchar(450)");
                b1.Property<string>("BufferString").IsRequired().HasColumnType("nvarchar(max)");
                b1.Property<int>("State").HasColumnType("int");
                b1.HasKey("ScriptOutputFilterStateId");
                b1.ToTable("ScriptOutputFilterState", "Executions");
                b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
            });

            b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "ErrorState", b1 =>
            {
                b1.Property<string>("ScriptOutputFilterStateId").HasColumnType("nvarchar(450)");
                b1.Property<string>("BufferString").IsRequired().HasColumnType("nvarchar(max)");
                b1.Property<int>("State").HasColumnType("int");
                b1.HasKey("ScriptOutputFilterStateId");
                b1.ToTable("ScriptOutputFilterState", "Executions");
                b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
            });

            b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "OutputState", b1 =>
            {
                b1.Property<string>("ScriptOutputFilterStateId").HasColumnType("nvarchar(450)");
                b1.Property<string>("BufferString").IsRequired().HasColumnType("nvarchar(max)");
                b1.Property<int>("State").HasColumnType("int");
                b1.HasKey("ScriptOutputFilterStateId");
                b1.ToTable("ScriptOutputFilterState", "Executions");
                b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
            });

            // Marking the owned navigations required means each ScriptOutputFilterState must carry
            // all three parser states.
            b.Navigation("DebugState").IsRequired();
            b.Navigation("ErrorState").IsRequired();
            b.Navigation("OutputState").IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                .WithMany("CalamariExecutions")
                .HasForeignKey("MachineExecutionId");

            // ExecutionTargetDetails is stored in CalamariExecution's own row and keyed by its Id.
            // Its navigation below is not marked required, unlike the three parser states above.
            b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
            {
                b1.Property<string>("CalamariExecutionId").HasColumnType("nvarchar(450)");
                b1.Property<string>("Architecture").HasColumnType("nvarchar(max)");
                b1.Property<string>("BootstrapperName").HasColumnType("nvarchar(max)");
                b1.Property<int?>("OperatingSystemMajorVersion").HasColumnType("int");
                b1.Property<int?>("OperatingSystemMinorVersion").HasColumnType("int");
                b1.Property<string>("OperatingSystemName").HasColumnType("nvarchar(max)");
                b1.Property<bool>("SupportsSetSid").HasColumnType("bit");
                b1.HasKey("CalamariExecutionId");
                b1.ToTable("CalamariExecution", "Executions");
                b1.WithOwner().HasForeignKey("CalamariExecutionId");
            });

            b.Navigation("ExecutionTargetDetails");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
        {
            // Required one-to-one with cascade: a ScriptExecution cannot exist without its
            // CalamariExecution and is deleted along with it. The unique index on
            // CalamariExecutionId keeps it to one per parent.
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
            // Cascade from StepExecution, so deleting a step execution deletes its machine
            // executions. Combined with the cascade from DeploymentExecution to StepExecutionBase
            // below, deleting a deployment removes its steps and their machine executions.
            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                .WithMany("MachineExecutions")
                .HasForeignKey("StepExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
        {
            // One-directional link: CalamariExecution has no collection pointing back at these
            // rows, so the link is reached only from AcquisitionTaskPlanExecution.
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                .WithMany()
                .HasForeignKey("CalamariExecutionForRegisteringPackageId");
            // The principal is the PackageAcquisitionExecution subtype, which holds the
            // AcquisitionTaskPlanExecutions collection. In the database the referenced key sits on
            // StepExecutionBase, because all subtypes share that table.
            b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                .WithMany("AcquisitionTaskPlanExecutions")
                .HasForeignKey("PackageAcquisitionExecutionId");
            b.Navigation("CalamariExecutionForRegisteringPackage");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
        {
            // Required cascade: every StepExecutionBase row, of any subtype, needs a
            // DeploymentExecution and is deleted along with it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                .WithMany("StepExecutions")
                .HasForeignKey("DeploymentExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
            b.Navigation("DeploymentExecution");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
        {
            // ScriptExecution to ServiceMessage, and ServiceMessage to ServiceMessageProperty, are
            // optional one-to-many links with nullable keys and no Cascade set.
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
            // ActionArgs is reached from each DeferredActionArgs row, with no collection on
            // WriteEventArgs. The mask state reaches these rows through DeferredActionArgsList.
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                .WithMany()
                .HasForeignKey("ActionArgsId");
            b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                .WithMany("DeferredActionArgsList")
                .HasForeignKey("SensitiveDataMaskStateId");
            b.Navigation("ActionArgs");
        });

        // From here on, the blocks only name navigations already configured above, completing each
        // relationship's principal side. CurrentScriptExecution is required, which matches the
        // required one-to-one.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
        {
            b.Navigation("CurrentScriptExecution").IsRequired();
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

        // AcquisitionTaskPlanExecutions is the collection that now carries per-plan state for a
        // package acquisition, backed by the table created in Up.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
        {
            b.Navigation("AcquisitionTaskPlanExecutions");
        });

        // MachineExecutions belongs to StepExecution, not StepExecutionBase, so the other step
        // subtypes have none.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
        {
            b.Navigation("MachineExecutions");
        });
    }
}
