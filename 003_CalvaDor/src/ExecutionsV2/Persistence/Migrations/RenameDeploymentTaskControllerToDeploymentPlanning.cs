/*
 * Renames the DeploymentTaskController column of the Executions.DeploymentExecutions table to
 * DeploymentPlanning, and back again, as an EF Core migration for ExecutionsDbContext on SQL
 * Server. Up and Down each make a single RenameColumn call against the same table and schema, so
 * applying and then reverting leaves the column's type, nullability and stored values as they
 * were. BuildTargetModel describes the whole entity model as it stands once Up has run. It works
 * in three passes: first each entity's columns, keys, indexes and table, then the relationships
 * and owned types between them, then the navigations on the principal side.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Octopus.Core.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Security.Masking;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// Binds this migration to ExecutionsDbContext, so the EF tools list and apply it only for that
    /// context. The Migration ID fixes its place in the applied order and is the key written to the
    /// migrations history table once Up succeeds.
    /// </summary>
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240825222207_RenameDeploymentTaskControllerToDeploymentPlanning")]
    public class RenameDeploymentTaskControllerToDeploymentPlanning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renames in place instead of dropping and re-adding the column, so every row keeps
            // its value. On SQL Server EF emits this as an sp_rename call. The arguments run
            // column name, table, new name, schema. Queries that still name
            // DeploymentTaskController will no longer find the column after this runs.
            migrationBuilder.RenameColumn("DeploymentTaskController", "DeploymentExecutions", "DeploymentPlanning", "Executions");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Exact inverse of Up with the two names swapped. Table and schema must match Up's, or
            // the revert looks for a column that isn't there and fails.
            migrationBuilder.RenameColumn("DeploymentPlanning", "DeploymentExecutions", "DeploymentTaskController", "Executions");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Turns on SQL Server IDENTITY as the convention for integer keys. Every key in this
            // model is a string or a Guid, so no column becomes an IDENTITY column through it.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Key and foreign-key columns are nvarchar(450) rather than nvarchar(max) because SQL
            // Server caps a clustered index key at 900 bytes and nvarchar takes 2 bytes a
            // character (450 × 2 = 900). String Ids carry no value generation, so whoever creates
            // a row must set its Id.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Nullable link to a SensitiveValueMaskerState row; the relationship itself is
                    // configured further down. EF indexes each foreign-key column by convention,
                    // which is why the HasIndex for it follows.
                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // Debug, Error and Output are nullable ints that live beside three owned parser-state
            // objects, configured further down. EF stores those objects as extra columns in this
            // same table, not in tables of their own.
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

            // Required strings become NOT NULL and the rest stay nullable. Only Id,
            // MachineExecutionId, PackageAcquisitionExecutionId and TaskLogStateId are
            // nvarchar(450). Every other string is nvarchar(max), which SQL Server cannot use as
            // an index key.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // SQL Server writes a new rowversion on every insert and update, so callers
                    // never set it. As a concurrency token, EF adds the value it loaded to the
                    // WHERE clause of each UPDATE and DELETE. If another writer changed the row
                    // first, nothing matches and SaveChanges throws DbUpdateConcurrencyException.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // DeploymentExecutionId, like StepExecutionId and MachineId on this entity, is
                    // a plain nvarchar(max) value with no relationship configured below. The
                    // database therefore neither checks it against another table nor cascades
                    // deletes through it.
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

                    // Nullable, and together with PackageAcquisitionExecutionId it ties a row to
                    // one of two possible parents. Both may be null, and nothing here forces
                    // exactly one of them to be set.
                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageAcquisitionExecutionId")
                        .HasColumnType("nvarchar(450)");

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

                    // Required foreign key. With the cascade set on this relationship below,
                    // deleting a TaskLogState row deletes every CalamariExecution that points to
                    // it.
                    b.Property<string>("TaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // The attempt counters are non-nullable ints, so their columns are NOT NULL
                    // and each saved row stores whatever number the entity holds.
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

                    // One index per foreign-key column, matching the three relationships
                    // configured later. Nullable key values are allowed in these non-unique
                    // indexes.
                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("PackageAcquisitionExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // Dependent end of a one-to-one link to CalamariExecution. CalamariExecutionId is
            // required, constrained and uniquely indexed, while MachineExecutionId on this entity
            // is neither indexed nor linked.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable, so a row can be saved before any exit code exists. Completion is
                    // tracked separately in IsComplete.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // bigint to match the long property; an int column would stop at
                    // 2,147,483,647.
                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    // Unlike CalamariExecution's column of the same name, this one is
                    // nvarchar(max) with no relationship. It only stores the value, with no
                    // foreign key to MachineExecution.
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

                    // Unique, so at most one ScriptExecution row can point at a given
                    // CalamariExecution, and inserting a second one fails in the database. This
                    // index is what backs the one-to-one CurrentScriptExecution link.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // datetimeoffset stores the UTC offset with each value, so Created and
                    // LastModified read back with the offset they were written with.
                    b.Property<DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // This is the column Up renames from DeploymentTaskController. A rename leaves
                    // type and NOT NULL untouched, so this definition differs from the old
                    // column's only in its name.
                    b.Property<string>("DeploymentPlanning")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable, unlike Created and LastModified, so a deployment can be saved
                    // before its final step has completed.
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

                    // Optional here, whereas CalamariExecution requires a TaskLogState. The
                    // relationship below sets no delete behavior, so no cascade from TaskLogState
                    // to deployments is declared.
                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // StepExecutionId is nvarchar(450) because it is a foreign key into the shared
            // StepExecutionBase table. DeploymentExecutionId stays nvarchar(max) and unlinked.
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

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("StepExecutionId");

                    b.ToTable("MachineExecution", "Executions");
                });

            // Root of a table-per-hierarchy mapping: this type and the three types that name it as
            // their base further down all share the single StepExecutionBase table. A column
            // declared only on a derived type is made nullable in that table, even when the
            // property is required, because rows of the other types leave it empty.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // EF writes the concrete type's value into this column on insert and filters
                    // on it when querying a derived set. The 34-character cap must fit every
                    // discriminator value; the longest here, ReleasePackageLocksStepExecution, has
                    // 32.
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

                    // Indexed because it is the foreign key of the cascading link to
                    // DeploymentExecution set below, which covers every type in the hierarchy.
                    b.HasIndex("DeploymentExecutionId");

                    b.ToTable("StepExecutionBase", "Executions");

                    // Rows stored as the base type itself are tagged with this value. Each derived
                    // type sets its own value below.
                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    // States the hierarchy's mapping strategy explicitly. Under this strategy
                    // derived columns stay in the one table instead of being split into tables per
                    // type.
                    b.UseTphMappingStrategy();
                });

            // Guid keys marked ValueGeneratedOnAdd get their value from EF when the entity is
            // added without one, unlike the string-keyed entities above.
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

            // Name/value rows, each optionally tied to one ServiceMessage through the nullable
            // ServiceMessageId.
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

            // A closed generic type mapped as an entity: EF knows it by its full generic name, and
            // the table name keeps its angle brackets. EF delimits identifiers in the SQL it
            // emits, so hand-written SQL must quote them too, for example
            // [Executions].[SensitiveValueMaskerState<WriteEventArgs>].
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

            // WriteEventArgs rows have no foreign keys of their own. DeferredActionArgs refers to
            // them through ActionArgsId, configured below.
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

                    // Order is only a stored int. A collection loaded from the database comes back
                    // in no guaranteed order, so reading DeferredActionArgsList in sequence needs
                    // an explicit sort on this column.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property is SensitiveDataMaskStateId, but its column is named
                    // SensitiveDataMaskState<WriteEventArgs>Id. The index and foreign key below
                    // are defined on the property, so they land on that column, and raw SQL must
                    // use the column name.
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

            // Principal for both SensitiveValueMaskerState and DeferredActionArgs rows.
            // LastSearchPath is its only other column and is nullable.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // Its columns join the shared StepExecutionBase table, and its rows carry
            // PackageAcquisitionExecution in Discriminator. The collection of CalamariExecutions
            // registered against it is declared on this type, so other step types have no such
            // link.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("AcquisitionTaskPlans")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DependenciesRequiredByAction")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("PackageAcquisitionHasSucceeded")
                        .HasColumnType("bit");

                    b.Property<string>("StagedPackages")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Step")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // Adds only a concurrency token and a success flag to the base columns. Its rows are
            // tagged ReleasePackageLocksStepExecution.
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

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // This is the type MachineExecution points at. The database foreign key targets the
            // shared table's Id, though, so it cannot tell step types apart.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("StepExecution");
                });

            // From here each entity is visited again by name to add its relationships. Calling
            // Entity with the same name configures the type already built above, so nothing is
            // declared twice.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // Optional many-to-one: several task log states may share one masker state,
                    // and the key may be null. No delete behavior is given, so no cascade is
                    // declared.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    // Three owned ServiceMessageParserState values share this table with their
                    // owner, and each uses the owner's Id as its own key and foreign key. EF
                    // prefixes their columns with the navigation name, for example
                    // DebugState_BufferString and DebugState_State, which keeps the three copies
                    // apart.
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

                    // All three owned states are marked required, so a ScriptOutputFilterState is
                    // saved with each of them present and their BufferString and State columns
                    // filled.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Optional link to a parent MachineExecution, with no navigation back on this
                    // side; the parent reaches these rows through CalamariExecutions. No delete
                    // behavior is set, so, unlike the cascading links in this model, removing a
                    // MachineExecution is not configured to delete these rows.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId");

                    // Second optional parent for the same row. Both foreign keys are nullable and
                    // independent, so a row may reference either parent, both or neither.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("CalamariExecutionsForRegisteringPackages")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    // Required and cascading. When the TaskLogState is deleted through EF, tracked
                    // CalamariExecutions that depend on it are deleted as well, and the database
                    // cascade removes untracked ones.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Owned value stored in CalamariExecution's own table and keyed by the owner's
                    // Id. Its navigation is not marked required, so EF makes all its columns
                    // nullable, SupportsSetSid included.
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

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    // One-to-one configured from the dependent side. Naming ScriptExecution in
                    // HasForeignKey tells EF which end holds CalamariExecutionId. Deleting a
                    // CalamariExecution deletes its ScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional and many-to-one, so several script executions may share one filter
                    // state. No cascade is declared.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    // Optional link to TaskLogState with no delete behavior set, unlike
                    // CalamariExecution's required, cascading one.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
                {
                    // Required and cascading: deleting a StepExecution row deletes its
                    // MachineExecutions. Together with the cascade from DeploymentExecution to its
                    // steps, deleting one DeploymentExecution removes its steps and their
                    // MachineExecutions. The CalamariExecutions under those are linked optionally
                    // and are not part of that chain.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                        .WithMany("MachineExecutions")
                        .HasForeignKey("StepExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // Declared on the base type, so every step type in the hierarchy must belong
                    // to a DeploymentExecution and is removed along with it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DeploymentExecution");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Optional link from ServiceMessage to ScriptExecution, navigable only from
                    // the ScriptExecution side through ServiceMessages.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // Optional link from ServiceMessageProperty to ServiceMessage. The message
                    // reaches its properties through PropertiesList, and the property has no
                    // navigation back.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Optional many-to-one from masker state to mask state, with a navigation on
                    // this side only.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    // Each deferred entry can reference one WriteEventArgs row through ActionArgs.
                    // Several entries may share the same row, and the key may be null.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // Uses the renamed SensitiveDataMaskState<WriteEventArgs>Id column as its key.
                    // Entries are reached from the mask state through DeferredActionArgsList.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // This final set of passes declares the navigations on each principal, so the
            // relationships above can be walked from both ends.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Marks the one-to-one dependent as required. The database cannot enforce this
                    // itself, because the foreign key and its unique index sit on ScriptExecution.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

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

            // Collections on derived types are declared against the derived entity. Only
            // PackageAcquisitionExecution exposes CalamariExecutionsForRegisteringPackages.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Navigation("CalamariExecutionsForRegisteringPackages");
                });

            // Likewise, only StepExecution exposes MachineExecutions, matching the foreign key
            // that MachineExecution declares against this type.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution", b =>
                {
                    b.Navigation("MachineExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
