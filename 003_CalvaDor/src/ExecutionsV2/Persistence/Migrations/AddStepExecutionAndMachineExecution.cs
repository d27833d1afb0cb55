/*
 * Reshapes the Executions schema so that each CalamariExecution row belongs to a new
 * MachineExecution row, which belongs to a new StepExecution row, which belongs to an existing
 * DeploymentExecutions row, with every link cascading on delete. Up removes the old direct key
 * from CalamariExecution to DeploymentExecutions and adds the new id columns. It then creates the
 * two tables and runs MigrationHelper.DataMigrationForAddStepExecutionAndMachineExecution, and
 * only after that builds the indexes and the new CalamariExecution foreign key. Down reverses the
 * schema steps in dependency order and restores the old key. BuildTargetModel describes the whole
 * EF Core model as it stands after Up, including entities this migration does not touch.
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
    [Migration("20240711011826_AddStepExecutionAndMachineExecution")]
    public class AddStepExecutionAndMachineExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old key on CalamariExecution.DeploymentExecutionId is removed first. SQL Server
            // refuses to change the type of a column that a foreign key or index still uses, and
            // the AlterColumn below widens this column.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_DeploymentExecutions_DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            // The index has to go because the column becomes nvarchar(max), which SQL Server
            // cannot use as an index key. nvarchar(450) is the widest string that fits the
            // 900-byte index key limit at two bytes per character (450 × 2 = 900).
            migrationBuilder.DropIndex(
                name: "IX_CalamariExecution_DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            // A new NOT NULL column on a table that may already hold rows needs a default, which
            // SQL Server writes into every existing row; without one, adding the column fails on a
            // non-empty table. These ScriptExecution id columns are nvarchar(max) and get no index
            // or foreign key, so the database never checks them against MachineExecution or
            // StepExecution.
            migrationBuilder.AddColumn<string>(
                name: "MachineExecutionId",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Follows the same pattern as MachineExecutionId above: the default fills existing
            // rows, and no constraint ties the value to a StepExecution row.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // DeploymentTaskController is added as a required column, matching IsRequired in the
            // target model below; existing deployment executions receive the default.
            migrationBuilder.AddColumn<string>(
                name: "DeploymentTaskController",
                schema: "Executions",
                table: "DeploymentExecutions",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // After this step DeploymentExecutionId is only a plain required string on
            // CalamariExecution. As nvarchar(max) it cannot be indexed or used as a foreign key
            // again until it is narrowed back, which is what Down does.
            migrationBuilder.AlterColumn<string>(
                name: "DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)");

            // Unlike the other new id columns, this one is nvarchar(450). It gets both an index
            // and the foreign key to MachineExecution.Id further down, and SQL Server needs an
            // indexable type for both.
            migrationBuilder.AddColumn<string>(
                name: "MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // StepExecutionId on CalamariExecution is nvarchar(max) with no index or key, so the
            // database enforces the link to a step only indirectly, through MachineExecution.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // StepExecution is the middle level of the new hierarchy. Its DeploymentExecutionId is
            // nvarchar(450), the same type as DeploymentExecutions.Id, so it can be both a foreign
            // key and an index key.
            migrationBuilder.CreateTable(
                name: "StepExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DeploymentExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StepExecution", x => x.Id);
                    // With Cascade, deleting a DeploymentExecutions row deletes its StepExecution
                    // rows. Once the last key in Up exists, that delete continues through
                    // MachineExecution into CalamariExecution. For example, a deployment with 2
                    // steps that each ran on 3 machines removes 2 step rows, 6 machine rows, and
                    // their CalamariExecution rows.
                    table.ForeignKey(
                        name: "FK_StepExecution_DeploymentExecutions_DeploymentExecutionId",
                        column: x => x.DeploymentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "DeploymentExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MachineExecution is tied to its parent only through StepExecutionId. Its
            // DeploymentExecutionId is nvarchar(max) with no foreign key, so the database does not
            // check it against the DeploymentExecutionId of the parent step.
            migrationBuilder.CreateTable(
                name: "MachineExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    MachineId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    StepExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DeploymentExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MachineExecution", x => x.Id);
                    // This is the second cascading link: deleting a StepExecution row removes
                    // every MachineExecution row that names it.
                    table.ForeignKey(
                        name: "FK_MachineExecution_StepExecution_StepExecutionId",
                        column: x => x.StepExecutionId,
                        principalSchema: "Executions",
                        principalTable: "StepExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
            // The data step runs after both new tables exist, so it can write into them, and
            // before the AddForeignKey at the end of Up. SQL Server checks existing rows when that
            // key is added, so by then every CalamariExecution.MachineExecutionId must match a
            // MachineExecution.Id, or the migration stops with a constraint error.
            MigrationHelper.DataMigrationForAddStepExecutionAndMachineExecution(migrationBuilder);
            // Indexing the referencing column lets lookups from a MachineExecution to its
            // CalamariExecution rows, and the cascade delete, find those rows without a table
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "MachineExecutionId");

            // Each of the two new tables gets an index on the column that refers to its parent.
            // This keeps the cascade deletes from StepExecution and DeploymentExecutions, and
            // lookups by parent, from scanning the child table.
            migrationBuilder.CreateIndex(
                name: "IX_MachineExecution_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_StepExecution_DeploymentExecutionId",
                schema: "Executions",
                table: "StepExecution",
                column: "DeploymentExecutionId");
            
            // This key is added last, after the data step and the supporting index. Its cascade
            // means that deleting a MachineExecution removes its CalamariExecution rows, which
            // completes the chain DeploymentExecutions → StepExecution → MachineExecution →
            // CalamariExecution.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "MachineExecutionId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first removes the key that points into MachineExecution, because SQL Server
            // will not drop a table that another table's foreign key still references.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            // MachineExecution is dropped before StepExecution for the same reason: its own key
            // references StepExecution. All rows in both tables are lost, and nothing copies them
            // elsewhere.
            migrationBuilder.DropTable(
                name: "MachineExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "StepExecution",
                schema: "Executions");

            // The index is removed before its column, because SQL Server blocks dropping a column
            // that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_CalamariExecution_MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            // The values in each dropped column are discarded. Rerunning Up later brings the
            // columns back holding only the default.
            migrationBuilder.DropColumn(
                name: "MachineExecutionId",
                schema: "Executions",
                table: "ScriptExecution");
            
            migrationBuilder.DropColumn(
                name: "StepExecutionId",
                schema: "Executions",
                table: "ScriptExecution");

            migrationBuilder.DropColumn(
                name: "DeploymentTaskController",
                schema: "Executions",
                table: "DeploymentExecutions");

            migrationBuilder.DropColumn(
                name: "MachineExecutionId",
                schema: "Executions",
                table: "CalamariExecution");
            
            migrationBuilder.DropColumn(
                name: "StepExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            // Narrowing the column back to nvarchar(450) makes it indexable again for the index
            // and key restored next. SQL Server rejects this change if any stored value is longer
            // than 450 characters.
            migrationBuilder.AlterColumn<string>(
                name: "DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                type: "nvarchar(450)",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // Restores the earlier index and the cascading key from CalamariExecution straight to
            // DeploymentExecutions. The key can be added only if every stored
            // DeploymentExecutionId still exists in DeploymentExecutions.
            migrationBuilder.CreateIndex(
                name: "IX_CalamariExecution_DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "DeploymentExecutionId");

            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_DeploymentExecutions_DeploymentExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "DeploymentExecutionId",
                principalSchema: "Executions",
                principalTable: "DeploymentExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // EF Core treats this model as the schema state this migration leads to. The default
            // schema applies to any entity that names none, and 128 is SQL Server's identifier
            // length limit, which EF uses when it shortens long key and index names.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server identity the value-generation strategy for integer keys. Every key
            // in this model is a string or a Guid, so it changes none of them here.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // TaskLogState has an optional link to a SensitiveValueMaskerState row. The foreign
            // key column is nvarchar(450) so it can carry the index declared below.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // Keys throughout the model are nvarchar(450), the longest string that fits SQL
                // Server's 900-byte index key limit, since a primary key is itself backed by an
                // index.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new[] { "Id" });

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            // Only the Id and three nullable int columns are declared here. The three parser
            // states that share this table are configured as owned parts further down.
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

                b.HasKey(new[] { "Id" });

                b.ToTable("ScriptOutputFilterState", "Executions");
            });

            // CalamariExecution as it stands after Up. DeploymentExecutionId is now nvarchar(max)
            // and has no index, while MachineExecutionId is required, nvarchar(450) and indexed,
            // matching the columns Up creates.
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

                // SQL Server writes a new rowversion on every insert and update, which is why this
                // is ValueGeneratedOnAddOrUpdate. As a concurrency token, EF adds it to the WHERE
                // clause of each update and delete, so a row changed since it was read makes
                // SaveChanges throw DbUpdateConcurrencyException. ScriptExecution and
                // DeploymentExecution use the same setup below.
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

                // IsRequired here matches the required relationship to MachineExecution configured
                // later, so every CalamariExecution must name a MachineExecution.
                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");
                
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

                b.Property<string>("TaskLogStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("ToolExecutionAttempts")
                    .HasColumnType("int");
                
                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.HasKey(new[] { "Id" });

                // CurrentScriptExecutionId, MachineExecutionId and TaskLogStateId are indexed
                // because each is the foreign key of a relationship configured further down.
                b.HasIndex("CurrentScriptExecutionId");

                b.HasIndex("MachineExecutionId");

                b.HasIndex("TaskLogStateId");

                b.ToTable("CalamariExecution", "Executions");
            });

            // ScriptExecution keeps MachineExecutionId and StepExecutionId as required
            // nvarchar(max) columns. No relationship below uses them, so EF does not load the
            // related rows from them.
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

                b.Property<string>("MachineExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // The only index is on the key to its optional ScriptOutputFilterState.
                b.HasKey(new[] { "Id" });

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // DeploymentExecution is the top of the hierarchy. Its StepExecutions collection is
            // wired up at the end of the model, and DeploymentTaskController is required to match
            // the column Up adds.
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

                b.Property<string>("DeploymentTaskController")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                b.HasKey(new[] { "Id" });

                b.ToTable("DeploymentExecutions", "Executions");
            });

            // Only StepExecutionId is indexed and used in a relationship. DeploymentExecutionId
            // and MachineId are free-standing required strings.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey(new[] { "Id" });

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            // StepExecution is keyed by Id. Its DeploymentExecutionId is nvarchar(450) and
            // indexed, because it is the foreign key to DeploymentExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new[] { "Id" });

                b.HasIndex("DeploymentExecutionId");

                b.ToTable("StepExecution", "Executions");
            });

            // With a Guid key marked ValueGeneratedOnAdd, EF supplies the Id when the entity is
            // added to the context without one. ScriptExecutionId is nullable, so a message can
            // exist without an owning script execution.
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

                b.HasKey(new[] { "Id" });

                b.HasIndex("ScriptExecutionId");

                b.ToTable("ServiceMessage", "Executions");
            });

            // Each property row points to its message through a nullable ServiceMessageId, indexed
            // because it is a foreign key.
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

                b.HasKey(new[] { "Id" });

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            // Entity and table names keep their generic argument, angle brackets included. EF
            // wraps SQL Server identifiers in square brackets, so these names are valid as table
            // names.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValues")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // SensitiveDataMaskStateId is the only foreign key here and carries the index
                // declared next.
                b.HasKey(new[] { "Id" });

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

                b.HasKey(new[] { "Id" });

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

                // The property is named SensitiveDataMaskStateId in code but maps to the column
                // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL must use the column name,
                // while LINQ queries use the property name.
                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)")
                    .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id");

                b.Property<string>("SerialisedText")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new[] { "Id" });

                b.HasIndex("ActionArgsId");

                b.HasIndex("SensitiveDataMaskStateId");

                b.ToTable("DeferredActionArgs<WriteEventArgs>", "Executions");
            });

            // SensitiveDataMaskState has only a key and a nullable LastSearchPath. Its
            // DeferredActionArgsList collection is configured at the end.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey(new[] { "Id" });

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

            // Relationship configuration begins here, after every entity shape has been declared.
            // This link has no OnDelete call, so EF's default for optional relationships applies.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // The three states use the same owned type, and all three are stored in
                // ScriptOutputFilterState's own table. Each owned part is keyed by
                // ScriptOutputFilterStateId, which is also its link to the owner, so there is
                // exactly one part per navigation for each owner row. By EF convention their
                // columns are prefixed with the navigation name, for example
                // DebugState_BufferString.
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

                // Marking the owned navigations as required tells EF that all three parts exist
                // whenever the owner does. That lets their non-nullable columns, such as
                // BufferString and State, stay NOT NULL in the shared table.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            // CalamariExecution has two optional many-to-one links, to its current ScriptExecution
            // and to a TaskLogState. It also has one required cascading link to MachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                    .WithMany()
                    .HasForeignKey("CurrentScriptExecutionId");

                // Passing null as the navigation means CalamariExecution has no property leading
                // back to its MachineExecution. The link exists only as the MachineExecutionId key
                // and the MachineExecution.CalamariExecutions collection. Cascade and IsRequired
                // match the key Up adds.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("CalamariExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
                
                b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                    .WithMany()
                    .HasForeignKey("TaskLogStateId");

                // ExecutionTargetDetails is stored in CalamariExecution's own row and shares its
                // Id as key. Unlike the filter states, its navigation is not marked required.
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

                b.Navigation("CurrentScriptExecution");

                b.Navigation("ExecutionTargetDetails");

                b.Navigation("TaskLogState");
            });

            // ScriptExecution refers to at most one ScriptOutputFilterState, through the nullable
            // ScriptOutputFilterStateId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

            // This relationship is required and cascades, mirroring
            // FK_MachineExecution_StepExecution_StepExecutionId from Up.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // This relationship mirrors
            // FK_StepExecution_DeploymentExecutions_DeploymentExecutionId: it is required and
            // cascades from DeploymentExecution to its steps.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // The optional link from a message to its script execution has no back navigation on
            // the message side. The ScriptExecution side sees the messages through
            // ServiceMessages.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            // Properties hang off a message through the PropertiesList collection. The foreign key
            // is nullable and no delete behaviour is set.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            // A masker state may refer to one SensitiveDataMaskState, and several masker states
            // may share it.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            // DeferredActionArgs has two optional links: ActionArgs to a WriteEventArgs row, and
            // the list membership below.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                // Rows join a mask state's DeferredActionArgsList through the renamed column set
                // earlier, with no navigation back to the mask state.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            // The remaining blocks register the collection navigations named in the WithMany calls
            // above, each on the principal side of a relationship that is already configured.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Navigation("StepExecutions");
            });
            
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Navigation("CalamariExecutions");
            });
            
            // StepExecution.MachineExecutions is the inverse of the required, cascading key on
            // MachineExecution.StepExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.Navigation("MachineExecutions");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                b.Navigation("PropertiesList");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // This is the inverse of the DeferredActionArgs relationship above and the last
                // collection the model registers.
                b.Navigation("DeferredActionArgsList");
            });
#pragma warning restore 612, 618
        }
    }
}
