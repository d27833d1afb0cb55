/*
 * A schema migration that removes the separate one-to-one ExecutionTargetDetails table, adds
 * matching inline columns to CalamariExecution, and renames DeploymentExecution to
 * DeploymentExecutions, all within the Executions schema. Up drops the constraints tied to the old
 * names, renames the table and adds the new columns. It then passes the builder to MigrationHelper
 * while both the old table and the new columns exist, restores the keys under new names, and drops
 * the old table last. Down reverses these steps in mirror order. BuildTargetModel records the EF
 * model that results after Up, where ExecutionTargetDetails is an owned type stored in the
 * CalamariExecution table.
 */
namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <summary>
    /// DbContext ties this migration to ExecutionsDbContext's migration set. EF sorts migrations by
    /// the id string and writes it to its history table once Up succeeds, so changing the id makes
    /// EF treat this as a different, unapplied migration.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240621000126_UseDefaultEFBehaviours")]
    public class UseDefaultEFBehaviours : Migration
    {
        /// <summary>
        /// The order of steps matters. A primary key cannot be dropped while a foreign key
        /// references it, and a primary key can only be re-added after the table has its new name,
        /// so each constraint is removed before the change that needs it gone and restored after.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This key references PK_DeploymentExecution, so it must go before that primary key
            // can be dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_DeploymentExecution_DeploymentExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            // Renaming a table leaves its constraint names unchanged. Dropping the key here lets
            // it be re-created below as PK_DeploymentExecutions, matching the new table name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_DeploymentExecution",
                table: "DeploymentExecution",
                schema: "Executions");

            migrationBuilder.RenameTable(
                name: "DeploymentExecution",
                schema: "Executions",
                newName: "DeploymentExecutions",
                newSchema: "Executions");

            // The new columns are nullable, so they can be added to a table that already has rows
            // without supplying a default. The ExecutionTargetDetails_ prefix is EF's column
            // naming for properties of an owned type stored in its owner's table, which is how
            // BuildTargetModel maps them.
            migrationBuilder.AddColumn<string>(
                name: "ExecutionTargetDetails_Architecture",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "ExecutionTargetDetails_BootstrapperName",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<int>(
                name: "ExecutionTargetDetails_OperatingSystemMajorVersion",
                table: "CalamariExecution",
                type: "int",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<int>(
                name: "ExecutionTargetDetails_OperatingSystemMinorVersion",
                table: "CalamariExecution",
                type: "int",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "ExecutionTargetDetails_OperatingSystemName",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // In the old table this column was non-nullable. Here it is nullable, because when an
            // owned type shares its owner's table, EF keeps the owned columns nullable so a
            // CalamariExecution row may carry no details.
            migrationBuilder.AddColumn<bool>(
                name: "ExecutionTargetDetails_SupportsSetSid",
                table: "CalamariExecution",
                type: "bit",
                nullable: true,
                schema: "Executions");

            // This call sits at the one point where the renamed table, the new inline columns and
            // the old ExecutionTargetDetails table all exist, and before any keys are restored.
            // Moving it later would run it after the old table is dropped.
            MigrationHelper.DataMigrationForUseDefaultEFBehaviours(migrationBuilder);

            // The key is restored on the same Id column under a name that matches the renamed
            // table. The foreign key below needs it to exist first.
            migrationBuilder.AddPrimaryKey(
                name: "PK_DeploymentExecutions",
                table: "DeploymentExecutions",
                column: "Id",
                schema: "Executions");

            // The foreign key is re-created against the renamed principal table. With Cascade,
            // deleting a DeploymentExecutions row also deletes every CalamariExecution row that
            // references it.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_DeploymentExecutions_DeploymentExecutionId",
                table: "CalamariExecution",
                column: "DeploymentExecutionId",
                principalTable: "DeploymentExecutions",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The old table is dropped last so it is still present when the helper step above
            // runs. Dropping it also removes its own foreign key to CalamariExecution.
            migrationBuilder.DropTable(
                name: "ExecutionTargetDetails",
                schema: "Executions");
        }

        /// <summary>
        /// Down mirrors Up. It removes the new-named constraints first, strips the inline columns,
        /// renames the table back, then rebuilds the old key, the old table and the old foreign key
        /// in that order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This foreign key must go before PK_DeploymentExecutions can be dropped, for the same
            // reason as at the start of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_DeploymentExecutions_DeploymentExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_DeploymentExecutions",
                table: "DeploymentExecutions",
                schema: "Executions");

            // Dropping these six columns discards whatever values they hold.
            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_Architecture",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_BootstrapperName",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_OperatingSystemMajorVersion",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_OperatingSystemMinorVersion",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_OperatingSystemName",
                table: "CalamariExecution",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ExecutionTargetDetails_SupportsSetSid",
                table: "CalamariExecution",
                schema: "Executions");

            // The table is renamed back before its key is added, so the key can take its old name.
            migrationBuilder.RenameTable(
                name: "DeploymentExecutions",
                schema: "Executions",
                newName: "DeploymentExecution",
                newSchema: "Executions");

            // This must be restored before the foreign key at the end of Down, which references
            // DeploymentExecution.Id.
            migrationBuilder.AddPrimaryKey(
                name: "PK_DeploymentExecution",
                table: "DeploymentExecution",
                column: "Id",
                schema: "Executions");

            // The old table is recreated with the same column types as before. It is nvarchar(450)
            // on CalamariExecutionId so it can be both a key and a foreign key to
            // CalamariExecution.Id, which has the same type.
            migrationBuilder.CreateTable(
                name: "ExecutionTargetDetails",
                columns: table => new
                {
                    CalamariExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Architecture = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BootstrapperName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OperatingSystemMajorVersion = table.Column<int>(type: "int", nullable: true),
                    OperatingSystemMinorVersion = table.Column<int>(type: "int", nullable: true),
                    OperatingSystemName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SupportsSetSid = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Making CalamariExecutionId the primary key as well as the foreign key allows
                    // at most one details row per CalamariExecution.
                    table.PrimaryKey("PK_ExecutionTargetDetails", x => x.CalamariExecutionId);
                    // With Cascade, deleting a CalamariExecution row removes its details row.
                    table.ForeignKey(
                        name: "FK_ExecutionTargetDetails_CalamariExecution_CalamariExecutionId",
                        column: x => x.CalamariExecutionId,
                        principalTable: "CalamariExecution",
                        principalSchema: "Executions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                },
                schema: "Executions");

            // This runs after the rename and after PK_DeploymentExecution is back, because the
            // foreign key needs a key on the principal column.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_DeploymentExecution_DeploymentExecutionId",
                table: "CalamariExecution",
                column: "DeploymentExecutionId",
                principalTable: "DeploymentExecution",
                schema: "Executions",
                principalSchema: "Executions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// This describes the model as it stands after Up. EF uses this description, not the live
        /// DbContext, when it needs this migration's end state.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This sets identity columns as the SQL Server strategy for generated integer keys.
            // Every key in this model is a string or a GUID, so it shapes no column here.
            modelBuilder.UseIdentityColumns();

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Key and indexed string columns use nvarchar(450) rather than max: at 2 bytes per
                // character, 450 × 2 = 900 bytes, the SQL Server limit for an index key.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("BootstrapperScriptGeneratorName")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionParameters")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("CurrentScriptExecutionId")
                    .HasColumnType("nvarchar(450)");

                // SQL Server changes a rowversion on every write. As a concurrency token, EF adds
                // it to the WHERE clause of updates and deletes, so a save fails if another writer
                // changed the row after it was read.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                // This is required and indexed, and its type matches DeploymentExecutions.Id, the
                // principal it references in the relationship set up further down.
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

                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");

                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.HasKey("Id");

                // This index and the next back the two foreign keys that CalamariExecution holds.
                b.HasIndex("CurrentScriptExecutionId");

                b.HasIndex("DeploymentExecutionId");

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

                // Unlike on CalamariExecution, this column is nvarchar(max) and no relationship in
                // this model uses it, so it is a plain value, not a foreign key.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The exit code is nullable, so a script with no exit code yet stores NULL rather
                // than 0.
                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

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

                b.Property<int>("StatusCheckIteration")
                    .HasColumnType("int");

                b.HasKey("Id");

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

                // The table name matches the rename done in Up.
                b.ToTable("DeploymentExecutions", "Executions");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // For these GUID keys, EF generates a value on insert when none is set, instead of
                // relying on the database.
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

            // Relationships are declared in a second pass, after every entity type above exists,
            // so each HasOne can resolve its target by name.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // The relationship is optional because CurrentScriptExecutionId is nullable.
                // WithMany() without a name means ScriptExecution has no inverse navigation, and
                // many CalamariExecutions may point to the same ScriptExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                    .WithMany()
                    .HasForeignKey("CurrentScriptExecutionId");

                // The dependent side has no navigation (null), and the principal exposes the
                // CalamariExecutions collection. The relationship is required, with a cascade
                // delete that matches the foreign key created in Up.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Mapping the owned type to the owner's own table makes the two share a table. Its
                // properties become the ExecutionTargetDetails_ columns that Up adds, and its key
                // CalamariExecutionId is the owner's Id column.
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

                    // The CLR type is a non-nullable bool, while the column added in Up is
                    // nullable. That is EF's shared-table mapping for owned properties.
                    b1.Property<bool>("SupportsSetSid")
                        .HasColumnType("bit");

                    b1.HasKey("CalamariExecutionId");

                    b1.ToTable("CalamariExecution", "Executions");

                    // The owned type's key doubles as the link to its owner, which gives one set
                    // of details per CalamariExecution.
                    b1.WithOwner()
                        .HasForeignKey("CalamariExecutionId");
                });

                b.Navigation("CurrentScriptExecution");

                b.Navigation("ExecutionTargetDetails");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // ScriptExecutionId is nullable and no delete behaviour is set, so a
                // ServiceMessage may exist without a ScriptExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // ServiceMessageId is a nullable GUID, which makes this link optional in the same
                // way.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            // These closing blocks declare the collection navigations that the earlier WithMany
            // calls named, so EF binds each relationship to its property on the principal type.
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
        }
    }
}
