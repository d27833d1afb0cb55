/*
 * Reshapes the Executions schema so that step records of every kind share one table. The old
 * StepExecution table becomes StepExecutionBase, a table-per-hierarchy table told apart by a
 * Discriminator column. The separate PackageAcquisitionExecution table is dropped, and its data
 * moves into nullable columns on that shared table. Up drops the constraints whose names embed the
 * old table name, renames the table, column and index, adds the subtype columns, then recreates
 * the primary key and both foreign keys under the new names. Down walks the same steps in reverse
 * and recreates the old PackageAcquisitionExecution table and the two DeploymentExecutions flags.
 * BuildTargetModel records the full entity model the database matches once Up has run.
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
    [Migration("20240726081435_ImplementPackageAcquisitionWalkingSkeletonV2")]
    public class ImplementPackageAcquisitionWalkingSkeletonV2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys that touch the step table are dropped first. SQL Server refuses to
            // drop PK_StepExecution while MachineExecution still references it, and each key's
            // name embeds the old table name, so each key is recreated under a new name at the end
            // of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecution_StepExecution_StepExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            // This key points outward from StepExecution to DeploymentExecutions. It is dropped
            // only because its name carries the old table name, and it is re-added unchanged apart
            // from that name.
            migrationBuilder.DropForeignKey(
                name: "FK_StepExecution_DeploymentExecutions_DeploymentExecutionId",
                table: "StepExecution",
                schema: "Executions");

            // Dropping the table removes its rows, and nothing here copies them into
            // StepExecutionBase. The replacement columns (phase, version, package, feed, worker
            // pool) are added to the shared table below.
            migrationBuilder.DropTable(
                name: "PackageAcquisitionExecution",
                schema: "Executions");

            // The primary key is dropped so it can come back as PK_StepExecutionBase after the
            // rename. The Id column and its values are untouched.
            migrationBuilder.DropPrimaryKey(
                name: "PK_StepExecution",
                table: "StepExecution",
                schema: "Executions");

            // Both flags leave DeploymentExecutions together with their values. Down re-adds them
            // as non-nullable bits defaulting to false, so the values held before Up are not
            // restored.
            migrationBuilder.DropColumn(
                name: "PackageLocksExist",
                table: "DeploymentExecutions",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "WorkersToRelease",
                table: "DeploymentExecutions",
                schema: "Executions");

            // A rename keeps every existing row, so steps already stored stay in place and become
            // rows of the new hierarchy table.
            migrationBuilder.RenameTable(
                name: "StepExecution",
                schema: "Executions",
                newName: "StepExecutionBase",
                newSchema: "Executions");

            // RenameColumn keeps the stored bits and changes only the name. MachineExecution keeps
            // its own HasIFailed column, which this migration does not touch.
            migrationBuilder.RenameColumn(
                name: "HasIFailed",
                table: "StepExecutionBase",
                newName: "FailureOccurredAtStepLevel",
                schema: "Executions");

            // The index is renamed rather than recreated, so it is not rebuilt. It stays
            // non-unique, which lets one deployment own many step rows.
            migrationBuilder.RenameIndex(
                name: "IX_StepExecution_DeploymentExecutionId",
                table: "StepExecutionBase",
                newName: "IX_StepExecutionBase_DeploymentExecutionId",
                schema: "Executions");

            // In a table-per-hierarchy table, a column that belongs to one subtype must accept
            // NULL, because rows of the other subtypes have no value for it.
            // ServerTaskCorrelationId belongs only to the StepExecution subtype in the target
            // model, so it loses NOT NULL here.
            migrationBuilder.AlterColumn<string>(
                name: "ServerTaskCorrelationId",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            // CurrentPhase is a non-nullable int on PackageAcquisitionExecution in the target
            // model. The shared column is still nullable, for the same per-subtype reason: rows of
            // the other subtypes hold NULL here.
            migrationBuilder.AddColumn<int>(
                name: "CurrentPhase",
                table: "StepExecutionBase",
                type: "int",
                nullable: true,
                schema: "Executions");

            // Only one DataVersion column is added, although both PackageAcquisitionExecution and
            // ReleasePackageLocksStepExecution declare a DataVersion property; both map to this
            // same column. SQL Server sets a new rowversion value itself on every insert and
            // update.
            migrationBuilder.AddColumn<byte[]>(
                name: "DataVersion",
                table: "StepExecutionBase",
                type: "rowversion",
                rowVersion: true,
                nullable: true,
                schema: "Executions");

            // Discriminator holds the entity type name of each row. EF uses it to pick the class
            // when reading and filters on it when querying a single subtype. The 34-character
            // limit covers the longest value in the model, ReleasePackageLocksStepExecution, at 32
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "Discriminator",
                table: "StepExecutionBase",
                type: "nvarchar(34)",
                maxLength: 34,
                nullable: false,
                defaultValue: "",
                schema: "Executions");

            // Each success flag belongs to one subtype, so rows of any other type leave it NULL.
            migrationBuilder.AddColumn<bool>(
                name: "PackageAcquisitionHasSucceeded",
                table: "StepExecutionBase",
                type: "bit",
                nullable: true,
                schema: "Executions");

            // The package columns stay nvarchar(max) because the target model neither indexes nor
            // references them. Only key and indexed columns use nvarchar(450).
            migrationBuilder.AddColumn<string>(
                name: "PackageFeedId",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "PackageId",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "PackageVersion",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // Belongs to ReleasePackageLocksStepExecution only, so it stays NULL on package
            // acquisition rows and plain step rows.
            migrationBuilder.AddColumn<bool>(
                name: "ReleasePackageLocksHasSucceeded",
                table: "StepExecutionBase",
                type: "bit",
                nullable: true,
                schema: "Executions");

            migrationBuilder.AddColumn<string>(
                name: "WorkerPoolId",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true,
                schema: "Executions");

            // The key is recreated on the same Id column only after the rename, so its name
            // matches the new table. MachineExecution's foreign key below needs this key in place
            // before it can be added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_StepExecutionBase",
                table: "StepExecutionBase",
                column: "Id",
                schema: "Executions");

            // Recreated with the same column and cascade rule as before, now pointing at
            // StepExecutionBase.Id. The database accepts any row of that table as a parent,
            // whatever its Discriminator; only the model limits MachineExecutions to the
            // StepExecution subtype.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                table: "MachineExecution",
                column: "StepExecutionId",
                schema: "Executions",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // With cascade delete, removing a DeploymentExecutions row deletes all its step rows
            // of every subtype, and through the key above it also deletes their MachineExecution
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_StepExecutionBase_DeploymentExecutions_DeploymentExecutionId",
                table: "StepExecutionBase",
                column: "DeploymentExecutionId",
                schema: "Executions",
                principalSchema: "Executions",
                principalTable: "DeploymentExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up. The constraints that carry the new table name go first, for the
            // same reason as in Up, before the table can be renamed back.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_StepExecutionBase_DeploymentExecutions_DeploymentExecutionId",
                table: "StepExecutionBase",
                schema: "Executions");

            // The key has to be dropped here, after the foreign keys that rely on it and before
            // the rename, so it can be re-added under its old name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_StepExecutionBase",
                table: "StepExecutionBase",
                schema: "Executions");

            // All subtype columns and the Discriminator are dropped, so package acquisition and
            // release-lock rows lose their distinguishing data. The rows themselves stay in the
            // table.
            migrationBuilder.DropColumn(
                name: "CurrentPhase",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "DataVersion",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "PackageAcquisitionHasSucceeded",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "PackageFeedId",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "PackageId",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "PackageVersion",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "ReleasePackageLocksHasSucceeded",
                table: "StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropColumn(
                name: "WorkerPoolId",
                table: "StepExecutionBase",
                schema: "Executions");

            // The table is renamed back only after its subtype columns are gone. Every later
            // statement in Down refers to it as StepExecution.
            migrationBuilder.RenameTable(
                name: "StepExecutionBase",
                schema: "Executions",
                newName: "StepExecution",
                newSchema: "Executions");

            migrationBuilder.RenameColumn(
                name: "FailureOccurredAtStepLevel",
                table: "StepExecution",
                newName: "HasIFailed",
                schema: "Executions");

            migrationBuilder.RenameIndex(
                name: "IX_StepExecutionBase_DeploymentExecutionId",
                table: "StepExecution",
                newName: "IX_StepExecution_DeploymentExecutionId",
                schema: "Executions");

            // The flags are re-added with a default of false because the columns are NOT NULL and
            // existing DeploymentExecutions rows need a value. The values dropped by Up are not
            // recovered.
            migrationBuilder.AddColumn<bool>(
                name: "PackageLocksExist",
                table: "DeploymentExecutions",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            migrationBuilder.AddColumn<bool>(
                name: "WorkersToRelease",
                table: "DeploymentExecutions",
                type: "bit",
                nullable: false,
                defaultValue: false,
                schema: "Executions");

            // Restores NOT NULL on ServerTaskCorrelationId, undoing the change Up made for the
            // shared hierarchy table.
            migrationBuilder.AlterColumn<string>(
                name: "ServerTaskCorrelationId",
                table: "StepExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                schema: "Executions",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // The old key name returns only after the rename, so it sits on StepExecution. The
            // foreign keys at the end of Down need it.
            migrationBuilder.AddPrimaryKey(
                name: "PK_StepExecution",
                table: "StepExecution",
                column: "Id",
                schema: "Executions");

            // The separate table comes back empty, because the package columns were dropped from
            // the step table above and no rows move back. Its CurrentPhase and DataVersion are NOT
            // NULL again, since it no longer shares a table with other types.
            migrationBuilder.CreateTable(
                name: "PackageAcquisitionExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    CurrentPhase = table.Column<int>(type: "int", nullable: false),
                    DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    DeploymentExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PackageFeedId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PackageId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PackageVersion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkerPoolId = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageAcquisitionExecution", x => x.Id);
                    // Deleting a DeploymentExecutions row cascades to its package acquisition row.
                    table.ForeignKey(
                        name: "FK_PackageAcquisitionExecution_DeploymentExecutions_DeploymentExecutionId",
                        column: x => x.DeploymentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "DeploymentExecutions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index allows at most one package acquisition per deployment in this
            // schema, unlike the non-unique index on the step table.
            migrationBuilder.CreateIndex(
                name: "IX_PackageAcquisitionExecution_DeploymentExecutionId",
                table: "PackageAcquisitionExecution",
                column: "DeploymentExecutionId",
                unique: true,
                schema: "Executions");

            // These keys are re-added last because they need both PK_StepExecution and the renamed
            // table in place. Their names match the ones Up dropped, so running Up again finds
            // them.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecution_StepExecutionId",
                table: "MachineExecution",
                column: "StepExecutionId",
                schema: "Executions",
                principalSchema: "Executions",
                principalTable: "StepExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_StepExecution_DeploymentExecutions_DeploymentExecutionId",
                table: "StepExecution",
                column: "DeploymentExecutionId",
                schema: "Executions",
                principalSchema: "Executions",
                principalTable: "DeploymentExecutions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Every table goes to the Executions schema, and EF keeps the constraint and index
            // names it generates within SQL Server's 128-character identifier limit.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Numeric keys would default to IDENTITY columns. Every key in this model is a string
            // or a Guid, so no column below is IDENTITY.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entities first get their columns, keys, indexes and tables. Relationships and
            // navigations are declared further down, once every entity they connect exists.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // Key and indexed string columns use nvarchar(450): 450 characters at 2 bytes
                    // each is 900 bytes, the SQL Server limit for an index key.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // The nullable Debug, Error and Output ints sit beside three owned parser states,
            // which are stored in this same table and configured in the relationship section
            // below.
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

            // DeploymentExecutionId, MachineId, ServerTaskCorrelationId and StepExecutionId here
            // are plain nvarchar(max) values with no foreign key or index. Only
            // MachineExecutionId, TaskLogStateId and CurrentScriptExecutionId are linked to other
            // tables below.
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

                    // A rowversion concurrency token. SQL Server changes it on every write, and EF
                    // adds the loaded value to the WHERE clause of updates and deletes. If the
                    // value has changed, the statement affects no rows, and EF reports that as a
                    // concurrency conflict.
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

                    // MachineExecutionId is nvarchar(450) and required because it is indexed and
                    // backs the cascading link to MachineExecution declared below.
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
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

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

                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // Like CalamariExecution, ScriptExecution stores its deployment, machine, machine
            // execution and step ids as unlinked text. Only ScriptOutputFilterStateId is a foreign
            // key.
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

                    // LastLogLine is a bigint, so it can count past the 2,147,483,647 ceiling of
                    // an int column.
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

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // DeploymentExecution is the root of the step hierarchy. StepExecutionBase rows point
            // to it, and deleting it cascades down through steps and machine executions.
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

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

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

                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // MachineExecution has no DataVersion column, so EF applies no concurrency check when
            // it updates these rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // StepExecutionId is nvarchar(450) because it is indexed and backs the foreign
                    // key to the step table. DeploymentExecutionId on this entity stays unlinked
                    // nvarchar(max).
                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // Base of the hierarchy. It holds only the columns every step row shares, and the
            // subtypes declared further down add their own columns to this one table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // Matches the column Up added: required, and at most 34 characters.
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

                    // Rows whose Discriminator is StepExecutionBase are read as the base type
                    // itself. Each subtype registers its own value further down.
                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    // Table-per-hierarchy: all three subtypes share this table and its single
                    // primary key, so an Id is unique across every step type.
                    b.UseTphMappingStrategy();
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Guid keys are marked as generated on add, so EF supplies a value when a new
                    // entity has none set.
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

            // Generic entity types get table names with angle brackets, such as
            // SensitiveValueMaskerState<WriteEventArgs>. EF quotes identifiers in its SQL, so
            // these names work as written.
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

                    // HasColumnName changes only the stored column name. The property keeps the
                    // name SensitiveDataMaskStateId, and the index and relationship below refer to
                    // it by that property name.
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

            // Adds the phase, package, feed and worker pool columns to StepExecutionBase. Its
            // non-nullable CurrentPhase and PackageAcquisitionHasSucceeded map to the nullable
            // columns Up created, because the other subtypes leave those columns NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.PackageAcquisition.StepExecutionBase");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    // DataVersion is declared on this subtype and again on
                    // ReleasePackageLocksStepExecution, and both map to the single DataVersion
                    // column. Plain StepExecution entities declare no such property, so the model
                    // gives them no concurrency token.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("PackageAcquisitionHasSucceeded")
                        .HasColumnType("bit");

                    b.Property<string>("PackageFeedId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageVersion")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerPoolId")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // Adds only the shared DataVersion token and its own success flag; otherwise its rows
            // carry just the base columns.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.PackageAcquisition.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // The original step type is now a subtype. ServerTaskCorrelationId is required in the
            // model but nullable in the table, which is why Up relaxed that column.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.PackageAcquisition.StepExecutionBase");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("StepExecution");
                });

            // Relationship section: each block adds the foreign keys and navigations for an entity
            // whose properties were set up above.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // Optional many-to-one link: several TaskLogState rows may share one masker
                    // state, and this optional key gets no cascade because no OnDelete is set.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // ServiceMessageParserState is owned three times under different navigation
                    // names. Each copy is stored as extra columns in the owner's
                    // ScriptOutputFilterState row and is keyed by the owner's Id, so it has no
                    // table of its own.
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

                    // Because these navigations are required, every ScriptOutputFilterState must
                    // carry all three parser states when it is saved.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // A required, cascading link with no navigation on this side. Deleting a
                    // MachineExecution deletes its CalamariExecutions, which the parent reaches
                    // through its CalamariExecutions collection.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Also required and cascading, so deleting a TaskLogState row removes every
                    // CalamariExecution that points at it.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is an owned type stored in the CalamariExecution
                    // table. Unlike the parser states, it is not marked required, so a
                    // CalamariExecution may be saved without it.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // Optional link, so a DeploymentExecution may have no task log state. No
                    // delete behaviour is configured for it.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // The principal is the StepExecution subtype, not the base, so only
                    // StepExecution entities expose MachineExecutions. The chain runs
                    // DeploymentExecution to step to MachineExecution to CalamariExecution, and
                    // each link cascades: deleting one deployment removes all four levels.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.StepExecutionBase", b =>
                {
                    // Declared on the base type, so every subtype row belongs to exactly one
                    // DeploymentExecution and is reached through its StepExecutions collection.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Optional key with no delete rule, so a ServiceMessage may exist without a
                    // ScriptExecution.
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
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // This second link reuses SensitiveDataMaskStateId, the property stored in the
                    // renamed column, and fills the mask state's DeferredActionArgsList
                    // collection.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // Collection navigations on the principal side are listed last, after every
            // relationship that defines their foreign key.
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

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            // MachineExecutions exists on the StepExecution subtype only, matching the
            // relationship declared on MachineExecution above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
