#pragma warning disable CS8981, IDE1006

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20241022021010_AddingActionExecution")]
    public class AddingActionExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the foreignkey on `calamariexecution` so we can alter the `MachineExecutionId` column from nvarchar(450) -> nvarchar(max)
            migrationBuilder.DropForeignKey(
                                            name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                                            table: "CalamariExecution",
                                            schema: "Executions");
            
            // Dropping the Index on `calamariexecution` so we can alter the `MachineExecutionId` column from nvarchar(450) -> nvarchar(max)
            migrationBuilder.DropIndex(
                                       name: "IX_CalamariExecution_MachineExecutionId",
                                       table: "CalamariExecution",
                                       schema: "Executions");

            // A rename keeps each row's existing value under the new name, where a drop and add
            // would lose it. The ActionExecution table created below gets its own
            // WorkerLeasingExecution column, so that name lives on in the new table and no longer
            // in MachineExecution.
            migrationBuilder.RenameColumn(
                name: "WorkerLeasingExecution",
                table: "MachineExecution",
                newName: "MachineId",
                schema: "Executions");

            // Added as a nullable then update with default with so we don't blow up the constraint on the already populated database of existing executions
            migrationBuilder.AddColumn<string>(
                name: "ActionExecutionId",
                table: "ScriptExecution",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // Altering type nvarchar(450) -> nvarchar(max)
            migrationBuilder.AlterColumn<string>(
                                                 name: "MachineExecutionId",
                                                 table: "CalamariExecution",
                                                 type: "nvarchar(max)",
                                                 nullable: true,
                                                 oldClrType: typeof(string),
                                                 oldType: "nvarchar(450)",
                                                 oldNullable: true,
                                                 schema: "Executions");
            
            // This column is nvarchar(450), unlike the nvarchar(max) column on ScriptExecution,
            // because it gets a unique index and a foreign key further down. SQL Server caps index
            // keys at 900 bytes, and nvarchar stores 2 bytes per character, so 450 × 2 = 900.
            // Because it is nullable, every existing row starts with NULL.
            migrationBuilder.AddColumn<string>(
                                               name: "ActionExecutionId",
                                               table: "CalamariExecution",
                                               type: "nvarchar(450)",
                                               nullable: true,
                                               schema: "Executions");

            // Id and MachineExecutionId are nvarchar(450) because they back the primary key, the
            // index and the foreign key. The other text columns are nvarchar(max) and are not
            // indexed. Every column except WorkerLeasingExecution is NOT NULL, so any row written
            // into this table must supply all of the others. HasIFailed here has the same name as
            // the column dropped from MachineExecution after the data step.
            migrationBuilder.CreateTable(
                                         name: "ActionExecution",
                                         schema: "Executions",
                                         columns: table => new
                                                           {
                                                               Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                                                               MachineExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                                                               ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                                                               StepExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                                                               DeploymentExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                                                               WorkerLeasingExecution = table.Column<string>(type: "nvarchar(max)", nullable: true),
                                                               ActionExecutionOrder = table.Column<int>(type: "int", nullable: false),
                                                               HasIFailed = table.Column<bool>(type: "bit", nullable: false)
                                                           },
                                         constraints: table =>
                                                      {
                                                          // ActionExecution.Id is the target of the
                                                          // CalamariExecution foreign key added at the end of
                                                          // Up. That key must exist before that constraint can
                                                          // be created.
                                                          table.PrimaryKey("PK_ActionExecution", x => x.Id);
                                                          // With cascade, deleting a MachineExecution row also
                                                          // deletes its ActionExecution rows. Per the model
                                                          // below, MachineExecution is itself cascade-deleted
                                                          // from its step execution, which is cascade-deleted
                                                          // from its DeploymentExecution, so deleting a
                                                          // deployment reaches these rows as well.
                                                          table.ForeignKey(
                                                                           name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                                                                           column: x => x.MachineExecutionId,
                                                                           principalSchema: "Executions",
                                                                           principalTable: "MachineExecution",
                                                                           principalColumn: "Id",
                                                                           onDelete: ReferentialAction.Cascade);
                                                      });

            // The data step sits after the new table and both ActionExecutionId columns exist, and
            // before HasIFailed is dropped and the new index and foreign key are built. Any rows
            // it leaves must already satisfy the unique filtered index and the foreign key created
            // below, or those statements fail and the migration stops.
            MigrationHelper.DataMigrationForAddingActionExecution(migrationBuilder);

            // This drop comes after the data step, so the column and its values are still present
            // while that step runs. Once it is dropped the values are gone; Down re-creates the
            // column only with false.
            migrationBuilder.DropColumn(name: "HasIFailed",
                                        schema: "Executions",
                                        table: "MachineExecution");

            // The filter lets any number of rows keep a NULL ActionExecutionId. A plain SQL Server
            // unique index would allow only one NULL. The index is unique among non-null values,
            // so two CalamariExecution rows can never point at the same action. That gives the
            // one-to-one shape the model declares.
            migrationBuilder.CreateIndex(
                                         name: "IX_CalamariExecution_ActionExecutionId",
                                         table: "CalamariExecution",
                                         column: "ActionExecutionId",
                                         unique: true,
                                         filter: "[ActionExecutionId] IS NOT NULL",
                                         schema: "Executions");

            // An index on the foreign-key column lets the server find a machine execution's
            // actions without scanning the table. This matters for lookups and for cascade deletes
            // from MachineExecution.
            migrationBuilder.CreateIndex(
                                         name: "IX_ActionExecution_MachineExecutionId",
                                         table: "ActionExecution",
                                         column: "MachineExecutionId",
                                         schema: "Executions");
            
            // No onDelete is passed, so the database takes no action. Deleting an ActionExecution
            // row that a CalamariExecution still references is refused. SQL Server checks the new
            // constraint against existing rows, so every non-null ActionExecutionId must match an
            // ActionExecution.Id by this point.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ActionExecution_ActionExecutionId",
                table: "CalamariExecution",
                column: "ActionExecutionId",
                schema: "Executions",
                principalSchema: "Executions",
                principalTable: "ActionExecution",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This foreign key has to go first, because SQL Server will not drop a table that
            // another table's foreign key still references.
            migrationBuilder.DropForeignKey(
                                            name: "FK_CalamariExecution_ActionExecution_ActionExecutionId",
                                            table: "CalamariExecution",
                                            schema: "Executions");

            // Dropping the table also removes its primary key, its MachineExecutionId index, its
            // foreign key to MachineExecution and all action rows. Values stored only here, such
            // as HasIFailed and ActionExecutionOrder, are lost.
            migrationBuilder.DropTable(
                                       name: "ActionExecution",
                                       schema: "Executions");

            // The index is removed before its column, because SQL Server refuses to drop a column
            // that an index still uses.
            migrationBuilder.DropIndex(
                                       name: "IX_CalamariExecution_ActionExecutionId",
                                       table: "CalamariExecution",
                                       schema: "Executions");

            // The ScriptExecution column never had an index or key, so it can be dropped directly.
            // Its values are discarded.
            migrationBuilder.DropColumn(
                                        name: "ActionExecutionId",
                                        table: "ScriptExecution",
                                        schema: "Executions");

            // This drop can only run now that both the foreign key and the filtered unique index
            // on this column are gone.
            migrationBuilder.DropColumn(
                                        name: "ActionExecutionId",
                                        table: "CalamariExecution",
                                        schema: "Executions");

            // This reverses the rename in Up, so the values written to MachineId while Up was in
            // effect come back under WorkerLeasingExecution.
            migrationBuilder.RenameColumn(
                                          name: "MachineId",
                                          table: "MachineExecution",
                                          newName: "WorkerLeasingExecution",
                                          schema: "Executions");

            // The column is added as NOT NULL, so a default is needed to fill the rows that
            // already exist. Every MachineExecution row therefore reads false after Down, whatever
            // it held before Up ran.
            migrationBuilder.AddColumn<bool>(
                                             name: "HasIFailed",
                                             schema: "Executions",
                                             table: "MachineExecution",
                                             type: "bit",
                                             nullable: false,
                                             defaultValue: false);

            // The column is narrowed back to nvarchar(450) so that it can again be an index key
            // and a foreign-key column. Any value longer than 450 characters makes this ALTER fail
            // with a truncation error.
            migrationBuilder.AlterColumn<string>(
                                                 name: "MachineExecutionId",
                                                 table: "CalamariExecution",
                                                 type: "nvarchar(450)",
                                                 nullable: true,
                                                 oldClrType: typeof(string),
                                                 oldType: "nvarchar(max)",
                                                 oldNullable: true,
                                                 schema: "Executions");
            
            // The index is created only after the narrowing above, because SQL Server cannot use
            // an nvarchar(max) column as an index key.
            migrationBuilder.CreateIndex(
                                         name: "IX_CalamariExecution_MachineExecutionId",
                                         table: "CalamariExecution",
                                         column: "MachineExecutionId",
                                         schema: "Executions");
            
            // SQL Server checks this constraint against existing rows. Every non-null
            // MachineExecutionId written while Up was in effect must match a MachineExecution.Id,
            // or Down stops here.
            migrationBuilder.AddForeignKey(
                                           name: "FK_CalamariExecution_MachineExecution_MachineExecutionId",
                                           table: "CalamariExecution",
                                           column: "MachineExecutionId",
                                           schema: "Executions",
                                           principalSchema: "Executions",
                                           principalTable: "MachineExecution",
                                           principalColumn: "Id");
        }
        
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Entities that don't name a schema fall into Executions. The length of 128 matches
            // SQL Server's identifier limit; EF uses it when it shortens generated names such as
            // index and constraint names.
            modelBuilder.HasDefaultSchema("Executions")
                        .HasAnnotation("ProductVersion", "8.0.10")
                        .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This makes identity columns the default value generation for integer keys. Every key
            // declared below is a string or a Guid.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entities are named by string rather than by CLR type, so this model is built without
            // loading the application's classes. String Ids carry no value generation, so callers
            // must set them before insert.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                // nvarchar(450) here, unlike CorrelationId, because this column is indexed and
                // backs the optional link to DeploymentExecution declared further down.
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

            // The three nullable counters live in this table's own columns. The three owned parser
            // states configured later also store their columns in this same table row.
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

            // This entity matches the table that Up creates, including the nvarchar(450) width on
            // the two key columns and the index on MachineExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                // ActionExecutionOrder has no index or uniqueness rule, so the database does not
                // stop two actions of one machine execution from having the same order value.
                b.Property<int>("ActionExecutionOrder")
                 .HasColumnType("int");

                b.Property<string>("DeploymentExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<bool>("HasIFailed")
                 .HasColumnType("bit");

                b.Property<string>("MachineExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(450)");

                b.Property<string>("ServerTaskCorrelationId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("StepExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerLeasingExecution")
                 .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

            // This is CalamariExecution after Up: ActionExecutionId is nvarchar(450) and carries
            // the filtered unique index, while MachineExecutionId is nvarchar(max) with no index.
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

                // rowversion is changed by SQL Server on every write to the row. As a concurrency
                // token, EF puts the loaded value into the WHERE clause of its UPDATE and DELETE
                // statements. When no row matches, EF throws DbUpdateConcurrencyException instead
                // of overwriting another writer's change.
                b.Property<byte[]>("DataVersion")
                 .IsConcurrencyToken()
                 .ValueGeneratedOnAddOrUpdate()
                 .IsRequired()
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

                // Without an index or a declared relationship, MachineExecutionId is a plain
                // stored value. The database no longer checks it against MachineExecution.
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

                // This index matches the one built in Up, so a later model comparison finds no
                // difference to generate.
                b.HasIndex("ActionExecutionId")
                  .IsUnique()
                  .HasFilter("[ActionExecutionId] IS NOT NULL");

                b.ToTable("CalamariExecution", "Executions");
            });

            // ScriptExecution keeps ActionExecutionId as an unindexed nvarchar(max) value with no
            // relationship, unlike the keyed column of the same name on CalamariExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                b.Property<string>("ActionExecutionId")
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("CalamariExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(450)");

                b.Property<byte[]>("DataVersion")
                 .IsConcurrencyToken()
                 .ValueGeneratedOnAddOrUpdate()
                 .IsRequired()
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

                // bigint lets the count of log lines go past the int limit of 2,147,483,647.
                b.Property<long>("LastLogLine")
                 .HasColumnType("bigint");

                b.Property<string>("MachineExecutionId")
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

                b.Property<string>("Worker")
                 .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                // The unique index enforces, in the database, that at most one ScriptExecution row
                // points at any CalamariExecution. That backs the one-to-one relationship declared
                // further down.
                b.HasIndex("CalamariExecutionId")
                 .IsUnique();

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // DeploymentExecution is the root of the cascade chain: step executions, and through
            // them machine and action executions, are deleted with it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                b.Property<DateTimeOffset>("Created")
                 .HasColumnType("datetimeoffset");

                b.Property<byte[]>("DataVersion")
                 .IsConcurrencyToken()
                 .ValueGeneratedOnAddOrUpdate()
                 .IsRequired()
                 .HasColumnType("rowversion");

                b.Property<string>("DeploymentPlanning")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                // This field is nullable, so a deployment whose final step has not completed
                // stores NULL here rather than a placeholder time.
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

            // This is MachineExecution after Up. HasIFailed is gone, and MachineId is the renamed,
            // nullable column. StepExecutionId is nvarchar(450) because it is indexed and holds
            // the required link to StepExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("LogCorrelationId")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("MachineId")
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

            // Both optional links are nvarchar(450) and indexed. A row may reference neither, one
            // or both of its CalamariExecution and PackageAcquisitionExecution parents.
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

            // StepExecutionBase and the three types that derive from it share one table. The
            // Discriminator column tells EF which CLR type to build for each row.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                 .HasColumnType("nvarchar(450)");

                b.Property<string>("DeploymentExecutionId")
                 .IsRequired()
                 .HasColumnType("nvarchar(450)");

                // Every discriminator value must fit in 34 characters, because the column is sized
                // exactly to HasMaxLength.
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

                // Rows of the base type itself are written with this discriminator value. Each
                // derived type sets its own value further down.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                b.UseTphMappingStrategy();
            });

            // For a Guid key marked ValueGeneratedOnAdd, EF generates the value on insert when the
            // key is still unset, so callers need not assign Id.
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

            // The generic type's name is part of the table name, angle brackets included. EF wraps
            // identifiers in square brackets, which is what lets SQL Server accept such a name.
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

                // An explicit column name overrides the property name, so the column is stored as
                // SensitiveDataMaskState<WriteEventArgs>Id while code uses
                // SensitiveDataMaskStateId.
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

            // In this shared table, the columns this derived type adds stay nullable in the
            // database even where IsRequired is set. Rows of the sibling types have no value for
            // them; EF enforces the requirement only for rows of this type.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<int>("CurrentPhase")
                 .HasColumnType("int");

                b.Property<byte[]>("DataVersion")
                 .IsConcurrencyToken()
                 .ValueGeneratedOnAddOrUpdate()
                 .IsRequired()
                 .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByAction")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                b.Property<string>("Step")
                 .IsRequired()
                 .HasColumnType("nvarchar(max)");

                // Rows written for this type carry this value in Discriminator. Reading a row with
                // this value yields a PackageAcquisitionExecution.
                b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<byte[]>("DataVersion")
                 .IsConcurrencyToken()
                 .ValueGeneratedOnAddOrUpdate()
                 .IsRequired()
                 .HasColumnType("rowversion");

                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                 .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

            // StepExecution is the type MachineExecution rows point to through their
            // StepExecutionId foreign key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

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

            // A second pass over entities that were already declared adds their relationships. EF
            // merges this into the same entity configuration rather than creating a new one.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // The null navigation means TaskLogState has no property back to its deployment;
                // only DeploymentExecution.TaskLogStates navigates this link. The foreign key is
                // optional and no OnDelete is given, so EF's default for optional relationships
                // applies: EF nulls the key on tracked dependents, and the database itself takes
                // no action.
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
                // An owned type mapped to its owner's table shares the owner's row and key. The
                // three states of the same CLR type are kept apart by EF's default column naming,
                // which prefixes each column with the navigation name.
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

                // Marking each owned navigation as required tells EF that the state always exists.
                // A row whose state columns are all empty is still loaded with an object, not
                // null.
                b.Navigation("DebugState")
                 .IsRequired();

                b.Navigation("ErrorState")
                 .IsRequired();

                b.Navigation("OutputState")
                 .IsRequired();
            });

            // This matches the cascading foreign key that Up creates. IsRequired matches the NOT
            // NULL MachineExecutionId column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                 .WithMany("ActionExecutions")
                 .HasForeignKey("MachineExecutionId")
                 .OnDelete(DeleteBehavior.Cascade)
                 .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // CalamariExecution is the dependent side and holds the nullable key. A
                // CalamariExecution can exist without an action, and the filtered unique index
                // keeps the link one-to-one.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                 .WithOne("CalamariExecution")
                 .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                // ExecutionTargetDetails has no table of its own. Its columns sit in the
                // CalamariExecution row, keyed by that row's Id.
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
                // With cascade, deleting a CalamariExecution also deletes its ScriptExecution. The
                // required key means every script row must name an existing CalamariExecution.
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
                // The key points at the derived StepExecution type, whose rows live in the shared
                // StepExecutionBase table. A machine execution therefore cannot hang off the other
                // step types.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                 .WithMany("MachineExecutions")
                 .HasForeignKey("StepExecutionId")
                 .OnDelete(DeleteBehavior.Cascade)
                 .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                // This is an optional many-to-one link with no collection on CalamariExecution, so
                // many acquisition plans may reference the same CalamariExecution.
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
                // This is the top link of the cascade chain. Deleting a DeploymentExecution
                // removes every step row of any of the four types that references it.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                 .WithMany("StepExecutions")
                 .HasForeignKey("DeploymentExecutionId")
                 .OnDelete(DeleteBehavior.Cascade)
                 .IsRequired();

                b.Navigation("DeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // The ScriptExecutionId key is optional, so a ServiceMessage row may exist without
                // a script. No cascade is set for this link.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                 .WithMany("ServiceMessages")
                 .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // The ServiceMessageId key is optional; the principal reaches its properties
                // through the PropertiesList collection.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                 .WithMany("PropertiesList")
                 .HasForeignKey("ServiceMessageId");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Many masker states may share one mask state. Only the masker side has a
                // navigation.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                 .WithMany()
                 .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // ActionArgs is an optional many-to-one link to a WriteEventArgs row, so several
                // deferred entries may point at the same arguments.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                 .WithMany()
                 .HasForeignKey("ActionArgsId");

                // SensitiveDataMaskState reaches these rows through DeferredActionArgsList, and
                // the foreign key is the renamed column declared above.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                 .WithMany("DeferredActionArgsList")
                 .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            // These closing blocks declare the principal-side navigations, so EF can pair each
            // relationship with its inverse property.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Navigation("CalamariExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // IsRequired on this principal-side navigation makes the dependent ScriptExecution
                // required in the model. The database cannot enforce that such a row exists.
                b.Navigation("CurrentScriptExecution")
                 .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // Both DeploymentExecution collections are the inverses of the StepExecutionBase
                // and TaskLogState relationships configured above.
                b.Navigation("StepExecutions");

                b.Navigation("TaskLogStates");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // ActionExecutions is the collection side of the cascading link that Up adds from
                // ActionExecution to MachineExecution.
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
                // The link behind this collection is optional with no cascade set. Deleting a
                // PackageAcquisitionExecution therefore does not delete its acquisition plans.
                b.Navigation("AcquisitionTaskPlanExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // MachineExecutions is declared on StepExecution and not on the base type,
                // matching the foreign key that targets StepExecution.
                b.Navigation("MachineExecutions");
            });
        }
    }
}
#pragma warning restore CS8981, IDE1006
