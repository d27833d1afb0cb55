/*
 * Changes the Executions schema: Up drops the MachineId column from MachineExecution, adds a
 * non-null HasIFailed flag to StepExecution and MachineExecution, and adds a nullable
 * WorkerLeasingExecution text column to MachineExecution. Down reverses those steps.
 * BuildTargetModel describes the whole entity model as it stands once Up has run, and EF compares
 * the next model change against it. That model is built in three passes: columns, keys and indexes
 * for every entity; then relationships and owned types; then the collection navigations on the
 * principal side.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240718230856_AddWorkerLeasingExecutionToMachineExecution")]
    public class AddWorkerLeasingExecutionToMachineExecution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes every stored MachineId value on MachineExecution rows.
            // Down re-creates the column but cannot bring those values back.
            migrationBuilder.DropColumn(
                name: "MachineId",
                schema: "Executions",
                table: "MachineExecution");

            // The column is non-nullable and StepExecution may already hold rows. SQL Server only
            // accepts a NOT NULL column on a non-empty table when a default is given, so every
            // existing step gets false (bit 0).
            migrationBuilder.AddColumn<bool>(
                name: "HasIFailed",
                schema: "Executions",
                table: "StepExecution",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Same rule as the StepExecution flag: existing MachineExecution rows start as false.
            migrationBuilder.AddColumn<bool>(
                name: "HasIFailed",
                schema: "Executions",
                table: "MachineExecution",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so no default is needed and existing rows read as null. Being
            // nvarchar(max), the column cannot serve as an index key.
            migrationBuilder.AddColumn<string>(
                name: "WorkerLeasingExecution",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each of these drops discards whatever HasIFailed and WorkerLeasingExecution values
            // were written after Up ran.
            migrationBuilder.DropColumn(
                name: "HasIFailed",
                schema: "Executions",
                table: "StepExecution");

            // Removes the MachineExecution copy of the flag that Up added alongside the
            // StepExecution one.
            migrationBuilder.DropColumn(
                name: "HasIFailed",
                schema: "Executions",
                table: "MachineExecution");

            // Any worker leasing data stored on machine executions is lost at this point.
            migrationBuilder.DropColumn(
                name: "WorkerLeasingExecution",
                schema: "Executions",
                table: "MachineExecution");

            // The column comes back NOT NULL, so a default is required for existing rows. Every
            // row receives that default, not the MachineId it held before Up. Code that reads
            // MachineId after a rollback therefore sees the default for all older rows.
            migrationBuilder.AddColumn<string>(
                name: "MachineId",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The default schema places tables in Executions even where ToTable omits a schema.
            // The 128-character limit is SQL Server's identifier maximum, which EF uses when
            // naming keys, indexes and constraints.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the value strategy for numeric keys. Every key in this model is a
            // string or a Guid, so no column here receives IDENTITY from this call.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entities are named by string rather than by CLR type, so this model still compiles
            // if the classes are later renamed or moved. This first pass only declares columns,
            // keys and indexes. Relationships are added from the second pass onward.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys and indexed foreign keys use nvarchar(450): 450 characters at 2
                    // bytes each is 900 bytes, SQL Server's limit for an index key. nvarchar(max)
                    // columns cannot be indexed.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // This index backs the optional relationship to SensitiveValueMaskerState,
                    // configured in the second pass.
                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // Only the scalar columns are declared here. The three owned parser states
            // (DebugState, ErrorState, OutputState) are added in the second pass and stored in
            // this same table.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Debug, Error and Output are nullable ints, separate from the owned
                    // DebugState, ErrorState and OutputState objects that share this table.
                    b.Property<int?>("Debug")
                        .HasColumnType("int");

                    b.Property<int?>("Error")
                        .HasColumnType("int");

                    b.Property<int?>("Output")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // CalamariExecution has a required parent MachineExecution, a required TaskLogState,
            // an optional current ScriptExecution and an owned ExecutionTargetDetails, all
            // configured in the second pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // IsRequired makes the column NOT NULL, so saving a row with a null
                    // CalamariExecutionParameters fails.
                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // SQL Server changes a rowversion value on every write to the row. As a
                    // concurrency token, EF puts the loaded value in the WHERE clause of each
                    // UPDATE and DELETE. If another writer changed the row in between, no row
                    // matches and SaveChanges throws DbUpdateConcurrencyException.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // Stored as nvarchar(max) with no relationship in this model, so it is neither
                    // indexed nor checked against DeploymentExecutions.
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

                    b.Property<string>("MachineExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // CalamariExecution and ScriptExecution keep their own MachineId columns; only
                    // MachineExecution loses its MachineId in Up.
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

                    // Required, with cascade delete set in the second pass: deleting a
                    // TaskLogState also deletes every CalamariExecution that points to it.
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

                    b.HasKey("Id");

                    // Each of these indexed columns is a foreign key, which is why they are
                    // nvarchar(450) rather than max.
                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution references its ScriptOutputFilterState and collects ServiceMessages
            // through the ServiceMessages collection navigation.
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

                    // Nullable, so a script that has not exited can be stored without an exit
                    // code.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    // Mapped as long/bigint, so counts past int's limit of about 2.1 billion lines
                    // still fit.
                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    // A plain required string with no relationship to MachineExecution in this
                    // model; nothing keeps it in step with that table.
                    b.Property<string>("MachineExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional foreign key: a ScriptExecution may exist without an output filter
                    // state.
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

                    b.HasKey("Id");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // DeploymentExecution is the root of the cascade chain. Deleting one removes its
            // StepExecutions, their MachineExecutions, those rows' CalamariExecutions, and its
            // PackageAcquisitionExecution.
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

                    // Nullable, so a deployment whose final step has not completed stores no
                    // completion time.
                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("PackageLocksExist")
                        .HasColumnType("bit");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SpaceId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional here, whereas CalamariExecution requires its TaskLogStateId.
                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("WorkersToRelease")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    // This is the only table in the model given a plural name; raw SQL must use
                    // DeploymentExecutions.
                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // This block matches the schema after Up: MachineId is gone and HasIFailed and
            // WorkerLeasingExecution are present.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Non-nullable bool mapped to bit, matching the false default given in Up.
                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // StepExecutionId is nvarchar(450) and indexed because it is the foreign key
                    // to StepExecution. DeploymentExecutionId is nvarchar(max) and has no
                    // relationship here.
                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // Nullable string column, so a machine execution with no leasing data stores
                    // null.
                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    // No rowversion is mapped on MachineExecution, so saves of this entity carry
                    // no concurrency check.
                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // PackageAcquisitionExecution is the dependent side of a one-to-one with
            // DeploymentExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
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
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    // The unique index enforces the one-to-one: a second row with the same
                    // DeploymentExecutionId fails on insert.
                    b.HasIndex("DeploymentExecutionId")
                        .IsUnique();

                    b.ToTable("PackageAcquisitionExecution", "Executions");
                });

            // StepExecution belongs to one DeploymentExecution and holds MachineExecutions through
            // the collection configured in the final pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // Mirrors the MachineExecution flag that Up adds; existing steps start as
                    // false.
                    b.Property<bool>("HasIFailed")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.ToTable("StepExecution", "Executions");
                });

            // ServiceMessage and its properties are keyed by Guid instead of a string id.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Generated on add, so EF supplies the key when a new ServiceMessage is
                    // inserted without one.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional link to ScriptExecution, backing its ServiceMessages collection.
                    b.Property<string>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptExecutionId");

                    b.ToTable("ServiceMessage", "Executions");
                });

            // ServiceMessageProperty is a child row of ServiceMessage, reached through
            // PropertiesList.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable Guid, so a property row can exist without a parent message.
                    b.Property<Guid?>("ServiceMessageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ServiceMessageId");

                    b.ToTable("ServiceMessageProperty", "Executions");
                });

            // The entity is a closed generic type. Its table name contains angle brackets, so raw
            // SQL must quote it as [SensitiveValueMaskerState<WriteEventArgs>].
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)");

                    // Required and unbounded; all sensitive values for one masker state are held
                    // in this single column.
                    b.Property<string>("SensitiveValues")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // WriteEventArgs rows are referenced from DeferredActionArgs through ActionArgsId.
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

            // DeferredActionArgs links a WriteEventArgs to the SensitiveDataMaskState whose
            // DeferredActionArgsList contains it.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    // Order is stored as a plain int; the database does not enforce uniqueness or
                    // sequence.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The CLR property is SensitiveDataMaskStateId, but the column is named
                    // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL must use the bracketed
                    // column name, and the index on this property covers that column.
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

            // SensitiveDataMaskState is the principal for both SensitiveValueMaskerState and
            // DeferredActionArgs.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // Second pass: relationships and owned types. It comes after every entity has been
            // declared above, so each referenced entity name already exists.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // WithMany() with no argument means the masker state has no collection back to
                    // task logs. With no OnDelete, this optional relationship uses EF's
                    // ClientSetNull default: tracked dependents have the key nulled, while the
                    // database constraint takes no action.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // An owned type mapped to the owner's table is stored as extra columns in that
                    // table. By EF convention they are prefixed with the navigation name, e.g.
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

                            // The owned type's key is the owner's Id column, so each owner row has
                            // exactly one DebugState.
                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // Same shape as DebugState, stored in ErrorState_-prefixed columns of the same
                    // row.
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

                    // The third parser state, in OutputState_-prefixed columns.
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

                    // Required owned navigations: EF expects all three parser states to be present
                    // whenever a ScriptOutputFilterState is saved or loaded.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // CalamariExecution is dependent in three relationships and owns
            // ExecutionTargetDetails.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Optional pointer to one ScriptExecution, with no inverse collection.
                    // Deleting a CalamariExecution does not remove the ScriptExecution it points
                    // to.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // The null navigation name means CalamariExecution has no property back to its
                    // MachineExecution; the parent reaches it through CalamariExecutions. Cascade
                    // removes the CalamariExecutions when their MachineExecution is deleted.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Required and cascading, so a CalamariExecution cannot outlive its
                    // TaskLogState.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // ExecutionTargetDetails is stored as prefixed columns of the
                    // CalamariExecution row rather than in a table of its own.
                    b.OwnsOne("CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails", "ExecutionTargetDetails", b1 =>
                        {
                            b1.Property<string>("CalamariExecutionId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("Architecture")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("BootstrapperName")
                                .HasColumnType("nvarchar(max)");

                            // The version numbers are nullable, so a target with an unknown OS
                            // version stores nulls.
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

                    // These three navigations complete the reference navigations configured above
                    // for CalamariExecution.
                    b.Navigation("CurrentScriptExecution");

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            // Optional filter state, with no inverse collection on ScriptOutputFilterState.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            // Unlike CalamariExecution, this link is optional and has no cascade, so deleting a
            // TaskLogState falls under ClientSetNull.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            // Deleting a StepExecution cascades to its MachineExecutions, and from there to their
            // CalamariExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // One-to-one, so the dependent must be named explicitly as the side holding the
            // foreign key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithOne("PackageAcquisitionExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", "DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Completes the cascade chain. Example: deleting a DeploymentExecution with 2 steps,
            // each with 3 machine executions holding 1 CalamariExecution apiece, removes 1 + 2 + 6
            // + 6 rows plus its package acquisition. ScriptExecutions stay.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Optional, with no OnDelete, so deleting a ScriptExecution does not cascade to its
            // ServiceMessages in the database.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            // Also optional and not cascading; property rows remain if their ServiceMessage is
            // removed outside EF tracking.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            // Optional link from a masker state to its mask state, with no collection on the mask
            // state side.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            // DeferredActionArgs depends on two principals: one WriteEventArgs through ActionArgs,
            // and one SensitiveDataMaskState through DeferredActionArgsList.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // This foreign key is the property mapped to the
                    // SensitiveDataMaskState<WriteEventArgs>Id column declared in the first pass.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // Third pass: collection navigations on the principal side, pairing with the WithMany
            // and WithOne calls above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            // DeploymentExecution exposes both its single package acquisition and its steps.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Navigation("PackageAcquisitionExecution");

                    b.Navigation("StepExecutions");
                });

            // CalamariExecutions is the collection that the cascading MachineExecutionId
            // relationship fills.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    b.Navigation("CalamariExecutions");
                });

            // MachineExecutions pairs with the cascading StepExecutionId relationship.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });

            // PropertiesList pairs with the optional ServiceMessageId relationship.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            // DeferredActionArgsList is filled through the renamed
            // SensitiveDataMaskState<WriteEventArgs>Id column.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });
#pragma warning restore 612, 618
        }
    }
}
