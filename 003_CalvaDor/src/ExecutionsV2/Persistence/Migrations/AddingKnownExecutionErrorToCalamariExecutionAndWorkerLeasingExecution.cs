/*
 * Replaces the free-form failure columns in the Executions schema with a link from
 * CalamariExecution to the KnownExecutionError table, and records the whole EF Core model as it
 * stands afterwards. Up adds a nullable ErrorId column and runs a shared data-migration helper
 * while the old and new columns both exist. It then drops four old columns: FailureReason,
 * ErrorMessage, HasFailed and Error. Last, it indexes ErrorId and adds a foreign key from it to
 * KnownExecutionError. Down reverses these steps and recreates the old columns with default
 * values. BuildTargetModel first declares each entity's columns, keys and indexes, then the
 * relationships, then the principal-side navigations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20241127132525_AddingKnownExecutionErrorToCalamariExecutionAndWorkerLeasingExecution")]
public class AddingKnownExecutionErrorToCalamariExecutionAndWorkerLeasingExecution : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable so that existing CalamariExecution rows can take it without a
        // default. A non-null uniqueidentifier column would need a value for every row already in
        // the table.
        migrationBuilder.AddColumn<Guid>(
            name: "ErrorId",
            schema: "Executions",
            table: "CalamariExecution",
            type: "uniqueidentifier",
            nullable: true);
            
        // MigrationBuilder queues its operations and runs them in the order they are added. This
        // call therefore runs after ErrorId exists and before any of the old failure columns are
        // dropped. Any SQL it queues that names those columns would fail if the call were moved
        // below the DropColumn calls.
        MigrationHelper.DataMigrationForAddingKnownExecutionErrorToCalamariExecutionAndWorkerLeasingExecution(migrationBuilder);

        // Dropping the column discards its values. Down recreates FailureReason with null in every
        // row, so a rollback does not bring back what is removed here.
        migrationBuilder.DropColumn(
            name: "FailureReason",
            schema: "Executions",
            table: "StepExecutionBase");

        // ErrorMessage and HasFailed are removed from ScriptExecution. In the target model below,
        // ScriptExecution still has ResultMessage, ExitCode and a nullable ErrorId.
        migrationBuilder.DropColumn(
            name: "ErrorMessage",
            schema: "Executions",
            table: "ScriptExecution");

        // HasFailed was a non-null bit. After a rollback it comes back as false on every row.
        migrationBuilder.DropColumn(
            name: "HasFailed",
            schema: "Executions",
            table: "ScriptExecution");

        // The old Error column held an int, as its re-creation in Down shows, and is separate from
        // the new Guid ErrorId. Both exist on the table only between the AddColumn above and this
        // drop.
        migrationBuilder.DropColumn(
            name: "Error",
            schema: "Executions",
            table: "CalamariExecution");

        // The name follows EF's IX_Table_Column convention and matches the HasIndex("ErrorId")
        // entry that BuildTargetModel declares for CalamariExecution.
        migrationBuilder.CreateIndex(
            name: "IX_CalamariExecution_ErrorId",
            schema: "Executions",
            table: "CalamariExecution",
            column: "ErrorId");

        // No onDelete argument is passed, so the constraint gets the default
        // ReferentialAction.NoAction. SQL Server will then refuse to delete a KnownExecutionError
        // row that a CalamariExecution still references. A new constraint is checked against
        // existing rows, so every non-null ErrorId present at this point must match a
        // KnownExecutionError Id, or the statement fails.
        migrationBuilder.AddForeignKey(
            name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
            schema: "Executions",
            table: "CalamariExecution",
            column: "ErrorId",
            principalSchema: "Executions",
            principalTable: "KnownExecutionError",
            principalColumn: "Id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign key is dropped first, then its index, because SQL Server will not drop a
        // column that a constraint or index still uses.
        migrationBuilder.DropForeignKey(
            name: "FK_CalamariExecution_KnownExecutionError_ErrorId",
            schema: "Executions",
            table: "CalamariExecution");

        // EF names this index by convention and registers it for the foreign key column. It must
        // be gone before ErrorId can be dropped.
        migrationBuilder.DropIndex(
            name: "IX_CalamariExecution_ErrorId",
            schema: "Executions",
            table: "CalamariExecution");

        // Removing ErrorId only removes the link. The KnownExecutionError rows it pointed to are
        // left in their table by Down.
        migrationBuilder.DropColumn(
            name: "ErrorId",
            schema: "Executions",
            table: "CalamariExecution");

        // FailureReason is restored as nullable nvarchar(max), so every StepExecutionBase row
        // comes back with null.
        migrationBuilder.AddColumn<string>(
            name: "FailureReason",
            schema: "Executions",
            table: "StepExecutionBase",
            type: "nvarchar(max)",
            nullable: true);

        // ErrorMessage is restored the same way, nullable and empty on every ScriptExecution row.
        migrationBuilder.AddColumn<string>(
            name: "ErrorMessage",
            schema: "Executions",
            table: "ScriptExecution",
            type: "nvarchar(max)",
            nullable: true);

        // A non-null column added to a populated table needs a default. The value false fills
        // every existing row.
        migrationBuilder.AddColumn<bool>(
            name: "HasFailed",
            schema: "Executions",
            table: "ScriptExecution",
            type: "bit",
            nullable: false,
            defaultValue: false);

        // Error comes back as a non-null int set to 0 on every row. Down copies nothing back from
        // KnownExecutionError.
        migrationBuilder.AddColumn<int>(
            name: "Error",
            schema: "Executions",
            table: "CalamariExecution",
            type: "int",
            nullable: false,
            defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Sets the default schema and SQL Server's 128-character identifier limit. EF shortens
        // generated names, such as index and constraint names, to fit that limit.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.10")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Sets seed 1 and increment 1 for any identity column. None of the keys declared below is
        // an integer, so no column here picks this up.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

        // Entities are named by strings rather than CLR types, so this model keeps describing this
        // schema state even if the model classes later change. This first block covers only
        // columns, key and indexes. TaskLogState's relationships are set up in a later block for
        // the same name.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // On SQL Server, EF maps key and indexed strings to nvarchar(450): at two bytes
                // per character that is 900 bytes, the clustered index key limit. Unindexed
                // strings such as CorrelationId use nvarchar(max), which cannot be an index key.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // No IsRequired is set, so a TaskLogState row may exist without a
                // DeploymentExecution. The relationship declared later is optional for the same
                // reason.
                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // Both indexes support the foreign keys that the relationships section adds for
                // this entity.
                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

        // The table has three nullable int columns here. The three owned parser states are added
        // later and stored in this same table.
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

        // DeploymentExecutionId, StepExecutionId and PlannedActionId are required but stored as
        // nvarchar(max) and not indexed. No relationship in this model uses them. Only
        // MachineExecutionId and ErrorId take part in relationships.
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

                // Nullable Guid, so the link to KnownExecutionError is optional. Null means no
                // error row is attached.
                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("ExecuteOnDeploymentTarget")
                    .HasColumnType("bit");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<string>("InContextTargetName")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Required and sized nvarchar(450) because it is the key of the required,
                // cascading relationship to MachineExecution declared below.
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

                // WorkerLeasingExecution and WorkerName are plain nullable text columns with no
                // relationship.
                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ErrorId");

                b.HasIndex("MachineExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

        // This is the table Up changes. The model lists ErrorId and its index but no longer the
        // int Error column.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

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

                // DataVersion is a SQL Server rowversion used as a concurrency token. The database
                // writes a new value on each insert and update, and EF reads it back. An update
                // whose WHERE clause carries an out-of-date value affects no rows, and EF raises
                // DbUpdateConcurrencyException.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // This property is backed by the column Up adds and matches that AddColumn call:
                // uniqueidentifier and nullable.
                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("HasPassedPrecheck")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Unlike ActionExecution, this MachineExecutionId is nvarchar(max) with no index
                // or relationship, so it is a stored value only.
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

                // The filter makes SQL Server enforce uniqueness only among non-null
                // ActionExecutionId values. A plain unique index would allow just one row with
                // null. As a result, each ActionExecution has at most one CalamariExecution, and
                // any number of CalamariExecution rows may have no ActionExecution.
                b.HasIndex("ActionExecutionId")
                    .IsUnique()
                    .HasFilter("[ActionExecutionId] IS NOT NULL");

                b.HasIndex("ErrorId");

                b.ToTable("CalamariExecution", "Executions");
            });

        // ScriptExecution carries its own rowversion and an optional ErrorId. Up drops its
        // ErrorMessage and HasFailed columns.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                // Required and indexed. It is the foreign key of a required, cascading one-to-one
                // link to CalamariExecution.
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

                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // LastLogLine is a bigint.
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

                // Optional link to a ScriptOutputFilterState row. It is sized nvarchar(450) so the
                // index at the end of this block can cover it.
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

                // This unique index has no filter because CalamariExecutionId is required and
                // never null. It limits each CalamariExecution to at most one ScriptExecution.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique();

                b.HasIndex("ErrorId");

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

        // DeploymentExecution is the top of the cascade chain. Its rows are principals for
        // StepExecutionBase, which cascades on delete, and for TaskLogState, which is optional.
        // Its table name is plural, unlike the other tables.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Created and LastModified use datetimeoffset, so the stored values keep their UTC
                // offset.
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

                // FinalStepCompletedAt is nullable, so rows can exist before a value is set.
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

        // The Guid Id has no ValueGeneratedOnAdd, unlike ServiceMessage's Id. The model therefore
        // expects code to assign the key before saving rather than having EF generate it.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("ErrorType")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ExceptionTypeFullName")
                    .HasColumnType("nvarchar(max)");

                // InnerErrorId points back into this same table, so errors can form a chain. The
                // self-reference is configured in the relationships section.
                b.Property<Guid?>("InnerErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Message")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // OriginalErrorAsString and Message are required, while ExceptionTypeFullName and
                // StackTrace may be null.
                b.Property<string>("OriginalErrorAsString")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StackTrace")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("InnerErrorId");

                b.ToTable("KnownExecutionError", "Executions");
            });

        // MachineExecution sits between StepExecution and ActionExecution in the cascade chain.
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

                // Required and nvarchar(450) because it is the key of the required, cascading
                // relationship to StepExecution.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

        // Both CalamariExecutionForRegisteringPackageId and PackageAcquisitionExecutionId are
        // optional foreign keys. The second points at a derived type that lives in the
        // StepExecutionBase table.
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

                // FailureOccurred is a bit column of its own, separate from the ErrorId link that
                // step rows carry.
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

        // One table holds every step type under table-per-hierarchy mapping. Columns from the
        // derived types declared further down are added to it.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // EF writes each row's type name here on insert and filters on it when a derived
                // type is queried. The longest value used in this model,
                // ReleasePackageLocksStepExecution, has 32 characters and fits the limit of 34.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

                // This ErrorId is the optional error link for steps. Up drops the FailureReason
                // column from this same table.
                b.Property<Guid?>("ErrorId")
                    .HasColumnType("uniqueidentifier");

                b.Property<bool>("FailureOccurredAtStepLevel")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PlannedStep")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("ErrorId");

                b.ToTable("StepExecutionBase", "Executions");

                // The base type is itself concrete. Rows of the base type store StepExecutionBase
                // as their discriminator.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                // With TPH, all types in this hierarchy are stored in the single StepExecutionBase
                // table.
                b.UseTphMappingStrategy();
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // ValueGeneratedOnAdd on a Guid key means EF assigns a new Guid when an entity is
                // added without one.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ScriptExecutionId is optional, so a ServiceMessage row may exist without a
                // ScriptExecution.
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

                // ServiceMessageId is optional and is the foreign key to the owning
                // ServiceMessage's PropertiesList.
                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

        // Entity and table names include closed generic type names. EF quotes these identifiers,
        // so the angle brackets are accepted by SQL Server.
        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Optional link to a SensitiveDataMaskState row, indexed at the end of this block.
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

                // Order is a plain int column. The model adds no ordering to the
                // DeferredActionArgsList navigation.
                b.Property<int>("Order")
                    .HasColumnType("int");

                // HasColumnName overrides the convention. The property is
                // SensitiveDataMaskStateId, but the column is
                // SensitiveDataMaskState<WriteEventArgs>Id. The index and the relationship below
                // refer to the property name, and EF maps it to this column.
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

        // Only LastSearchPath is a column here. DeferredActionArgsList comes from the relationship
        // declared later.
        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

        // The derived type's properties become columns of the StepExecutionBase table. Because
        // rows of other step types leave them empty, EF makes the non-key columns of derived types
        // nullable in the database.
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

                // DependenciesRequiredByActionBeforeLeasing is required in the model but, as a
                // derived-type column, stays nullable in the shared table.
                b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("PackageWorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                // Rows of this type store PackageAcquisitionExecution as their discriminator.
                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });

        // Adds DataVersion and ReleasePackageLocksHasSucceeded to the shared step table.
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

                // Rows of this type store ReleasePackageLocksStepExecution as their discriminator.
                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

        // StepExecution is the derived step type that owns MachineExecutions. Other step types
        // have no machine rows.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<int>("OnTaskFailure")
                    .HasColumnType("int");

                b.Property<int>("Parallelism")
                    .HasColumnType("int");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // Rows of this type store StepExecution as their discriminator.
                b.HasDiscriminator().HasValue("StepExecution");
            });

#pragma warning disable 612, 618
        // Relationship configuration starts here. A second Entity call with an existing name
        // extends that entity rather than adding a new one. The dependent-side navigation is null,
        // so only DeploymentExecution.TaskLogStates navigates this optional link, and no cascade
        // is configured.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("DeploymentExecutionId");

                // WithMany() has no inverse collection, so many TaskLogState rows may share one
                // masker state and only TaskLogState can navigate to it.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                // Declares SensitiveValueMaskerState as a navigation on TaskLogState.
                b.Navigation("SensitiveValueMaskerState");
            });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // DebugState is an owned type stored in the owner's own table. Its key,
                // ScriptOutputFilterStateId, is also its foreign key to the owner, so it shares
                // the owner's Id column. By EF convention its other columns are prefixed with the
                // navigation name, as in DebugState_BufferString.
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

                // The same CLR type is owned a second time under another navigation. ErrorState is
                // a separate owned entity with its own prefixed columns in the same table.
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

                // The third copy, OutputState, follows the same pattern: same table, owner's key,
                // OutputState_ prefixed columns.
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

                // Each parser state is a required dependent, so its BufferString and State columns
                // stay NOT NULL in the shared table. An optional dependent's columns would have to
                // be nullable.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

        // ActionExecution has two outgoing links. One is an optional many-to-one Error, so many
        // actions may share one KnownExecutionError. The other is a required parent
        // MachineExecution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // Cascade means deleting a MachineExecution row makes the database delete its
                // ActionExecution rows. IsRequired keeps MachineExecutionId non-null.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Error");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // In a one-to-one relationship the dependent side must be named, so HasForeignKey
                // gives the CalamariExecution type and its ActionExecutionId. No OnDelete is set,
                // so this optional link gets no database cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                    .WithOne("CalamariExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                // This is the relationship whose key Up creates as
                // FK_CalamariExecution_KnownExecutionError_ErrorId.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // ExecutionTargetDetails lives in CalamariExecution's own table. Its navigation is
                // not marked required, so its columns are nullable, including SupportsSetSid, and
                // a row may have no details.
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
                // Required with cascade: deleting a CalamariExecution deletes its single
                // ScriptExecution. Together with the unique index, this makes the link strictly
                // one-to-one.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                // WithMany() allows several ScriptExecution rows to reference one filter state.
                // The link is optional and has no cascade.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("Error");

                b.Navigation("ScriptOutputFilterState");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
            {
                // Self-reference: a chain is followed through InnerError until InnerErrorId is
                // null. WithMany lets several errors share the same inner error.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                    .WithMany()
                    .HasForeignKey("InnerErrorId");

                b.Navigation("InnerError");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // The principal is the derived StepExecution, not StepExecutionBase. Deleting a
                // DeploymentExecution therefore cascades through its step rows to MachineExecution
                // and then ActionExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                // Optional reference to the CalamariExecution that registers the package. Many
                // plan executions may point at one, and no cascade is configured.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                // Links plan rows to the derived PackageAcquisitionExecution through its
                // AcquisitionTaskPlanExecutions collection. The link is optional.
                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("AcquisitionTaskPlanExecutions")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                b.Navigation("CalamariExecutionForRegisteringPackage");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Required and cascading, so every step row belongs to one DeploymentExecution and
                // is removed with it. Navigations exist on both ends.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The step's optional error link. Many steps may share one KnownExecutionError
                // row.
                b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                    .WithMany()
                    .HasForeignKey("ErrorId");

                b.Navigation("DeploymentExecution");

                b.Navigation("Error");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // Optional, with no cascade configured. Service messages are reached through
                // ScriptExecution.ServiceMessages.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // Properties hang off a ServiceMessage through PropertiesList. The link is
                // optional.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Many masker states may share one mask state. Only this side navigates.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Optional reference to a WriteEventArgs row. WithMany() gives WriteEventArgs no
                // inverse collection.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                // Uses the SensitiveDataMaskStateId property, which is stored in the renamed
                // column set earlier, to fill DeferredActionArgsList.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

        // The last section declares the principal-side navigations already named in the WithOne
        // and WithMany calls above. This one is the optional one-to-one back to CalamariExecution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Navigation("CalamariExecution");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Marking CurrentScriptExecution required on the principal side records that each
                // CalamariExecution is expected to have its ScriptExecution.
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                // ServiceMessages is the collection side of the optional link from ServiceMessage.
                b.Navigation("ServiceMessages");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // These are the two collections fed by the StepExecutionBase and TaskLogState
                // foreign keys.
                b.Navigation("StepExecutions");

                b.Navigation("TaskLogStates");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // ActionExecutions is the collection side of the cascading link from
                // ActionExecution.
                b.Navigation("ActionExecutions");
            });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // PropertiesList is the collection side of the link from ServiceMessageProperty.
                b.Navigation("PropertiesList");
            });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // DeferredActionArgsList is filled through the renamed
                // SensitiveDataMaskState<WriteEventArgs>Id column.
                b.Navigation("DeferredActionArgsList");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                // The navigation is declared on the derived type, so only
                // PackageAcquisitionExecution rows expose their plan executions.
                b.Navigation("AcquisitionTaskPlanExecutions");
            });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // MachineExecutions exists only on StepExecution, matching the required, cascading
                // link declared from MachineExecution.
                b.Navigation("MachineExecutions");
            });
#pragma warning restore 612, 618
    }
}
