/*
 * Inserts a timeout layer between each action retry row and the executor row it used to point at
 * directly, and carries existing links across with raw SQL. Up drops the retry table's old foreign
 * key and renames its column, keeping the values. It then adds a nullable ExecutionTimeout column
 * and creates a single-table timeout hierarchy. Next it copies each link into a new timeout row,
 * repoints the retry row at that copy, and only then adds the new foreign key. Down reverses the
 * steps, first writing the executor Ids back through a join while the timeout table still exists.
 * BuildTargetModel states the whole Executions schema as it stands after Up, which EF Core
 * compares against when it works out the next migration.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <summary>
/// Binds this migration to ExecutionsDbContext. EF Core runs a context's migrations in order of the
/// id given here, and records that id in its history table once Up has completed.
/// </summary>
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250710083907_AddActionTimeoutExecution")]
public class AddActionTimeoutExecution : Migration
{
    /// <summary>
    /// The order of steps matters. The old constraint goes first because the column's values are
    /// rewritten to retry row Ids, which no executor row has. The new constraint goes last because,
    /// until the UPDATE runs, the column still holds executor Ids that match no timeout row. Retry
    /// rows whose link is NULL keep NULL and get no timeout row.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Must be dropped before the UPDATE further down. That statement sets the column to retry
        // row Ids, which the executor table's key does not contain, so the constraint would reject
        // them.
        migrationBuilder.DropForeignKey(
            "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            "ActionRetryExecution",
            schema: "Executions");

        // RenameColumn keeps the stored values, so after this step ActionTimeoutExecutionId still
        // holds executor Ids. The INSERT below reads them from here before the UPDATE overwrites
        // them.
        migrationBuilder.RenameColumn(
            "ActionExecutorExecutionId",
            "ActionRetryExecution",
            "ActionTimeoutExecutionId",
            schema: "Executions");

        // Only the name changes, and the index keeps covering the same column. The new name
        // matches the IX_Table_Column name EF Core derives for the index that BuildTargetModel
        // declares on ActionTimeoutExecutionId.
        migrationBuilder.RenameIndex(
            "IX_ActionRetryExecution_ActionExecutorExecutionId",
            "IX_ActionRetryExecution_ActionTimeoutExecutionId",
            "ActionRetryExecution",
            schema: "Executions");
        
        // Nullable, so existing retry rows get NULL and need no default; the data migration below
        // writes nothing here. SQL Server's time type holds values from 00:00:00 up to just under
        // 24 hours, so a TimeSpan that is negative or a day or longer cannot be stored in this
        // column.
        migrationBuilder.AddColumn<TimeSpan>(
            "ExecutionTimeout",
            "ActionRetryExecution",
            "time",
            nullable: true,
            schema: "Executions");

        // One table holds every timeout type, told apart by Discriminator. HasTimedOut is nullable
        // because only the EventBasedActionTimeoutExecution subtype maps it, while IsCompleted
        // belongs to the base and is required. DataVersion is a rowversion, which SQL Server fills
        // in on every insert and update, so the INSERT below leaves it out.
        migrationBuilder.CreateTable(
            name: "BaseActionTimeoutExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>("uniqueidentifier", nullable: false),
                ExecutionTimeout = table.Column<TimeSpan>("time", nullable: true),
                ActionExecutorExecutionId = table.Column<Guid>("uniqueidentifier", nullable: true),
                DataVersion = table.Column<byte[]>("rowversion", rowVersion: true, nullable: false),
                Discriminator = table.Column<string>("nvarchar(34)", maxLength: 34, nullable: false),
                HasTimedOut = table.Column<bool>("bit", nullable: true),
                IsCompleted = table.Column<bool>("bit", nullable: false)
            },
            constraints: table =>
            {
                // Id is the only key. The data migration reuses retry row Ids as these keys, which
                // cannot clash because each retry row yields at most one timeout row and retry Ids
                // are themselves unique.
                table.PrimaryKey("PK_BaseActionTimeoutExecution", x => x.Id);
                // With cascade, deleting an executor row removes its timeout rows, and, once the
                // retry foreign key is added at the end of Up, their retry rows too. The column is
                // nullable, so a timeout row may exist without an executor.
                table.ForeignKey(
                    name: "FK_BaseActionTimeoutExecution_ActionExecutorExecution_ActionExecutorExecutionId",
                    column: x => x.ActionExecutorExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ActionExecutorExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Backs the foreign key just declared; SQL Server does not create an index for a foreign
        // key column on its own.
        migrationBuilder.CreateIndex(
            name: "IX_BaseActionTimeoutExecution_ActionExecutorExecutionId",
            schema: "Executions",
            table: "BaseActionTimeoutExecution",
            column: "ActionExecutorExecutionId");

        // The timeout table starts empty, so each executor Id carried over is wrapped in a timeout
        // row with no timeout, keyed by its retry row's Id, and the retry row is pointed at it.
        migrationBuilder.Sql(
            "INSERT INTO [Executions].[BaseActionTimeoutExecution] ([Id], [ActionExecutorExecutionId], [Discriminator], [HasTimedOut], [IsCompleted]) SELECT [Id], [ActionTimeoutExecutionId], N'EventBasedActionTimeoutExecution', 0, [IsCompleted] FROM [Executions].[ActionRetryExecution] WHERE [ActionTimeoutExecutionId] IS NOT NULL;");
        // Must run after the INSERT, which reads the executor Ids from this column; run first, it
        // would copy retry Ids instead. Example: retry row R with link E yields timeout row R
        // (executor E, discriminator EventBasedActionTimeoutExecution, HasTimedOut 0, IsCompleted
        // copied from R), and this statement changes R's link from E to R. The discriminator
        // literal must equal the HasValue given for that subtype in the model, or EF Core would
        // not load these rows as that type.
        migrationBuilder.Sql(
            "UPDATE [Executions].[ActionRetryExecution] SET [ActionTimeoutExecutionId] = [Id] WHERE [ActionTimeoutExecutionId] IS NOT NULL;");

        // Added only after the UPDATE: SQL Server checks existing rows when a constraint is added,
        // and would reject it while any link still held an executor Id. Cascade here means
        // deleting a timeout row deletes the retry rows pointing at it, which completes the delete
        // chain executor, timeout, retry.
        migrationBuilder.AddForeignKey(
            "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
            "ActionRetryExecution",
            "ActionTimeoutExecutionId",
            "BaseActionTimeoutExecution",
            "Executions",
            principalSchema: "Executions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }

    /// <summary>
    /// Reverses Up in the opposite order. Any timeout rows and ExecutionTimeout values on retry
    /// rows are lost, and the renamed column is set to the executor Id of each linked timeout row
    /// before its meaning changes back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Goes first, because the UPDATE below writes executor Ids into the column, and those are
        // not timeout row keys.
        migrationBuilder.DropForeignKey(
            "FK_ActionRetryExecution_BaseActionTimeoutExecution_ActionTimeoutExecutionId",
            "ActionRetryExecution",
            schema: "Executions");

        // Point each retry row at the executor of its timeout row while that table still exists.
        migrationBuilder.Sql(
            "UPDATE r SET r.[ActionTimeoutExecutionId] = t.[ActionExecutorExecutionId] FROM [Executions].[ActionRetryExecution] r INNER JOIN [Executions].[BaseActionTimeoutExecution] t ON t.[Id] = r.[ActionTimeoutExecutionId];");

        // Must come after the UPDATE, which reads each timeout row's executor Id; the table's own
        // foreign key and index go with it. A timeout row whose executor Id was NULL has already
        // set its retry row's link to NULL.
        migrationBuilder.DropTable(
            "BaseActionTimeoutExecution",
            schema: "Executions");

        // This column has no constraint or index, so nothing else has to be removed before it.
        migrationBuilder.DropColumn(
            "ExecutionTimeout",
            "ActionRetryExecution",
            schema: "Executions");

        // The UPDATE has already put executor Ids in the column, so renaming it restores the old
        // meaning without further data changes.
        migrationBuilder.RenameColumn(
            "ActionTimeoutExecutionId",
            "ActionRetryExecution",
            "ActionExecutorExecutionId",
            schema: "Executions");

        // Restores the conventional IX_Table_Column name for the renamed column.
        migrationBuilder.RenameIndex(
            "IX_ActionRetryExecution_ActionTimeoutExecutionId",
            "IX_ActionRetryExecution_ActionExecutorExecutionId",
            "ActionRetryExecution",
            schema: "Executions");

        // Re-added last, after every non-null link holds an executor Id. Those Ids came from
        // timeout rows whose own foreign key required them to exist in ActionExecutorExecution, so
        // the check on existing rows passes.
        migrationBuilder.AddForeignKey(
            "FK_ActionRetryExecution_ActionExecutorExecution_ActionExecutorExecutionId",
            "ActionRetryExecution",
            "ActionExecutorExecutionId",
            "ActionExecutorExecution",
            "Executions",
            principalSchema: "Executions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }

    /// <summary>
    /// Describes every entity, with its columns, keys, indexes and relations, as the database
    /// stands after Up; it creates nothing itself. Entities are named by full type name. Each
    /// appears first with its scalar properties and indexes, then again with its relations, and
    /// some a third time with navigations only.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Entities without a schema of their own go into Executions, and every ToTable below also
        // names it. The 128 limit is SQL Server's identifier length; EF Core shortens longer key,
        // index and constraint names to fit it.
        modelBuilder.HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.16")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // This would make integer keys SQL Server IDENTITY columns by default. Every key in this
        // model is a string or a Guid, so no column below becomes an identity column.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

        // String keys and string foreign keys that are indexed use nvarchar(450) rather than
        // nvarchar(max). SQL Server caps an index key at 900 bytes, and 450 two-byte characters
        // fill that exactly, while nvarchar(max) columns cannot be index keys at all.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
        {
            b.Property<string>("Id")
                .HasColumnType("nvarchar(450)");

            // Required, so the column is NOT NULL. It is never indexed, which lets it stay
            // nvarchar(max).
            b.Property<string>("CorrelationId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<bool>("IsChildContextState")
                .HasColumnType("bit");

            // Nullable foreign key to ProcessExecution; the cascade rule for it is set further
            // down, in the relations section.
            b.Property<string>("ProcessExecutionId")
                .HasColumnType("nvarchar(450)");

            b.Property<string>("SensitiveValueMaskerStateId")
                .HasColumnType("nvarchar(450)");

            b.HasKey("Id");

            b.HasIndex("ProcessExecutionId");

            b.HasIndex("SensitiveValueMaskerStateId");

            // ToTable gives both the table and the schema, and every entity below follows the same
            // pattern.
            b.ToTable("TaskLogState", "Executions");
        });

        // Holds three text buffers, one each for debug, error and output. The three parser states
        // it owns are stored as extra columns in this same table, as configured in the relations
        // section.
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

        // The byte[] properties mapped to varbinary(max) are opaque to the database. No index or
        // key in this schema touches them, so their layout can only be read by the code that
        // writes them.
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

            // A SQL Server rowversion: the server sets a new value on every insert and update. As
            // a concurrency token, EF Core puts it in the WHERE clause of its updates and deletes.
            // A save against a row changed since it was read therefore matches no row, and EF Core
            // throws a concurrency exception. Many entities below repeat this pattern.
            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // Nullable link to KnownExecutionError. The relations section makes deleting that
            // error cascade to this row.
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

            // Required and nvarchar(450) because it is indexed and is the foreign key to
            // ProcessExecution, which deletes this row by cascade.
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

            // Required, unlike the nullable Platform and Worker around it, so every row must carry
            // a value even if the list it holds is empty.
            b.Property<string>("ToolFlavourIdsRequired")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<int>("ToolInstallationAttempts")
                .HasColumnType("int");

            // Nullable, so a CalamariExecution row may exist with no worker recorded.
            b.Property<byte[]>("Worker")
                .HasColumnType("varbinary(max)");

            b.HasKey("Id");

            b.HasIndex("ErrorId");

            b.HasIndex("ProcessExecutionId");

            b.ToTable("CalamariExecution", "Executions");
        });

        // One-to-one with CalamariExecution: CalamariExecutionId is required and its index is
        // unique, so each CalamariExecution has at most one ScriptExecution, and each
        // ScriptExecution has exactly one parent.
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

            // Nullable, so a missing exit code is kept apart from an exit code of 0.
            b.Property<int?>("ExitCode")
                .HasColumnType("int");

            b.Property<bool>("IsComplete")
                .HasColumnType("bit");

            b.Property<string>("IsolationMutexName")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            // The same time type as ExecutionTimeout, with the same range of just under 24 hours.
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

            // Optional link to the filter state, nvarchar(450) because it is indexed. No delete
            // behaviour is set for it, so removing a filter state does not cascade here.
            b.Property<string>("ScriptOutputFilterStateId")
                .HasColumnType("nvarchar(450)");

            b.Property<string>("ServerTaskCorrelationId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<bool>("StartScriptAttemptCompleted")
                .HasColumnType("bit");

            // A required int with no range check in the schema.
            b.Property<int>("StatusCheckIteration")
                .HasColumnType("int");

            b.Property<string>("StepExecutionId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<byte[]>("Worker")
                .HasColumnType("varbinary(max)");

            b.HasKey("Id");

            // The unique index is what limits each CalamariExecution to one ScriptExecution; a
            // second row with the same CalamariExecutionId is rejected by the database.
            b.HasIndex("CalamariExecutionId")
                .IsUnique();

            b.HasIndex("ErrorId");

            b.HasIndex("ScriptOutputFilterStateId");

            b.ToTable("ScriptExecution", "Executions");
        });

        // String key, while TransientErrorDetectionExecutionId points at a Guid-keyed row, so both
        // key styles meet in this table.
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

            // Stored as a plain int; the schema has no unique index on it, so two action
            // executions may share a value.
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

            // Restrict in the relations section: a transient error detection row still named here
            // cannot be deleted first.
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

        // After Up, timeout rows point at this executor row instead of retry rows. It keeps its
        // own ExecutionTimeout column, separate from the two columns that Up adds.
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

            // Optional link; the relations section makes deleting the command execution cascade to
            // this executor row.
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

        // Model side of the Up changes. ActionTimeoutExecutionId replaces the old executor link
        // and ExecutionTimeout is new; both are nullable, matching the columns Up leaves.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("ActionExecutorExecutionSpecification")
                .IsRequired()
                .HasColumnType("varbinary(max)");

            // The index and foreign key on this column are the ones Up renamed and re-added.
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

            // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are required ints. The
            // schema sets no range on any of them.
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

        // Base of the timeout hierarchy that Up creates. UseTphMappingStrategy stores it and
        // EventBasedActionTimeoutExecution in one table, and Discriminator tells which type a row
        // is.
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

            // Must fit the longest discriminator value of this hierarchy:
            // EventBasedActionTimeoutExecution is 32 characters and BaseActionTimeoutExecution is
            // 26, both within 34.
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

            // Rows whose Discriminator is BaseActionTimeoutExecution load as the base type. The
            // data migration in Up writes the subtype value instead.
            b.HasDiscriminator()
                .HasValue("BaseActionTimeoutExecution");

            b.UseTphMappingStrategy();
        });

        // Base for dispatchers. Its two subtypes, EventBasedOldActionDispatcherExecution and
        // NewActionDispatcherExecution, add their columns to this table. In the database those
        // columns are nullable, since rows of the other type leave them empty.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // 55 characters hold EventBasedOldActionDispatcherExecution at 38,
            // NewActionDispatcherExecution at 28 and BaseDispatcherExecution at 23.
            b.Property<string>("Discriminator")
                .IsRequired()
                .HasMaxLength(55)
                .HasColumnType("nvarchar(55)");

            b.Property<bool>("IsCompleted")
                .HasColumnType("bit");

            // Required on the base. Only the NewActionDispatcherExecution subtype declares the
            // foreign key to ProcessExecution and the index on this column.
            b.Property<string>("ProcessExecutionId")
                .IsRequired()
                .HasColumnType("nvarchar(450)");

            b.HasKey("Id");

            b.ToTable("BaseDispatcherExecution", "Executions");

            b.HasDiscriminator()
                .HasValue("BaseDispatcherExecution");

            b.UseTphMappingStrategy();
        });

        // ExecutionErrorId is a non-nullable Guid, so every interruption row points at a
        // KnownExecutionError, and deleting that error cascades to the interruption row.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // NoOpEventBasedInterruptionExecution is 35 characters: one more than the 34 used by
            // several other hierarchies, and within 55.
            b.Property<string>("Discriminator")
                .IsRequired()
                .HasMaxLength(55)
                .HasColumnType("nvarchar(55)");

            b.Property<Guid>("ExecutionErrorId")
                .HasColumnType("uniqueidentifier");

            b.Property<bool>("IsCompleted")
                .HasColumnType("bit");

            b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                .HasColumnType("bit");

            b.Property<string>("ProcessExecutionId")
                .IsRequired()
                .HasColumnType("nvarchar(450)");

            b.HasKey("Id");

            b.HasIndex("ExecutionErrorId");

            b.HasIndex("ProcessExecutionId");

            b.ToTable("BaseInterruptionExecution", "Executions");

            b.HasDiscriminator()
                .HasValue("BaseInterruptionExecution");

            b.UseTphMappingStrategy();
        });

        // Its EventBased subtype adds a Worker column and owns WorkerLeasedDetails, whose fields
        // are stored as extra columns in this same table.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // 34 characters hold EventBasedWorkerLeasingExecution at 32 and
            // BaseWorkerLeasingExecution at 26.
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

            b.HasDiscriminator()
                .HasValue("BaseWorkerLeasingExecution");

            b.UseTphMappingStrategy();
        });

        // Same layout as the leasing base, without IsUsingPackageWorker. Its subtype owns the same
        // WorkerLeasedDetails type.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // EventBasedWorkerReleasingExecution is exactly 34 characters, so this column has no
            // spare width for a longer subtype name.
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

            b.HasDiscriminator()
                .HasValue("BaseWorkerReleasingExecution");

            b.UseTphMappingStrategy();
        });

        // Has no foreign key of its own; its EventBased subtype holds the link to
        // CalamariExecution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // EventBasedCalamariCommandExecution is also exactly 34 characters.
            b.Property<string>("Discriminator")
                .IsRequired()
                .HasMaxLength(34)
                .HasColumnType("nvarchar(34)");

            b.Property<bool>("IsCompleted")
                .HasColumnType("bit");

            b.HasKey("Id");

            b.ToTable("BaseCalamariCommandExecution", "Executions");

            b.HasDiscriminator()
                .HasValue("BaseCalamariCommandExecution");

            b.UseTphMappingStrategy();
        });

        // The unique index on ProcessExecutionId makes this one-to-one with ProcessExecution, so
        // there is at most one row per process.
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
                .HasColumnType("nvarchar(450)");

            // The same flag appears on ParallelMachineExecution, which stores the step-level and
            // machine-level settings side by side.
            b.Property<bool>("ShortCircuitOctoParallelExecution")
                .HasColumnType("bit");

            b.HasKey("Id");

            b.HasIndex("ProcessExecutionId")
                .IsUnique();

            b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
        });

        // StepExecutionId is optional here. When it is set, deleting the step execution cascades
        // to this delay row.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uniqueidentifier");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // ResilientDelayExecution, at 23 characters, is the only subtype value and fits
            // easily.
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

            b.HasDiscriminator()
                .HasValue("BaseDelayExecution");

            b.UseTphMappingStrategy();
        });

        // Same columns as GuidanceForNewActionDispatcherExecution below. The two differ in what
        // Execution points at: a BaseDispatcherExecution here, an ActionRetryExecution there.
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

            b.Property<string>("RelatedDocumentIds")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            // A required int with no range check in the schema.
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

        // Its ExecutionId links to ActionRetryExecution with cascade. The delete chain that starts
        // at an executor therefore runs through its timeout rows and retry rows into these
        // guidance rows.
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

        // Unlike most entities here, its Guid key is generated on add and it has no DataVersion,
        // so saves against it carry no concurrency check.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            // EventDrivenHealthCheckExecution is 31 characters and HealthCheckExecution is 20.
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

            b.HasDiscriminator()
                .HasValue("HealthCheckExecution");

            b.UseTphMappingStrategy();
        });

        // String key. StepExecutionId is required and indexed. Deleting the step cascades to its
        // machine executions, which in turn cascade to their action executions.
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

        // A slot belongs to a ParallelMachineExecution and may hold a current
        // PlannedExecution<MachineExecution>; both links are nullable.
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

        // ProcessExecutionId is optional here, unlike most process links in this model, but it
        // still cascades when set.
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

        // Each closed generic type gets its own table, named after the type with its argument,
        // such as PlannedExecution<MachineExecution>; the angle brackets are part of the table
        // name.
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

            b.Property<Guid?>("ParallelMachineExecutionId")
                .HasColumnType("uniqueidentifier");

            // nvarchar(450) because it is indexed and is the foreign key to MachineExecution's
            // string key, with cascade delete.
            b.Property<string>("WorkItemId")
                .HasColumnType("nvarchar(450)");

            b.HasKey("Id");

            b.HasIndex("ParallelMachineExecutionId");

            b.HasIndex("WorkItemId");

            b.ToTable("PlannedExecution<MachineExecution>", "Executions");
        });

        // Adds CurrentlyExecutingStepsExecutionId and ErrorId to the columns of the machine
        // variant, and its WorkItemId points at a step execution instead.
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

        // StepExecutionId is required. The subtype value EventBasedScriptOutputActionExecution is
        // 37 characters: more than 34, and within this column's 55.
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

            b.HasDiscriminator()
                .HasValue("BaseScriptOutputActionExecution");

            b.UseTphMappingStrategy();
        });

        // Base with no foreign key of its own. EmailActionHandlerExecution adds EmailId, and
        // HealthCheckActionHandlerExecution adds two required Guid links. Like
        // HealthCheckExecution, it has a key generated on add and no DataVersion.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uniqueidentifier");

            // HealthCheckActionHandlerExecution, at 33 characters, is the longest value in this
            // hierarchy.
            b.Property<string>("Discriminator")
                .IsRequired()
                .HasMaxLength(34)
                .HasColumnType("nvarchar(34)");

            b.Property<bool>("IsCompleted")
                .HasColumnType("bit");

            b.HasKey("Id");

            b.ToTable("ServerActionHandlerExecution", "Executions");

            b.HasDiscriminator()
                .HasValue("ServerActionHandlerExecution");

            b.UseTphMappingStrategy();
        });

        // Unlike the other two guidance entities, ExecutionId is a required string, because it
        // points at RetentionPolicyExecution's string key.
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

            // A plain int; nothing in the schema ties it to the number of sets held in
            // RetentionPolicySets.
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

            b.Property<string>("RetentionPeriodUnit")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<byte[]>("RetentionPolicySets")
                .IsRequired()
                .HasColumnType("varbinary(max)");

            // Restrict in the relations section: a detection row still named here cannot be
            // deleted first.
            b.Property<Guid?>("TransientErrorDetectionExecutionId")
                .HasColumnType("uniqueidentifier");

            b.HasKey("Id");

            b.HasIndex("ApplyRetentionStepExecutionId");

            b.HasIndex("TransientErrorDetectionExecutionId");

            b.ToTable("MachineRetentionExecution", "Executions");
        });

        // Deleting the step cascades here. From here it cascades on to the guidance rows and then
        // to their transient error detection rows.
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

        // ExecutionId is a non-nullable Guid, so every row needs a guidance row to point at.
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

        // Step-level counterpart of MachineExecutionParallelSlot, held by a
        // CurrentlyExecutingStepsExecution instead of a ParallelMachineExecution.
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

        // ExecutionId is nullable here, unlike in the retention counterpart above.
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

        // EventDrivenUpdateMachinesInDeploymentExecution is 46 characters. It fits this 55-wide
        // discriminator column and would not fit 34.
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

            b.HasDiscriminator()
                .HasValue("UpdateMachinesInDeploymentExecution");

            b.UseTphMappingStrategy();
        });

        // Has no DataVersion. InnerErrorId points at another KnownExecutionError, so errors can
        // form a chain, and Restrict means an error cannot be deleted while another error still
        // names it as inner.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
        {
            b.Property<Guid>("Id")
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

            b.Property<string>("StackTrace")
                .HasColumnType("nvarchar(max)");

            b.HasKey("Id");

            b.HasIndex("InnerErrorId");

            b.ToTable("KnownExecutionError", "Executions");
        });

        // ProcessExecutionId and StepExecutionId are plain required strings with no foreign key;
        // only PackageAcquisitionExecutionId is a relation.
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

        // Root of much of the schema, since many entities cascade from it through
        // ProcessExecutionId. Its table, ProcessExecutions, is the only plural table name here.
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

            // Nullable, unlike Created and LastModified, so a process execution can exist before
            // any final step has completed.
            b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                .HasColumnType("datetimeoffset");

            b.Property<bool>("IsCancelled")
                .HasColumnType("bit");

            b.Property<bool>("IsCancelling")
                .HasColumnType("bit");

            b.Property<bool>("IsCompleted")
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

            b.Property<string>("ServerTaskId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<string>("SpaceId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.Property<byte[]>("Tags")
                .IsRequired()
                .HasColumnType("varbinary(max)");

            // Nullable, while WorkerPools just below is required.
            b.Property<byte[]>("WorkerLeases")
                .HasColumnType("varbinary(max)");

            b.Property<byte[]>("WorkerPools")
                .IsRequired()
                .HasColumnType("varbinary(max)");

            b.HasKey("Id");

            b.ToTable("ProcessExecutions", "Executions");
        });

        // Base for step executions. It declares no DataVersion itself; each of its four subtypes
        // below declares one.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
        {
            b.Property<string>("Id")
                .HasColumnType("nvarchar(450)");

            // ReleasePackageLocksStepExecution, at 32 characters, is the longest value in this
            // hierarchy.
            b.Property<string>("Discriminator")
                .IsRequired()
                .HasMaxLength(34)
                .HasColumnType("nvarchar(34)");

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

            // Nullable on the base. Only ProcessStepExecution indexes it and declares the foreign
            // key to ProcessExecution.
            b.Property<string>("ProcessExecutionId")
                .HasColumnType("nvarchar(450)");

            b.HasKey("Id");

            b.HasIndex("ErrorId");

            b.ToTable("StepExecutionBase", "Executions");

            b.HasDiscriminator()
                .HasValue("StepExecutionBase");

            b.UseTphMappingStrategy();
        });

        // Key generated on add. ScriptExecutionId ties the message to the ScriptExecution whose
        // ServiceMessages collection it belongs to, with cascade delete.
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

        // Belongs to a ServiceMessage through PropertiesList. Deleting a ScriptExecution cascades
        // through its messages to their properties.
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

        // The generic type name again becomes the table name. SensitiveDataMaskStateId is indexed,
        // so it is nvarchar(450).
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

        // SensitiveDataMaskStateId is stored in a column named
        // SensitiveDataMaskState<WriteEventArgs>Id, set by HasColumnName below, so SQL written by
        // hand must use that name.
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

        // The subtype that Up's INSERT writes: its discriminator value here must equal the literal
        // in that SQL. HasTimedOut is its only added column, which is why the table column is
        // nullable.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionTimeoutExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution");

            b.Property<bool>("HasTimedOut")
                .HasColumnType("bit");

            b.HasDiscriminator()
                .HasValue("EventBasedActionTimeoutExecution");
        });

        // Adds one optional, indexed link to ServerActionHandlerExecution, which the relations
        // section marks Restrict.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

            b.Property<Guid?>("ServerActionHandlerExecutionId")
                .HasColumnType("uniqueidentifier");

            b.HasIndex("ServerActionHandlerExecutionId");

            b.HasDiscriminator()
                .HasValue("EventBasedOldActionDispatcherExecution");
        });

        // Adds TargetManifest and two flags, and declares five indexes, one of them on the base's
        // ProcessExecutionId. Rows of the other dispatcher type hold NULL in these columns.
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

            b.HasIndex("ProcessExecutionId");

            b.HasIndex("WorkerLeasingExecutionId");

            b.HasIndex("WorkerReleasingExecutionId");

            b.HasDiscriminator()
                .HasValue("NewActionDispatcherExecution");
        });

        // Adds no columns; only its discriminator value sets it apart from the base.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

            b.HasDiscriminator()
                .HasValue("NoOpEventBasedInterruptionExecution");
        });

        // Adds Worker to the shared leasing table; the owned WorkerLeasedDetails columns are
        // configured in the relations section.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

            b.Property<byte[]>("Worker")
                .HasColumnType("varbinary(max)");

            b.HasDiscriminator()
                .HasValue("EventBasedWorkerLeasingExecution");
        });

        // Adds no scalar columns here; its owned WorkerLeasedDetails is configured further down.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

            b.HasDiscriminator()
                .HasValue("EventBasedWorkerReleasingExecution");
        });

        // nvarchar(450) because it is indexed and points at CalamariExecution's string key.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.EventBasedCalamariCommandExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution.BaseCalamariCommandExecution");

            b.Property<string>("CalamariExecutionId")
                .HasColumnType("nvarchar(450)");

            b.HasIndex("CalamariExecutionId");

            b.HasDiscriminator()
                .HasValue("EventBasedCalamariCommandExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.ResilientDelayExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution");

            b.HasDiscriminator()
                .HasValue("ResilientDelayExecution");
        });

        // HealthCheckId is required in the model; base rows of the hierarchy leave it empty in the
        // shared table.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenHealthCheckExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution");

            b.Property<string>("HealthCheckId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.HasDiscriminator()
                .HasValue("EventDrivenHealthCheckExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.EventBasedScriptOutputActionExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution");

            b.HasDiscriminator()
                .HasValue("EventBasedScriptOutputActionExecution");
        });

        // Adds a required EmailId to the shared handler table.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EmailActionHandlerExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

            b.Property<string>("EmailId")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.HasDiscriminator()
                .HasValue("EmailActionHandlerExecution");
        });

        // Two non-nullable Guid links, so every row of this subtype must name a health check and
        // an update-machines execution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution");

            b.Property<Guid>("HealthCheckExecutionId")
                .HasColumnType("uniqueidentifier");

            b.Property<Guid>("UpdateMachinesInDeploymentExecutionId")
                .HasColumnType("uniqueidentifier");

            b.HasIndex("HealthCheckExecutionId");

            b.HasIndex("UpdateMachinesInDeploymentExecutionId");

            b.HasDiscriminator()
                .HasValue("HealthCheckActionHandlerExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventDrivenUpdateMachinesInDeploymentExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution");

            b.HasDiscriminator()
                .HasValue("EventDrivenUpdateMachinesInDeploymentExecution");
        });

        // Declares DataVersion, ParallelMachineExecutionId and the index on the base's
        // ProcessExecutionId; the relations section makes that column a cascading foreign key to
        // ProcessExecution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            b.Property<Guid?>("ParallelMachineExecutionId")
                .HasColumnType("uniqueidentifier");

            b.HasIndex("ParallelMachineExecutionId");

            b.HasIndex("ProcessExecutionId");

            b.HasDiscriminator()
                .HasValue("ProcessStepExecution");
        });

        // Adds a required OctoParallel blob and, in the relations section, the collection of
        // MachineRetentionExecutions.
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

            b.HasDiscriminator()
                .HasValue("ApplyRetentionStepExecution");
        });

        // CurrentPhase is stored as required text; the schema sets no list of allowed values.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
        {
            b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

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

            b.HasDiscriminator()
                .HasValue("PackageAcquisitionExecution");
        });

        // Adds one flag, ReleasePackageLocksHasSucceeded, besides its DataVersion.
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

            b.HasDiscriminator()
                .HasValue("ReleasePackageLocksStepExecution");
        });

        // Relations start here. HasOne with a null navigation means the dependent has no property
        // for its principal, and the string in WithMany names the principal's collection. Cascade
        // becomes ON DELETE CASCADE, and Restrict makes SQL Server refuse to delete a principal
        // while dependents still point at it.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany("TaskLogStates")
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            // No OnDelete is given, so EF Core's default for an optional relation applies, and
            // nothing cascades from the masker state.
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                .WithMany()
                .HasForeignKey("SensitiveValueMaskerStateId");

            b.Navigation("SensitiveValueMaskerState");
        });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
        {
            // Owned types are stored in the owner's table. EF Core names their columns after
            // navigation and property, such as DebugState_BufferString, and the owner's key
            // doubles as theirs.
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

            // These navigations are required, so a ScriptOutputFilterState row must carry all
            // three states and their required columns are NOT NULL.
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
                .HasForeignKey("ErrorId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Optional owned type: its navigation below is not marked required, so its columns are
            // nullable and a row may have no details.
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
            // One-to-one. HasForeignKey names the dependent type, because WithOne alone does not
            // say which side holds the key. Deleting a CalamariExecution cascades to its script
            // execution, then to its service messages and their properties.
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                .WithOne("CurrentScriptExecution")
                .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Restrict: an error still referenced by a script execution cannot be deleted.
            // CalamariExecution's link to the same table cascades instead.
            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                .WithMany()
                .HasForeignKey("ErrorId")
                .OnDelete(DeleteBehavior.Restrict);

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
                .HasForeignKey("MachineExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict: the detection row cannot be deleted while an action execution still names
            // it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                .WithMany()
                .HasForeignKey("TransientErrorDetectionExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("TransientErrorDetectionExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", b =>
        {
            // Deleting a command execution removes the executor rows that use it. The script
            // output link that follows sets no delete behaviour.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
        {
            // The relation that Up's AddForeignKey creates, cascading from a timeout row to its
            // retry rows. WithMany without a collection lets several retry rows share one timeout
            // row, although the data migration creates one timeout row per retry row.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", "ActionTimeoutExecution")
                .WithMany()
                .HasForeignKey("ActionTimeoutExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict: a delay row cannot be deleted while a retry row still names it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", "DelayExecution")
                .WithMany()
                .HasForeignKey("DelayExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("ActionTimeoutExecution");

            b.Navigation("DelayExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionTimeoutExecution", b =>
        {
            // Mirrors the foreign key in Up's CreateTable. It is optional and cascading, so
            // removing an executor removes its timeout rows.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutorExecution", "ActionExecutorExecution")
                .WithMany()
                .HasForeignKey("ActionExecutorExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("ActionExecutorExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
        {
            // Required and cascading: deleting a KnownExecutionError removes the interruptions
            // that name it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                .WithMany()
                .HasForeignKey("ExecutionErrorId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("ExecutionError");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
        {
            // One-to-one with ProcessExecution, backed by the unique index declared earlier.
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithOne("CurrentlyExecutingStepsExecution")
                .HasForeignKey("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions.BaseDelayExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                .WithMany()
                .HasForeignKey("StepExecutionId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
        {
            // Deleting the dispatcher cascades to this guidance row, while a linked interruption
            // cannot be deleted first.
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

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                .WithMany()
                .HasForeignKey("ExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict, as in the other guidance entity: the interruption cannot be deleted while
            // this row names it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                .WithMany()
                .HasForeignKey("InterruptionExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Execution");

            b.Navigation("InterruptionExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                .WithMany()
                .HasForeignKey("StepExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
        {
            // Restrict on CurrentExecution: a planned execution cannot be deleted while a slot
            // holds it, whereas deleting the parallel execution cascades to its slots.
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
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
        {
            // Restrict: a ParallelMachineExecution cannot be deleted while planned executions
            // still point at it, even though its slots would cascade.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                .WithMany("PlannedExecutions")
                .HasForeignKey("ParallelMachineExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            // Deleting the machine execution removes the planned entries that wrap it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                .WithMany()
                .HasForeignKey("WorkItemId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("WorkItem");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
        {
            // Restrict from the steps execution, as in the machine variant, while WorkItem below
            // cascades from the step.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                .WithMany("PlannedExecutions")
                .HasForeignKey("CurrentlyExecutingStepsExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", null)
                .WithMany()
                .HasForeignKey("ErrorId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                .WithMany()
                .HasForeignKey("WorkItemId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("WorkItem");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution.BaseScriptOutputActionExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                .WithMany()
                .HasForeignKey("StepExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
        {
            // Required and cascading, so deleting a RetentionPolicyExecution removes its guidance
            // rows.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", "Execution")
                .WithMany()
                .HasForeignKey("ExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                .WithMany()
                .HasForeignKey("InterruptionExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Execution");

            b.Navigation("InterruptionExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
        {
            // Deleting the apply-retention step removes its machine retention rows through
            // MachineRetentionExecutions.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", null)
                .WithMany("MachineRetentionExecutions")
                .HasForeignKey("ApplyRetentionStepExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", "TransientErrorDetectionExecution")
                .WithMany()
                .HasForeignKey("TransientErrorDetectionExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("TransientErrorDetectionExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", null)
                .WithMany()
                .HasForeignKey("StepExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                .WithMany()
                .HasForeignKey("ExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("Execution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
        {
            // Step-level copy of the slot rules: Restrict on the current planned execution,
            // Cascade from the owning steps execution.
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
            // Optional and cascading: deleting the guidance row removes its detection rows.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                .WithMany()
                .HasForeignKey("ExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("Execution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                .WithMany()
                .HasForeignKey("InnerErrorId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("InnerError");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                .WithMany("AcquisitionTaskPlanExecutions")
                .HasForeignKey("PackageAcquisitionExecutionId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
        {
            // Restrict: an error still named by a step execution cannot be deleted.
            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                .WithMany()
                .HasForeignKey("ErrorId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Error");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
        {
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                .WithMany("ServiceMessages")
                .HasForeignKey("ScriptExecutionId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
        {
            b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                .WithMany("PropertiesList")
                .HasForeignKey("ServiceMessageId")
                .OnDelete(DeleteBehavior.Cascade);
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
            // Both links cascade, from the WriteEventArgs row and from the mask state's
            // DeferredActionArgsList.
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                .WithMany()
                .HasForeignKey("ActionArgsId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                .WithMany("DeferredActionArgsList")
                .HasForeignKey("SensitiveDataMaskStateId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("ActionArgs");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
        {
            // Restrict: the handler execution cannot be deleted while an old-style dispatcher
            // still names it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ServerActionHandlerExecution", "ServerActionHandlerExecution")
                .WithMany()
                .HasForeignKey("ServerActionHandlerExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("ServerActionHandlerExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
        {
            // Only the ProcessExecution link cascades. The other four links are Restrict, so an
            // error, guidance, leasing or releasing row still named here cannot be deleted first.
            b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                .WithMany()
                .HasForeignKey("ErrorDetectedId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                .WithMany()
                .HasForeignKey("GuidanceForNewActionDispatcherExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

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
            // WorkerLeasedDetails lives in the leasing table. The shadow property maps onto the
            // table's existing DataVersion column, so the owned part shares the owner's rowversion
            // check rather than adding a column of its own.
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

                    b1.HasKey("EventBasedWorkerLeasingExecutionId");

                    b1.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b1.WithOwner()
                        .HasForeignKey("EventBasedWorkerLeasingExecutionId");
                });

            b.Navigation("WorkerLeasedDetails");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
        {
            // The same owned type, stored again in the releasing table under that table's key and
            // sharing its DataVersion the same way.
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
            // Deleting the CalamariExecution removes command executions that point at it.
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                .WithMany()
                .HasForeignKey("CalamariExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("CalamariExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckActionHandlerExecution", b =>
        {
            // Restrict on HealthCheckExecution, Cascade on UpdateMachinesInDeploymentExecution:
            // deleting the update row removes the handler, while a health check still named by a
            // handler cannot be deleted.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.HealthCheckExecution", "HealthCheckExecution")
                .WithMany()
                .HasForeignKey("HealthCheckExecutionId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.UpdateMachinesInDeploymentExecution", "UpdateMachinesInDeploymentExecution")
                .WithMany()
                .HasForeignKey("UpdateMachinesInDeploymentExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.Navigation("HealthCheckExecution");

            b.Navigation("UpdateMachinesInDeploymentExecution");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
        {
            // Restrict on the parallel machine execution, and Cascade from the process.
            b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                .WithMany()
                .HasForeignKey("ParallelMachineExecutionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                .WithMany()
                .HasForeignKey("ProcessExecutionId")
                .OnDelete(DeleteBehavior.Cascade);

            b.Navigation("ParallelMachineExecution");
        });

        // Marked required, so EF Core expects every CalamariExecution to have its ScriptExecution.
        // The database cannot enforce this from the principal side, since the key sits on
        // ScriptExecution.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
        {
            b.Navigation("CurrentScriptExecution")
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
        {
            b.Navigation("ServiceMessages");
        });

        // The remaining blocks only name navigations on principals, so EF Core can match each
        // collection to a relation declared above.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
        {
            b.Navigation("ParallelExecutionSlots");

            b.Navigation("PlannedExecutions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
        {
            b.Navigation("ActionExecutions");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
        {
            b.Navigation("ParallelExecutionSlots");

            b.Navigation("PlannedExecutions");
        });

        // Only these two navigations exist on ProcessExecution; most entities that cascade from it
        // have no collection here.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
        {
            b.Navigation("CurrentlyExecutingStepsExecution");

            b.Navigation("TaskLogStates");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
        {
            b.Navigation("PropertiesList");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
        {
            b.Navigation("DeferredActionArgsList");
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
        {
            b.Navigation("MachineRetentionExecutions");
        });

        // The last entry: AcquisitionTaskPlanExecutions is the collection side of the cascade
        // declared for AcquisitionTaskPlanExecution above.
        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
        {
            b.Navigation("AcquisitionTaskPlanExecutions");
        });
#pragma warning restore 612, 618
    }
}
