/*
 * Adds a nullable TargetManifest text column to the Executions.BaseDispatcherExecution table,
 * drops it again on rollback, and records the whole entity model as it stands once that column
 * exists. Entity Framework Core calls Up when the migration is applied and Down when it is
 * reverted, and records the migration ID from the attribute in its history table. BuildTargetModel
 * does not touch the database: it rebuilds every entity, column, key, index and relationship of
 * ExecutionsDbContext as the schema should look after Up. It does this in three passes over the
 * same entity names: first columns, keys and tables, then foreign keys and owned types, then the
 * collection navigations on the principal side. Warning CS8981 is switched off for the whole file
 * and switched back on after the namespace closes.
 */
#pragma warning disable CS8981 // The type name only contains lower-cased ascii characters. Such names may become reserved for the language.
using Microsoft.EntityFrameworkCore;
namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CalvaDor.ExecutionsV2.Persistence.ExecutionsDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20250505045940_AddTargetManifestToNewActionDispatcherExecution")]
    public class AddTargetManifestToNewActionDispatcherExecution : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The column is nullable even though the target model below marks TargetManifest as
            // required. It belongs to NewActionDispatcherExecution, which shares this table with
            // the other BaseDispatcherExecution discriminator values under table-per-hierarchy
            // mapping, and rows of those other types have no value to put in it. No default value
            // is given, so every row already in the table gets NULL when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "TargetManifest",
                schema: "Executions",
                table: "BaseDispatcherExecution",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Undoes Up by dropping the same column. Any TargetManifest values written since Up
            // ran are lost on rollback. The schema, table and column names must match Up exactly,
            // or the drop will not find the column.
            migrationBuilder.DropColumn(
                name: "TargetManifest",
                schema: "Executions",
                table: "BaseDispatcherExecution");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Nothing from here down issues a database operation. Changing this model alters no
            // schema, because only Up and Down do that. Tables without an explicit schema go to
            // Executions. The identifier limit of 128 matches SQL Server's limit, so generated
            // names for keys, indexes and constraints are shortened to fit it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "9.0.4")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets SQL Server identity columns as the default way to generate values for integer
            // keys. Every key in this model is a string or a Guid, so the setting only takes
            // effect if an integer key is added later.
            Microsoft.EntityFrameworkCore.SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entities are named by type-name strings rather than by CLR type, so the snapshot can
            // be built even after the classes change shape. Repeated Entity calls with the same
            // name later in the method add to the same entity. This first pass declares columns,
            // keys, indexes and tables only; relationships come in the second pass.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // String keys and indexed string foreign keys use nvarchar(450). At two bytes
                    // per character, 450 characters come to 900 bytes, which is SQL Server's size
                    // limit for an index key. nvarchar(max) cannot be an index key column, so it
                    // is used only for unindexed text.
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // IsRequired makes the column NOT NULL, so the database rejects an insert or
                    // update that leaves CorrelationId null.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsChildContextState")
                        .HasColumnType("bit");

                    // Foreign key to ProcessExecution, wired up in the relationship pass, where
                    // ProcessExecution exposes these rows as its TaskLogStates collection. It is
                    // nullable, so a log state can exist without a process. Its length of 450
                    // matches the string key of ProcessExecution.
                    b.Property<string>("ProcessExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // Foreign key to SensitiveValueMaskerState<WriteEventArgs>. That entity's
                    // string key uses the same nvarchar(450) type, so the two columns can be
                    // compared through the index below.
                    b.Property<string>("SensitiveValueMaskerStateId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    // An index is declared for each foreign key column, here and throughout the
                    // model. Entity Framework adds these by convention so that looking up the
                    // dependents of a principal can use an index.
                    b.HasIndex("ProcessExecutionId");

                    b.HasIndex("SensitiveValueMaskerStateId");

                    b.ToTable("TaskLogState", "Executions");
                });

            // Holds three nullable counters in its own columns. The same table row also stores
            // three owned parser states (DebugState, ErrorState, OutputState), which are
            // configured in the relationship pass. So four entity shapes share one table and one
            // key.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Nullable int, so a row can tell "no value" (NULL) apart from a count of 0.
                    // The same holds for Error and Output below.
                    b.Property<int?>("Debug")
                        .HasColumnType("int");

                    b.Property<int?>("Error")
                        .HasColumnType("int");

                    b.Property<int?>("Output")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("ScriptOutputFilterState", "Executions");
                });

            // Many of the identifier columns here, such as ActionExecutionId, MachineId and
            // StepExecutionId, are nvarchar(max) with no index and no relationship, so the
            // database does not link them to other tables. Of these columns, only ErrorId is a
            // foreign key. The owned ExecutionTargetDetails adds more columns to this same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // Required nvarchar(max) text. The database enforces only that it is non-null,
                    // not what it contains.
                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ChildTaskLogStateId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // rowversion columns change value on every insert and update, and
                    // ValueGeneratedOnAddOrUpdate tells Entity Framework to read the new value
                    // back after each save. As a concurrency token, its old value goes into the
                    // WHERE clause of every UPDATE and DELETE. If another writer changed the row
                    // first, no rows match and SaveChanges throws DbUpdateConcurrencyException.
                    // Every DataVersion below works the same way.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // Optional foreign key to KnownExecutionError, indexed further down. A null
                    // value means no error is linked.
                    b.Property<System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    // HasCompleted, HasPassedPrecheck and the two Running flags are plain bit
                    // columns. Nothing in the schema ties them to each other or to the attempt
                    // counters.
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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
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

                    // Stored as a non-null int. The schema does not cap it, so any limit on
                    // attempts must come from the code that increments it.
                    b.Property<int>("ToolExecutionAttempts")
                        .HasColumnType("int");

                    // A primitive collection: the list of strings is serialised as JSON into this
                    // single nvarchar(max) column, not into a child table. Because it is required,
                    // the column is never NULL, and an empty list is stored as an empty JSON
                    // array.
                    b.PrimitiveCollection<string>("ToolFlavourIdsRequired")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ToolInstallationAttempts")
                        .HasColumnType("int");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    // Primary key on the string Id. Nothing generates its value, so the code that
                    // creates the execution must assign it before insert.
                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            // ScriptExecution is the dependent in a one-to-one relationship with
            // CalamariExecution. The required CalamariExecutionId and the unique index below mean
            // each CalamariExecution has at most one script execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    // Required and sized nvarchar(450) because it is both a foreign key to the
                    // string key of CalamariExecution and part of a unique index.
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

                    b.Property<System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    // Nullable, so a row can hold no exit code at all, which is different from an
                    // exit code of 0.
                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Maps TimeSpan to SQL Server time, whose range stops below 24 hours. A
                    // timeout of one day or more cannot be stored in this column.
                    b.Property<System.TimeSpan?>("IsolationMutexTimeout")
                        .HasColumnType("time");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OutputVariables")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ScriptOutputActions")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional foreign key to ScriptOutputFilterState. Its size matches that
                    // entity's nvarchar(450) key.
                    b.Property<string>("ScriptOutputFilterStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Non-null int with no database default. A value must be supplied on insert; a
                    // new entity gets 0 from the CLR default.
                    b.Property<int>("StatusCheckIteration")
                        .HasColumnType("int");

                    b.Property<string>("StepExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    // Unique index on the foreign key. Inserting a second ScriptExecution with the
                    // same CalamariExecutionId fails with a unique-constraint violation, which is
                    // how the one-to-one rule is enforced in the database.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    // Index on the optional ScriptOutputFilterStateId. Several script executions
                    // may point at the same filter state, because this index is not unique.
                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            // Keyed by string. It belongs to a MachineExecution through MachineExecutionId, which
            // is indexed and sized to match that key. Its TransientErrorDetectionExecutionId links
            // it to the transient-error detection entity for action dispatchers.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // DeploymentTargetOnBehalfOf is nullable text. The separate
                    // UseDeploymentTargetOnBehalfOf bit column below is not tied to it by any
                    // constraint.
                    b.Property<string>("DeploymentTargetOnBehalfOf")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ExecutionOrder")
                        .HasColumnType("int");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // Required but nvarchar(max) and unindexed, so it is a stored value rather
                    // than a database relationship.
                    b.Property<string>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("TaskLogForActionAndTargetCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<System.Guid?>("TransientErrorDetectionExecutionId")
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

            // The Guid key has no value generation configured, so the creating code must set Id.
            // MaximumRetries, MinimumBackOffInSeconds and RetryAttempts are independent non-null
            // ints; nothing in the schema relates them.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    // Optional foreign key to BaseActionExecutorExecution. Since that is a
                    // table-per-hierarchy root, the row it points to may be of any subtype stored
                    // in that table.
                    b.Property<System.Guid?>("ActionExecutorExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("MaximumRetries")
                        .HasColumnType("int");

                    b.Property<int>("MinimumBackOffInSeconds")
                        .HasColumnType("int");

                    b.Property<int>("RetryAttempts")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ActionExecutorExecutionId");

                    b.ToTable("ActionRetryExecution", "Executions");
                });

            // Root of a table-per-hierarchy mapping: the base type and
            // EventBasedActionExecutorExecution share one table. The Discriminator column records
            // which type each row holds, and Entity Framework filters on it when querying a
            // subtype.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // Discriminator values must fit in 34 characters. For example,
                    // EventBasedActionExecutorExecution is 33 characters and fits. A new subtype
                    // whose name is longer would need the column widened by a migration.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseActionExecutorExecution", "Executions");

                    // Giving the base type its own discriminator value lets rows of the base type
                    // itself be stored, not only rows of its subtypes.
                    b.HasDiscriminator().HasValue("BaseActionExecutorExecution");

                    // Declares table-per-hierarchy explicitly, so subtype properties become extra
                    // columns in this one table rather than separate tables.
                    b.UseTphMappingStrategy();
                });

            // This is the table that Up changes. Both dispatcher subtypes live here:
            // EventBasedOldActionDispatcherExecution adds no columns, while
            // NewActionDispatcherExecution adds TargetManifest and its other properties as columns
            // of this same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // 55 characters leaves room above the longest current value:
                    // EventBasedOldActionDispatcherExecution is 38 characters and
                    // NewActionDispatcherExecution is 28.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(55)
                        .HasColumnType("nvarchar(55)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseDispatcherExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseDispatcherExecution");

                    b.UseTphMappingStrategy();
                });

            // Unlike the other hierarchy roots, this one has a non-nullable ExecutionErrorId.
            // Every interruption row must reference a KnownExecutionError, and the relationship
            // pass makes that link cascade on delete.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    // A non-nullable Guid, so the column is NOT NULL and every insert must carry
                    // the id of an existing error row.
                    b.Property<System.Guid>("ExecutionErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsInterruptionOutcomeRetryExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionErrorId");

                    b.ToTable("BaseInterruptionExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseInterruptionExecution");

                    b.UseTphMappingStrategy();
                });

            // Root for worker-leasing executions. The EventBasedWorkerLeasingExecution subtype
            // adds a Worker column and the owned WorkerLeasedDetails columns to this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // Discriminator limit of 34 characters: EventBasedWorkerLeasingExecution is 32
                    // characters and BaseWorkerLeasingExecution is 26.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsUsingPackageWorker")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseWorkerLeasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerLeasingExecution");

                    b.UseTphMappingStrategy();
                });

            // Mirrors the leasing root. Its only subtype stores its owned WorkerLeasedDetails
            // columns in this table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // EventBasedWorkerReleasingExecution is exactly 34 characters, the full width
                    // of this column. A subtype name even one character longer would not fit
                    // without widening it.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("BaseWorkerReleasingExecution", "Executions");

                    b.HasDiscriminator().HasValue("BaseWorkerReleasingExecution");

                    b.UseTphMappingStrategy();
                });

            // CurrentlyExecutingStepsExecution is the principal for
            // PlannedExecution<StepExecutionBase>, StepsExecutionParallelSlot and
            // KnownExecutionError through the collections configured at the end. ProcessExecution
            // points to it through CurrentlyExecutingStepsExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    // Stored as a plain int. Any mapping of these numbers to named values lives in
                    // the entity code, not in the schema.
                    b.Property<int>("OnTaskFailure")
                        .HasColumnType("int");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("CurrentlyExecutingStepsExecution", "Executions");
                });

            // Both links are optional Guid foreign keys: ExecutionId points into the
            // BaseDispatcherExecution hierarchy and InterruptionExecutionId into the
            // BaseInterruptionExecution hierarchy.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    // Another JSON-serialised string list in one required column. An empty list is
                    // stored as an empty array, not as NULL.
                    b.PrimitiveCollection<string>("RelatedDocumentIds")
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

            // Same columns as GuidanceForActionDispatcherExecution. The relationship pass points
            // its ExecutionId at ActionRetryExecution instead of a dispatcher execution, so the
            // two guidance entities are not interchangeable even though their tables look alike.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.PrimitiveCollection<string>("RelatedDocumentIds")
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

            // String-keyed. It is the principal for the ActionExecutions collection and is
            // referenced as WorkItem by PlannedExecution<MachineExecution>, which is why that
            // WorkItemId is nvarchar(450).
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

                    b.HasKey("Id");

                    b.ToTable("MachineExecution", "Executions");
                });

            // A slot belongs to a ParallelMachineExecution and can hold one current planned
            // execution. Both foreign keys are nullable, so a slot may be empty or unattached.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("MachineExecutionParallelSlot", "Executions");
                });

            // Has the same columns as CurrentlyExecutingStepsExecution and
            // ParallelRetentionExecution. It owns the PlannedExecutions, ParallelExecutionSlots
            // and AllErrors collections wired up in the later passes.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("OnTaskFailure")
                        .HasColumnType("int");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ParallelMachineExecution", "Executions");
                });

            // A closed generic type registered as its own entity. Its table name keeps the angle
            // brackets, so raw SQL against it must quote the name, for example
            // [Executions].[PlannedExecution<MachineExecution>].
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    // Optional and sized to the MachineExecution string key, since it is the
                    // foreign key behind the WorkItem navigation.
                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // Same shape as the machine planned execution, but it hangs off
            // ParallelRetentionExecution and its WorkItem is a MachineRetentionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution>", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid?>("ParallelRetentionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelRetentionExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineRetentionExecution>", "Executions");
                });

            // Its WorkItemId targets StepExecutionBase, the root of a table-per-hierarchy mapping.
            // So a planned step can refer to any step subtype stored in that table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional foreign key to CurrentlyExecutingStepsExecution, backing that
                    // entity's PlannedExecutions collection.
                    b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<StepExecutionBase>", "Executions");
                });

            // Same columns as the other guidance entities, apart from the type of ExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    // A string here, not a Guid, because its principal RetentionPolicyExecution
                    // has an nvarchar(450) key. The foreign key column must have the same type as
                    // the key it references.
                    b.Property<string>("ExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<System.Guid?>("InterruptionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsGuidanceEnabled")
                        .HasColumnType("bit");

                    b.PrimitiveCollection<string>("RelatedDocumentIds")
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

            // String-keyed. It is the WorkItem of PlannedExecution<MachineRetentionExecution> and
            // links to its transient-error detection through TransientErrorDetectionExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ChildBlockCorrelationId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A non-null int. The schema does not check it against the contents of
                    // RetentionPolicySets, so any bound must be enforced by the code that uses it.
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

                    // RetentionPeriodQuantityToKeep and RetentionPeriodUnit are two separate
                    // non-null ints. The database does not relate them or limit their range.
                    b.Property<int>("RetentionPeriodQuantityToKeep")
                        .HasColumnType("int");

                    b.Property<int>("RetentionPeriodUnit")
                        .HasColumnType("int");

                    b.Property<string>("RetentionPolicySets")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<System.Guid?>("TransientErrorDetectionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("TransientErrorDetectionExecutionId");

                    b.ToTable("MachineRetentionExecution", "Executions");
                });

            // Parallel container for retention work, laid out like ParallelMachineExecution, with
            // its own planned executions, slots and errors.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("OnTaskFailure")
                        .HasColumnType("int");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ParallelRetentionExecution", "Executions");
                });

            // Slot for retention work. CurrentExecutionId points to
            // PlannedExecution<MachineRetentionExecution> and ParallelRetentionExecutionId to the
            // owning container; both may be null.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionParallelSlot", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ParallelRetentionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelRetentionExecutionId");

                    b.ToTable("RetentionParallelSlot", "Executions");
                });

            // Holds only a key, a rowversion and a completion flag.
            // GuidanceForMachineRetentionExecution refers to it through a string foreign key.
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

                    b.HasKey("Id");

                    b.ToTable("RetentionPolicyExecution", "Executions");
                });

            // Its ExecutionId points to GuidanceForMachineRetentionExecution, forming the chain
            // MachineRetentionExecution → this detection → guidance → RetentionPolicyExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForMachineRetentionExecution", "Executions");
                });

            // Slot for step execution. It belongs to a CurrentlyExecutingStepsExecution and can
            // hold one PlannedExecution<StepExecutionBase>.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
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

            // Sits between ActionExecution and GuidanceForActionDispatcherExecution:
            // ActionExecution refers to this entity, and this entity's ExecutionId refers to the
            // guidance.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionId");

                    b.ToTable("TransientErrorDetectionForActionDispatcherExecution", "Executions");
                });

            // Has no rowversion, so updates to an error row are not checked for concurrent
            // changes. An error can belong to a CurrentlyExecutingStepsExecution, a
            // ParallelMachineExecution or a ParallelRetentionExecution through three separate
            // nullable foreign keys, and can chain to another error through InnerErrorId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    // Self-referencing foreign key. For example, error A whose InnerErrorId holds
                    // B's Id, with B's InnerErrorId null, forms a chain A → B that ends at B.
                    b.Property<System.Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<System.Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("ParallelRetentionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.HasIndex("InnerErrorId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("ParallelRetentionExecutionId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            // String-keyed and without a rowversion. It belongs to a PackageAcquisitionExecution
            // through PackageAcquisitionExecutionId and may reference the CalamariExecution used
            // to register the package.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Sized nvarchar(450) to match the CalamariExecution string key it references.
                    b.Property<string>("CalamariExecutionForRegisteringPackageId")
                        .HasColumnType("nvarchar(450)");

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

                    b.Property<string>("ProcessExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

            // Mapped to the table ProcessExecutions, whose name differs from the entity type name,
            // unlike most tables here. Raw SQL must use the plural table name.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // datetimeoffset keeps the UTC offset with each value. Created and
                    // LastModified are non-null, while FinalStepCompletedAt below may be null.
                    b.Property<System.DateTimeOffset>("Created")
                        .HasColumnType("datetimeoffset");

                    b.Property<System.Guid?>("CurrentlyExecutingStepsExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    // IsCancelled, IsCancelling and IsCompleted are separate bit columns. The
                    // schema does not stop them from being set together.
                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelling")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<System.DateTimeOffset>("LastModified")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Plan")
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

                    b.Property<string>("Tags")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // WorkerLeases may be NULL, whereas WorkerPools below is required, so only
                    // WorkerPools is guaranteed a value on every row.
                    b.Property<string>("WorkerLeases")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerPools")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("CurrentlyExecutingStepsExecutionId");

                    b.ToTable("ProcessExecutions", "Executions");
                });

            // Root of the step hierarchy. ProcessStepExecution, ApplyRetentionStepExecution,
            // PackageAcquisitionExecution and ReleasePackageLocksStepExecution share this table.
            // The root declares no DataVersion; each of those four subtypes declares its own.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Discriminator limit of 34 characters: ReleasePackageLocksStepExecution is
                    // the longest current value at 32 characters.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<System.Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // A required nvarchar(max) column. Only its non-null status is enforced by the
                    // schema.
                    b.Property<string>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");

                    b.UseTphMappingStrategy();
                });

            // The only keys in this model with ValueGeneratedOnAdd are here and on
            // ServiceMessageProperty: Entity Framework generates a Guid on add when none is set.
            // Every other Guid key must be assigned by the code that creates the row.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional foreign key to the ScriptExecution string key, backing its
                    // ServiceMessages collection.
                    b.Property<string>("ScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ScriptExecutionId");

                    b.ToTable("ServiceMessage", "Executions");
                });

            // A name/value pair attached to a ServiceMessage through the optional
            // ServiceMessageId. Its key is generated in the same way as ServiceMessage's.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<System.Guid?>("ServiceMessageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ServiceMessageId");

                    b.ToTable("ServiceMessageProperty", "Executions");
                });

            // Another closed generic entity with angle brackets in its table name. It refers to
            // SensitiveDataMaskState<WriteEventArgs> through an indexed string foreign key.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnType("nvarchar(450)");

                    // Required text column, so a masker state row always has a non-null value
                    // here.
                    b.Property<string>("SensitiveValues")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>", "Executions");
                });

            // Category and ProgressPercentage are non-null ints with no range check in the schema.
            // DeferredActionArgs points at rows of this table through ActionArgsId.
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

                    // Non-null int. The schema does not require Order to be unique within one mask
                    // state.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property name SensitiveDataMaskStateId differs from the column name
                    // SensitiveDataMaskState<WriteEventArgs>Id. Raw SQL must use the column name,
                    // while LINQ queries use the property name.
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

            // Principal for DeferredActionArgsList, and referenced by
            // SensitiveValueMaskerState<WriteEventArgs> through SensitiveDataMaskStateId.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>", "Executions");
                });

            // HasBaseType places this subtype's rows in the BaseActionExecutorExecution table.
            // ActionHandlerName is required on the entity, but, as with TargetManifest, a subtype
            // column in a shared table cannot be NOT NULL while rows of the base type leave it
            // empty.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionExecutorExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution");

                    b.Property<string>("ActionHandlerName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Optional foreign key to CalamariExecution. It is indexed below like every
                    // other foreign key.
                    b.Property<string>("CalamariExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasIndex("CalamariExecutionId");

                    b.HasDiscriminator().HasValue("EventBasedActionExecutorExecution");
                });

            // Adds only a discriminator value. Rows of this type leave every
            // NewActionDispatcherExecution column, including the new TargetManifest, as NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedOldActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.HasDiscriminator().HasValue("EventBasedOldActionDispatcherExecution");
                });

            // All of these properties become columns of BaseDispatcherExecution. Its four optional
            // Guid foreign keys point to an error, a guidance entity and the worker leasing and
            // releasing hierarchies.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution");

                    b.Property<System.Guid?>("ErrorDetectedId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("GuidanceForNewActionDispatcherExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsExecutingOnDeploymentTarget")
                        .HasColumnType("bit");

                    b.Property<bool>("RequiresRetentionPolicyPlanning")
                        .HasColumnType("bit");

                    // The property this migration adds. It is required on the entity while its
                    // column in Up is nullable: the required flag describes
                    // NewActionDispatcherExecution, and the shared table cannot enforce it for
                    // rows with other discriminator values.
                    b.Property<string>("TargetManifest")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Points into the BaseWorkerLeasingExecution hierarchy, so the referenced row
                    // may be any leasing subtype. WorkerReleasingExecutionId below does the same
                    // for releasing.
                    b.Property<System.Guid?>("WorkerLeasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<System.Guid?>("WorkerReleasingExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ErrorDetectedId");

                    b.HasIndex("GuidanceForNewActionDispatcherExecutionId");

                    b.HasIndex("WorkerLeasingExecutionId");

                    b.HasIndex("WorkerReleasingExecutionId");

                    // This discriminator value is what Entity Framework filters on when it queries
                    // NewActionDispatcherExecution, so rows saved with another value never appear
                    // as this type.
                    b.HasDiscriminator().HasValue("NewActionDispatcherExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NoOpEventBasedInterruptionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution");

                    b.HasDiscriminator().HasValue("NoOpEventBasedInterruptionExecution");
                });

            // Adds a nullable Worker column to the BaseWorkerLeasingExecution table. Its owned
            // WorkerLeasedDetails columns are configured in the relationship pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution");

                    b.Property<string>("Worker")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("EventBasedWorkerLeasingExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution");

                    b.HasDiscriminator().HasValue("EventBasedWorkerReleasingExecution");
                });

            // This step subtype declares its own DataVersion token and adds an optional link to a
            // ParallelMachineExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasDiscriminator().HasValue("ProcessStepExecution");
                });

            // Declares its own DataVersion and an optional, indexed link to a
            // ParallelRetentionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<System.Guid?>("ParallelRetentionExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasIndex("ParallelRetentionExecutionId");

                    b.HasDiscriminator().HasValue("ApplyRetentionStepExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    // Stored as a non-null int. The meaning of each phase number belongs to the
                    // entity code.
                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable text rather than a foreign key: no relationship refers to this
                    // column, so it does not link to the worker-leasing table.
                    b.Property<string>("PackageWorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator().HasValue("PackageAcquisitionExecution");
                });

            // Adds a rowversion and one success flag to the shared step table.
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

            // Second pass: relationships. Passing null as the navigation name means TaskLogState
            // has no reference back to ProcessExecution; only ProcessExecution's TaskLogStates
            // collection is navigable. No OnDelete is given here, so the optional link does not
            // cascade.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.ProcessExecution", null)
                        .WithMany("TaskLogStates")
                        .HasForeignKey("ProcessExecutionId");

                    // A one-way reference: many TaskLogState rows may share one masker state,
                    // which has no collection pointing back.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveValueMaskerState")
                        .WithMany()
                        .HasForeignKey("SensitiveValueMaskerStateId");

                    b.Navigation("SensitiveValueMaskerState");
                });

            // The same ServiceMessageParserState type is owned three times under different
            // navigation names. Each instance gets its own set of columns in
            // ScriptOutputFilterState, named after its navigation by convention (for example
            // DebugState_BufferString), so the three never collide.
            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
                {
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            // The owned state's key is the owner's Id, so owner and owned data sit
                            // in one row (table splitting) and are inserted, updated and deleted
                            // together.
                            b1.HasKey("ScriptOutputFilterStateId");

                            b1.ToTable("ScriptOutputFilterState", "Executions");

                            b1.WithOwner()
                                .HasForeignKey("ScriptOutputFilterStateId");
                        });

                    // Identical to DebugState apart from the navigation name, which gives these
                    // columns their own prefix in the same table.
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

                    // The third owned parser state. Together with the two above, it adds three
                    // BufferString and three State columns to the row.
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

                    // All three owned states are required, so every ScriptOutputFilterState must
                    // carry a DebugState, an ErrorState and an OutputState, and their required
                    // properties map to non-null columns.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            // Both links are one-way. Error points to KnownExecutionError without a matching
            // collection. ExecutionTargetDetails is owned and stored in the CalamariExecution
            // table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // Owned type keyed by the owner's Id and stored in the owner's row. It is not
                    // marked required, so its columns can be NULL; a CalamariExecution may then
                    // have no target details.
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
                    // Required one-to-one with cascade delete: deleting a CalamariExecution
                    // deletes its ScriptExecution in the database, and Entity Framework deletes
                    // tracked ones too. The ScriptExecution has no navigation back; the principal
                    // reaches it as CurrentScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional one-way link to an error, with no cascade, like the other ErrorId
                    // relationships.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            // ActionExecution is reachable from MachineExecution's ActionExecutions collection,
            // but has no reference back itself.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId");

                    // One-way reference to the action-dispatcher transient-error detection.
                    // Several action executions could share one detection row, since the link is
                    // many-to-one.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId");

                    b.Navigation("TransientErrorDetectionExecution");
                });

            // Because the target is the root of a table-per-hierarchy mapping, loading this
            // navigation returns whichever subtype the discriminator of the referenced row names.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseActionExecutorExecution", "ActionExecutorExecution")
                        .WithMany()
                        .HasForeignKey("ActionExecutorExecutionId");

                    b.Navigation("ActionExecutorExecution");
                });

            // The only cascading link apart from ScriptExecution: deleting a KnownExecutionError
            // also deletes every interruption execution whose ExecutionErrorId points to it.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ExecutionError")
                        .WithMany()
                        .HasForeignKey("ExecutionErrorId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ExecutionError");
                });

            // Both navigations are optional. Execution loads any subtype of
            // BaseDispatcherExecution, InterruptionExecution any subtype of
            // BaseInterruptionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId");

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            // Here Execution is an ActionRetryExecution rather than a dispatcher. This gives the
            // chain NewActionDispatcherExecution → guidance → ActionRetryExecution → action
            // executor execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionRetryExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId");

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            // CurrentExecution names the planned execution the slot is working on. The second
            // relationship attaches the slot to its container's ParallelExecutionSlots collection,
            // with no reference back.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.Navigation("CurrentExecution");
                });

            // A planned machine execution belongs to a container's PlannedExecutions and points to
            // the MachineExecution it represents through WorkItem.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId");

                    b.Navigation("WorkItem");
                });

            // The retention counterpart of the machine planned execution: the container is a
            // ParallelRetentionExecution and the work item is a MachineRetentionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution>", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelRetentionExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId");

                    b.Navigation("WorkItem");
                });

            // WorkItem targets the step hierarchy root, so a planned step loads as whichever
            // StepExecutionBase subtype its row's discriminator names.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecutionBase", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId");

                    b.Navigation("WorkItem");
                });

            // Execution resolves through the string foreign key to RetentionPolicyExecution.
            // InterruptionExecution shares the interruption hierarchy with the other guidance
            // types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionPolicyExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseInterruptionExecution", "InterruptionExecution")
                        .WithMany()
                        .HasForeignKey("InterruptionExecutionId");

                    b.Navigation("Execution");

                    b.Navigation("InterruptionExecution");
                });

            // One-way, optional link from a machine retention execution to its transient-error
            // detection.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", "TransientErrorDetectionExecution")
                        .WithMany()
                        .HasForeignKey("TransientErrorDetectionExecutionId");

                    b.Navigation("TransientErrorDetectionExecution");
                });

            // Same arrangement as the machine slot, applied to retention planned executions and
            // their container.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.RetentionParallelSlot", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.MachineRetentionExecution>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("ParallelRetentionExecutionId");

                    b.Navigation("CurrentExecution");
                });

            // Optional link onward to the retention guidance. There is no collection pointing
            // back.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.TransientErrorDetectionForMachineRetentionExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.GuidanceForMachineRetentionExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.Navigation("Execution");
                });

            // Same arrangement as the other slots: the current planned step is reachable as
            // CurrentExecution, and the container sees the slot through ParallelExecutionSlots.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepsExecutionParallelSlot", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.StepExecutionBase>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                    b.Navigation("CurrentExecution");
                });

            // Completes the chain ActionExecution → transient-error detection →
            // GuidanceForActionDispatcherExecution → dispatcher execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.TransientErrorDetectionForActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForActionDispatcherExecution", "Execution")
                        .WithMany()
                        .HasForeignKey("ExecutionId");

                    b.Navigation("Execution");
                });

            // The three container relationships are independent nullable foreign keys. The schema
            // does not stop one error row from being listed in more than one container's
            // AllErrors.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                    // The self-reference has no cascade. A chain therefore survives the deletion
                    // of an outer error only if the database allows the inner row to stay, and
                    // deleting an inner error that others still reference is not cascaded to them.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("ParallelRetentionExecutionId");

                    b.Navigation("InnerError");
                });

            // CalamariExecutionForRegisteringPackage is a one-way optional reference. The second
            // relationship attaches the plan to PackageAcquisitionExecution's
            // AcquisitionTaskPlanExecutions.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    b.Navigation("CalamariExecutionForRegisteringPackage");
                });

            // Optional one-way link from the process to the steps execution currently running.
            // Many processes could point at the same row, since it is many-to-one.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", "CurrentlyExecutingStepsExecution")
                        .WithMany()
                        .HasForeignKey("CurrentlyExecutingStepsExecutionId");

                    b.Navigation("CurrentlyExecutingStepsExecution");
                });

            // Configured on the hierarchy root, so every step subtype inherits the optional Error
            // navigation.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.Navigation("Error");
                });

            // Attaches service messages to ScriptExecution.ServiceMessages. The message itself has
            // no navigation back to its script execution.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            // Attaches properties to ServiceMessage.PropertiesList, again with no reference back.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            // Optional one-way reference from the masker state to a
            // SensitiveDataMaskState<WriteEventArgs>.
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            // ActionArgs is a one-way reference to WriteEventArgs. The second relationship places
            // each deferred action into its mask state's DeferredActionArgsList through the column
            // with the explicit name configured earlier.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // Configured on the subtype, so only EventBasedActionExecutorExecution rows have a
            // CalamariExecution to load. Other rows in the shared table leave CalamariExecutionId
            // NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedActionExecutorExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecution")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionId");

                    b.Navigation("CalamariExecution");
                });

            // All four references are optional and one-way. Each foreign key column lives in the
            // BaseDispatcherExecution table and is NULL for rows of other dispatcher types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.NewActionDispatcherExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "ErrorDetected")
                        .WithMany()
                        .HasForeignKey("ErrorDetectedId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.GuidanceForNewActionDispatcherExecution", "GuidanceForNewActionDispatcherExecution")
                        .WithMany()
                        .HasForeignKey("GuidanceForNewActionDispatcherExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerLeasingExecution", "WorkerLeasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerLeasingExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.BaseWorkerReleasingExecution", "WorkerReleasingExecution")
                        .WithMany()
                        .HasForeignKey("WorkerReleasingExecutionId");

                    b.Navigation("ErrorDetected");

                    b.Navigation("GuidanceForNewActionDispatcherExecution");

                    b.Navigation("WorkerLeasingExecution");

                    b.Navigation("WorkerReleasingExecution");
                });

            // WorkerLeasedDetails is owned by a subtype and stored in the
            // BaseWorkerLeasingExecution table, keyed by the owner's Id. Owner and owned data
            // therefore share one row per leasing execution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerLeasingExecution", b =>
                {
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                        {
                            b1.Property<System.Guid>("EventBasedWorkerLeasingExecutionId")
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

                            // A shadow property added because owner and owned type share a table.
                            // It maps onto the same DataVersion column, so saving either part
                            // checks and refreshes the one rowversion of the row.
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

            // The same WorkerLeasedDetails type is owned again, separately, in the releasing
            // table. Its key column is named after the releasing owner, so the two ownerships do
            // not share rows.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.EventBasedWorkerReleasingExecution", b =>
                {
                    b.OwnsOne("CalvaDor.ExecutionsV2.Model.Executions.WorkerLeasedDetails", "WorkerLeasedDetails", b1 =>
                        {
                            b1.Property<System.Guid>("EventBasedWorkerReleasingExecutionId")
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

                            // Same shadow token as in the leasing table, tying the owned columns
                            // to the releasing row's DataVersion.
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

            // Optional link from a process step to the parallel machine execution it drives. There
            // is no collection on the other side.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.Navigation("ParallelMachineExecution");
                });

            // The retention step's optional link to its ParallelRetentionExecution, configured on
            // the subtype so other steps leave the column NULL.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ApplyRetentionStepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", "ParallelRetentionExecution")
                        .WithMany()
                        .HasForeignKey("ParallelRetentionExecutionId");

                    b.Navigation("ParallelRetentionExecution");
                });

            // Third pass: principal-side navigations. Marking CurrentScriptExecution required
            // states that a CalamariExecution is expected to have its ScriptExecution, matching
            // the required, cascading foreign key on the dependent side.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            // ServiceMessages is the inverse of the ScriptExecutionId relationship declared in the
            // second pass.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            // Exposes the three collections whose foreign keys were declared on
            // KnownExecutionError, StepsExecutionParallelSlot and
            // PlannedExecution<StepExecutionBase>.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.CurrentlyExecutingStepsExecution", b =>
                {
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            // ActionExecutions is the inverse of the optional MachineExecutionId on
            // ActionExecution.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Navigation("ActionExecutions");
                });

            // The machine container sees its errors, slots and planned executions through these
            // collections. All of them rest on nullable foreign keys, so each collection may be
            // empty.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            // The same three collections for the retention container, resting on
            // ParallelRetentionExecutionId columns in three different tables.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep.ParallelRetentionExecution", b =>
                {
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            // TaskLogStates collects the log states whose ProcessExecutionId matches this
            // process's Id.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.ProcessExecution", b =>
                {
                    b.Navigation("TaskLogStates");
                });

            // PropertiesList is the inverse of ServiceMessageProperty.ServiceMessageId.
            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            // DeferredActionArgsList is filled from the column named
            // SensitiveDataMaskState<WriteEventArgs>Id, not from one named after the property.
            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            // Configured on the subtype, so only PackageAcquisitionExecution rows in the shared
            // step table have acquisition task plans attached.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore CS8981 // The type name only contains lower-cased ascii characters. Such names may become reserved for the language.
