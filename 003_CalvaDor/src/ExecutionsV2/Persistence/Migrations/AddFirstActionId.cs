/*
 * Adds a nullable FirstActionId text column to the Executions.StepExecutionBase table, drops it
 * again on rollback, and records the whole entity model as it stands once that column exists.
 * Entity Framework Core runs Up when the database moves forward past this migration and Down when
 * it is rolled back below it. The identifier in the Migration attribute places it among the other
 * migrations for ExecutionsDbContext. BuildTargetModel rebuilds the model in three passes over
 * entity types named by strings. The first pass declares each entity's columns, keys and indexes.
 * The second adds relationships and owned types, and the third adds the collection navigations on
 * the principal side.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20240730041428_AddFirstActionId")]
    public class AddFirstActionId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable even though the model below marks FirstActionId as required
            // on PackageAcquisitionExecution. Every step type shares this one table
            // (table-per-hierarchy), so rows with other discriminator values have nothing to store
            // here. Rows that already exist when Up runs get NULL, because no default value is
            // given.
            migrationBuilder.AddColumn<string>(
                "FirstActionId",
                "StepExecutionBase",
                "nvarchar(max)",
                schema: "Executions",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every value stored in the column, and nothing here copies
            // those values elsewhere first. The schema is passed positionally and matches the
            // Executions schema named in Up.
            migrationBuilder.DropColumn("FirstActionId",
                "StepExecutionBase",
                "Executions");
        }

        /// <summary>
        /// Describes the complete model after Up has run, not just the one changed column, so
        /// entities this migration leaves alone appear too. Entity types are named by fully
        /// qualified strings, so this method compiles without referencing the entity classes
        /// themselves.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Executions becomes the default schema, and each ToTable call below also names it
            // explicitly. The limit of 128 is SQL Server's identifier length; EF shortens any
            // generated key, index or constraint name that would exceed it.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server IDENTITY the default value-generation strategy for integer keys.
            // Every key declared in this model is a string or a Guid, so the setting changes none
            // of the columns shown here.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // Keys and indexed foreign keys use nvarchar(450) rather than nvarchar(max)
                // because SQL Server cannot use a max-length column as an index key. At 2 bytes
                // per character, 450 characters come to 900 bytes, the index key size limit.
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("SensitiveValueMaskerStateId")
                    .HasColumnType("nvarchar(450)");

                b.HasKey("Id");

                // This index backs the optional link to the masker state that the relationship
                // pass declares further down.
                b.HasIndex("SensitiveValueMaskerStateId");

                b.ToTable("TaskLogState",
                    "Executions");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // These three nullable ints are separate from the owned DebugState, ErrorState and
                // OutputState. Those owned states are declared in the relationship pass and are
                // stored in this same table.
                b.Property<int?>("Debug")
                    .HasColumnType("int");

                b.Property<int?>("Error")
                    .HasColumnType("int");

                b.Property<int?>("Output")
                    .HasColumnType("int");

                b.HasKey("Id");

                b.ToTable("ScriptOutputFilterState",
                    "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("BootstrapperScriptGeneratorName")
                        .HasColumnType("nvarchar(max)");

                    // IsRequired maps to a NOT NULL column. String properties without it, such as
                    // BootstrapperScriptGeneratorName above, allow NULL.
                    b.Property<string>("CalamariExecutionParameters")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CurrentScriptExecutionId")
                        .HasColumnType("nvarchar(450)");

                    // SQL Server rewrites a rowversion value on every insert and update. Because
                    // this column is a concurrency token, EF puts the value it loaded into the
                    // WHERE clause of its UPDATE and DELETE statements. When two saves race on one
                    // row, the second matches no row, and EF reports a concurrency conflict
                    // (DbUpdateConcurrencyException) instead of overwriting the first save.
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

                    // Sized for indexing because it is the required foreign key to
                    // MachineExecution. The same-named property on ScriptExecution is
                    // nvarchar(max) and has no relationship configured in this model.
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

                    // Required here, whereas the TaskLogStateId on DeploymentExecution is
                    // optional. Every CalamariExecution row must therefore point at an existing
                    // TaskLogState.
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

                    // Supports the optional CurrentScriptExecution reference, whose target is a
                    // ScriptExecution row.
                    b.HasIndex("CurrentScriptExecutionId");

                    b.HasIndex("MachineExecutionId");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("CalamariExecution",
                        "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                b =>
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

                    // Stored as bigint because the property is a long, so the counter can grow
                    // past the range of int.
                    b.Property<long>("LastLogLine")
                        .HasColumnType("bigint");

                    b.Property<string>("MachineExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("MachineId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // An optional foreign key, so a ScriptExecution may exist without a
                    // ScriptOutputFilterState.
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

                    b.ToTable("ScriptExecution",
                        "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // DateTimeOffset maps to datetimeoffset, which keeps the UTC offset alongside
                    // the time. FinalStepCompletedAt below is the nullable counterpart.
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

                    // An optional foreign key, unlike the required TaskLogStateId on
                    // CalamariExecution.
                    b.Property<string>("TaskLogStateId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("WorkerLeases")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("TaskLogStateId");

                    b.ToTable("DeploymentExecutions",
                        "Executions");
                });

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

                // Sized for indexing because it is the required foreign key to StepExecution
                // declared in the relationship pass.
                b.Property<string>("StepExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                b.Property<string>("WorkerLeasingExecution")
                    .HasColumnType("nvarchar(max)");

                b.HasKey("Id");

                b.HasIndex("StepExecutionId");

                b.ToTable("MachineExecution",
                    "Executions");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                b.Property<string>("Id")
                    .HasColumnType("nvarchar(450)");

                // Every row in the step hierarchy belongs to one DeploymentExecution through this
                // required, indexed foreign key.
                b.Property<string>("DeploymentExecutionId")
                    .IsRequired()
                    .HasColumnType("nvarchar(450)");

                // The longest discriminator value set in this model is
                // ReleasePackageLocksStepExecution, at 32 characters, so it fits within 34. A
                // subtype name longer than 34 characters would not fit in this column.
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

                b.ToTable("StepExecutionBase",
                    "Executions");

                // Rows of the base type itself store StepExecutionBase as their discriminator.
                b.HasDiscriminator()
                    .HasValue("StepExecutionBase");

                // The base type and its three subtypes all live in this one table, and each
                // subtype's columns are added to it. That is why Up puts FirstActionId on
                // StepExecutionBase rather than on a table of its own.
                b.UseTphMappingStrategy();
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b =>
                {
                    // EF supplies the Guid key on insert when the application has not set one, so
                    // no database default is needed.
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

                    b.ToTable("ServiceMessage",
                        "Executions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty",
                b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Nullable, so property rows may exist without a parent ServiceMessage.
                    b.Property<Guid?>("ServiceMessageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ServiceMessageId");

                    b.ToTable("ServiceMessageProperty",
                        "Executions");
                });

            // The entity type name is a closed generic type. The table name at the end of this
            // block keeps the angle brackets, so hand-written SQL must quote it, as in
            // [SensitiveValueMaskerState<WriteEventArgs>].
            modelBuilder.Entity("Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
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

                    b.ToTable("SensitiveValueMaskerState<WriteEventArgs>",
                        "Executions");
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

                b.ToTable("WriteEventArgs",
                    "Executions");
            });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("ActionArgsId")
                        .HasColumnType("nvarchar(450)");

                    // A plain int column. The model puts no index or uniqueness rule on it.
                    b.Property<int>("Order")
                        .HasColumnType("int");

                    // The property name differs from the column name here, and the column name
                    // contains angle brackets, so raw SQL must quote it.
                    b.Property<string>("SensitiveDataMaskStateId")
                        .HasColumnName("SensitiveDataMaskState<WriteEventArgs>Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("SerialisedText")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("ActionArgsId");

                    b.HasIndex("SensitiveDataMaskStateId");

                    b.ToTable("DeferredActionArgs<WriteEventArgs>",
                        "Executions");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("LastSearchPath")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.ToTable("SensitiveDataMaskState<WriteEventArgs>",
                        "Executions");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution",
                b =>
                {
                    // Inherits Id, DeploymentExecutionId, Discriminator,
                    // FailureOccurredAtStepLevel and LogCorrelationId from the base type. It has
                    // no table of its own; its properties become columns in StepExecutionBase.
                    b.HasBaseType(
                        "CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    // This is the property whose column Up adds.
                    b.Property<string>("FirstActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    // Rows of this subtype are recognised by this discriminator value.
                    b.HasDiscriminator()
                        .HasValue("PackageAcquisitionExecution");
                });

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.PackageAcquisition.ReleasePackageLocksStepExecution",
                b =>
                {
                    b.HasBaseType(
                        "CalvaDor.ExecutionsV2.Model.StepExecutionBase");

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

            modelBuilder.Entity(
                "CalvaDor.ExecutionsV2.Model.StepExecution",
                b =>
                {
                    b.HasBaseType(
                        "CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<string>("ServerTaskCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasDiscriminator()
                        .HasValue("StepExecution");
                });

            // The second pass begins here. Each entity is revisited to declare its relationships
            // and owned types, now that every entity type they name has already been declared
            // above.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
            {
                // No OnDelete is given for this optional link, so EF's default for optional
                // relationships, ClientSetNull, applies. The database constraint takes no action,
                // and EF sets the foreign key to null only on dependents it is tracking. Deleting
                // a masker state that untracked TaskLogState rows still reference is therefore
                // rejected by the database.
                b.HasOne(
                        "Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                        "SensitiveValueMaskerState")
                    .WithMany()
                    .HasForeignKey("SensitiveValueMaskerStateId");

                b.Navigation("SensitiveValueMaskerState");
            });

            modelBuilder.Entity("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", b =>
            {
                // Owned types are stored in the owner's table (table splitting), keyed by the
                // owner's Id. The same type is owned three times under different navigations, so
                // each gets its own set of columns. By EF convention these are prefixed with the
                // navigation name, for example DebugState_BufferString and DebugState_State.
                b.OwnsOne(
                    "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                    "DebugState",
                    b1 =>
                    {
                        b1.Property<string>("ScriptOutputFilterStateId")
                            .HasColumnType("nvarchar(450)");

                        b1.Property<string>("BufferString")
                            .IsRequired()
                            .HasColumnType("nvarchar(max)");

                        b1.Property<int>("State")
                            .HasColumnType("int");

                        b1.HasKey("ScriptOutputFilterStateId");

                        b1.ToTable("ScriptOutputFilterState",
                            "Executions");

                        b1.WithOwner()
                            .HasForeignKey("ScriptOutputFilterStateId");
                    });

                b.OwnsOne(
                    "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                    "ErrorState",
                    b1 =>
                    {
                        b1.Property<string>("ScriptOutputFilterStateId")
                            .HasColumnType("nvarchar(450)");

                        b1.Property<string>("BufferString")
                            .IsRequired()
                            .HasColumnType("nvarchar(max)");

                        b1.Property<int>("State")
                            .HasColumnType("int");

                        b1.HasKey("ScriptOutputFilterStateId");

                        b1.ToTable("ScriptOutputFilterState",
                            "Executions");

                        b1.WithOwner()
                            .HasForeignKey("ScriptOutputFilterStateId");
                    });

                b.OwnsOne(
                    "Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState",
                    "OutputState",
                    b1 =>
                    {
                        b1.Property<string>("ScriptOutputFilterStateId")
                            .HasColumnType("nvarchar(450)");

                        b1.Property<string>("BufferString")
                            .IsRequired()
                            .HasColumnType("nvarchar(max)");

                        b1.Property<int>("State")
                            .HasColumnType("int");

                        b1.HasKey("ScriptOutputFilterStateId");

                        b1.ToTable("ScriptOutputFilterState",
                            "Executions");

                        b1.WithOwner()
                            .HasForeignKey("ScriptOutputFilterStateId");
                    });

                // Marking the owned navigations required means every ScriptOutputFilterState row
                // carries all three parser states. Their non-nullable properties, BufferString and
                // State, then map to NOT NULL columns.
                b.Navigation("DebugState")
                    .IsRequired();

                b.Navigation("ErrorState")
                    .IsRequired();

                b.Navigation("OutputState")
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution",
                b =>
                {
                    // WithMany has no inverse navigation, so several CalamariExecution rows may
                    // point at the same ScriptExecution as their current one.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                            "CurrentScriptExecution")
                        .WithMany()
                        .HasForeignKey("CurrentScriptExecutionId");

                    // The null navigation name means CalamariExecution has no property pointing
                    // back. The principal exposes the collection CalamariExecutions instead, which
                    // is declared in the third pass. Deleting a MachineExecution deletes its
                    // CalamariExecution rows in the database.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.MachineExecution", null)
                        .WithMany("CalamariExecutions")
                        .HasForeignKey("MachineExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Required and cascading, so deleting a TaskLogState deletes every
                    // CalamariExecution that points at it.
                    b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                        .WithMany()
                        .HasForeignKey("TaskLogStateId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Stored in the CalamariExecution table and keyed by the owner's Id. Unlike
                    // the three parser states above, this navigation is not marked required, so a
                    // CalamariExecution may have no target details.
                    b.OwnsOne(
                        "CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTargetDetails",
                        "ExecutionTargetDetails",
                        b1 =>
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

                            b1.ToTable("CalamariExecution",
                                "Executions");

                            b1.WithOwner()
                                .HasForeignKey("CalamariExecutionId");
                        });

                    b.Navigation("CurrentScriptExecution");

                    b.Navigation("ExecutionTargetDetails");

                    b.Navigation("TaskLogState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
            {
                b.HasOne(
                        "Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState",
                        "ScriptOutputFilterState")
                    .WithMany()
                    .HasForeignKey("ScriptOutputFilterStateId");

                b.Navigation("ScriptOutputFilterState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
            {
                // Optional like the masker-state link on TaskLogState, so a DeploymentExecution
                // may have no log state, and deletes follow the same ClientSetNull default.
                b.HasOne("Octopus.Core.Diagnostics.TaskLogState", "TaskLogState")
                    .WithMany()
                    .HasForeignKey("TaskLogStateId");

                b.Navigation("TaskLogState");
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.MachineExecution", b =>
            {
                // The principal is the StepExecution subtype, not the base type, so only
                // StepExecution rows own machine executions. Deleting one DeploymentExecution
                // cascades three levels. Its step rows go first, then their MachineExecutions
                // through this link, then those machines' CalamariExecution rows.
                b.HasOne("CalvaDor.ExecutionsV2.Model.StepExecution", null)
                    .WithMany("MachineExecutions")
                    .HasForeignKey("StepExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
            {
                // Declared on the base type, so rows of every subtype cascade away with their
                // DeploymentExecution.
                b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                    .WithMany("StepExecutions")
                    .HasForeignKey("DeploymentExecutionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b =>
                {
                    // An optional link with no OnDelete, so removing a ScriptExecution falls under
                    // the ClientSetNull default for its ServiceMessages.
                    b.HasOne(
                            "CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution",
                            null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty",
                b =>
                {
                    // Links each property to its message through the nullable ServiceMessageId;
                    // the message exposes them as PropertiesList.
                    b.HasOne("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                            null)
                        .WithMany("PropertiesList")
                        .HasForeignKey("ServiceMessageId");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Diagnostics.ExecutionsV2.SensitiveValueMaskerState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    b.HasOne(
                            "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                            "SensitiveDataMaskState")
                        .WithMany()
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("SensitiveDataMaskState");
                });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.DeferredActionArgs<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b =>
                {
                    // WithMany has no inverse, so several deferred entries may reference the same
                    // WriteEventArgs row.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // Attaches each deferred entry to a mask state through the renamed
                    // SensitiveDataMaskStateId column. The state sees these entries only through
                    // DeferredActionArgsList.
                    b.HasOne(
                            "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                            null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            // The third pass begins here. It declares the collection navigations on principals
            // whose WithMany calls above named them, after the relationships themselves exist.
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

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage",
                b => { b.Navigation("PropertiesList"); });

            modelBuilder.Entity(
                "Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>",
                b => { b.Navigation("DeferredActionArgsList"); });

            // Completes the StepExecution to MachineExecution relationship from the principal
            // side, the last of the collection navigations in this model.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecution",
                b => { b.Navigation("MachineExecutions"); });
        }
    }
}
