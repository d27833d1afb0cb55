/*
 * Reshapes the Executions schema so that action executions share one table-per-hierarchy table,
 * and adds tables that link planned machine executions, slots, process steps and errors to a
 * ParallelMachineExecution parent. Up queues the helper's data migration first. It then removes
 * the foreign keys, index and columns that tied MachineExecution to StepExecutionBase and renames
 * five MachineExecution columns in place. After that it creates ActionExecutionBase,
 * ParallelMachineExecution, PlannedExecution<MachineExecution>, ProcessStepExecution and
 * MachineExecutionParallelSlot, with their indexes and keys. Down reverses the schema steps in
 * dependency order, and BuildTargetModel records the full entity model the database matches once
 * Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20250217061803_AddingReentrantExecutionTables")]
    public class AddingReentrantExecutionTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder runs operations in the order they are added, so anything the helper
            // adds runs before every drop and rename below. At that point ActionExecution,
            // MachineExecution.StepExecutionId and the three StepExecutionBase columns removed
            // further down still exist. Moving this call later would leave it working against
            // columns that are gone.
            MigrationHelper.DataMigrationForAddingReentrantExecutions(migrationBuilder);
            
            // SQL Server will not drop a table that a foreign key still references, so this key
            // from CalamariExecution.ActionExecutionId must go before ActionExecution is dropped.
            // The column itself stays and is pointed at ActionExecutionBase at the end of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_ActionExecution_ActionExecutionId",
                table: "CalamariExecution",
                schema: "Executions");

            // Removing this key, and the index two steps below, is what lets
            // MachineExecution.StepExecutionId be dropped, because SQL Server refuses to drop a
            // column that a constraint or index still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            // Safe to drop only now that its incoming foreign key is gone; the same set of columns
            // returns as the ActionExecution subtype stored inside ActionExecutionBase.
            migrationBuilder.DropTable(
                name: "ActionExecution",
                schema: "Executions");

            // This index covers StepExecutionId and has to be removed before that column is
            // dropped below.
            migrationBuilder.DropIndex(
                name: "IX_MachineExecution_StepExecutionId",
                table: "MachineExecution",
                schema: "Executions");

            // A column of the same name is created on ParallelMachineExecution later in Up, NOT
            // NULL there, whereas Down restores this one as a nullable int.
            migrationBuilder.DropColumn(
                name: "OnTaskFailure",
                schema: "Executions",
                table: "StepExecutionBase");

            // No table created by this migration has a Parallelism column; when Down re-adds it as
            // nullable, existing rows hold NULL.
            migrationBuilder.DropColumn(
                name: "Parallelism",
                schema: "Executions",
                table: "StepExecutionBase");

            // StepExecutionBase loses ServerTaskCorrelationId here, while the MachineExecution
            // column of the same name is kept under a new name just below.
            migrationBuilder.DropColumn(
                name: "ServerTaskCorrelationId",
                schema: "Executions",
                table: "StepExecutionBase");

            // After this drop a MachineExecution row has no column pointing at a step. It is
            // reached instead through PlannedExecution<MachineExecution>.WorkItemId, and it owns
            // actions through ActionExecutionBase.MachineExecutionId.
            migrationBuilder.DropColumn(
                name: "StepExecutionId",
                schema: "Executions",
                table: "MachineExecution");

            // A rename keeps the stored values: each MachineExecution row's
            // ServerTaskCorrelationId value becomes its RootCorrelationId, and the same holds for
            // the four renames that follow.
            migrationBuilder.RenameColumn(
                name: "ServerTaskCorrelationId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "RootCorrelationId");

            // A rename does not alter the column's type or nullability; the target model expects
            // MachineName to be a required nvarchar(max), and the strings held under
            // LogCorrelationId carry over as they are.
            migrationBuilder.RenameColumn(
                name: "LogCorrelationId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "MachineName");

            // Stored bits move across unchanged. A row with HasStarted = 1 reads IsCompleted = 1
            // after this step, unless the data migration queued at the top changed HasStarted
            // first.
            migrationBuilder.RenameColumn(
                name: "HasStarted",
                schema: "Executions",
                table: "MachineExecution",
                newName: "IsCompleted");

            // The target model keeps InContextDeploymentTargetId optional; ActionExecutionBase
            // gets its own separate DeploymentTargetId column below.
            migrationBuilder.RenameColumn(
                name: "DeploymentTargetId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "InContextDeploymentTargetId");

            // After this rename MachineExecution has no DeploymentExecutionId column. A machine
            // execution is tied to a deployment through PlannedExecution<MachineExecution>,
            // ParallelMachineExecution and ProcessStepExecution, whose DeploymentExecutionId has a
            // foreign key to DeploymentExecutions.
            migrationBuilder.RenameColumn(
                name: "DeploymentExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "InContextCorrelationId");

            // The column is NOT NULL, so SQL Server writes the default false (0) into every
            // existing StepExecutionBase row as it adds the column; without a default the ADD
            // would fail on a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "HasFinalisedCompletedStep",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing KnownExecutionError rows keep NULL here; its index and foreign
            // key come at the end of Up, once ParallelMachineExecution exists.
            migrationBuilder.AddColumn<Guid>(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                type: "uniqueidentifier",
                nullable: true);

            // One table holds the whole ActionExecutionBase hierarchy (see UseTphMappingStrategy
            // in the target model). Columns that belong only to a subtype, such as
            // ExecuteOnDeploymentTarget or WorkerName, are nullable because rows of other types
            // leave them empty. Id, ExecutionOrder, Discriminator and IsCompleted are shared and
            // NOT NULL.
            migrationBuilder.CreateTable(
                name: "ActionExecutionBase",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ExecutionOrder = table.Column<int>(type: "int", nullable: false),
                    Discriminator = table.Column<string>(type: "nvarchar(21)", maxLength: 21, nullable: false),
                    MachineExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    InContextTargetName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExecuteOnDeploymentTarget = table.Column<bool>(type: "bit", nullable: true),
                    TransientErrorDetected = table.Column<bool>(type: "bit", nullable: true),
                    LogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlannedActionId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkerLeasingExecution = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DeploymentTargetId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PlanForRetentionPolicyPlanning = table.Column<bool>(type: "bit", nullable: true),
                    ErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an nvarchar(450) string key; 450 characters at 2 bytes each is 900
                    // bytes, which fits SQL Server's index key size limit, whereas an
                    // nvarchar(max) column cannot be a key at all.
                    table.PrimaryKey("PK_ActionExecutionBase", x => x.Id);
                    // ErrorId is a property of the ActionExecution subtype in the target model,
                    // but the key sits on the shared table; a foreign key checks only non-NULL
                    // values, so rows without an error pass unchecked.
                    table.ForeignKey(
                        name: "FK_ActionExecutionBase_KnownExecutionError_ErrorId",
                        column: x => x.ErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                    // No onDelete is given, so the key has no referential action: deleting a
                    // MachineExecution row fails while ActionExecutionBase rows still reference
                    // it, and nothing cascades. Rows with a NULL MachineExecutionId are allowed.
                    table.ForeignKey(
                        name: "FK_ActionExecutionBase_MachineExecution_MachineExecutionId",
                        column: x => x.MachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "MachineExecution",
                        principalColumn: "Id");
                });

            // PlannedExecution<MachineExecution>, ProcessStepExecution,
            // MachineExecutionParallelSlot and KnownExecutionError all reference this table, so it
            // is created before the tables whose foreign keys need it.
            migrationBuilder.CreateTable(
                name: "ParallelMachineExecution",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    OnTaskFailure = table.Column<int>(type: "int", nullable: false),
                    IsCancelled = table.Column<bool>(type: "bit", nullable: false),
                    ShortCircuitOctoParallelExecution = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // No database default is set for the Guid Id, and the target model configures
                    // no value generation for it, so the code that adds a row supplies the Id.
                    table.PrimaryKey("PK_ParallelMachineExecution", x => x.Id);
                });

            // The angle brackets are part of the table name. EF Core delimits identifiers in the
            // SQL it emits, so the name here must match the ToTable mapping in BuildTargetModel
            // character for character.
            migrationBuilder.CreateTable(
                name: "PlannedExecution<MachineExecution>",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkItemId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParallelMachineExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // Each planned entry has its own Guid Id, separate from the string Id of the
                    // MachineExecution it names through WorkItemId.
                    table.PrimaryKey("PK_PlannedExecution<MachineExecution>", x => x.Id);
                    // WorkItemId is nvarchar(450) to match MachineExecution.Id; it is nullable, so
                    // a planned entry may have no MachineExecution row attached.
                    table.ForeignKey(
                        name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                        column: x => x.WorkItemId,
                        principalSchema: "Executions",
                        principalTable: "MachineExecution",
                        principalColumn: "Id");
                    // The target model exposes these rows as the
                    // ParallelMachineExecution.PlannedExecutions collection through this key.
                    table.ForeignKey(
                        name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                        column: x => x.ParallelMachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ParallelMachineExecution",
                        principalColumn: "Id");
                });

            // ProcessStepExecution gets its own table rather than joining the StepExecutionBase
            // hierarchy, even though both carry PlannedStep and HasFinalisedCompletedStep. Each
            // row links to a deployment, and optionally to one ParallelMachineExecution.
            migrationBuilder.CreateTable(
                name: "ProcessStepExecution",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PlannedStep = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParallelMachineExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    DeploymentExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    HasFinalisedCompletedStep = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessStepExecution", x => x.Id);
                    // The key is nullable with no delete action, so removing a
                    // DeploymentExecutions row is rejected while process steps still reference it.
                    // StepExecutionBase's deployment relationship, by contrast, is configured to
                    // cascade in the target model.
                    table.ForeignKey(
                        name: "FK_ProcessStepExecution_DeploymentExecutions_DeploymentExecutionId",
                        column: x => x.DeploymentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "DeploymentExecutions",
                        principalColumn: "Id");
                    // Each process step points at no more than one ParallelMachineExecution, and
                    // the target model keeps no inverse collection for this link.
                    table.ForeignKey(
                        name: "FK_ProcessStepExecution_ParallelMachineExecution_ParallelMachineExecutionId",
                        column: x => x.ParallelMachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ParallelMachineExecution",
                        principalColumn: "Id");
                });

            // Created last among the new tables because its two keys need both
            // ParallelMachineExecution and PlannedExecution<MachineExecution> to exist; both
            // columns are nullable, so a slot can hold no current entry.
            migrationBuilder.CreateTable(
                name: "MachineExecutionParallelSlot",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ParallelMachineExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CurrentExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MachineExecutionParallelSlot", x => x.Id);
                    // The target model exposes slots as
                    // ParallelMachineExecution.ParallelExecutionSlots through this key.
                    table.ForeignKey(
                        name: "FK_MachineExecutionParallelSlot_ParallelMachineExecution_ParallelMachineExecutionId",
                        column: x => x.ParallelMachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "ParallelMachineExecution",
                        principalColumn: "Id");
                    // CurrentExecutionId targets the planned entry's Guid Id, not a
                    // MachineExecution string Id; setting it to NULL leaves the planned row in
                    // place.
                    table.ForeignKey(
                        name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                        column: x => x.CurrentExecutionId,
                        principalSchema: "Executions",
                        principalTable: "PlannedExecution<MachineExecution>",
                        principalColumn: "Id");
                });

            // Indexes come after all tables so that each indexed table exists. EF Core adds one
            // per foreign-key column by convention, which spares joins, and the checks made when a
            // referenced row is deleted, from scanning the whole dependent table.
            migrationBuilder.CreateIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ActionExecutionBase_ErrorId",
                schema: "Executions",
                table: "ActionExecutionBase",
                column: "ErrorId");

            // Backs loading a machine execution's actions through
            // MachineExecution.ActionExecutions.
            migrationBuilder.CreateIndex(
                name: "IX_ActionExecutionBase_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecutionBase",
                column: "MachineExecutionId");

            // Lets the slots that carry a given planned entry be found without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_MachineExecutionParallelSlot_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_MachineExecutionParallelSlot_ParallelMachineExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "ParallelMachineExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<MachineExecution>_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "ParallelMachineExecutionId");

            // Used when looking up the planned entries that name a given MachineExecution.
            migrationBuilder.CreateIndex(
                name: "IX_PlannedExecution<MachineExecution>_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "WorkItemId");

            // Backs the DeploymentExecution.ProcessStepExecutions collection.
            migrationBuilder.CreateIndex(
                name: "IX_ProcessStepExecution_DeploymentExecutionId",
                schema: "Executions",
                table: "ProcessStepExecution",
                column: "DeploymentExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessStepExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "ProcessStepExecution",
                column: "ParallelMachineExecutionId");

            // Points CalamariExecution.ActionExecutionId, whose values survived the drop of
            // ActionExecution, at the new hierarchy table. SQL Server checks existing rows when a
            // key is added this way, so each non-NULL ActionExecutionId must match an
            // ActionExecutionBase.Id or this step fails.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ActionExecutionBase_ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ActionExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionExecutionBase",
                principalColumn: "Id");

            // Added once ParallelMachineExecution exists. Like the other new keys it has no delete
            // action, so a ParallelMachineExecution row cannot be deleted while errors still
            // reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down walks the path backwards: the two keys added at the end of Up go first, because
            // the tables they point at, ActionExecutionBase and ParallelMachineExecution, are
            // dropped next.
            migrationBuilder.DropForeignKey(
                name: "FK_CalamariExecution_ActionExecutionBase_ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution");

            migrationBuilder.DropForeignKey(
                name: "FK_KnownExecutionError_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Nothing references ActionExecutionBase once the CalamariExecution key is gone, and
            // its own outgoing keys are dropped with the table.
            migrationBuilder.DropTable(
                name: "ActionExecutionBase",
                schema: "Executions");

            // The slot table must go before PlannedExecution<MachineExecution> and
            // ParallelMachineExecution, because its keys reference both.
            migrationBuilder.DropTable(
                name: "MachineExecutionParallelSlot",
                schema: "Executions");

            // ProcessStepExecution and PlannedExecution<MachineExecution> are removed before
            // ParallelMachineExecution, which both of them reference.
            migrationBuilder.DropTable(
                name: "ProcessStepExecution",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            // Nothing references ParallelMachineExecution by now: the error key was removed at the
            // start of Down, and the three dependent tables are dropped.
            migrationBuilder.DropTable(
                name: "ParallelMachineExecution",
                schema: "Executions");

            // The index must be dropped before its column, since SQL Server will not drop a column
            // an index depends on.
            migrationBuilder.DropIndex(
                name: "IX_KnownExecutionError_ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Discards the HasFinalisedCompletedStep values held on StepExecutionBase rows.
            migrationBuilder.DropColumn(
                name: "HasFinalisedCompletedStep",
                schema: "Executions",
                table: "StepExecutionBase");

            migrationBuilder.DropColumn(
                name: "ParallelMachineExecutionId",
                schema: "Executions",
                table: "KnownExecutionError");

            // Each rename reverses one from Up, so the values move back under the old names
            // unchanged.
            migrationBuilder.RenameColumn(
                name: "RootCorrelationId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "ServerTaskCorrelationId");

            migrationBuilder.RenameColumn(
                name: "MachineName",
                schema: "Executions",
                table: "MachineExecution",
                newName: "LogCorrelationId");

            // IsCompleted values return to HasStarted as stored; a row with IsCompleted = 1 reads
            // HasStarted = 1 afterwards, with nothing inverted or recomputed.
            migrationBuilder.RenameColumn(
                name: "IsCompleted",
                schema: "Executions",
                table: "MachineExecution",
                newName: "HasStarted");

            migrationBuilder.RenameColumn(
                name: "InContextDeploymentTargetId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "DeploymentTargetId");

            migrationBuilder.RenameColumn(
                name: "InContextCorrelationId",
                schema: "Executions",
                table: "MachineExecution",
                newName: "DeploymentExecutionId");

            // The restored step-level columns are nullable, so existing StepExecutionBase rows get
            // NULL in each of them.
            migrationBuilder.AddColumn<int>(
                name: "OnTaskFailure",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Parallelism",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ServerTaskCorrelationId",
                schema: "Executions",
                table: "StepExecutionBase",
                type: "nvarchar(max)",
                nullable: true);

            // StepExecutionId comes back NOT NULL with a default, which is what lets SQL Server
            // add it to a table that already has rows; every existing MachineExecution row
            // receives that default.
            migrationBuilder.AddColumn<string>(
                name: "StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                type: "nvarchar(450)",
                nullable: false,
                defaultValue: "");

            // Rebuilds the single-type action table. Columns that are nullable in
            // ActionExecutionBase, such as ExecuteOnDeploymentTarget and PlannedActionId, are NOT
            // NULL here because this table holds only one row type. It also has
            // ServerTaskCorrelationId and DeploymentExecutionId columns, which ActionExecutionBase
            // lacks.
            migrationBuilder.CreateTable(
                name: "ActionExecution",
                schema: "Executions",
                columns: (table) => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ErrorId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ExecutionOrder = table.Column<int>(type: "int", nullable: false),
                    DeploymentExecutionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DeploymentTargetId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExecuteOnDeploymentTarget = table.Column<bool>(type: "bit", nullable: false),
                    IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                    InContextTargetName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MachineExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PlanForRetentionPolicyPlanning = table.Column<bool>(type: "bit", nullable: false),
                    PlannedActionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ServerTaskCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TransientErrorDetected = table.Column<bool>(type: "bit", nullable: false),
                    WorkerLeasingExecution = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WorkerName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActionExecution", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ActionExecution_KnownExecutionError_ErrorId",
                        column: x => x.ErrorId,
                        principalSchema: "Executions",
                        principalTable: "KnownExecutionError",
                        principalColumn: "Id");
                    // Unlike the key Up creates on ActionExecutionBase, this one cascades:
                    // deleting a MachineExecution row deletes its ActionExecution rows.
                    table.ForeignKey(
                        name: "FK_ActionExecution_MachineExecution_MachineExecutionId",
                        column: x => x.MachineExecutionId,
                        principalSchema: "Executions",
                        principalTable: "MachineExecution",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Recreated ahead of the StepExecutionId foreign key added at the end of Down,
            // matching the index EF Core keeps for that key column.
            migrationBuilder.CreateIndex(
                name: "IX_MachineExecution_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_ActionExecution_ErrorId",
                schema: "Executions",
                table: "ActionExecution",
                column: "ErrorId");

            migrationBuilder.CreateIndex(
                name: "IX_ActionExecution_MachineExecutionId",
                schema: "Executions",
                table: "ActionExecution",
                column: "MachineExecutionId");

            // Points CalamariExecution.ActionExecutionId back at ActionExecution; as in Up,
            // existing non-NULL values are checked against the target table when the key is added.
            migrationBuilder.AddForeignKey(
                name: "FK_CalamariExecution_ActionExecution_ActionExecutionId",
                schema: "Executions",
                table: "CalamariExecution",
                column: "ActionExecutionId",
                principalSchema: "Executions",
                principalTable: "ActionExecution",
                principalColumn: "Id");

            // Restores the cascade from StepExecutionBase to MachineExecution, so deleting a step
            // row deletes the machine executions that reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecution_StepExecutionBase_StepExecutionId",
                schema: "Executions",
                table: "MachineExecution",
                column: "StepExecutionId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Describes the whole model as it stands after Up, not just the changes, and EF Core
            // reads it through Migration.TargetModel. HasDefaultSchema places tables with no
            // schema of their own in Executions. With a 128-character identifier limit, EF Core
            // shortens generated names that are longer; the 85-character
            // FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId
            // is kept whole.
            modelBuilder
                .HasDefaultSchema("Executions")
                .HasAnnotation("ProductVersion", "8.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the default value-generation strategy for integer keys; every key in
            // this model is a string or a Guid, so the setting changes none of them.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entity types are named by string rather than by CLR type, so this model compiles
            // independently of the classes it describes.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // DeploymentExecutionId is nvarchar(450) because it is indexed and keys to
                    // DeploymentExecutions.Id, while CorrelationId is nvarchar(max) and could not
                    // be an index key.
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

            // Debug, Error and Output are nullable ints on the filter state row; the three owned
            // parser states configured further down share this same table.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // ActionExecutionId is nvarchar(450) so it can carry the unique index and the
                    // key to ActionExecution. MachineExecutionId and StepExecutionId on this
                    // entity are plain nvarchar(max) values with no relationship behind them.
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

                    // DataVersion is a SQL Server rowversion: the server sets a new value on every
                    // insert and update. EF Core puts the original value in each UPDATE or DELETE
                    // WHERE clause, so writing to a row someone else changed affects zero rows and
                    // raises DbUpdateConcurrencyException.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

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

                    // Filtered unique index: uniqueness holds only where ActionExecutionId is set.
                    // Two rows both holding NULL are allowed, but two rows both holding the same
                    // action Id are rejected; without the filter SQL Server would treat NULL as a
                    // value and allow only one such row.
                    b.HasIndex("ActionExecutionId")
                        .IsUnique()
                        .HasFilter("[ActionExecutionId] IS NOT NULL");

                    b.HasIndex("ErrorId");

                    b.ToTable("CalamariExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // On ScriptExecution, ActionExecutionId is a plain nvarchar(max) value with no
                    // relationship, unlike CalamariExecution's indexed key column of the same
                    // name.
                    b.Property<string>("ActionExecutionId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("CalamariExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("CollectedArtifacts")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // The same rowversion concurrency check as on CalamariExecution, applied to
                    // each ScriptExecution row.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int?>("ExitCode")
                        .HasColumnType("int");

                    b.Property<bool>("IsComplete")
                        .HasColumnType("bit");

                    b.Property<string>("IsolationMutexName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    // nvarchar(450) because it is the indexed foreign key to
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

                    // Unique without a filter because the column is required: each
                    // CalamariExecution has at most one ScriptExecution row, reached as
                    // CurrentScriptExecution.
                    b.HasIndex("CalamariExecutionId")
                        .IsUnique();

                    b.HasIndex("ErrorId");

                    b.HasIndex("ScriptOutputFilterStateId");

                    b.ToTable("ScriptExecution", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // CancelledTime and FinalStepCompletedAt are nullable, whereas Created and
                    // LastModified are required datetimeoffset columns.
                    b.Property<DateTimeOffset?>("CancelledTime")
                        .HasColumnType("datetimeoffset");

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

                    b.Property<DateTimeOffset?>("FinalStepCompletedAt")
                        .HasColumnType("datetimeoffset");

                    b.Property<bool>("HasCompleted")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCancelling")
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

                    // The entity maps to the plural table name DeploymentExecutions, the name
                    // ProcessStepExecution's key refers to in Up.
                    b.ToTable("DeploymentExecutions", "Executions");
                });

            // Root of the action hierarchy, declaring only the columns every action row shares;
            // ActionExecution further down adds its own properties to the same table.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    // Discriminator tells EF Core which CLR type each row becomes:
                    // 'ActionExecution' for the subtype and 'ActionExecutionBase' (19 characters)
                    // for base rows. A value longer than 21 characters would not fit.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(21)
                        .HasColumnType("nvarchar(21)");

                    b.Property<int>("ExecutionOrder")
                        .HasColumnType("int");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<string>("MachineExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("MachineExecutionId");

                    b.ToTable("ActionExecutionBase", "Executions");

                    // Table-per-hierarchy keeps every type in ActionExecutionBase; a different
                    // strategy would need a table layout other than the one Up creates.
                    b.HasDiscriminator().HasValue("ActionExecutionBase");
                    b.UseTphMappingStrategy();
                });

            // MachineExecution after the renames in Up, with five columns under new names and no
            // StepExecutionId.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("CurrentExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.HasKey("Id");

                    b.HasIndex("CurrentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("MachineExecutionParallelSlot", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("IsCancelled")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<int>("OnTaskFailure")
                        .HasColumnType("int");

                    b.Property<bool>("ShortCircuitOctoParallelExecution")
                        .HasColumnType("bit");

                    b.HasKey("Id");

                    b.ToTable("ParallelMachineExecution", "Executions");
                });

            // The generic CLR type name is written out in full, while ToTable uses the shortened
            // form with the angle brackets kept.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    // Optional key to MachineExecution behind the WorkItem navigation configured
                    // further down.
                    b.Property<string>("WorkItemId")
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("Id");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.HasIndex("WorkItemId");

                    b.ToTable("PlannedExecution<MachineExecution>", "Executions");
                });

            // Has no HasBaseType and no discriminator, so ProcessStepExecution is a standalone
            // table rather than part of the StepExecutionBase hierarchy.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("HasFinalisedCompletedStep")
                        .HasColumnType("bit");

                    b.Property<bool>("IsCompleted")
                        .HasColumnType("bit");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("ProcessStepExecution", "Executions");
                });

            // InnerErrorId makes errors a chain: error A whose InnerErrorId holds B's Id reaches B
            // through its InnerError navigation, and B may point on to a third.
            // ParallelMachineExecutionId is the column Up adds.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("ErrorType")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExceptionTypeFullName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("InnerErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("OriginalErrorAsString")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ParallelMachineExecutionId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("StackTrace")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("InnerErrorId");

                    b.HasIndex("ParallelMachineExecutionId");

                    b.ToTable("KnownExecutionError", "Executions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("AcquisitionTaskPlan")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // CalamariExecutionForRegisteringPackageId and PackageAcquisitionExecutionId
                    // are nvarchar(450) because each backs an index and a key;
                    // DeploymentExecutionId and StepExecutionId here are plain nvarchar(max)
                    // values.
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

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DeploymentExecutionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // Holds up to 34 characters; the subtype values used later,
                    // 'PackageAcquisitionExecution' and 'ReleasePackageLocksStepExecution', both
                    // fit.
                    b.Property<string>("Discriminator")
                        .IsRequired()
                        .HasMaxLength(34)
                        .HasColumnType("nvarchar(34)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("FailureOccurredAtStepLevel")
                        .HasColumnType("bit");

                    // The column Up adds to StepExecutionBase with default false.
                    b.Property<bool>("HasFinalisedCompletedStep")
                        .HasColumnType("bit");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PlannedStep")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentExecutionId");

                    b.HasIndex("ErrorId");

                    b.ToTable("StepExecutionBase", "Executions");

                    b.HasDiscriminator().HasValue("StepExecutionBase");
                    b.UseTphMappingStrategy();
                });

            // ValueGeneratedOnAdd means EF Core creates the Guid when the entity is added, so
            // callers need not set one, unlike ParallelMachineExecution.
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

            // The closed generic type maps to a table named with the type argument's short name,
            // SensitiveValueMaskerState<WriteEventArgs>.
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

                    // The property SensitiveDataMaskStateId is stored in a column named
                    // SensitiveDataMaskState<WriteEventArgs>Id, so hand-written SQL against this
                    // table must use the column name.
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

            // ActionExecution's properties live in ActionExecutionBase's table as the nullable
            // columns Up creates. LogCorrelationId and PlannedActionId are required here, so EF
            // Core demands them on ActionExecution rows even though the database accepts NULL for
            // other row types.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutionBase");

                    b.Property<string>("DeploymentTargetId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<Guid?>("ErrorId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<bool>("ExecuteOnDeploymentTarget")
                        .HasColumnType("bit");

                    b.Property<string>("InContextTargetName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("LogCorrelationId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("PlanForRetentionPolicyPlanning")
                        .HasColumnType("bit");

                    b.Property<string>("PlannedActionId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("TransientErrorDetected")
                        .HasColumnType("bit");

                    b.Property<string>("WorkerLeasingExecution")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WorkerName")
                        .HasColumnType("nvarchar(max)");

                    // ErrorId is declared on the subtype, yet its index is
                    // IX_ActionExecutionBase_ErrorId because the column sits on the shared table.
                    b.HasIndex("ErrorId");

                    b.HasDiscriminator().HasValue("ActionExecution");
                });

            // Stores its extra columns in StepExecutionBase and is told apart from other step rows
            // by the discriminator value below.
            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    b.HasBaseType("CalvaDor.ExecutionsV2.Model.StepExecutionBase");

                    b.Property<int>("CurrentPhase")
                        .HasColumnType("int");

                    // DataVersion is declared on this subtype and on
                    // ReleasePackageLocksStepExecution below, giving their step rows the same
                    // rowversion concurrency check as the other tables.
                    b.Property<byte[]>("DataVersion")
                        .IsConcurrencyToken()
                        .IsRequired()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<string>("DependenciesRequiredByActionBeforeLeasing")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PackageWorkerLeasingExecution")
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

                    b.Property<bool>("ReleasePackageLocksHasSucceeded")
                        .HasColumnType("bit");

                    b.HasDiscriminator().HasValue("ReleasePackageLocksStepExecution");
                });

            // This second pass over the same entity types adds the relationships; the snapshot
            // configures every entity's properties first, so each principal named here is already
            // defined.
            modelBuilder.Entity("Octopus.Core.Diagnostics.TaskLogState", b =>
                {
                    // A null navigation name means TaskLogState has no reference back;
                    // DeploymentExecution reaches these rows through TaskLogStates, and the
                    // optional key lets a state belong to no deployment.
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
                    // Three owned ServiceMessageParserState values share the owner's table and
                    // key, so one ScriptOutputFilterState row holds DebugState, ErrorState and
                    // OutputState. EF Core prefixes their columns with the navigation name, for
                    // example DebugState_BufferString.
                    b.OwnsOne("Octopus.Core.Orchestration.Targets.Scripting.ServiceMessageParserState", "DebugState", b1 =>
                        {
                            b1.Property<string>("ScriptOutputFilterStateId")
                                .HasColumnType("nvarchar(450)");

                            b1.Property<string>("BufferString")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<int>("State")
                                .HasColumnType("int");

                            // The owned key is the owner's Id, so each filter state row carries
                            // exactly one DebugState.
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

                    // Marked required, so EF Core treats each parser state as always present with
                    // its owner rather than as optional.
                    b.Navigation("DebugState")
                        .IsRequired();

                    b.Navigation("ErrorState")
                        .IsRequired();

                    b.Navigation("OutputState")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // One-to-one with the ActionExecution subtype rather than the hierarchy root;
                    // the filtered unique index on ActionExecutionId enforces at most one
                    // CalamariExecution per action in the database.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", null)
                        .WithOne("CalamariExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "ActionExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // ExecutionTargetDetails is owned and stored in CalamariExecution's own table,
                    // keyed by the owner's Id; unlike the parser states, this navigation is not
                    // marked required.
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
                    // Required one-to-one with cascade: deleting a CalamariExecution also deletes
                    // its ScriptExecution.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", null)
                        .WithOne("CurrentScriptExecution")
                        .HasForeignKey("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", "CalamariExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    // Many script executions may share one ScriptOutputFilterState row, since the
                    // relationship is many-to-one with no delete behaviour tying their lifetimes.
                    b.HasOne("Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState", "ScriptOutputFilterState")
                        .WithMany()
                        .HasForeignKey("ScriptOutputFilterStateId");

                    b.Navigation("Error");

                    b.Navigation("ScriptOutputFilterState");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecutionBase", b =>
                {
                    // The key is on ActionExecutionBase, so MachineExecution.ActionExecutions
                    // covers base and subtype rows alike.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", null)
                        .WithMany("ActionExecutions")
                        .HasForeignKey("MachineExecutionId");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecutionParallelSlot", b =>
                {
                    // Slots reference planned entries one-way; PlannedExecution<MachineExecution>
                    // has no collection of the slots that carry it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", "CurrentExecution")
                        .WithMany()
                        .HasForeignKey("CurrentExecutionId");

                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("ParallelExecutionSlots")
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.Navigation("CurrentExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.PlannedExecution<CalvaDor.ExecutionsV2.Model.Executions.MachineExecution>", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("PlannedExecutions")
                        .HasForeignKey("ParallelMachineExecutionId");

                    // WorkItem is a one-way reference, so a MachineExecution has no navigation to
                    // the planned entries naming it.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", "WorkItem")
                        .WithMany()
                        .HasForeignKey("WorkItemId");

                    b.Navigation("WorkItem");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ProcessStepExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", null)
                        .WithMany("ProcessStepExecutions")
                        .HasForeignKey("DeploymentExecutionId");

                    // ProcessStepExecution navigates to its parallel group, while
                    // ParallelMachineExecution keeps no collection of process steps.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", "ParallelMachineExecution")
                        .WithMany()
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.Navigation("ParallelMachineExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.KnownExecutionError", b =>
                {
                    // No delete behaviour is given for this optional self-reference, so EF Core's
                    // default applies: deleting a tracked inner error sets InnerErrorId to null
                    // only on dependents that are also tracked.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "InnerError")
                        .WithMany()
                        .HasForeignKey("InnerErrorId");

                    // ParallelMachineExecution.AllErrors gathers errors by this key; the same
                    // KnownExecutionError table is also referenced by steps, actions and scripts
                    // through their ErrorId columns.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", null)
                        .WithMany("AllErrors")
                        .HasForeignKey("ParallelMachineExecutionId");

                    b.Navigation("InnerError");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution", b =>
                {
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", "CalamariExecutionForRegisteringPackage")
                        .WithMany()
                        .HasForeignKey("CalamariExecutionForRegisteringPackageId");

                    // Only PackageAcquisitionExecution step rows own plan rows, through
                    // PackageAcquisitionExecutionId.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", null)
                        .WithMany("AcquisitionTaskPlanExecutions")
                        .HasForeignKey("PackageAcquisitionExecutionId");

                    b.Navigation("CalamariExecutionForRegisteringPackage");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.StepExecutionBase", b =>
                {
                    // One of two cascading relationships in this model, with ScriptExecution's:
                    // removing a DeploymentExecution removes its StepExecutionBase rows. The key
                    // is required, so every step row belongs to a deployment.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.DeploymentExecution", "DeploymentExecution")
                        .WithMany("StepExecutions")
                        .HasForeignKey("DeploymentExecutionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.Navigation("DeploymentExecution");

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    // Service messages hang off a script execution by ScriptExecutionId, with no
                    // reference back from the message.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", null)
                        .WithMany("ServiceMessages")
                        .HasForeignKey("ScriptExecutionId");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessageProperty", b =>
                {
                    // PropertiesList holds a message's name and value pairs through
                    // ServiceMessageId.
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
                    // ActionArgs points at a WriteEventArgs row; several deferred entries may
                    // reference the same one.
                    b.HasOne("Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs", "ActionArgs")
                        .WithMany()
                        .HasForeignKey("ActionArgsId");

                    // The key property SensitiveDataMaskStateId resolves to the renamed column
                    // configured earlier on this entity.
                    b.HasOne("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", null)
                        .WithMany("DeferredActionArgsList")
                        .HasForeignKey("SensitiveDataMaskStateId");

                    b.Navigation("ActionArgs");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    // The Error relationship is declared on the subtype, so only ActionExecution
                    // rows carry an Error navigation.
                    b.HasOne("CalvaDor.ExecutionsV2.Model.KnownExecutionError", "Error")
                        .WithMany()
                        .HasForeignKey("ErrorId");

                    b.Navigation("Error");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.CalamariExecution", b =>
                {
                    // Required here, so a CalamariExecution is expected to come with its
                    // ScriptExecution.
                    b.Navigation("CurrentScriptExecution")
                        .IsRequired();
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.CalamariExecutions.ScriptExecution", b =>
                {
                    b.Navigation("ServiceMessages");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.DeploymentExecution", b =>
                {
                    b.Navigation("ProcessStepExecutions");

                    b.Navigation("StepExecutions");

                    b.Navigation("TaskLogStates");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.MachineExecution", b =>
                {
                    // Inverse of ActionExecutionBase's MachineExecutionId key.
                    b.Navigation("ActionExecutions");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ParallelMachineExecution", b =>
                {
                    // These three collections are the inverses of keys on KnownExecutionError,
                    // MachineExecutionParallelSlot and PlannedExecution<MachineExecution>;
                    // ProcessStepExecution's key to this entity has no inverse.
                    b.Navigation("AllErrors");

                    b.Navigation("ParallelExecutionSlots");

                    b.Navigation("PlannedExecutions");
                });

            modelBuilder.Entity("CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage", b =>
                {
                    b.Navigation("PropertiesList");
                });

            modelBuilder.Entity("Octopus.Shared.Security.Masking.SensitiveDataMaskState<Octopus.Shared.Diagnostics.ExecutionsV2.WriteEventArgs>", b =>
                {
                    b.Navigation("DeferredActionArgsList");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.Executions.ActionExecution", b =>
                {
                    // Inverse of the one-to-one from CalamariExecution, present only on the
                    // ActionExecution subtype.
                    b.Navigation("CalamariExecution");
                });

            modelBuilder.Entity("CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageAcquisitionExecution", b =>
                {
                    // Plan rows attach to this subtype only, through the
                    // PackageAcquisitionExecutionId key.
                    b.Navigation("AcquisitionTaskPlanExecutions");
                });
#pragma warning restore 612, 618
        }
    }
}
