/*
 * Adds three tracing columns to the StepExecutionBase table in the Executions schema: SpanId,
 * StartTime and TraceParent. Down removes the same three again. Up and Down are exact inverses
 * over those columns, so a rollback restores the earlier column set, but any values written in
 * between are lost. BuildTargetModel describes the whole EF Core model as it stands once Up has
 * run: every entity, its SQL Server column types, keys, indexes, table-per-hierarchy groups, owned
 * types and foreign keys with their delete rules. The attributes on the class bind it to
 * ExecutionsDbContext and give it the identifier EF Core stores in the migrations history table,
 * which fixes its place in the ordering of migrations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250916033241_AddTracingPropertiesToStepExecutionBase")]
    public class AddTracingPropertiesToStepExecutionBase : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SpanId is added as a required fixed-width char(16) column. A NOT NULL column cannot
            // be added to a table that already holds rows unless those rows get a value, so
            // defaultValue gives every existing row an empty string. SQL Server pads char values
            // with trailing blanks, so those older rows read back as sixteen spaces rather than as
            // a span id. Any value written later has to fit within 16 characters.
            migrationBuilder.AddColumn<string>(
                name: "SpanId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "char(16)",
                nullable: false,
                defaultValue: "");

            // StartTime is nullable, so existing rows simply receive NULL and no default is
            // needed. The datetimeoffset type keeps the UTC offset together with the instant,
            // which matches the DateTimeOffset CLR type the model declares for it further down.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "StartTime",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "datetimeoffset",
                nullable: true);

            // TraceParent follows the same pattern as SpanId: NOT NULL, with an empty-string
            // default for every row that exists before Up runs. Because the type is char(55),
            // those rows read back as 55 blanks. Code that reads step executions created before
            // this migration therefore gets a blank-padded string in these two columns, not NULL,
            // and has to treat that as "no value".
            migrationBuilder.AddColumn<string>(
                name: "TraceParent",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "char(55)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // None of the three columns is part of a key, an index or a foreign key in the model
            // below, so they can be dropped in any order without touching other objects. Whatever
            // values they hold are discarded. Running Up again afterwards re-adds the columns with
            // their empty or NULL defaults; it does not bring back earlier data.
            migrationBuilder.DropColumn(
                name: "SpanId",
                schema: "Executions",
                table: "StepExecutionBase");

            // Dropping StartTime loses every step start time recorded since Up ran; there is no
            // copy of it elsewhere in this schema.
            migrationBuilder.DropColumn(
                name: "StartTime",
                schema: "Executions",
                table: "StepExecutionBase");

            // TraceParent goes last, mirroring the order in which Up added the columns. After this
            // call StepExecutionBase has the same column set it had before this migration was
            // applied.
            migrationBuilder.DropColumn(
                name: "TraceParent",
                schema: "Executions",
                table: "StepExecutionBase");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // These are the model-wide settings. Any table without an explicit schema defaults to
            // Executions, although every ToTable call below also passes that schema by name. The
            // ProductVersion annotation records which EF Core version built the model. A
            // MaxIdentifierLength of 128 matches the SQL Server limit on identifier length; key,
            // index and constraint names that EF Core builds are kept within it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.20")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // UseIdentityColumns makes SQL Server IDENTITY the default value-generation strategy
            // for integer keys. Every key in this model is either a string or a Guid, so this
            // setting produces no IDENTITY column here. It only takes effect if an entity with an
            // integer key is added later.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState is keyed by a string Id of type nvarchar(450). An nvarchar(max) column
            // cannot be an index key in SQL Server, and 450 characters at two bytes each is 900
            // bytes, the index key limit. That is why every string key, and every string column
            // with an index, in this model is 450 wide rather than max.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // IsRequired makes CorrelationId NOT NULL. As an nvarchar(max) column it has
                    // no length limit, but it also cannot be indexed, so any query that filters on
                    // it reads the whole table.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    // ProcessExecutionId and SensitiveValueMaskerStateId are both nullable foreign
                    // keys; their relationships are configured further down. A TaskLogState can
                    // therefore exist without a parent process execution or masker state.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // SQL Server does not index foreign key columns on its own. These two indexes
                    // back the two relationships, so lookups and cascade deletes coming from the
                    // parent tables seek instead of scanning.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // ScriptOutputFilterState has three nullable text columns here. Its three required
            // ServiceMessageParserState parts are configured further down as owned types, and they
            // are stored as extra columns in this same table rather than in tables of their own.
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

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // CalamariExecution mixes real foreign keys with loose id columns. ProcessExecutionId
            // and ErrorId are tied to other tables by relationships configured further down.
            // ActionExecutionId, MachineExecutionId, StepExecutionId and ChildTaskLogStateId are
            // nvarchar(max) columns with no relationship at all. The database neither checks nor
            // cascades them, so deleting the rows they name leaves these values in place.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // CalamariExecutionParameters, like every varbinary(max) column in this model,
                    // is opaque to the database. The schema does not describe what the bytes
                    // contain, and nothing here can query or constrain their contents.
                    b.Property<byte[]>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion is a SQL Server rowversion. The database writes a new value on
                    // every insert and update, and EF Core adds the value it loaded to the WHERE
                    // clause of each UPDATE and DELETE. If another writer changed the row first,
                    // no row matches and SaveChanges throws DbUpdateConcurrencyException instead
                    // of overwriting that change. Most entities below repeat this same four-call
                    // configuration.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // ErrorId is a nullable Guid. A CalamariExecution that has not failed holds
                    // NULL here; the relationship configured further down cascades deletes from
                    // KnownExecutionError onto this row.
                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("HasPassedPrecheck")
                        .HasColumnType("bit");

                    // LogCorrelationId, MachineId, ServerTaskCorrelationId and StepExecutionId are
                    // all required, so inserting a CalamariExecution with any of them null fails
                    // with a NOT NULL violation.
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

                    // ProcessExecutionId is nvarchar(450), not max, because it carries an index
                    // and a required cascading foreign key to ProcessExecutions.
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

                    // ToolExecutionAttempts and ToolInstallationAttempts are plain int counters
                    // with no check constraint, so the schema accepts any value, including
                    // negative ones.
                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    b.Property<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    // Worker is a nullable blob. NULL and an empty byte array are different values
                    // in this column.
                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    // The indexes on ErrorId and ProcessExecutionId back the two foreign keys
                    // configured further down.
                    b.HasIndex("ErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution is the one-to-one child of CalamariExecution. CalamariExecutionId is
            // required, and the unique index below allows at most one ScriptExecution per
            // CalamariExecution. As in CalamariExecution, ProcessExecutionId, StepExecutionId,
            // MachineExecutionId and ActionExecutionId here are nvarchar(max) columns with no
            // relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CalamariExecutionPhase")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // CollectedArtifacts, OutputVariables and ScriptOutputActions are required
                    // blobs. A script with nothing to record still needs a non-null byte array in
                    // each of them.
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

                    // ExitCode is nullable, so NULL and 0 stay distinct: a row with no recorded
                    // exit code never looks like a successful zero.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // TimeSpan maps to the SQL Server time type, which holds values only from
                    // 00:00:00 to 23:59:59.9999999. A timeout of one day or more, or a negative
                    // one, cannot be stored in this column. The same limit applies to every
                    // ExecutionTimeout column below.
                    b.Property<TimeSpan?>("IsolationMutexTimeout")
                        .HasColumnType("time");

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
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ScriptOutputFilterStateId is an optional foreign key to
                    // ScriptOutputFilterState. It is nvarchar(450) because it is indexed below.
                    b.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("StartScriptAttemptCompleted")
                        .HasColumnType("bit");

                    // StatusCheckIteration is a plain int counter. No check constraint bounds it.
                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Worker")
                        .HasColumnType("varbinary(max)");

                    b.HasKey("Id");

                    // The unique index on CalamariExecutionId is what makes the relationship
                    // further down one-to-one. Inserting a second ScriptExecution for the same
                    // CalamariExecution fails with a duplicate-key error. The column is required,
                    // so the NULL exception that SQL Server unique indexes make for nullable
                    // columns never applies here.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // ActionExecution belongs to a MachineExecution through the nullable, indexed
            // MachineExecutionId. Deleting the machine execution cascades to its actions.
            // PlannedActionId, WorkerName and TaskLogForActionAndTargetCorrelationId are plain
            // columns with no relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // DeploymentTargetOnBehalfOf and UseDeploymentTargetOnBehalfOf are separate
                    // columns, and nothing in the schema ties them together. A row can have the
                    // flag set with no bytes, or bytes with the flag cleared.
                    b.Property<byte[]>("DeploymentTargetOnBehalfOf")
                        .HasColumnType("varbinary(max)");

                    // No index or unique constraint covers ExecutionOrder. The schema therefore
                    // allows two actions under one machine execution to have the same value.
                    b.Property<int>("ExecutionOrder")
                        .HasColumnType("int");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    // TransientErrorDetectionExecutionId is an optional Guid foreign key. Its
                    // relationship below uses Restrict, so the referenced detection row cannot be
                    // deleted while this row still points at it.
                    b.Property<Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("UseDeploymentTargetOnBehalfOf")
                        .HasColumnType("bit");

                    b.Property<string>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    b.ToTable("ActionExecution", "Executions");
                });

            // ActionExecutorExecution has a Guid key without ValueGeneratedOnAdd, so EF Core does
            // not generate it. The caller must assign Id before adding the entity; two new
            // instances left unassigned would both insert Guid.Empty and collide on the primary
            // key. The same rule holds for every Guid key below that lacks ValueGeneratedOnAdd.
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

                    // CalamariCommandExecutionId and ScriptOutputActionExecutionId are optional
                    // Guid foreign keys. Each points at the root of a table-per-hierarchy group,
                    // so either one can reference any subtype row stored in that group's table.
                    b.Property<Guid?>("CalamariCommandExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<Guid?>("ScriptOutputActionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CalamariCommandExecutionId");

                    b.HasIndex("ScriptOutputActionExecutionId");

                    b.ToTable("ActionExecutorExecution", "Executions");
                });

            // ActionResumptionExecution is the root of a table-per-hierarchy (TPH) mapping. It and
            // ManualActionHandlerResumptionExecution, declared further down, share this one table,
            // and the Discriminator column tells EF Core which CLR type to build for each row. The
            // string Id has no value generation, so the caller supplies it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // The discriminator width caps the length of any type value stored in it.
                    // ManualActionHandlerResumptionExecution is 38 characters, comfortably within
                    // 55. A new subtype whose discriminator value exceeds 55 characters would need
                    // a migration that widens this column.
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

                    b.Property<string>("StepId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // The index on GuidanceExecutionId is unique, so each
                    // GuidanceForActionResumptionExecution has at most one resumption row. This
                    // matches the WithOne relationship configured further down.
                    b.HasIndex("GuidanceExecutionId")
                        .IsUnique();

                    b.ToTable("ActionResumptionExecution", "Executions");

                    // HasValue sets the discriminator stored for rows of the base type itself, so
                    // base rows and subtype rows can sit in the same table.
                    b.HasDiscriminator().HasValue("ActionResumptionExecution");

                    // UseTphMappingStrategy makes the hierarchy explicit. Subtypes declared later
                    // with HasBaseType add their columns to this table instead of getting tables
                    // of their own, and those columns hold NULL for rows of every other type.
                    b.UseTphMappingStrategy();
                });

            // ActionRetryExecution stores its retry settings and progress as plain ints:
            // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts. No check constraint
            // relates them, so the schema accepts zero or negative values and does not stop
            // RetryAttempts from exceeding MaximumRetries.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("ActionExecutorExecutionSpecification")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ActionTimeoutExecutionId and DelayExecutionId are optional foreign keys into
                    // two TPH roots. They use different delete rules below: the timeout cascades
                    // and the delay restricts.
                    b.Property<Guid?>("ActionTimeoutExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("DelayExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("MaximumRetries")
                        .HasColumnType("int");

                    b.Property<int>("MinimumBackOffInSeconds")
                        .HasColumnType("int");

                    b.Property<int>("RetryAttempts")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ActionTimeoutExecutionId");

                    b.HasIndex("DelayExecutionId");

                    b.ToTable("ActionRetryExecution", "Executions");
                });

            // BaseActionTimeoutExecution is a TPH root with a 34-character discriminator. Its only
            // subtype, EventBasedActionTimeoutExecution, is 32 characters (5+5+6+7+9), so it fits
            // with two characters to spare.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    // ActionExecutorExecutionId is an optional foreign key. Deleting the
                    // ActionExecutorExecution cascades to timeout rows that reference it.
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

                    b.Property<TimeSpan?>("ExecutionTimeout")
                        .HasColumnType("time");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ActionExecutorExecutionId");

                    b.ToTable("BaseActionTimeoutExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseActionTimeoutExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseDispatcherExecution declares ProcessExecutionId as required, but the index on it
            // and the foreign key to ProcessExecutions are configured on the
            // NewActionDispatcherExecution subtype. Both live on this shared table, and a database
            // constraint covers every row whatever its discriminator. Rows of
            // EventBasedOldActionDispatcherExecution are therefore checked and cascade-deleted
            // through the same column.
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
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.ToTable("BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // Unlike the Guid keys above, this Id is ValueGeneratedOnAdd. On SQL Server, EF Core
            // fills an unset Guid key with a client-side sequential value when the entity is
            // added, so callers may leave it empty. This table has no DataVersion column, so
            // updates to its rows are not checked for concurrent changes.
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

                    b.HasKey("Id");

                    b.ToTable("BaseInterruptionCreationExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionCreationExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseInterruptionExecution requires both ExecutionErrorId and ProcessExecutionId, and
            // both relationships below cascade. Deleting either the KnownExecutionError or the
            // ProcessExecution therefore deletes the interruption execution rows that point at it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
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

                    b.Property<Guid>("ExecutionErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // IsInterruptionOutcomeRetryExecution is a plain bit and is NOT NULL, so rows
                    // that never set it store false.
                    b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionErrorId");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWaitForInterruptionExecution has the same shape as
            // BaseInterruptionCreationExecution: a generated Guid key, a discriminator and a
            // completion flag. It has no DataVersion column and no parent foreign key.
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

                    b.HasKey("Id");

                    b.ToTable("BaseWaitForInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWaitForInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // BaseWorkerLeasingExecution is a TPH root whose subtype also owns
            // WorkerLeasedDetails, configured further down. Those owned values are stored as extra
            // columns in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // EventBasedWorkerLeasingExecution is 32 characters (5+5+6+7+9), inside this
                    // 34-character discriminator.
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
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                    b.UseTphMappingStrategy();
                });

            // EventBasedWorkerReleasingExecution is exactly 34 characters (5+5+6+9+9), so it fills
            // this discriminator column to its limit. A subtype value one character longer would
            // not fit unless the column is widened.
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
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("BaseWorkerReleasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                    b.UseTphMappingStrategy();
                });

            // EventBasedCalamariCommandExecution is also exactly 34 characters (5+5+8+7+9), which
            // leaves no room in this 34-wide discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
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

                    b.HasKey("Id");

                    b.ToTable("BaseCalamariCommandExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseCalamariCommandExecution");

                    b.UseTphMappingStrategy();
                });

            // CurrentlyExecutingStepsExecution is not part of a hierarchy. Its ProcessExecutionId
            // is a required nvarchar(max) column with no relationship. The link that the database
            // does enforce runs the other way: ProcessExecution.CurrentlyExecutingStepsExecutionId
            // points here with Restrict.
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

                    // OnTaskFailure is stored as required free text. The schema sets no allowed
                    // values for it.
                    b.Property<string>("OnTaskFailure")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // BaseDelayExecution is a TPH root linked to a step execution through an optional
            // StepExecutionId. Deleting that step execution cascades to its delay rows.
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

                    b.Property<string>("StepExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("BaseDelayExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDelayExecution");

                    b.UseTphMappingStrategy();
                });

            // GuidanceForActionDispatcherExecution points at a dispatcher through the optional
            // ExecutionId, which cascades, and at an interruption through the optional
            // InterruptionExecutionId, which restricts. So deleting the dispatcher removes the
            // guidance row, while an interruption still referenced here cannot be deleted.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ActionIsRequiredToRun")
                        .HasColumnType("bit");

                    b.Property<string>("ActionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    // RelatedDocumentIds, ServerTaskId and TaskLogCorrelationId are required text
                    // columns, so each needs a non-null value on insert, even if that value is an
                    // empty string.
                    b.Property<string>("RelatedDocumentIds")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RetryCount")
                        .HasColumnType("int");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.ToTable("GuidanceForActionDispatcherExecution", "Executions");
                });

            // GuidanceForActionResumptionExecution has the same guidance columns as the dispatcher
            // variant, but it has no ExecutionId. Instead it has a required, unique
            // TransientErrorDetectionExecutionId, which makes it the one-to-one child of
            // TransientErrorDetectionForActionResumptionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ActionIsRequiredToRun")
                        .HasColumnType("bit");

                    b.Property<string>("ActionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DataVersion here is a plain required varbinary(max), not a rowversion. It is
                    // neither a concurrency token nor generated by the database, so the
                    // application must supply a non-null value on insert, and EF Core does not
                    // compare it when updating.
                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("RelatedDocumentIds")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RetryCount")
                        .HasColumnType("int");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("InterruptionExecutionId");

                    // The unique index allows at most one guidance row per transient error
                    // detection row. A second insert with the same id fails.
                    b.HasIndex("TransientErrorDetectionExecutionId")
                        .IsUnique();

                    b.ToTable("GuidanceForActionResumptionExecution", "Executions");
                });

            // GuidanceForNewActionDispatcherExecution repeats the guidance shape, but its optional
            // ExecutionId refers to ActionRetryExecution rather than to a dispatcher.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ActionIsRequiredToRun")
                        .HasColumnType("bit");

                    b.Property<string>("ActionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("RelatedDocumentIds")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RetryCount")
                        .HasColumnType("int");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.ToTable("GuidanceForNewActionDispatcherExecution", "Executions");
                });

            // HealthCheckExecution is a TPH root with a generated Guid key and a required
            // ProcessExecutionId that cascades from ProcessExecutions. There is no DataVersion, so
            // updates are not concurrency-checked.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    // EventDrivenHealthCheckExecution is 31 characters, within this 34-character
                    // discriminator.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("HealthCheckExecution", "Executions");

                    b.HasDiscriminator().HasValue("HealthCheckExecution");

                    b.UseTphMappingStrategy();
                });

            // MachineExecution has a caller-assigned string key and belongs to a step execution
            // through the required StepExecutionId. Deleting the step execution cascades here, and
            // from here on to the machine's ActionExecution rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // InContextCorrelationId, MachineName and RootCorrelationId are required;
                    // InContextDeploymentTargetId may be NULL.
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

                    b.Property<string>("RootCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // MachineExecutionParallelSlot links a ParallelMachineExecution, which cascades, to
            // the PlannedExecution<MachineExecution> currently occupying the slot, which
            // restricts. A planned execution cannot be deleted while a slot still refers to it;
            // CurrentExecutionId has to be cleared first.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("MachineExecutionParallelSlot", "Executions");
                });

            // ParallelMachineExecution has an optional ProcessExecutionId that cascades from
            // ProcessExecutions. It owns collections of planned executions, slots and errors,
            // configured further down.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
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
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("ParallelMachineExecution", "Executions");
                });

            // Each closed generic type is a separate entity type with a table of its own. The
            // table name keeps its angle brackets, which SQL Server accepts only as a quoted
            // identifier, so hand-written SQL has to write it as
            // [Executions].[PlannedExecution<MachineExecution>].
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ParallelMachineExecutionId is optional and restricts deletes. A
                    // ParallelMachineExecution cannot be deleted while planned executions still
                    // point at it, even though its slots cascade.
                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    // WorkItemId is the optional link to the MachineExecution being planned.
                    // Deleting that machine execution cascades to this planned row.
                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // PlannedExecution<StepExecutionBase> has the same shape for step executions. It adds
            // an optional ErrorId and an optional CurrentlyExecutingStepsExecutionId, both of
            // which restrict deletes of the rows they point at.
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

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("ErrorId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<StepExecutionBase>", "Executions");
                });

            // ResumeCurrentStepsExecution has a caller-assigned string key. Its required
            // ProcessExecutionId carries a unique index, so each process execution has at most one
            // of these rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId")
                        .IsUnique();

                    b.ToTable("ResumeCurrentStepsExecution", "Executions");
                });

            // BaseScriptOutputActionExecution is a TPH root with a required StepExecutionId that
            // cascades from StepExecutionBase. Its one subtype,
            // EventBasedScriptOutputActionExecution, is 37 characters, within the 55-wide
            // discriminator.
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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("BaseScriptOutputActionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseScriptOutputActionExecution");

                    b.UseTphMappingStrategy();
                });

            // ServerActionHandlerExecution is a TPH root with a generated Guid key. Its three
            // subtypes, Email, HealthCheck and Manual, each add their own columns to this table.
            // The longest discriminator value, HealthCheckActionHandlerExecution, is 33 characters
            // (6+5+6+7+9), within 34.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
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

                    b.HasKey("Id");

                    b.ToTable("ServerActionHandlerExecution", "Executions");

                    b.HasDiscriminator().HasValue("ServerActionHandlerExecution");

                    b.UseTphMappingStrategy();
                });

            // GuidanceForMachineRetentionExecution is the guidance shape used for retention. Its
            // ExecutionId is a required nvarchar(450) foreign key to RetentionPolicyExecution, so
            // deleting the policy execution cascades to this row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ActionIsRequiredToRun")
                        .HasColumnType("bit");

                    b.Property<string>("ActionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("ExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("RelatedDocumentIds")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RetryCount")
                        .HasColumnType("int");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.HasIndex("InterruptionExecutionId");

                    b.ToTable("GuidanceForMachineRetentionExecution", "Executions");
                });

            // MachineRetentionExecution belongs to an ApplyRetentionStepExecution through the
            // optional ApplyRetentionStepExecutionId, which cascades.
            // CurrentRetentionPolicySetIndex and RetentionPeriodQuantityToKeep are plain ints; the
            // schema does not relate them to RetentionPolicySets or bound their range.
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

                    b.Property<int>("RetentionPeriodQuantityToKeep")
                        .HasColumnType("int");

                    // RetentionPeriodUnit is stored as required free text; no allowed values are
                    // defined at the database level.
                    b.Property<string>("RetentionPeriodUnit")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("RetentionPolicySets")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("ApplyRetentionStepExecutionId");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    b.ToTable("MachineRetentionExecution", "Executions");
                });

            // RetentionPolicyExecution belongs to a step execution through the required
            // StepExecutionId. Deleting the step execution cascades here, then to the guidance
            // row, and then to that guidance row's transient error detection rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("RetentionPolicyExecution", "Executions");
                });

            // TransientErrorDetectionForMachineRetentionExecution requires ExecutionId, a Guid
            // foreign key to GuidanceForMachineRetentionExecution that cascades. A
            // MachineRetentionExecution points back at this row with Restrict.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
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

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
                });

            // StepsExecutionParallelSlot mirrors MachineExecutionParallelSlot for steps. It
            // cascades from CurrentlyExecutingStepsExecution, and its current planned execution is
            // held through a Restrict reference.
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

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.ToTable("StepsExecutionParallelSlot", "Executions");
                });

            // TransientErrorDetectionForActionDispatcherExecution has an optional ExecutionId
            // pointing at GuidanceForActionDispatcherExecution, which cascades. ActionExecution
            // rows refer to this row with Restrict.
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

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
                });

            // This table also declares DataVersion as a plain required varbinary(max) rather than
            // a rowversion, so it is not concurrency-checked and the application supplies its
            // value. The required ResumeCurrentStepsExecutionId cascades from its parent.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("ResumeCurrentStepsExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ResumeCurrentStepsExecutionId");

                    b.ToTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
                });

            // UpdateMachinesInDeploymentExecution is a TPH root with a generated Guid key and a
            // required ProcessExecutionId that cascades.
            // EventDrivenUpdateMachinesInDeploymentExecution is 46 characters (5+6+6+8+2+10+9),
            // inside the 55-wide discriminator.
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
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("UpdateMachinesInDeploymentExecution", "Executions");

                    b.HasDiscriminator().HasValue("UpdateMachinesInDeploymentExecution");

                    b.UseTphMappingStrategy();
                });

            // KnownExecutionError can form chains through InnerErrorId and can belong to either a
            // CurrentlyExecutingStepsExecution or a ParallelMachineExecution. All three references
            // are optional, and all three restrict deletes.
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

                    // OriginalErrorAsString and Message are required, while StackTrace and
                    // ExceptionTypeFullName may be NULL.
                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("InnerErrorId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // AcquisitionTaskPlanExecution belongs to a PackageAcquisitionExecution through the
            // optional PackageAcquisitionExecutionId, which cascades. ProcessExecutionId and
            // StepExecutionId are unindexed nvarchar(max) columns with no relationship.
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
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.ToTable("AcquisitionTaskPlanExecution", "Executions");
                });

            // ProcessExecution maps to the plural table ProcessExecutions, unlike the other
            // entities. It is the principal that most cascading relationships in this model lead
            // back to, so deleting one row here removes its task log states, interruptions, step
            // executions and the rest of the cascade chains below.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Created and LastModified are NOT NULL datetimeoffset columns.
                    // FinalStepCompletedAt is nullable and stays NULL until it is set.
                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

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

                    // IsCancelled, IsCancelling, IsCompleted and IsPaused are independent bits. No
                    // constraint rules out any combination of them.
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

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("Plan")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // ServerTaskId is capped at nvarchar(50), unlike the other text ids, and it
                    // carries the index declared below. Values longer than 50 characters do not
                    // fit.
                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(50)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SpanId is char(16) and TraceId is char(32) at the process level. The SpanId
                    // that Up adds to StepExecutionBase uses the same char(16) width.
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

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    // HasDatabaseName overrides the index name EF Core would otherwise build from
                    // the table and column names, so the index is called IX_ServerTaskId. Raw SQL
                    // or index hints that name it must use this exact string.
                    b.HasIndex("ServerTaskId")
                        .HasDatabaseName("IX_ServerTaskId");

                    b.ToTable("ProcessExecutions", "Executions");
                });

            // ExecutionsBaseInterruption is a TPH root with a caller-assigned string key. It
            // belongs to a process execution through the optional ProcessExecutionId, which
            // cascades, and it is exposed on ProcessExecution as Interruptions. A NULL Completed
            // marks an interruption that has no completion time recorded.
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

                    b.HasKey("Id");

                    b.HasIndex("ProcessExecutionId");

                    b.ToTable("ExecutionsBaseInterruption", "Executions");

                    b.HasDiscriminator().HasValue("ExecutionsBaseInterruption");

                    b.UseTphMappingStrategy();
                });

            // StepExecutionBase is the table this migration alters. It is the TPH root for
            // ProcessStepExecution, ApplyRetentionStepExecution, PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution. The longest of these,
            // ReleasePackageLocksStepExecution, is 32 characters (7+7+5+4+9), inside the 34-wide
            // discriminator.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // LogCorrelationId and PlannedStep are required for every row, whichever
                    // subtype the discriminator names.
                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    // ProcessExecutionId is required on the base type. Its index and cascading
                    // foreign key are declared on the ProcessStepExecution subtype, but they cover
                    // the shared column for every row.
                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // These three properties describe the columns Up adds, with the same types and
                    // nullability. SpanId and TraceParent are required strings. StartTime is a
                    // nullable DateTimeOffset, so it loads as null for every row that existed
                    // before Up and for any row where it was never set.
                    b.Property<string>("SpanId")
                        .IsRequired()
                        .HasColumnType("char(16)");

                    b.Property<DateTimeOffset?>("StartTime")
                        .HasColumnType("datetimeoffset");

                    // TraceParent is char(55) and NOT NULL. A stored value shorter than 55
                    // characters comes back padded with trailing blanks.
                    b.Property<string>("TraceParent")
                        .IsRequired()
                        .HasColumnType("char(55)");

                    b.HasKey("Id");

                    // Only ErrorId is indexed at the base level. ProcessExecutionId and
                    // ParallelMachineExecutionId get their indexes on ProcessStepExecution further
                    // down.
                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // ServiceMessage has a generated Guid key. It belongs to a ScriptExecution through the
            // optional ScriptExecutionId, which cascades, so deleting the script execution removes
            // its messages and, through the next entity, their properties.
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

            // ServiceMessageProperty stores one required Name and Value pair per row and belongs
            // to a ServiceMessage through the optional ServiceMessageId, which cascades. Nothing
            // makes Name unique within a message.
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

            // SensitiveValueMaskerState<WriteEventArgs> holds the required SensitiveValues text
            // and an optional link to SensitiveDataMaskState<WriteEventArgs>, configured further
            // down without an explicit delete rule.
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

            // WriteEventArgs rows have a caller-assigned string key. ProgressPercentage is a plain
            // int with no check constraint, so values below 0 or above 100 are accepted.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ProgressPercentage")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("WriteEventArgs", "Executions");
                });

            // DeferredActionArgs<WriteEventArgs> belongs to a SensitiveDataMaskState through a
            // cascading foreign key and refers to a WriteEventArgs row, also cascading. Order is a
            // plain int with no uniqueness, so two deferred args in the same state may share an
            // Order value.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The CLR property is SensitiveDataMaskStateId, but its column is named
                    // SensitiveDataMaskState<WriteEventArgs>Id. LINQ uses the property name, while
                    // raw SQL must quote the bracketed column name.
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

            // SensitiveDataMaskState<WriteEventArgs> has only a key and a nullable LastSearchPath.
            // Its DeferredActionArgsList collection is stored in the DeferredActionArgs table.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // ManualActionHandlerResumptionExecution adds no columns. It differs from its base
            // only in the discriminator value written to each of its rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerResumptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution");

                    b.HasDiscriminator().HasValue("ManualActionHandlerResumptionExecution");
                });

            // EventBasedActionTimeoutExecution adds HasTimedOut to the shared table. The property
            // is a non-nullable bool in the model, but in TPH the column allows NULL so that rows
            // of the base type can exist; EF Core fills it for this subtype only.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

                    b.Property<bool>("HasTimedOut")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("EventBasedActionTimeoutExecution");
                });

            // ServerActionHandlerExecutionId exists only on this dispatcher subtype, as a nullable
            // column in the shared BaseDispatcherExecution table. Its index is declared here, and
            // its Restrict relationship is configured further down.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<Guid?>("ServerActionHandlerExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ServerActionHandlerExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // NewActionDispatcherExecution adds optional references to an error, a guidance row
            // and worker leasing and releasing executions, all restricting deletes, plus the
            // required TargetManifest. Because these are subtype columns in the shared table,
            // TargetManifest is NOT NULL only as far as EF Core enforces it for this type; the
            // database column itself allows NULL.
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

                    b.HasIndex("ErrorDetectedId");

                    b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                    // This index on ProcessExecutionId is declared on the subtype but is built on
                    // the shared BaseDispatcherExecution table, so it serves every row, including
                    // EventBasedOldActionDispatcherExecution rows.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            // SourceInterruptionId is required for this subtype and stored as nvarchar(max) with
            // no relationship, so it is not checked against any interruption table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedInterruptionCreationExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution");

                    b.Property<string>("SourceInterruptionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedInterruptionCreationExecution");
                });

            // NoOpEventBasedInterruptionExecution adds no columns of its own; it is told apart
            // from its base only by the discriminator value.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWaitForInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution");

                    b.HasDiscriminator().HasValue("EventBasedWaitForInterruptionExecution");
                });

            // EventBasedWorkerLeasingExecution adds a nullable Worker blob to the shared table. It
            // also owns WorkerLeasedDetails, whose columns are configured further down in the same
            // table.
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

            // CalamariExecutionId on this subtype is an optional nvarchar(450) foreign key with an
            // index. Deleting the CalamariExecution cascades to the command execution rows that
            // reference it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution");

                    b.Property<string>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasIndex("CalamariExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedCalamariCommandExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.ResilientDelayExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution");

                    b.HasDiscriminator().HasValue("ResilientDelayExecution");
                });

            // HealthCheckId is required for EventDrivenHealthCheckExecution rows but has no
            // relationship, so it is stored as unchecked text.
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

            // EmailId is required for email handler rows and, like the other subtype columns, is
            // NULL in the shared table for rows of the other handler types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<string>("EmailId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EmailActionHandlerExecution");
                });

            // HealthCheckActionHandlerExecution requires two Guid references, and both are
            // indexed. As configured further down, the health check reference restricts deletes
            // while the update-machines reference cascades.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<Guid>("HealthCheckExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("UpdateMachinesInDeploymentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("HealthCheckExecutionId");

                    b.HasIndex("UpdateMachinesInDeploymentExecutionId");

                    b.HasDiscriminator().HasValue("HealthCheckActionHandlerExecution");
                });

            // ManualActionHandlerExecution requires references to an interruption-creation
            // execution and a wait-for-interruption execution. Both restrict, so neither
            // referenced row can be deleted while this handler row exists.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

                    b.Property<Guid>("InterruptionCreationExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid>("WaitForInterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("InterruptionCreationExecutionId");

                    b.HasIndex("WaitForInterruptionExecutionId");

                    b.HasDiscriminator().HasValue("ManualActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

                    b.HasDiscriminator().HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
                });

            // CanProceed is a nullable bool, so it has three states: NULL when no answer has been
            // recorded, and true or false otherwise. Notes is optional free text.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption");

                    b.Property<bool?>("CanProceed")
                        .HasColumnType("bit");

                    b.Property<string>("Notes")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("ExecutionsManualInterventionInterruption");
                });

            // ProcessStepExecution, like the three other step subtypes below, declares the same
            // DataVersion rowversion. In TPH, same-named properties with the same configuration
            // share one column, so the StepExecutionBase table has a single DataVersion that
            // serves as the concurrency token for every subtype.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // ParallelMachineExecutionId is an optional, subtype-only column. It is NULL
                    // for retention, package acquisition and package-lock rows in the shared
                    // table.
                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ParallelMachineExecutionId");

                    // The index on the base-level ProcessExecutionId is declared here because this
                    // subtype configures the foreign key to ProcessExecutions further down. Like
                    // that constraint, it covers all rows of the table.
                    b.HasIndex("ProcessExecutionId");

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

                    // OctoParallel is required for ApplyRetentionStepExecution. In the shared
                    // table it is a nullable blob that only this subtype fills.
                    b.Property<byte[]>("OctoParallel")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    // CurrentPhase is stored as required free text for package acquisition rows;
                    // the database defines no allowed values for it.
                    b.Property<string>("CurrentPhase")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<byte[]>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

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

                    // ReleasePackageLocksHasSucceeded is a subtype-only bool, so its shared column
                    // allows NULL for rows of the other step types.
                    b.Property<bool>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // From here on, each entity is revisited to configure its relationships. A null
            // navigation name means the dependent has no navigation property; the string passed to
            // WithMany or WithOne names the collection or reference on the principal, such as
            // TaskLogStates on ProcessExecution. Here, deleting a ProcessExecution cascades to its
            // TaskLogState rows.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // No OnDelete is given for this optional relationship, so EF Core's default
                    // ClientSetNull applies. The database constraint takes no action on delete,
                    // and EF Core sets SensitiveValueMaskerStateId to null only on dependents it
                    // is tracking. Deleting a masker state that untracked rows still reference
                    // therefore fails in the database.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // OwnsOne maps DebugState into the ScriptOutputFilterState table itself. Its
                    // key is the owner's Id, and its properties become columns named after the
                    // navigation, so they appear as DebugState_BufferString and DebugState_State.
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

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // The same ServiceMessageParserState type is owned a second time under
                    // ErrorState. That gives it a separate set of columns, ErrorState_BufferString
                    // and ErrorState_State, in the same row.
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

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // OutputState is the third copy, stored as OutputState_BufferString and
                    // OutputState_State, so each filter row carries six parser-state columns in
                    // all.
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

                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // Marking the three owned navigations as required makes their columns NOT NULL
                    // and means every ScriptOutputFilterState must be saved with all three parts
                    // present.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Deleting a KnownExecutionError cascades to the CalamariExecution rows that
                    // reference it and, through the one-to-one relationship below, to their
                    // ScriptExecution rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // ProcessExecution exposes no navigation for this relationship. Deleting a
                    // process execution still cascades to its CalamariExecution rows, because
                    // ProcessExecutionId is required.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is stored as columns of the CalamariExecution table,
                    // named with an ExecutionTargetDetails_ prefix. The navigation is not
                    // required, so all of these columns allow NULL, including the one for the bool
                    // SupportsSetSid. A row where they are all NULL loads with
                    // ExecutionTargetDetails set to null.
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
                    // The one-to-one relationship takes its dependent key from
                    // ScriptExecution.CalamariExecutionId, which has a unique index. Deleting the
                    // CalamariExecution cascades to its single ScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ScriptExecution.ErrorId uses Restrict while CalamariExecution.ErrorId
                    // cascades. If this one also cascaded, KnownExecutionError would have two
                    // cascade paths to ScriptExecution, one directly and one through
                    // CalamariExecution, and SQL Server rejects foreign keys that create multiple
                    // cascade paths.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The filter state reference has no OnDelete, so the default ClientSetNull
                    // applies. A filter state still referenced by untracked script executions
                    // cannot be deleted in the database.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    // Deleting a MachineExecution cascades to its ActionExecution rows, which it
                    // exposes as the ActionExecutions collection.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Restrict means a TransientErrorDetectionForActionDispatcherExecution cannot
                    // be deleted while an ActionExecution still references it. The reference has
                    // to be cleared, or the action deleted, first.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
                {
                    // Deleting a command execution cascades to the executor executions that
                    // reference it. The script output action reference below has no OnDelete and
                    // so uses ClientSetNull.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", "CalamariCommandExecution")
                        .WithMany()
                        .HasForeignKey("CalamariCommandExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", "ScriptOutputActionExecution")
                        .WithMany()
                        .HasForeignKey("ScriptOutputActionExecutionId");

                    b.Navigation("CalamariCommandExecution");

                    b.Navigation("ScriptOutputActionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", b =>
                {
                    // This is the one-to-one pairing between a
                    // GuidanceForActionResumptionExecution and its resumption row. It is required,
                    // and it cascades from the guidance side, which exposes it as Execution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", null)
                        .WithOne("Execution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ActionResumptionExecution", "GuidanceExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    // Deleting a timeout execution cascades to the retry rows that reference it.
                    // The delay reference below uses Restrict, so a delay row cannot be deleted
                    // while a retry row still points at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                        .WithMany()
                        .HasForeignKey("ActionTimeoutExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                        .WithMany()
                        .HasForeignKey("DelayExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ActionTimeoutExecution");

                    b.Navigation("DelayExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
                {
                    // Deleting an ActionExecutorExecution cascades to the timeout rows that
                    // reference it, and from there to the ActionRetryExecution rows that reference
                    // those timeouts.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionExecutorExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    // ExecutionErrorId is required and cascades, so deleting a KnownExecutionError
                    // removes every interruption execution built on it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                        .WithMany()
                        .HasForeignKey("ExecutionErrorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The second required cascading parent is ProcessExecutions. Either parent's
                    // deletion removes the interruption execution row.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ExecutionError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    // Worker leasing rows cascade from their process execution through the
                    // required ProcessExecutionId, with no navigation on ProcessExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    // Worker releasing rows follow the same rule: a required ProcessExecutionId
                    // that cascades.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
                {
                    // StepExecutionId is optional here. Delay rows without a step survive any step
                    // deletion, while rows that have one are removed along with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    // A guidance row goes when its dispatcher is deleted. The interruption
                    // reference restricts, so an interruption cannot be deleted while guidance
                    // still points at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This is the required one-to-one link to the
                    // TransientErrorDetectionForActionResumptionExecution that wraps this guidance
                    // row. Deleting that detection row cascades here, and from here to the
                    // ActionResumptionExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", null)
                        .WithOne("Execution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", "TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    // Deleting an ActionRetryExecution cascades to the
                    // GuidanceForNewActionDispatcherExecution rows that reference it through
                    // ExecutionId.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
                {
                    // Health check executions cascade from their process execution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    // MachineExecution rows require a step execution and are deleted with it. This
                    // in turn cascades to their ActionExecution rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    // CurrentExecution uses Restrict, so a planned machine execution cannot be
                    // deleted while a slot still holds it. The slot's ParallelMachineExecution
                    // reference, on the other hand, cascades.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CurrentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    // ParallelMachineExecution rows cascade from their process execution when
                    // ProcessExecutionId is set; rows with NULL are unaffected.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    // Planned executions restrict deletion of their ParallelMachineExecution, even
                    // though its slots cascade. The parent can only be deleted once these rows are
                    // gone or unlinked.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // WorkItem cascades, so deleting a MachineExecution removes the planned
                    // entries for it. A slot that still references such an entry through Restrict
                    // blocks that delete.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
                    // For the step-level planned execution, both the
                    // CurrentlyExecutingStepsExecution and the KnownExecutionError references
                    // restrict, so neither parent can be deleted while planned entries still point
                    // at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", null)
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Deleting a step execution cascades to the planned entries whose WorkItemId
                    // names it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    // This is the required one-to-one link from ProcessExecution, exposed there as
                    // ResumeCurrentStepsExecution and backed by the unique index on
                    // ProcessExecutionId. It cascades on delete.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithOne("ResumeCurrentStepsExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", "ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
                {
                    // Script output action executions require a step execution and are deleted
                    // with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    // Guidance for machine retention requires a RetentionPolicyExecution and is
                    // deleted along with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The interruption reference restricts, as it does on every guidance type in
                    // this model.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    // ApplyRetentionStepExecution exposes these rows as
                    // MachineRetentionExecutions, and deleting the step cascades to them.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", null)
                        .WithMany("MachineRetentionExecutions")
                        .HasForeignKey("ApplyRetentionStepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // The transient error detection reference restricts. Note the loop: detection
                    // cascades from guidance, guidance from the policy execution, and the policy
                    // execution from the step, so a step delete that reaches a detection row still
                    // referenced here is blocked until the machine retention row is removed.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("TransientErrorDetectionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
                {
                    // RetentionPolicyExecution requires a step execution and cascades from it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                        .WithMany()
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    // The detection row requires its guidance row and is deleted with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    // The slot's current planned execution is held with Restrict. The slot itself
                    // cascades from its CurrentlyExecutingStepsExecution, which exposes it as
                    // ParallelExecutionSlots.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CurrentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    // The optional ExecutionId cascades from GuidanceForActionDispatcherExecution,
                    // which in turn cascades from the dispatcher, so deleting a dispatcher removes
                    // both levels.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("Execution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    // ResumeCurrentStepsExecution exposes these rows as
                    // WrappedActionResumptionExecutions. Deleting it cascades through each wrapped
                    // detection row, its guidance and its resumption row.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", null)
                        .WithMany("WrappedActionResumptionExecutions")
                        .HasForeignKey("ResumeCurrentStepsExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
                {
                    // UpdateMachinesInDeploymentExecution rows require a process execution and
                    // cascade from it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // Both collection owners of KnownExecutionError,
                    // CurrentlyExecutingStepsExecution and ParallelMachineExecution (each through
                    // AllErrors), use Restrict. Errors have to be removed or unlinked before their
                    // owner can be deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // InnerError refers to the same table, and SQL Server does not allow cascading
                    // actions on a self-referencing foreign key. In a chain where A.InnerErrorId
                    // holds B's id, A has to be deleted, or its InnerErrorId cleared, before B can
                    // be deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    // Deleting a PackageAcquisitionExecution cascades to its
                    // AcquisitionTaskPlanExecutions.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    // ProcessExecution refers to its CurrentlyExecutingStepsExecution with
                    // Restrict. That row cannot be deleted while a process execution still points
                    // at it, and it does not cascade from the process execution either.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "CurrentlyExecutingStepsExecution")
                        .WithMany()
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("CurrentlyExecutingStepsExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsBaseInterruption", b =>
                {
                    // Interruptions cascade from their process execution through the optional
                    // ProcessExecutionId.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("Interruptions")
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // A step execution's Error reference restricts. A KnownExecutionError cannot
                    // be deleted while a step row still names it, whatever the step's
                    // discriminator.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // ServiceMessages cascade from their ScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // Properties cascade from their ServiceMessage, completing the chain from
                    // CalamariExecution down to ServiceMessageProperty.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // This reference has no OnDelete, so ClientSetNull applies.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Deleting a WriteEventArgs row cascades to the deferred args that reference
                    // it.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deferred args also cascade from their SensitiveDataMaskState, which exposes
                    // them as DeferredActionArgsList.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("ActionArgs");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    // The old dispatcher subtype's reference to a server action handler execution
                    // uses Restrict.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                        .WithMany()
                        .HasForeignKey("ServerActionHandlerExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ServerActionHandlerExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    // Every optional reference NewActionDispatcherExecution holds restricts
                    // deletion of its target. Only the ProcessExecutions parent cascades.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                        .WithMany()
                        .HasForeignKey("ErrorDetectedId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                        .WithMany()
                        .HasForeignKey("GuidanceForNewActionDispatcherExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This foreign key is declared on the subtype, but the constraint is created
                    // on the shared BaseDispatcherExecution.ProcessExecutionId column. Every
                    // dispatcher row, whatever its discriminator, must therefore name an existing
                    // process execution, and all of them are deleted with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", "WorkerLeasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerLeasingExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", "WorkerReleasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerReleasingExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("ErrorDetected");

                    b.Navigation("GuidanceForNewActionDispatcherExecution");

                    b.Navigation("WorkerLeasingExecution");

                    b.Navigation("WorkerReleasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
                    // WorkerLeasedDetails is stored as columns with a WorkerLeasedDetails_ prefix
                    // in BaseWorkerLeasingExecution. Its key is the owner's Id, and the navigation
                    // is optional, so the columns allow NULL even though the properties are
                    // required.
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

                            // The owner table has a rowversion, so EF Core adds this shadow
                            // concurrency property to the owned type and maps it to the same
                            // DataVersion column. An update that touches only the owned part is
                            // therefore still checked against the row's version.
                            b1.Property<byte[]>("_TableSharingConcurrencyTokenConvention_DataVersion")
                                .IsConcurrencyToken()
                                .IsRequired()
                                .ValueGeneratedOnAddOrUpdate()
                                .HasColumnType("rowversion")
                                .HasColumnName("DataVersion");

                            b1.HasKey("EventBasedWorkerLeasingExecutionId");

                            b1.ToTable("BaseWorkerLeasingExecution", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("EventBasedWorkerLeasingExecutionId");
                        });

                    b.Navigation("WorkerLeasedDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    // The same owned type is mapped again for releasing executions, with its own
                    // prefixed columns in BaseWorkerReleasingExecution, and the same shadow token
                    // is tied to that table's DataVersion.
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

                            b1.HasKey("EventBasedWorkerReleasingExecutionId");

                            b1.ToTable("BaseWorkerReleasingExecution", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("EventBasedWorkerReleasingExecutionId");
                        });

                    b.Navigation("WorkerLeasedDetails");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
                {
                    // Deleting a CalamariExecution cascades to the event-based command executions
                    // that reference it, and through them to the ActionExecutorExecution rows that
                    // point at those commands.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
                {
                    // HealthCheckExecution is held with Restrict, so a health check execution
                    // cannot be deleted while a handler row needs it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", "HealthCheckExecution")
                        .WithMany()
                        .HasForeignKey("HealthCheckExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // UpdateMachinesInDeploymentExecution cascades, so deleting it removes the
                    // handler rows that require it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", "UpdateMachinesInDeploymentExecution")
                        .WithMany()
                        .HasForeignKey("UpdateMachinesInDeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("HealthCheckExecution");

                    b.Navigation("UpdateMachinesInDeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ManualActionHandlerExecution", b =>
                {
                    // Both required references of the manual handler restrict. The creation and
                    // wait executions outlive any attempt to delete them while the handler exists.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionCreationExecution", "InterruptionCreationExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionCreationExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWaitForInterruptionExecution", "WaitForInterruptionExecution")
                        .WithMany()
                        .HasForeignKey("WaitForInterruptionExecutionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("InterruptionCreationExecution");

                    b.Navigation("WaitForInterruptionExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ServerTasks.ExecutionsManualInterventionInterruption", b =>
                {
                    // ResponsibleUser is stored in the ExecutionsBaseInterruption table with a
                    // ResponsibleUser_ prefix. Because the navigation is optional, its columns,
                    // including Username, allow NULL in the database.
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Users.ExecutionsUser", "ResponsibleUser", b1 =>
                        {
                            b1.Property<string>("ExecutionsManualInterventionInterruptionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("DisplayName")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("EmailAddress")
                                .HasColumnType("nvarchar(max)");

                            // The owned type's own Id property becomes ResponsibleUser_Id, so it
                            // does not clash with the interruption's primary key column Id.
                            b1.Property<string>("Id")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Username")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("ExecutionsManualInterventionInterruptionId");

                            b1.ToTable("ExecutionsBaseInterruption", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ExecutionsManualInterventionInterruptionId");
                        });

                    b.Navigation("ResponsibleUser");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    // ParallelMachineExecution is held with Restrict, so it cannot be deleted
                    // while a ProcessStepExecution still points at it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // This foreign key, like the index on ProcessExecutionId, applies to the whole
                    // StepExecutionBase table. Deleting a process execution cascades to every step
                    // row whatever its discriminator, and from there to machine executions,
                    // delays, retention and script output rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany()
                        .HasForeignKey("ProcessExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ParallelMachineExecution");
                });

            // The remaining blocks only mark principal-side navigations whose relationships were
            // configured above. They add no columns. Here CurrentScriptExecution is required, so
            // EF Core expects every CalamariExecution to have its ScriptExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            // ServiceMessages is the collection side of the ScriptExecution to ServiceMessage
            // relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            // The three collections of CurrentlyExecutingStepsExecution: AllErrors and
            // PlannedExecutions, which restrict, and ParallelExecutionSlots, which cascades.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            // The resumption row is required from the guidance side, matching the unique
            // one-to-one key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionResumptionExecution", b =>
                {
                    b.Navigation("Execution")
                        .IsRequired();
                });

            // ActionExecutions is the collection side of the cascade from MachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Navigation("ActionExecutions");
                });

            // The three collections of ParallelMachineExecution mirror those of
            // CurrentlyExecutingStepsExecution, with the same delete rules.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            // WrappedActionResumptionExecutions is the cascading collection of transient error
            // detection rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ResumeCurrentStepsExecution", b =>
                {
                    b.Navigation("WrappedActionResumptionExecutions");
                });

            // Each detection row must have its guidance row, which completes the one-to-one chain
            // down to ActionResumptionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionResumptionExecution", b =>
                {
                    b.Navigation("Execution")
                        .IsRequired();
                });

            // Interruptions and TaskLogStates are collections that cascade from ProcessExecution;
            // ResumeCurrentStepsExecution is its single optional one-to-one child.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Navigation("Interruptions");

                    b.Navigation("ResumeCurrentStepsExecution");

                    b.Navigation("TaskLogStates");
                });

            // PropertiesList is the collection side of ServiceMessageProperty.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            // DeferredActionArgsList is the cascading collection of deferred args for a mask
            // state.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    // MachineRetentionExecutions is the cascading collection owned by the
                    // retention step.
                    b.Navigation("MachineRetentionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // AcquisitionTaskPlanExecutions is the cascading collection owned by the
                    // package acquisition step; this is the last navigation registered in the
                    // model.
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
