/*
 * Removes the WorkerNameResolver column from the Executions.StepExecutionBase table, and records
 * in BuildTargetModel the shape of the whole Executions schema once that column is gone. EF Core's
 * migrator calls Up when this migration is applied and Down when the database is rolled back past
 * it. BuildTargetModel issues no SQL. It only describes entities, column types, keys, indexes,
 * owned types and relationships, naming every entity by a string. The model it records is a tree
 * rooted at DeploymentExecution: step, machine, action, Calamari and script executions hang
 * beneath it, and separate log-masking tables sit beside it. Nullable reference-type analysis is
 * switched off for the whole file, so none of these string members raise nullability warnings.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Shared.Diagnostics.ExecutionsV2;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to ExecutionsDbContext, so the tooling applies
    /// it only for that context. The Migration id is the value written to the migrations history
    /// table. Migrations are applied in ordinal order of their ids, so changing this id would make
    /// EF treat the migration as new and not yet applied.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20241118220226_RemoveWorkerNameResolverColumn")]
    public class RemoveWorkerNameResolverColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every row loses its WorkerNameResolver value, and Down cannot bring those values
            // back. StepExecutionBase is a table-per-hierarchy table, so the column disappears for
            // every step execution type stored in it. After this runs, any mapping that still
            // names the column would fail against the database.
            migrationBuilder.DropColumn(
                name: "WorkerNameResolver",
                schema: "Executions",
                table: "StepExecutionBase");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column comes back as nullable nvarchar(max), so every existing row gets NULL.
            // Nullable is needed here, because SQL Server rejects adding a NOT NULL column with no
            // default to a table that already has rows.
            migrationBuilder.AddColumn<string>(
                name: "WorkerNameResolver",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            #pragma warning disable 612, 618
            // Executions becomes the schema for any table with no schema of its own, though every
            // ToTable below also names it explicitly. 128 is SQL Server's identifier length limit,
            // and EF shortens generated key, index and constraint names that would exceed it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // This makes IDENTITY the default value-generation strategy for numeric keys on SQL
            // Server. Every key declared in this model is a string or a Guid.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // String keys and indexed string columns use nvarchar(450) because 450 characters at 2
            // bytes each is 900 bytes, SQL Server's limit for an index key. nvarchar(max) columns
            // cannot be index keys, so they appear only on columns with no index.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // This column has no IsRequired, so it is nullable. It is the optional foreign key
                // to DeploymentExecution configured further down, and a log state row can exist
                // without a deployment execution.
                b.Property<string>("DeploymentExecutionId")
                    .HasColumnType("nvarchar(450)");

                b.Property<bool>("IsChildContextState")
                    .HasColumnType("bit");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // The indexes on DeploymentExecutionId and SensitiveValueMaskerStateId back the
                // two foreign keys that TaskLogState declares in the relationships section.
                b.HasIndex("DeploymentExecutionId");

                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState", "Executions");
            });

            // These three nullable int columns are separate from the owned DebugState, ErrorState
            // and OutputState parser states configured later. Those owned states add their own
            // columns to this same table.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<int>("ActionExecutionOrder")
                    .HasColumnType("int");

                // Here DeploymentExecutionId is nvarchar(max), has no index and takes part in no
                // relationship. On StepExecutionBase the column of the same name is an indexed
                // nvarchar(450) foreign key.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("DeploymentTargetId")
                    .HasColumnType("nvarchar(max)");

                b.Property<bool>("ExecuteOnDeploymentTarget")
                    .HasColumnType("bit");

                b.Property<bool>("HasCompleted")
                    .HasColumnType("bit");

                b.Property<bool>("HasIFailed")
                    .HasColumnType("bit");

                b.Property<string>("LogCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // MachineExecutionId is the required foreign key to MachineExecution. That
                // relationship cascades, so deleting a machine execution row deletes its action
                // executions.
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

                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.Property<string>("WorkerName")
                    .HasColumnType("nvarchar(max)");

                // ActionExecution has one index, on MachineExecutionId, which supports lookups and
                // cascades from its parent machine execution.
                b.HasKey("Id");

                b.HasIndex("MachineExecutionId");

                b.ToTable("ActionExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // This nullable ActionExecutionId is the foreign key side of the optional
                // one-to-one link from ActionExecution to CalamariExecution. A CalamariExecution
                // can therefore exist without any ActionExecution.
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

                // SQL Server writes a new rowversion value on every insert and update. Because the
                // column is a concurrency token, EF puts the original value in the WHERE clause of
                // each UPDATE and DELETE. If another writer changed the row first, zero rows match
                // and SaveChanges throws DbUpdateConcurrencyException. The caller must then reload
                // the row before retrying.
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

                // MachineExecutionId is nullable here, while MachineId is required. Neither column
                // is a foreign key.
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

                // ToolFlavourIdsRequired is one required string column, and the model does not
                // constrain what goes in it.
                b.Property<string>("ToolFlavourIdsRequired")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.Property<int>("ToolInstallationAttempts")
                    .HasColumnType("int");

                b.Property<string>("Worker")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                // A plain unique index in SQL Server treats NULLs as equal, so it would let only
                // one CalamariExecution have a NULL ActionExecutionId. The filter leaves NULL rows
                // out of the index. Two unlinked rows are therefore accepted, but two rows that
                // both hold ActionExecutionId "A1" are rejected. This enforces the one-to-one link
                // on the side that has a value.
                b.HasIndex("ActionExecutionId")
                    .IsUnique()
                    .HasFilter("[ActionExecutionId] IS NOT NULL");

                b.ToTable("CalamariExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Unlike CalamariExecutionId, this ActionExecutionId is nvarchar(max) with no
                // index and no relationship. It is a stored value only.
                b.Property<string>("ActionExecutionId")
                    .HasColumnType("nvarchar(max)");

                // CalamariExecutionId is required, and the unique index below lets at most one
                // ScriptExecution refer to each CalamariExecution. The column can never be NULL,
                // so no filter is needed, unlike the filtered index on CalamariExecution.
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

                b.Property<string>("ErrorMessage")
                    .HasColumnType("nvarchar(max)");

                b.Property<int?>("ExitCode")
                    .HasColumnType("int");

                b.Property<bool>("HasFailed")
                    .HasColumnType("bit");

                b.Property<bool>("IsComplete")
                    .HasColumnType("bit");

                b.Property<string>("IsolationMutexName")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // LastLogLine is a bigint, so the count can go past the range of int.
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

                // This is the optional foreign key to ScriptOutputFilterState. The relationship
                // has no inverse collection, so several script executions may point at the same
                // filter state row.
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

                // This unique index turns the CalamariExecution-to-ScriptExecution relationship
                // into a one-to-one link at the database level.
                b.HasIndex("CalamariExecutionId")
                    .IsUnique();

                b.HasIndex("ScriptOutputFilterStateId");

                b.ToTable("ScriptExecution", "Executions");
            });

            // DeploymentExecution is the root of the execution tree. Its table is named
            // DeploymentExecutions, in the plural, unlike every other table in this schema.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // datetimeoffset stores the UTC offset along with the time. Values compare by
                // their instant, not by their local clock reading.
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

                // FinalStepCompletedAt is nullable, unlike Created and LastModified, which are
                // required datetimeoffset columns.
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

            // MachineExecution sits between a StepExecution and its ActionExecutions, and cascade
            // deletes run through it in both directions of the tree.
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

                // The foreign key targets StepExecution, a derived type. Its rows live in the
                // shared StepExecutionBase table, so the database constraint can only check that
                // the id exists in that table.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution", "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("AcquisitionTaskPlan")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // CalamariExecutionForRegisteringPackageId is an optional many-to-one link to
                // CalamariExecution with no inverse collection and no cascade.
                // PackageAcquisitionExecutionId, below it, links the same way to a
                // PackageAcquisitionExecution.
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

            // This is the base of a table-per-hierarchy mapping. Rows for StepExecutionBase and
            // for its three derived types, PackageAcquisitionExecution,
            // ReleasePackageLocksStepExecution and StepExecution, all share one table.
            // WorkerNameResolver is no longer listed here, which matches what Up removes.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // DeploymentExecutionId is the required foreign key to DeploymentExecution. It
                // cascades, so deleting a deployment execution removes all of its step rows of
                // every type.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // The Discriminator column holds one of the HasValue strings declared in this
                // model, and it tells EF which CLR type to build for each row. Values must fit in
                // 34 characters. The longest value shown, ReleasePackageLocksStepExecution, is 32
                // characters long.
                b.Property<string>("Discriminator")
                    .IsRequired()
                    .HasMaxLength(34)
                    .HasColumnType("nvarchar(34)");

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

                b.ToTable("StepExecutionBase", "Executions");

                // Rows whose discriminator reads StepExecutionBase are materialised as the base
                // type itself.
                b.HasDiscriminator().HasValue("StepExecutionBase");

                // With TPH, each derived type's properties become extra columns of this one table.
                // In the database those columns are nullable, because rows of the other types have
                // no value for them.
                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // The Guid key is generated by EF when the entity is added, unless a value has
                // already been set.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                // ScriptExecutionId is the optional foreign key to
                // ScriptExecution.ServiceMessages. No OnDelete is configured for this
                // relationship.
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

                // ServiceMessageId is a nullable Guid foreign key to
                // ServiceMessage.PropertiesList, so a property row may have no parent message.
                b.Property<Guid?>("ServiceMessageId")
                    .HasColumnType("uniqueidentifier");

                b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("ServiceMessageId");

                b.ToTable("ServiceMessageProperty", "Executions");
            });

            // Generic CLR types are named by their full closed generic name, and the table name
            // keeps its angle brackets. EF quotes identifiers in square brackets, and any
            // hand-written SQL against these tables must quote them the same way.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // SensitiveDataMaskStateId is the optional many-to-one link to
                // SensitiveDataMaskState, set up in the relationships section.
                b.Property<string>("SensitiveDataMaskStateId")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValues")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("SensitiveDataMaskStateId");

                b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
            });

            // WriteEventArgs has its own table and is referenced by DeferredActionArgs through the
            // ActionArgs navigation.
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

                // The property is named SensitiveDataMaskStateId, but its column is named
                // SensitiveDataMaskState<WriteEventArgs>Id. The index and the foreign key to
                // SensitiveDataMaskState use this property, while raw SQL must use the column
                // name.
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

            // SensitiveDataMaskState is the parent of the DeferredActionArgs rows through
            // DeferredActionArgsList, and SensitiveValueMaskerState rows refer to it.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("LastSearchPath")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
            });

            // HasBaseType places this type in the StepExecutionBase hierarchy. CurrentPhase,
            // DataVersion and DependenciesRequiredByAction therefore become columns of the shared
            // table, not of a table of their own.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<int>("CurrentPhase")
                    .HasColumnType("int");

                // Only PackageAcquisitionExecution and ReleasePackageLocksStepExecution declare
                // DataVersion. Neither StepExecution nor the base declares it, so rows of those
                // types carry no concurrency token in this model.
                b.Property<byte[]>("DataVersion")
                    .IsConcurrencyToken()
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("rowversion");

                b.Property<string>("DependenciesRequiredByAction")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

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

                // ReleasePackageLocksHasSucceeded is bool in the model. Under TPH it is still
                // nullable in the shared table, for rows of the other types.
                b.Property<bool>("ReleasePackageLocksHasSucceeded")
                    .HasColumnType("bit");

                b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
            });

            // StepExecution is the derived type that owns MachineExecutions, and
            // MachineExecution's foreign key targets it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                b.Property<int>("OnTaskFailure")
                    .HasColumnType("int");

                b.Property<int>("Parallelism")
                    .HasColumnType("int");

                // IsRequired applies to the StepExecution model. The shared column itself stays
                // nullable, because rows of the other step types leave it empty.
                b.Property<string>("ServerTaskCorrelationId")
                    .IsRequired()
                    .HasColumnType("nvarchar(max)");

                b.HasDiscriminator().HasValue("StepExecution");
            });

            // A second Entity call with the same name adds to the same entity's configuration. The
            // snapshot lists properties first, then relationships, then the navigations on
            // principal types.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // The null navigation means TaskLogState has no reference back to
                // DeploymentExecution, which reaches it through TaskLogStates. No OnDelete is
                // given, so EF's default for an optional relationship applies: tracked dependents
                // have their key set to null, and the database does not cascade.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("TaskLogStates")
                    .HasForeignKey("DeploymentExecutionId");

                // This is a many-to-one link with no inverse collection, so several task log
                // states may share one masker state.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // The owned DebugState is stored in the owner's own ScriptOutputFilterState row.
                // Its key, ScriptOutputFilterStateId, is the owner's Id. By default EF prefixes
                // its columns with the navigation name, as in DebugState_BufferString and
                // DebugState_State.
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

                // ErrorState uses the same CLR type as DebugState. Each owned navigation of that
                // type gets its own set of prefixed columns in the same row.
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

                // OutputState is the third copy of the parser state. Together the three give the
                // filter one buffered parser state each for the debug, error and output streams.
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

                // Marking the three owned navigations as required makes every
                // ScriptOutputFilterState carry all three parser states. Their required properties
                // therefore map to non-null columns, not to the nullable columns an optional owned
                // type would get.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                // Cascade means SQL Server deletes every ActionExecution row whose
                // MachineExecutionId matches a deleted MachineExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                    .WithMany("ActionExecutions")
                    .HasForeignKey("MachineExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Naming the dependent type in HasForeignKey puts the key on CalamariExecution,
                // not on ActionExecution. No OnDelete is given, so the database constraint does
                // not cascade. Deleting an ActionExecution that a CalamariExecution still
                // references fails in SQL Server, unless EF has loaded that CalamariExecution and
                // set its key to null.
                b.HasOne("CalvaDor.ExecutionsV2.Model.ActionExecution", null)
                    .WithOne("CalamariExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                // ExecutionTargetDetails is split into the CalamariExecution table, keyed by the
                // owner's Id. Its navigation is not marked required, so all of its columns are
                // nullable and a CalamariExecution may have no details.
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

                        // SupportsSetSid is a non-nullable bool in the owned type. Its column in
                        // the shared table is still nullable, because the owned navigation is
                        // optional.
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
                // The relationship is required and cascades. Together with the unique index on
                // CalamariExecutionId, deleting a CalamariExecution also deletes its single
                // ScriptExecution row.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                    .WithOne("CurrentScriptExecution")
                    .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // ScriptOutputFilterState is optional, with no cascade. Deleting a filter state
                // does not delete the script executions that point at it.
                b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // MachineExecution rows are deleted with their StepExecution. Chained with the
                // cascades from DeploymentExecution to its steps and from MachineExecution to its
                // actions, deleting deployment D removes D's step rows, then their machine
                // executions, then those machines' action executions.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
            {
                // CalamariExecutionForRegisteringPackage is optional with no inverse collection,
                // and the later Navigation call exposes it as a reference on
                // AcquisitionTaskPlanExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                    .WithMany()
                    .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                // The parent is PackageAcquisitionExecution, a TPH-derived type. As with
                // MachineExecution, the database constraint points at the shared StepExecutionBase
                // table.
                b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                    .WithMany("AcquisitionTaskPlanExecutions")
                    .HasForeignKey("PackageAcquisitionExecutionId");

                b.Navigation("CalamariExecutionForRegisteringPackage");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // This is the only relationship into the step hierarchy from its root. It is
                // required and cascades, and it applies to rows of all four step types.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DeploymentExecution");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
            {
                // ServiceMessage rows belong to a ScriptExecution through ServiceMessages. The key
                // is optional and no cascade is configured, so removing a ScriptExecution does not
                // remove its messages in the database.
                b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                    .WithMany("ServiceMessages")
                    .HasForeignKey("ScriptExecutionId");
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
            {
                // ServiceMessageProperty rows belong to a ServiceMessage through PropertiesList,
                // again as an optional link with no cascade.
                b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                    .WithMany("PropertiesList")
                    .HasForeignKey("ServiceMessageId");
            });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // Several masker states may share one SensitiveDataMaskState, since the
                // relationship declares no inverse collection.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                    .WithMany()
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("SensitiveDataMaskState");
            });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
            {
                // ActionArgs links each deferred entry to a WriteEventArgs row. It is optional and
                // has no inverse collection.
                b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                    .WithMany()
                    .HasForeignKey("ActionArgsId");

                // This foreign key uses the renamed column declared on the property earlier. The
                // parent SensitiveDataMaskState sees these rows as DeferredActionArgsList.
                b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                    .WithMany("DeferredActionArgsList")
                    .HasForeignKey("SensitiveDataMaskStateId");

                b.Navigation("ActionArgs");
            });

            // This final section only declares navigations on the principal side. Each one names
            // the inverse of a relationship configured above.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ActionExecution", b =>
            {
                b.Navigation("CalamariExecution");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
            {
                // Marking CurrentScriptExecution as required is a model-level rule only. No
                // database constraint makes a CalamariExecution row need a matching
                // ScriptExecution row.
                b.Navigation("CurrentScriptExecution")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.Navigation("ServiceMessages");
            });

            // DeploymentExecution is the principal for two collections. StepExecutions cascades on
            // delete, while TaskLogStates does not.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                b.Navigation("StepExecutions");

                b.Navigation("TaskLogStates");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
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
                b.Navigation("AcquisitionTaskPlanExecutions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
            {
                // MachineExecutions is declared on StepExecution, not on StepExecutionBase, so
                // only StepExecution rows expose machine executions.
                b.Navigation("MachineExecutions");
            });
            #pragma warning restore 612, 618
        }
    }
}
