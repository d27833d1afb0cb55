/*
 * Adds a nullable ErrorMessage column and a non-nullable HasFailed column to the
 * Executions.ScriptExecution table, then passes the same builder to MigrationHelper for a data
 * step that runs once both columns exist. Down drops the two columns and does nothing else, so any
 * values held in them are lost on rollback. BuildTargetModel describes the whole Executions schema
 * as it stands after this migration; it is the model EF Core attaches to the migration and issues
 * no schema change itself. That model is built in three passes (columns, keys and indexes per
 * entity, then relationships and owned types, then inverse navigations), so every entity type
 * exists before another one refers to it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <summary>
/// Binds the migration to ExecutionsDbContext and gives the id EF Core sorts it by and writes to
/// the migrations history table once applied. The id must not change after any database has applied
/// it: EF skips only ids it finds in history, so a renamed id would run Up again and fail on the
/// columns that already exist.
/// </summary>
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20241115022445_AddingErrorMessageToScriptExecution")]
public class AddingErrorMessageToScriptExecution : Migration
{
        /// <summary>
        /// Operations queued on migrationBuilder run in the order they are added, so both columns
        /// exist before the helper's step runs.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The positional arguments follow AddColumn's parameter order: name, table, store
            // type, unicode, maxLength, rowVersion (false), schema "Executions", nullable (true
            // here), defaultValue (null), then defaultValueSql, computedColumnSql, fixedLength,
            // comment, collation, precision, scale and stored, all left unset. Being nullable, the
            // column can be added to a populated table with no default, and existing rows read as
            // NULL.
            migrationBuilder.AddColumn<string>("ErrorMessage", "ScriptExecution", "nvarchar(max)", default(bool?), default(int?), false, "Executions", true, null, null, null, default(bool?), null, null, default(int?), default(int?), default(bool?));
            // Same argument order as the column above, but nullable is false and defaultValue is
            // false. SQL Server will not add a NOT NULL column to a table that already has rows
            // unless a default is supplied, so without it the ALTER fails on any database with
            // existing script executions; each existing row starts with HasFailed = 0.
            migrationBuilder.AddColumn<bool>("HasFailed", "ScriptExecution", "bit", default(bool?), default(int?), false, "Executions", false, false, null, null, default(bool?), null, null, default(int?), default(int?), default(bool?));
            // Called last in Up because any statement it queues against ScriptExecution can only
            // refer to ErrorMessage and HasFailed after the two AddColumn operations above have
            // been applied.
            MigrationHelper.DataMigrationForAddingErrorMessageToScriptExecution(migrationBuilder);
        }

        /// <summary>
        /// Reverses Up only at the schema level; nothing here undoes the helper's data step, which
        /// needs no reversal once the columns are gone.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its data, so a rollback followed by a reapply starts
            // ErrorMessage at NULL and HasFailed at false again.
            migrationBuilder.DropColumn("ErrorMessage", "ScriptExecution", "Executions");
            migrationBuilder.DropColumn("HasFailed", "ScriptExecution", "Executions");
        }

        /// <summary>
        /// Edits here change no table; they only alter the model EF Core associates with this
        /// migration, which should match ExecutionsDbContext's model at this point.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Every table below names "Executions" explicitly as well, so this default only
            // matters for objects declared without a schema. 128 is SQL Server's identifier length
            // limit, which EF uses when it shortens long key, index and constraint names.
            modelBuilder.HasDefaultSchema("Executions").HasAnnotation("ProductVersion", "8.0.10").HasAnnotation("Relational:MaxIdentifierLength", 128);
            // Makes SQL Server IDENTITY the default value-generation strategy for numeric keys;
            // the keys in this model are strings and Guids, so it sets a convention rather than
            // producing an IDENTITY column here.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);
            // TaskLogState rows hang off a DeploymentExecution and refer to a masker state; both
            // foreign keys are configured in the relationship pass further down.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", delegate(EntityTypeBuilder b)
            {
                // Keys and indexed columns use nvarchar(450) rather than nvarchar(max): SQL Server
                // caps a clustered index key at 900 bytes and nvarchar takes 2 bytes per
                // character, so 450 characters is the longest string that still fits (450 × 2 =
                // 900).
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                // IsRequired makes the column NOT NULL; properties without it, such as
                // DeploymentExecutionId below, map to nullable columns.
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsChildContextState"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SensitiveValueMaskerStateId"), "nvarchar(450)");
                b.HasKey("Id");
                b.HasIndex("DeploymentExecutionId");
                b.HasIndex("SensitiveValueMaskerStateId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskLogState", "Executions");
            });
            // The three ServiceMessageParserState values configured in the relationship pass also
            // live in this table, so a ScriptOutputFilterState row holds these three nullable
            // counters plus three owned states.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("Debug"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("Error"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("Output"), "int");
                b.HasKey("Id");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ScriptOutputFilterState", "Executions");
            });
            // MachineExecutionId is nvarchar(450) and indexed because it is the foreign key to
            // MachineExecution; DeploymentExecutionId, StepExecutionId and PlannedActionId are
            // plain nvarchar(max) values with no relationship or index in this model.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ActionExecutionOrder"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentTargetId"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("ExecuteOnDeploymentTarget"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasCompleted"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasIFailed"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LogCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("MachineExecutionId").IsRequired(), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("PlanForRetentionPolicyPlanning"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PlannedActionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("WorkerLeasingExecution"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("WorkerName"), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("MachineExecutionId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ActionExecution", "Executions");
            });
            // A CalamariExecution is optionally tied one-to-one to an ActionExecution and is the
            // required principal of its CurrentScriptExecution; see the relationship pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActionExecutionId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("BootstrapperScriptGeneratorName"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CalamariExecutionParameters").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ChildTaskLogStateId").IsRequired(), "nvarchar(max)");
                // rowversion is set by SQL Server on every insert and update, and as a concurrency
                // token EF adds the value it read to the WHERE clause of each UPDATE and DELETE.
                // If another writer changed the row first, no row matches and SaveChanges throws
                // DbUpdateConcurrencyException instead of overwriting.
                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired()
                    .ValueGeneratedOnAddOrUpdate(), "rowversion");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Error"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasCompleted"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasPassedPrecheck"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LogCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("MachineExecutionId"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("MachineId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Platform"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("RunningPackageCheckFragment"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("RunningToolInstallation"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ToolExecutionAttempts"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ToolFlavourIdsRequired").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ToolInstallationAttempts"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Worker"), "nvarchar(max)");
                b.HasKey("Id");
                // Unique only among non-null values. SQL Server otherwise counts NULL as a value
                // in a unique index, so a plain unique index would allow just one
                // CalamariExecution without an ActionExecution; with the filter, any number can
                // have a null ActionExecutionId while each non-null id appears at most once,
                // matching the one-to-one set up below.
                RelationalIndexBuilderExtensions.HasFilter(b.HasIndex("ActionExecutionId").IsUnique(), "[ActionExecutionId] IS NOT NULL");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "CalamariExecution", "Executions");
            });
            // ScriptExecution also gets its own rowversion DataVersion, so concurrent updates to
            // the same script execution are detected the same way as for CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                // Unlike CalamariExecution, this ActionExecutionId is nvarchar(max), unindexed and
                // not a foreign key; it is only a stored value.
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActionExecutionId"), "nvarchar(max)");
                // Required and nvarchar(450) because it is the foreign key of the required
                // one-to-one with CalamariExecution; the unique index on it below allows at most
                // one ScriptExecution per CalamariExecution.
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CalamariExecutionId").IsRequired(), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CollectedArtifacts").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired()
                    .ValueGeneratedOnAddOrUpdate(), "rowversion");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(max)");
                // ErrorMessage and HasFailed are the two columns Up adds; their types and
                // nullability here (nvarchar(max) nullable, bit NOT NULL) must stay in step with
                // the AddColumn calls.
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ErrorMessage"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("ExitCode"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasFailed"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsComplete"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("IsolationMutexName").IsRequired(), "nvarchar(max)");
                // long maps to bigint, so the stored line counter is not limited to int's
                // 2,147,483,647.
                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("LastLogLine"), "bigint");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("MachineExecutionId"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("MachineId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OutputVariables").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ResultMessage"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ScriptOutputActions").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ScriptOutputFilterStateId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("StatusCheckIteration"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Worker"), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("CalamariExecutionId").IsUnique();
                b.HasIndex("ScriptOutputFilterStateId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ScriptExecution", "Executions");
            });
            // The only entity here whose table name is plural; raw SQL must use
            // DeploymentExecutions, not DeploymentExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<DateTimeOffset>(b.Property<DateTimeOffset>("Created"), "datetimeoffset");
                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired()
                    .ValueGeneratedOnAddOrUpdate(), "rowversion");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentPlanning").IsRequired(), "nvarchar(max)");
                // Nullable datetimeoffset, so rows stay NULL here until a value is set, while
                // Created and LastModified are always present.
                RelationalPropertyBuilderExtensions.HasColumnType<DateTimeOffset?>(b.Property<DateTimeOffset?>("FinalStepCompletedAt"), "datetimeoffset");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("HasCompleted"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsCancelled"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<DateTimeOffset>(b.Property<DateTimeOffset>("LastModified"), "datetimeoffset");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SpaceId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("WorkerLeases").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "DeploymentExecutions", "Executions");
            });
            // StepExecutionId is nvarchar(450) and indexed since it is the foreign key to
            // StepExecution, whose rows live in the StepExecutionBase table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentTargetId"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LogCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepExecutionId").IsRequired(), "nvarchar(450)");
                b.HasKey("Id");
                b.HasIndex("StepExecutionId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "MachineExecution", "Executions");
            });
            // Both CalamariExecutionForRegisteringPackageId and PackageAcquisitionExecutionId are
            // nullable, indexed foreign keys, so a plan execution can exist before it is linked to
            // either side.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("AcquisitionTaskPlan").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CalamariExecutionForRegisteringPackageId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("FailureOccurred"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsDownloadingOnAgent"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("OutputVariableProgressTracked"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PackageAcquisitionExecutionId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("PackageHasBeenRegisteredSuccessfully"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StagedPackage"), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepExecutionId").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("CalamariExecutionForRegisteringPackageId");
                b.HasIndex("PackageAcquisitionExecutionId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "AcquisitionTaskPlanExecution", "Executions");
            });
            // Table-per-hierarchy: StepExecutionBase and its three derived types share this one
            // table, and the Discriminator column says which type each row is.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DeploymentExecutionId").IsRequired(), "nvarchar(450)");
                // The discriminator values used in this model are StepExecutionBase (17
                // characters), PackageAcquisitionExecution (27), ReleasePackageLocksStepExecution
                // (32) and StepExecution (13); the longest, 32, fits in 34, and a new derived type
                // with a longer name would need the column widened.
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Discriminator").IsRequired().HasMaxLength(34), "nvarchar(34)");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("FailureOccurredAtStepLevel"), "bit");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LogCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PlannedStep").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("DeploymentExecutionId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "StepExecutionBase", "Executions");
                // Rows saved as the base type itself carry "StepExecutionBase"; EF reads the
                // discriminator to choose which class to materialize each row as.
                b.HasDiscriminator().HasValue("StepExecutionBase");
                RelationalEntityTypeBuilderExtensions.UseTphMappingStrategy(b);
            });
            // ServiceMessage rows belong to a ScriptExecution through the nullable
            // ScriptExecutionId, and their properties are held in ServiceMessageProperty rows.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", delegate(EntityTypeBuilder b)
            {
                // ValueGeneratedOnAdd on a Guid key lets EF assign a new Guid on insert when Id
                // still holds Guid.Empty, so callers need not set it.
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id").ValueGeneratedOnAdd(), "uniqueidentifier");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ScriptExecutionId"), "nvarchar(450)");
                b.HasKey("Id");
                b.HasIndex("ScriptExecutionId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ServiceMessage", "Executions");
            });
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id").ValueGeneratedOnAdd(), "uniqueidentifier");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ServiceMessageId"), "uniqueidentifier");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("ServiceMessageId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "ServiceMessageProperty", "Executions");
            });
            // The table name contains angle brackets taken from the generic type name, so raw SQL
            // must bracket-quote it, as in
            // [Executions].[SensitiveValueMaskerState<WriteEventArgs>].
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SensitiveDataMaskStateId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SensitiveValues").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("SensitiveDataMaskStateId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "SensitiveValueMaskerState<WriteEventArgs>", "Executions");
            });
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Category"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ProgressPercentage"), "int");
                b.HasKey("Id");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "WriteEventArgs", "Executions");
            });
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActionArgsId"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Order"), "int");
                // HasColumnName keeps the CLR property SensitiveDataMaskStateId but stores it in a
                // column named SensitiveDataMaskState<WriteEventArgs>Id; raw SQL has to use the
                // column name, while LINQ uses the property name.
                RelationalPropertyBuilderExtensions.HasColumnName(RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SensitiveDataMaskStateId"), "nvarchar(450)"), "SensitiveDataMaskState<WriteEventArgs>Id");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SerialisedText").IsRequired(), "nvarchar(max)");
                b.HasKey("Id");
                b.HasIndex("ActionArgsId");
                b.HasIndex("SensitiveDataMaskStateId");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "DeferredActionArgs<WriteEventArgs>", "Executions");
            });
            // SensitiveDataMaskState is the principal of DeferredActionArgsList; its
            // DeferredActionArgs rows point back through the renamed column above.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "nvarchar(450)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LastSearchPath"), "nvarchar(max)");
                b.HasKey("Id");
                RelationalEntityTypeBuilderExtensions.ToTable(b, "SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });
            // Derived type stored in the StepExecutionBase table; in table-per-hierarchy its
            // non-nullable properties still become nullable columns, because rows of the other
            // types have no value for them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", delegate(EntityTypeBuilder b)
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("CurrentPhase"), "int");
                // A SQL Server table can hold only one rowversion column, so this DataVersion and
                // the one on ReleasePackageLocksStepExecution can only work as one shared
                // DataVersion column in StepExecutionBase.
                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired()
                    .ValueGeneratedOnAddOrUpdate(), "rowversion");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DependenciesRequiredByAction").IsRequired(), "nvarchar(max)");
                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });
            // Adds only the concurrency token and a success flag on top of the base columns, and
            // carries the longest discriminator value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", delegate(EntityTypeBuilder b)
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("DataVersion").IsConcurrencyToken().IsRequired()
                    .ValueGeneratedOnAddOrUpdate(), "rowversion");
                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("ReleasePackageLocksHasSucceeded"), "bit");
                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });
            // StepExecution declares no DataVersion, so updates to its rows carry no concurrency
            // check of their own; it is the principal of MachineExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", delegate(EntityTypeBuilder b)
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");
                // OnTaskFailure and Parallelism are ints on the class but nullable in the shared
                // table, for the same table-per-hierarchy reason as CurrentPhase.
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("OnTaskFailure"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Parallelism"), "int");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ServerTaskCorrelationId").IsRequired(), "nvarchar(max)");
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("WorkerNameResolver").IsRequired(), "nvarchar(max)");
                b.HasDiscriminator().HasValue("StepExecution");
            });
            // Second pass: relationships and owned types, declared only after every entity type
            // above exists.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", delegate(EntityTypeBuilder b)
            {
                // Optional relationship with no OnDelete, so EF's default ClientSetNull applies:
                // deleting a DeploymentExecution nulls DeploymentExecutionId on TaskLogState rows
                // EF has loaded, while the database itself adds no cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null).WithMany("TaskLogStates").HasForeignKey("DeploymentExecutionId");
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState").WithMany().HasForeignKey("SensitiveValueMaskerStateId");
                b.Navigation("SensitiveValueMaskerState");
            });
            // Each OwnsOne maps one ServiceMessageParserState into the owner's own table (table
            // splitting), keyed by the owner's Id. By EF's naming convention their columns take
            // the navigation name as prefix, such as DebugState_BufferString and ErrorState_State,
            // which keeps the three states apart in one row.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", delegate(EntityTypeBuilder b)
            {
                // The owned type's key is also its foreign key to the owner, so each
                // ScriptOutputFilterState row carries exactly one DebugState, ErrorState and
                // OutputState.
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", delegate(OwnedNavigationBuilder b1)
                {
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("ScriptOutputFilterStateId"), "nvarchar(450)");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("BufferString").IsRequired(), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<int>(b1.Property<int>("State"), "int");
                    b1.HasKey("ScriptOutputFilterStateId");
                    RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");
                    b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
                });
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "ErrorState", delegate(OwnedNavigationBuilder b1)
                {
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("ScriptOutputFilterStateId"), "nvarchar(450)");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("BufferString").IsRequired(), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<int>(b1.Property<int>("State"), "int");
                    b1.HasKey("ScriptOutputFilterStateId");
                    RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");
                    b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
                });
                b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "OutputState", delegate(OwnedNavigationBuilder b1)
                {
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("ScriptOutputFilterStateId"), "nvarchar(450)");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("BufferString").IsRequired(), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<int>(b1.Property<int>("State"), "int");
                    b1.HasKey("ScriptOutputFilterStateId");
                    RelationalEntityTypeBuilderExtensions.ToTable(b1, "ScriptOutputFilterState", "Executions");
                    b1.WithOwner().HasForeignKey("ScriptOutputFilterStateId");
                });
                // Marking the three owned navigations required tells EF each state is always
                // present when a ScriptOutputFilterState is loaded, rather than null when its
                // columns hold default values.
                b.Navigation("DebugState").IsRequired();
                b.Navigation("ErrorState").IsRequired();
                b.Navigation("OutputState").IsRequired();
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", delegate(EntityTypeBuilder b)
            {
                // Required with cascade, so deleting a MachineExecution deletes its
                // ActionExecutions. With the cascades on StepExecutionBase and MachineExecution
                // below, deleting one DeploymentExecution removes its step rows, then their
                // MachineExecutions, then their ActionExecutions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null).WithMany("ActionExecutions").HasForeignKey("MachineExecutionId").OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", delegate(EntityTypeBuilder b)
            {
                // One-to-one with the foreign key on CalamariExecution; the filtered unique index
                // declared earlier keeps each non-null ActionExecutionId to one CalamariExecution.
                // No OnDelete is given on this optional link, so deleting an ActionExecution does
                // not cascade to its CalamariExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null).WithOne("CalamariExecution").HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");
                // ExecutionTargetDetails is table-split into the CalamariExecution row. Its
                // navigation is not marked required, so its columns are nullable and the
                // navigation may be null.
                b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", delegate(OwnedNavigationBuilder b1)
                {
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("CalamariExecutionId"), "nvarchar(450)");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("Architecture"), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("BootstrapperName"), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<int?>(b1.Property<int?>("OperatingSystemMajorVersion"), "int");
                    RelationalPropertyBuilderExtensions.HasColumnType<int?>(b1.Property<int?>("OperatingSystemMinorVersion"), "int");
                    RelationalPropertyBuilderExtensions.HasColumnType<string>(b1.Property<string>("OperatingSystemName"), "nvarchar(max)");
                    RelationalPropertyBuilderExtensions.HasColumnType<bool>(b1.Property<bool>("SupportsSetSid"), "bit");
                    b1.HasKey("CalamariExecutionId");
                    RelationalEntityTypeBuilderExtensions.ToTable(b1, "CalamariExecution", "Executions");
                    b1.WithOwner().HasForeignKey("CalamariExecutionId");
                });
                b.Navigation("ExecutionTargetDetails");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", delegate(EntityTypeBuilder b)
            {
                // Required one-to-one with cascade: deleting a CalamariExecution deletes its
                // ScriptExecution, and a ScriptExecution cannot be saved without a
                // CalamariExecutionId.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null).WithOne("CurrentScriptExecution").HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
                // Many-to-one with no inverse collection and no cascade, so the model allows
                // several ScriptExecutions to reference one ScriptOutputFilterState, and removing
                // a ScriptExecution leaves the filter state row in place.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState").WithMany().HasForeignKey("ScriptOutputFilterStateId");
                b.Navigation("ScriptOutputFilterState");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", delegate(EntityTypeBuilder b)
            {
                // The principal is StepExecution, not StepExecutionBase, so only rows of that
                // derived type own MachineExecutions; deleting one cascades to them.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null).WithMany("MachineExecutions").HasForeignKey("StepExecutionId").OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", delegate(EntityTypeBuilder b)
            {
                // Optional link to a CalamariExecution with no inverse navigation; the second
                // relationship hangs the plan under its PackageAcquisitionExecution through
                // AcquisitionTaskPlanExecutions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage").WithMany().HasForeignKey("CalamariExecutionForRegisteringPackageId");
                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null).WithMany("AcquisitionTaskPlanExecutions").HasForeignKey("PackageAcquisitionExecutionId");
                b.Navigation("CalamariExecutionForRegisteringPackage");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", delegate(EntityTypeBuilder b)
            {
                // Declared on the base type, so every step row of any derived type belongs to a
                // DeploymentExecution and is deleted with it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution").WithMany("StepExecutions").HasForeignKey("DeploymentExecutionId").OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
                b.Navigation("DeploymentExecution");
            });
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", delegate(EntityTypeBuilder b)
            {
                // Optional and without OnDelete, so deleting a ScriptExecution does not cascade to
                // its ServiceMessages in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null).WithMany("ServiceMessages").HasForeignKey("ScriptExecutionId");
            });
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", delegate(EntityTypeBuilder b)
            {
                // Same optional pattern one level down: ServiceMessageProperty rows point at their
                // ServiceMessage through PropertiesList.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null).WithMany("PropertiesList").HasForeignKey("ServiceMessageId");
            });
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                // Many-to-one without an inverse, so several SensitiveValueMaskerState rows may
                // share one SensitiveDataMaskState.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState").WithMany().HasForeignKey("SensitiveDataMaskStateId");
                b.Navigation("SensitiveDataMaskState");
            });
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                // ActionArgs points at a WriteEventArgs row; the second relationship uses the
                // renamed SensitiveDataMaskState<WriteEventArgs>Id column as its foreign key.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs").WithMany().HasForeignKey("ActionArgsId");
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null).WithMany("DeferredActionArgsList").HasForeignKey("SensitiveDataMaskStateId");
                b.Navigation("ActionArgs");
            });
            // Third pass: inverse navigations on the principal side, declared after all
            // relationships exist.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("CalamariExecution");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", delegate(EntityTypeBuilder b)
            {
                // Required on the principal side of the one-to-one, so EF treats the
                // ScriptExecution as a required dependent of every CalamariExecution.
                b.Navigation("CurrentScriptExecution").IsRequired();
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("ServiceMessages");
            });
            // StepExecutions and TaskLogStates are the collections that the StepExecutionBase and
            // TaskLogState relationships populate.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("StepExecutions");
                b.Navigation("TaskLogStates");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("ActionExecutions");
            });
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", delegate(EntityTypeBuilder b)
            {
                b.Navigation("PropertiesList");
            });
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", delegate(EntityTypeBuilder b)
            {
                b.Navigation("DeferredActionArgsList");
            });
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("AcquisitionTaskPlanExecutions");
            });
            // MachineExecutions is the collection side of the cascade relationship from
            // MachineExecution back to StepExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", delegate(EntityTypeBuilder b)
            {
                b.Navigation("MachineExecutions");
            });
        }
    }
