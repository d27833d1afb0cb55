/*
 * Adds the Executions-schema tables that hold script output filter state and sensitive-value
 * masking state, and links them from the existing ScriptExecution and CalamariExecution rows. Up
 * adds two nullable reference columns to those rows. It then creates the new tables so that each
 * principal exists before any table whose foreign key points at it, indexes every new foreign key
 * column, and adds the constraints on the two existing tables last. Down reverses this in
 * dependency order. BuildTargetModel builds the whole model as it stands after this step, in
 * memory and without issuing SQL; EF Core compares it with the live model when the next migration
 * is scaffolded.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to ExecutionsDbContext, so only that context's
/// migrator discovers and applies it. The Migration ID is what EF Core records in its history
/// table, and IDs sort lexically to fix the order in which migrations run.
/// </summary>
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20240625045204_AddStatesForScriptOutputHandling")]
public class AddStatesForScriptOutputHandling : Migration
{
    /// <summary>
    /// Order matters here. Columns are added first. New tables are created principal-first:
    /// SensitiveValueMaskerState comes before TaskLogState, and WriteEventArgs and both mask-state
    /// tables come before DeferredActionArgs. The constraints on ScriptExecution and
    /// CalamariExecution come last, once their target tables exist; creating them earlier would
    /// fail.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing ScriptExecution rows simply take NULL and no default value is
        // needed. The nvarchar(450) type matches ScriptOutputFilterState.Id, which the later
        // foreign key requires. It also keeps the column within SQL Server's 900-byte index key
        // limit: 450 two-byte characters.
        migrationBuilder.AddColumn<string>(
            name: "ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution",
            type: "nvarchar(450)",
            nullable: true);

        // Same pattern for CalamariExecution. The column is nullable so existing rows stay valid
        // with NULL, and it is sized to match TaskLogState.Id for the constraint added at the end
        // of Up.
        migrationBuilder.AddColumn<string>(
            name: "TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution",
            type: "nvarchar(450)",
            nullable: true);

        // One table stores the filter state and its three owned parser states through table
        // splitting. Each owned property becomes a column prefixed with its navigation name and an
        // underscore, hence the three BufferString/State pairs. The model marks all three
        // navigations required, so those six columns are NOT NULL. Creating them without a default
        // is fine because the table starts empty.
        migrationBuilder.CreateTable(
            name: "ScriptOutputFilterState",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                Error = table.Column<int>(type: "int", nullable: true),
                Debug = table.Column<int>(type: "int", nullable: true),
                Output = table.Column<int>(type: "int", nullable: true),
                DebugState_BufferString = table.Column<string>(type: "nvarchar(max)", nullable: false),
                DebugState_State = table.Column<int>(type: "int", nullable: false),
                ErrorState_BufferString = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ErrorState_State = table.Column<int>(type: "int", nullable: false),
                OutputState_BufferString = table.Column<string>(type: "nvarchar(max)", nullable: false),
                OutputState_State = table.Column<int>(type: "int", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ScriptOutputFilterState", x => x.Id);
            });

        // Table names keep the generic angle brackets from the entity names. SQL Server accepts
        // them because EF Core wraps identifiers in square brackets, so any handwritten SQL
        // against these tables must bracket them the same way.
        migrationBuilder.CreateTable(
            name: "SensitiveDataMaskState<WriteEventArgs>",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                LastSearchPath = table.Column<string>(type: "nvarchar(max)", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SensitiveDataMaskState<WriteEventArgs>", x => x.Id);
            });

        // This table is the principal for both TaskLogState and DeferredActionArgs, so it has to
        // exist before either of them. SensitiveValues is stored as one required nvarchar(max)
        // string per row.
        migrationBuilder.CreateTable(
            name: "SensitiveValueMaskerState<WriteEventArgs>",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                SensitiveValues = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SensitiveValueMaskerState<WriteEventArgs>", x => x.Id);
            });

        // Created ahead of DeferredActionArgs, whose ActionArgsId column references this table's
        // Id.
        migrationBuilder.CreateTable(
            name: "WriteEventArgs",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                CorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Category = table.Column<int>(type: "int", nullable: false),
                ProgressPercentage = table.Column<int>(type: "int", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WriteEventArgs", x => x.Id);
            });

        // With no onDelete argument, the foreign key gets ReferentialAction.NoAction. SQL Server
        // therefore rejects deleting a SensitiveValueMaskerState row while any TaskLogState row
        // still points at it. The column is nullable, so a TaskLogState may have no masker state
        // at all.
        migrationBuilder.CreateTable(
            name: "TaskLogState",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                SensitiveValueMaskerStateId = table.Column<string>(type: "nvarchar(450)", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TaskLogState", x => x.Id);
                table.ForeignKey(
                    name: "FK_TaskLogState_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerStateId",
                    column: x => x.SensitiveValueMaskerStateId,
                    principalSchema: "Executions",
                    principalTable: "SensitiveValueMaskerState<WriteEventArgs>",
                    principalColumn: "Id");
            });

        // Created last among the new tables because it holds foreign keys to three of them. All
        // three keys are nullable, so a row is valid with any combination of parents set.
        migrationBuilder.CreateTable(
            name: "DeferredActionArgs<WriteEventArgs>",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                SerialisedText = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ActionArgsId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                Order = table.Column<int>(type: "int", nullable: false),
                SensitiveDataMaskStateWriteEventArgsId = table.Column<string>(name: "SensitiveDataMaskState<WriteEventArgs>Id", type: "nvarchar(450)", nullable: true),
                SensitiveValueMaskerStateWriteEventArgsId = table.Column<string>(name: "SensitiveValueMaskerState<WriteEventArgs>Id", type: "nvarchar(450)", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DeferredActionArgs<WriteEventArgs>", x => x.Id);
                // Links the row to a SensitiveDataMaskState. With no onDelete argument this is
                // NoAction, so a parent with rows still attached cannot be deleted at the database
                // level.
                table.ForeignKey(
                    name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                    column: x => x.SensitiveDataMaskStateWriteEventArgsId,
                    principalSchema: "Executions",
                    principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                    principalColumn: "Id");
                table.ForeignKey(
                    name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
                    column: x => x.SensitiveValueMaskerStateWriteEventArgsId,
                    principalSchema: "Executions",
                    principalTable: "SensitiveValueMaskerState<WriteEventArgs>",
                    principalColumn: "Id");
                // Many-to-one onto WriteEventArgs. Nothing here makes ActionArgsId unique, so
                // several deferred entries may share one WriteEventArgs row.
                table.ForeignKey(
                    name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                    column: x => x.ActionArgsId,
                    principalSchema: "Executions",
                    principalTable: "WriteEventArgs",
                    principalColumn: "Id");
            });

        // One index per foreign key column introduced by this migration, six in all. Without them,
        // lookups by parent and the referential checks SQL Server runs when a principal row is
        // deleted would scan the dependent table.
        migrationBuilder.CreateIndex(
            name: "IX_ScriptExecution_ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution",
            column: "ScriptOutputFilterStateId");

        migrationBuilder.CreateIndex(
            name: "IX_CalamariExecution_TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution",
            column: "TaskLogStateId");

        migrationBuilder.CreateIndex(
            name: "IX_DeferredActionArgs<WriteEventArgs>_ActionArgsId",
            schema: "Executions",
            table: "DeferredActionArgs<WriteEventArgs>",
            column: "ActionArgsId");

        // Index columns are named by their stored name, so the bracketed column name is used here
        // rather than the anonymous-type member from CreateTable.
        migrationBuilder.CreateIndex(
            name: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
            schema: "Executions",
            table: "DeferredActionArgs<WriteEventArgs>",
            column: "SensitiveDataMaskState<WriteEventArgs>Id");

        migrationBuilder.CreateIndex(
            name: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveValueMaskerState<WriteEventArgs>Id",
            schema: "Executions",
            table: "DeferredActionArgs<WriteEventArgs>",
            column: "SensitiveValueMaskerState<WriteEventArgs>Id");

        migrationBuilder.CreateIndex(
            name: "IX_TaskLogState_SensitiveValueMaskerStateId",
            schema: "Executions",
            table: "TaskLogState",
            column: "SensitiveValueMaskerStateId");

        // Added only now, because TaskLogState has to exist first. Every existing
        // CalamariExecution row holds NULL in the new column, so the constraint is satisfied as
        // soon as it is created.
        migrationBuilder.AddForeignKey(
            name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution",
            column: "TaskLogStateId",
            principalSchema: "Executions",
            principalTable: "TaskLogState",
            principalColumn: "Id");

        // Same reasoning for ScriptExecution: the target table now exists, and existing rows carry
        // NULL, which a nullable foreign key accepts.
        migrationBuilder.AddForeignKey(
            name: "FK_ScriptExecution_ScriptOutputFilterState_ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution",
            column: "ScriptOutputFilterStateId",
            principalSchema: "Executions",
            principalTable: "ScriptOutputFilterState",
            principalColumn: "Id");
    }

    /// <summary>
    /// SQL Server will not drop a table that another table's foreign key still references, so the
    /// two constraints on pre-existing tables go first, then the new tables, dependents before
    /// principals. Any state stored in these tables and columns is lost on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropForeignKey(
            name: "FK_CalamariExecution_TaskLogState_TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution");

        migrationBuilder.DropForeignKey(
            name: "FK_ScriptExecution_ScriptOutputFilterState_ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution");

        // Dropped first because it references three of the other new tables. Dropping a table also
        // removes its own foreign keys and indexes, so those need no separate calls.
        migrationBuilder.DropTable(
            name: "DeferredActionArgs<WriteEventArgs>",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "ScriptOutputFilterState",
            schema: "Executions");

        // Must go before SensitiveValueMaskerState, which its foreign key references.
        migrationBuilder.DropTable(
            name: "TaskLogState",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "SensitiveDataMaskState<WriteEventArgs>",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "WriteEventArgs",
            schema: "Executions");

        migrationBuilder.DropTable(
            name: "SensitiveValueMaskerState<WriteEventArgs>",
            schema: "Executions");

        // Both indexes are dropped before their columns, because SQL Server refuses to drop a
        // column that an index still uses.
        migrationBuilder.DropIndex(
            name: "IX_ScriptExecution_ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution");

        migrationBuilder.DropIndex(
            name: "IX_CalamariExecution_TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution");

        migrationBuilder.DropColumn(
            name: "ScriptOutputFilterStateId",
            schema: "Executions",
            table: "ScriptExecution");

        migrationBuilder.DropColumn(
            name: "TaskLogStateId",
            schema: "Executions",
            table: "CalamariExecution");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // 128 is SQL Server's identifier length limit. EF Core shortens generated key, index and
        // constraint names that would exceed it, which matters for the long bracketed names in
        // this schema.
        modelBuilder
            .HasDefaultSchema("Executions")
            .HasAnnotation("ProductVersion", "8.0.6")
            .HasAnnotation("Relational:MaxIdentifierLength", 128);

        // Sets identity columns to start at 1 and step by 1. Every key in this model is a string
        // or a Guid, so the setting changes no column shown here.
        SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

        // First pass: each entity's scalar properties, key, indexes and table. Relationships and
        // owned types are configured in a second pass, and inverse collection navigations in a
        // third, matching how EF Core builds these models.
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

            // Declared int?, which is why the Debug, Error and Output columns created in Up allow
            // NULL.
            b.Property<int?>("Debug")
                .HasColumnType("int");

            b.Property<int?>("Error")
                .HasColumnType("int");

            b.Property<int?>("Output")
                .HasColumnType("int");

            b.HasKey("Id");

            b.ToTable("ScriptOutputFilterState", "Executions");
        });

        // Every CalamariExecution property is listed, including ones this migration leaves alone,
        // because the target model has to be complete for later diffs to be correct.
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

            // SQL Server bumps a rowversion on every write to the row. As a concurrency token, EF
            // Core puts the loaded value into the WHERE clause of each UPDATE and DELETE, and
            // throws DbUpdateConcurrencyException when no row matches because another writer
            // changed it. ValueGeneratedOnAddOrUpdate makes EF read the new value back after each
            // save.
            b.Property<byte[]>("DataVersion")
                .IsConcurrencyToken()
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasColumnType("rowversion");

            // Here nvarchar(450) because the column is indexed and is the required foreign key to
            // DeploymentExecution. ScriptExecution's column of the same name is nvarchar(max) and
            // carries neither an index nor a relationship.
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

            // Matches the nullable column and index that Up adds to CalamariExecution.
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

            // Matches the nullable column and index that Up adds to ScriptExecution.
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
            // ValueGeneratedOnAdd on a Guid key lets EF Core assign the value when the entity is
            // added. For SQL Server it generates sequential GUIDs, which keep new rows near the
            // end of the clustered index.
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

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id")
                .HasColumnType("nvarchar(450)");

            b.Property<string>("SensitiveValues")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.HasKey("Id");

            b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs", b =>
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

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id")
                .HasColumnType("nvarchar(450)");

            b.Property<string>("ActionArgsId")
                .HasColumnType("nvarchar(450)");

            b.Property<int>("Order")
                .HasColumnType("int");

            // The CLR property has a plain name but is stored in the bracketed column created in
            // Up, so HasColumnName carries the mapping. The same applies to
            // SensitiveValueMaskerStateId below.
            b.Property<string>("SensitiveDataMaskStateId")
                .HasColumnType("nvarchar(450)")
                .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");

            b.Property<string>("SensitiveValueMaskerStateId")
                .HasColumnType("nvarchar(450)")
                .HasColumnName("SensitiveValueMaskerState<WriteEventArgs>Id");

            b.Property<string>("SerialisedText")
                .IsRequired()
                .HasColumnType("nvarchar(max)");

            b.HasKey("Id");

            b.HasIndex("ActionArgsId");

            b.HasIndex("SensitiveDataMaskStateId");

            b.HasIndex("SensitiveValueMaskerStateId");

            b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            b.Property<string>("Id")
                .HasColumnType("nvarchar(450)");

            b.Property<string>("LastSearchPath")
                .HasColumnType("nvarchar(max)");

            b.HasKey("Id");

            b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
        });

        // Second pass: relationships. WithMany() with no argument means SensitiveValueMaskerState
        // has no collection back to TaskLogState, and the nullable foreign key makes the link
        // optional.
        modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
        {
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", "SensitiveValueMaskerState")
                .WithMany()
                .HasForeignKey("SensitiveValueMaskerStateId");

            b.Navigation("SensitiveValueMaskerState");
        });

        modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
        {
            // The same CLR type is owned three times under different navigation names. Each owned
            // instance takes its owner's Id as its key and maps to the owner's table, so it adds
            // no rows of its own, only the prefixed columns.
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

            // Marking the owned navigations required is what makes their columns NOT NULL. It also
            // means a loaded filter state always comes with all three parser states.
            b.Navigation("DebugState")
                .IsRequired();

            b.Navigation("ErrorState")
                .IsRequired();

            b.Navigation("OutputState")
                .IsRequired();
        });

        modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
        {
            // An optional many-to-one with no inverse collection, so several CalamariExecution
            // rows may name the same current ScriptExecution.
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                .WithMany()
                .HasForeignKey("CurrentScriptExecutionId");

            // A required relationship with cascade delete: deleting a DeploymentExecution also
            // deletes its CalamariExecution rows in the database. The null navigation name means
            // CalamariExecution has no reference back to its deployment.
            b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                .WithMany("CalamariExecutions")
                .HasForeignKey("DeploymentExecutionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            // Optional, and with no inverse, so one TaskLogState row can be shared by several
            // CalamariExecution rows.
            b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                .WithMany()
                .HasForeignKey("TaskLogStateId");

            // Unlike the parser states, this owned type is mapped to its own table, keyed and
            // linked by CalamariExecutionId. It is therefore a separate row joined on the owner's
            // key. Its navigation is not marked required, so an execution may lack one.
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
            // ScriptExecution gains the optional link to its filter state, with no collection on
            // the filter state side.
            b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                .WithMany()
                .HasForeignKey("ScriptOutputFilterStateId");

            b.Navigation("ScriptOutputFilterState");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
        {
            // The ScriptExecution side exposes the ServiceMessages collection, and ServiceMessage
            // has no navigation back. No OnDelete is given, so the optional-relationship default
            // applies rather than the cascade used for DeploymentExecution.
            b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                .WithMany("ServiceMessages")
                .HasForeignKey("ScriptExecutionId");
        });

        modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
        {
            // Properties of a service message hang off the PropertiesList collection through a
            // nullable ServiceMessageId.
            b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                .WithMany("PropertiesList")
                .HasForeignKey("ServiceMessageId");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            // ActionArgs is the only navigation on DeferredActionArgs itself. Its two mask-state
            // parents are reached only through their collections.
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs", "ActionArgs")
                .WithMany()
                .HasForeignKey("ActionArgsId");

            // SensitiveDataMaskState's DeferredActionArgsList collection is backed by the
            // SensitiveDataMaskStateId property, which is stored in the bracketed column.
            b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", null)
                .WithMany("DeferredActionArgsList")
                .HasForeignKey("SensitiveDataMaskStateId");

            // SensitiveValueMaskerState's collection over the same table is named
            // SensitiveDataMaskState. Its foreign key column is separate from the one above, so
            // the schema lets a deferred entry belong to either parent, both, or neither.
            b.HasOne("Octopus.Shared.Diagnostics.ExecutionV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", null)
                .WithMany("SensitiveDataMaskState")
                .HasForeignKey("SensitiveValueMaskerStateId");

            b.Navigation("ActionArgs");
        });

        // Third pass: inverse collection navigations on the principal entities, matching the
        // WithMany names given in the relationship pass.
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

        modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            b.Navigation("SensitiveDataMaskState");
        });

        modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionV2.WriteEventArgs>", b =>
        {
            b.Navigation("DeferredActionArgsList");
        });
#pragma warning restore 612, 618
    }
}
