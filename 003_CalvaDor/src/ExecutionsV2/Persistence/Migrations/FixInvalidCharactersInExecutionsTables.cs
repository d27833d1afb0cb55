/*
 * Renames five Executions-schema tables whose names contain angle brackets to underscore forms,
 * along with their indexes, primary keys, one column and the ten foreign keys that touch them. Up
 * runs in a fixed sequence: drop the ten foreign keys, drop the five primary keys, rename tables,
 * rename indexes and the column, then recreate primary keys and foreign keys under the new names.
 * Down repeats the same sequence with old and new names swapped, so Up followed by Down returns to
 * the bracketed names. Only names change; rows, key columns, schema and referential actions stay
 * as they were.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251021200424_FixInvalidCharactersInExecutionsTables")]
    public partial class FixInvalidCharactersInExecutionsTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first because a primary key that a foreign key still
            // references cannot be dropped. The ten drops cover both directions: keys held by a
            // renamed table, and keys held by an unrenamed table that point into a renamed one.
            // This key joins two renamed tables through a column whose own name is also renamed
            // later.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                table: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions");

            // The principal table WriteEventArgs keeps its name. This key is dropped only because
            // its dependent table is renamed and the constraint name embeds that old name; it is
            // recreated later in Up under the underscore name.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                table: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions");

            // MachineExecutionParallelSlot is not renamed. Its key is dropped because the
            // principal table it points at is renamed, and the primary key that this foreign key
            // depends on has to be dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                table: "MachineExecutionParallelSlot",
                schema: "Executions");

            // The two keys on PlannedExecution<MachineExecution> are dropped here while their
            // principals, MachineExecution and ParallelMachineExecution, stay untouched. Only the
            // dependent side of each constraint changes name.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                table: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            // Same pattern as the key above: the dependent table is renamed and the principal
            // ParallelMachineExecution is left alone, so only the constraint name changes when it
            // is re-added.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                table: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            // Both keys held by PlannedExecution<StepExecutionBase> go here. Their principals,
            // CurrentlyExecutingStepsExecution and StepExecutionBase, are not among the renamed
            // tables.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                table: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            // Mirrors the MachineExecution WorkItemId key on the other planned-execution table; it
            // is recreated with the same column, principal and NoAction rules.
            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                table: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            // Joins two renamed tables. Its column SensitiveDataMaskStateId already has a plain
            // name, so, unlike the matching DeferredActionArgs column, it needs no column rename
            // before the key is recreated.
            migrationBuilder.DropForeignKey(
                name: "FK_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskStateId",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions");

            // StepsExecutionParallelSlot keeps its name, but this key references the
            // planned-execution table whose primary key is dropped next, so it must go first.
            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                table: "StepsExecutionParallelSlot",
                schema: "Executions");

            // Last of the ten foreign key drops. TaskLogState is not renamed; this key must go
            // before the SensitiveValueMaskerState primary key it references can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerStateId",
                table: "TaskLogState",
                schema: "Executions");

            // Primary keys are dropped only after all ten foreign keys above are gone. They are
            // recreated on the same Id column after the renames, so their constraint names match
            // the new table names.
            migrationBuilder.DropPrimaryKey(
                name: "PK_SensitiveValueMaskerState<WriteEventArgs>",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions");

            // SensitiveDataMaskState<WriteEventArgs> is the principal of two of the dropped keys,
            // from DeferredActionArgs and from SensitiveValueMaskerState, so both had to be
            // dropped before this line.
            migrationBuilder.DropPrimaryKey(
                name: "PK_SensitiveDataMaskState<WriteEventArgs>",
                table: "SensitiveDataMaskState<WriteEventArgs>",
                schema: "Executions");

            // Referenced by StepsExecutionParallelSlot, whose key was dropped above.
            migrationBuilder.DropPrimaryKey(
                name: "PK_PlannedExecution<StepExecutionBase>",
                table: "PlannedExecution<StepExecutionBase>",
                schema: "Executions");

            // Referenced by MachineExecutionParallelSlot, whose key was dropped above.
            migrationBuilder.DropPrimaryKey(
                name: "PK_PlannedExecution<MachineExecution>",
                table: "PlannedExecution<MachineExecution>",
                schema: "Executions");

            // No foreign key shown here references this table, but its primary key is still
            // dropped so it can be recreated under the underscore name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_DeferredActionArgs<WriteEventArgs>",
                table: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions");

            // Table renames come before index, column and key work, because each later call names
            // its table by the new name. Example: SensitiveValueMaskerState<WriteEventArgs>
            // becomes SensitiveValueMaskerState_WriteEventArgs, with the opening bracket turned
            // into an underscore and the closing bracket removed. newSchema equals schema, so the
            // table stays in Executions.
            migrationBuilder.RenameTable(
                name: "SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions",
                newName: "SensitiveValueMaskerState_WriteEventArgs",
                newSchema: "Executions");

            // Same bracket-to-underscore rule: SensitiveDataMaskState<WriteEventArgs> becomes
            // SensitiveDataMaskState_WriteEventArgs.
            migrationBuilder.RenameTable(
                name: "SensitiveDataMaskState<WriteEventArgs>",
                schema: "Executions",
                newName: "SensitiveDataMaskState_WriteEventArgs",
                newSchema: "Executions");

            // PlannedExecution<StepExecutionBase> becomes PlannedExecution_StepExecutionBase; the
            // StepsExecutionParallelSlot key is later re-pointed at this name.
            migrationBuilder.RenameTable(
                name: "PlannedExecution<StepExecutionBase>",
                schema: "Executions",
                newName: "PlannedExecution_StepExecutionBase",
                newSchema: "Executions");

            // PlannedExecution<MachineExecution> becomes PlannedExecution_MachineExecution; the
            // MachineExecutionParallelSlot key is later re-pointed at this name.
            migrationBuilder.RenameTable(
                name: "PlannedExecution<MachineExecution>",
                schema: "Executions",
                newName: "PlannedExecution_MachineExecution",
                newSchema: "Executions");

            // The fifth and last table rename. The bracketed column on this table is renamed
            // separately further down.
            migrationBuilder.RenameTable(
                name: "DeferredActionArgs<WriteEventArgs>",
                schema: "Executions",
                newName: "DeferredActionArgs_WriteEventArgs",
                newSchema: "Executions");

            // Index names still carry the bracketed table name after the table rename, so each
            // index is renamed explicitly. The table argument already uses the new name because
            // the table was renamed above; passing the old name here would fail to find the table.
            migrationBuilder.RenameIndex(
                name: "IX_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                newName: "IX_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskStateId");

            // The ProcessExecutionId index is renamed the same way on each renamed table, so these
            // names stay consistent with one another.
            migrationBuilder.RenameIndex(
                name: "IX_SensitiveValueMaskerState<WriteEventArgs>_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                newName: "IX_SensitiveValueMaskerState_WriteEventArgs_ProcessExecutionId");

            // The only index renamed on SensitiveDataMaskState_WriteEventArgs.
            migrationBuilder.RenameIndex(
                name: "IX_SensitiveDataMaskState<WriteEventArgs>_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveDataMaskState_WriteEventArgs",
                newName: "IX_SensitiveDataMaskState_WriteEventArgs_ProcessExecutionId");

            // Three indexes are renamed on PlannedExecution_StepExecutionBase: WorkItemId,
            // ProcessExecutionId and CurrentlyExecutingStepsExecutionId, one per indexed column.
            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                newName: "IX_PlannedExecution_StepExecutionBase_WorkItemId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                newName: "IX_PlannedExecution_StepExecutionBase_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                newName: "IX_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecutionId");

            // Three indexes are renamed on PlannedExecution_MachineExecution, matching the three
            // on the StepExecutionBase table except that ParallelMachineExecutionId takes the
            // place of CurrentlyExecutingStepsExecutionId.
            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<MachineExecution>_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                newName: "IX_PlannedExecution_MachineExecution_WorkItemId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<MachineExecution>_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                newName: "IX_PlannedExecution_MachineExecution_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution<MachineExecution>_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                newName: "IX_PlannedExecution_MachineExecution_ParallelMachineExecutionId");

            // This column name embedded the generic form itself. Here the whole bracketed part is
            // removed rather than converted: SensitiveDataMaskState<WriteEventArgs>Id becomes
            // SensitiveDataMaskStateId, the same column name
            // SensitiveValueMaskerState_WriteEventArgs already uses. It must run before the
            // foreign key on this column is recreated, since that key names the new column.
            migrationBuilder.RenameColumn(
                name: "SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                newName: "SensitiveDataMaskStateId");

            // This index name held the bracketed form twice, once from the table name and once
            // from the column name; both are replaced, the table part with underscores and the
            // column part by dropping the brackets.
            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                newName: "IX_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskStateId");

            // Plain ProcessExecutionId index, renamed only for its table-name part.
            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_ProcessExecutionId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                newName: "IX_DeferredActionArgs_WriteEventArgs_ProcessExecutionId");

            // The ActionArgsId column never had brackets, so only the table-name part of this
            // index name changes.
            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs<WriteEventArgs>_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                newName: "IX_DeferredActionArgs_WriteEventArgs_ActionArgsId");

            // Each primary key is restored on the single Id column. Rows are not touched between
            // the drop and this call, so the primary keys are back in place before any foreign key
            // that references them is added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                column: "Id");

            // Must exist before the two foreign keys that use
            // SensitiveDataMaskState_WriteEventArgs as their principal are added below.
            migrationBuilder.AddPrimaryKey(
                name: "PK_SensitiveDataMaskState_WriteEventArgs",
                schema: "Executions",
                table: "SensitiveDataMaskState_WriteEventArgs",
                column: "Id");

            // Must exist before the StepsExecutionParallelSlot key that points at this table is
            // re-added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_PlannedExecution_StepExecutionBase",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                column: "Id");

            // Must exist before the MachineExecutionParallelSlot key that points at this table is
            // re-added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_PlannedExecution_MachineExecution",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "Id");

            // Last of the five primary keys; all foreign key additions follow.
            migrationBuilder.AddPrimaryKey(
                name: "PK_DeferredActionArgs_WriteEventArgs",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "Id");

            // Foreign key names follow the pattern FK, dependent table, principal table, column:
            // here DeferredActionArgs_WriteEventArgs, SensitiveDataMaskState_WriteEventArgs and
            // SensitiveDataMaskStateId. NoAction on delete and update means deleting or re-keying
            // a principal row that is still referenced fails instead of cascading or nulling.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "SensitiveDataMaskStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState_WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // WriteEventArgs was never renamed, so only the dependent table part of the constraint
            // name changes.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs_WriteEventArgs_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs_WriteEventArgs",
                column: "ActionArgsId",
                principalSchema: "Executions",
                principalTable: "WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Re-points the slot's CurrentExecutionId at the renamed planned-execution table; the
            // slot table itself keeps its name.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution_MachineExecution_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution_MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Dependent side renamed, principal MachineExecution unchanged; WorkItemId still links
            // each planned entry to its MachineExecution row.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution_MachineExecution_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Restores the link from planned machine executions to ParallelMachineExecution with
            // the same NoAction rules as before.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution_MachineExecution_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution_MachineExecution",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // The longest constraint name here. It is built mechanically from the renamed
            // dependent table, the unchanged principal and the column.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Dependent side renamed, principal StepExecutionBase unchanged, matching the
            // MachineExecution WorkItemId key above.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution_StepExecutionBase_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution_StepExecutionBase",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Both ends of this key were renamed; the column keeps its plain name, so only the
            // table parts of the constraint name differ from the dropped key.
            migrationBuilder.AddForeignKey(
                name: "FK_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                column: "SensitiveDataMaskStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState_WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Re-points StepsExecutionParallelSlot.CurrentExecutionId at the renamed planned-step
            // table, whose primary key was restored above.
            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution_StepExecutionBase_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution_StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Last step of Up. TaskLogState keeps its name and now references
            // SensitiveValueMaskerState_WriteEventArgs; after this every dropped key has been
            // replaced.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState_WriteEventArgs_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState",
                column: "SensitiveValueMaskerStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveValueMaskerState_WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down follows the same phase order as Up, this time starting from the underscore
            // names: foreign keys first, since they block dropping the primary keys they
            // reference.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                table: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions");

            // The WriteEventArgs principal is unchanged here as in Up; only the dependent table
            // name reverts.
            migrationBuilder.DropForeignKey(
                name: "FK_DeferredActionArgs_WriteEventArgs_WriteEventArgs_ActionArgsId",
                table: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions");

            // The unrenamed slot table's key is dropped because its principal's primary key is
            // dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution_MachineExecution_CurrentExecutionId",
                table: "MachineExecutionParallelSlot",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution_MachineExecution_MachineExecution_WorkItemId",
                table: "PlannedExecution_MachineExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution_MachineExecution_ParallelMachineExecution_ParallelMachineExecutionId",
                table: "PlannedExecution_MachineExecution",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                table: "PlannedExecution_StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_PlannedExecution_StepExecutionBase_StepExecutionBase_WorkItemId",
                table: "PlannedExecution_StepExecutionBase",
                schema: "Executions");

            // Joins two tables that both revert to bracketed names.
            migrationBuilder.DropForeignKey(
                name: "FK_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskState_WriteEventArgs_SensitiveDataMaskStateId",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution_StepExecutionBase_CurrentExecutionId",
                table: "StepsExecutionParallelSlot",
                schema: "Executions");

            // Last of the ten foreign key drops in Down, mirroring the last key added in Up.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState_WriteEventArgs_SensitiveValueMaskerStateId",
                table: "TaskLogState",
                schema: "Executions");

            // Primary keys come off after all ten foreign keys so they can be recreated under the
            // bracketed names.
            migrationBuilder.DropPrimaryKey(
                name: "PK_SensitiveValueMaskerState_WriteEventArgs",
                table: "SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_SensitiveDataMaskState_WriteEventArgs",
                table: "SensitiveDataMaskState_WriteEventArgs",
                schema: "Executions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_PlannedExecution_StepExecutionBase",
                table: "PlannedExecution_StepExecutionBase",
                schema: "Executions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_PlannedExecution_MachineExecution",
                table: "PlannedExecution_MachineExecution",
                schema: "Executions");

            // The fifth primary key drop; table renames follow.
            migrationBuilder.DropPrimaryKey(
                name: "PK_DeferredActionArgs_WriteEventArgs",
                table: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions");

            // Restores the bracketed table names. As in Up, every later call in Down refers to
            // tables by the name they have after this step.
            migrationBuilder.RenameTable(
                name: "SensitiveValueMaskerState_WriteEventArgs",
                schema: "Executions",
                newName: "SensitiveValueMaskerState<WriteEventArgs>",
                newSchema: "Executions");

            migrationBuilder.RenameTable(
                name: "SensitiveDataMaskState_WriteEventArgs",
                schema: "Executions",
                newName: "SensitiveDataMaskState<WriteEventArgs>",
                newSchema: "Executions");

            migrationBuilder.RenameTable(
                name: "PlannedExecution_StepExecutionBase",
                schema: "Executions",
                newName: "PlannedExecution<StepExecutionBase>",
                newSchema: "Executions");

            migrationBuilder.RenameTable(
                name: "PlannedExecution_MachineExecution",
                schema: "Executions",
                newName: "PlannedExecution<MachineExecution>",
                newSchema: "Executions");

            // Last table rename in Down; the column on this table reverts separately below.
            migrationBuilder.RenameTable(
                name: "DeferredActionArgs_WriteEventArgs",
                schema: "Executions",
                newName: "DeferredActionArgs<WriteEventArgs>",
                newSchema: "Executions");

            // The table argument now uses the bracketed name because the table was renamed back
            // just above, while the index still carries the underscore name given in Up.
            migrationBuilder.RenameIndex(
                name: "IX_SensitiveValueMaskerState_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                newName: "IX_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskStateId");

            migrationBuilder.RenameIndex(
                name: "IX_SensitiveValueMaskerState_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                newName: "IX_SensitiveValueMaskerState<WriteEventArgs>_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_SensitiveDataMaskState_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "SensitiveDataMaskState<WriteEventArgs>",
                newName: "IX_SensitiveDataMaskState<WriteEventArgs>_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                newName: "IX_PlannedExecution<StepExecutionBase>_WorkItemId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_StepExecutionBase_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                newName: "IX_PlannedExecution<StepExecutionBase>_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_StepExecutionBase_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                newName: "IX_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecutionId");

            // The three MachineExecution indexes revert the same way as the three
            // StepExecutionBase indexes above.
            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                newName: "IX_PlannedExecution<MachineExecution>_WorkItemId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_MachineExecution_ProcessExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                newName: "IX_PlannedExecution<MachineExecution>_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_PlannedExecution_MachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                newName: "IX_PlannedExecution<MachineExecution>_ParallelMachineExecutionId");

            // Puts the brackets back inside the column name: SensitiveDataMaskStateId becomes
            // SensitiveDataMaskState<WriteEventArgs>Id. It must run before the foreign key
            // recreated on that column below, which names the bracketed column.
            migrationBuilder.RenameColumn(
                name: "SensitiveDataMaskStateId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                newName: "SensitiveDataMaskState<WriteEventArgs>Id");

            // Restores the index name that carries the bracketed form twice, once for the table
            // and once for the column.
            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                newName: "IX_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id");

            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_ProcessExecutionId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                newName: "IX_DeferredActionArgs<WriteEventArgs>_ProcessExecutionId");

            migrationBuilder.RenameIndex(
                name: "IX_DeferredActionArgs_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                newName: "IX_DeferredActionArgs<WriteEventArgs>_ActionArgsId");

            // Primary keys are restored on Id before any foreign key that references them is added
            // back.
            migrationBuilder.AddPrimaryKey(
                name: "PK_SensitiveValueMaskerState<WriteEventArgs>",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_SensitiveDataMaskState<WriteEventArgs>",
                schema: "Executions",
                table: "SensitiveDataMaskState<WriteEventArgs>",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_PlannedExecution<StepExecutionBase>",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_PlannedExecution<MachineExecution>",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "Id");

            migrationBuilder.AddPrimaryKey(
                name: "PK_DeferredActionArgs<WriteEventArgs>",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "Id");

            // Recreated on the restored column name SensitiveDataMaskState<WriteEventArgs>Id,
            // which is why the column rename back had to run first.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>Id",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "SensitiveDataMaskState<WriteEventArgs>Id",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Same column, principal and NoAction rules as in Up; only the dependent table name
            // differs.
            migrationBuilder.AddForeignKey(
                name: "FK_DeferredActionArgs<WriteEventArgs>_WriteEventArgs_ActionArgsId",
                schema: "Executions",
                table: "DeferredActionArgs<WriteEventArgs>",
                column: "ActionArgsId",
                principalSchema: "Executions",
                principalTable: "WriteEventArgs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Points the slot table at the bracketed planned-execution table again.
            migrationBuilder.AddForeignKey(
                name: "FK_MachineExecutionParallelSlot_PlannedExecution<MachineExecution>_CurrentExecutionId",
                schema: "Executions",
                table: "MachineExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<MachineExecution>",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_MachineExecution_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "MachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<MachineExecution>_ParallelMachineExecution_ParallelMachineExecutionId",
                schema: "Executions",
                table: "PlannedExecution<MachineExecution>",
                column: "ParallelMachineExecutionId",
                principalSchema: "Executions",
                principalTable: "ParallelMachineExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Dependent side reverted, principal CurrentlyExecutingStepsExecution unchanged.
            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_CurrentlyExecutingStepsExecution_CurrentlyExecutingStepsExecutionId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "CurrentlyExecutingStepsExecutionId",
                principalSchema: "Executions",
                principalTable: "CurrentlyExecutingStepsExecution",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_PlannedExecution<StepExecutionBase>_StepExecutionBase_WorkItemId",
                schema: "Executions",
                table: "PlannedExecution<StepExecutionBase>",
                column: "WorkItemId",
                principalSchema: "Executions",
                principalTable: "StepExecutionBase",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Unlike the DeferredActionArgs key, this one still uses the plain
            // SensitiveDataMaskStateId column, which Up never renamed.
            migrationBuilder.AddForeignKey(
                name: "FK_SensitiveValueMaskerState<WriteEventArgs>_SensitiveDataMaskState<WriteEventArgs>_SensitiveDataMaskStateId",
                schema: "Executions",
                table: "SensitiveValueMaskerState<WriteEventArgs>",
                column: "SensitiveDataMaskStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveDataMaskState<WriteEventArgs>",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_StepsExecutionParallelSlot_PlannedExecution<StepExecutionBase>_CurrentExecutionId",
                schema: "Executions",
                table: "StepsExecutionParallelSlot",
                column: "CurrentExecutionId",
                principalSchema: "Executions",
                principalTable: "PlannedExecution<StepExecutionBase>",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);

            // Final step of Down. After it, all ten foreign keys, five primary keys, five tables,
            // twelve indexes and the one column carry their bracketed names again.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskLogState_SensitiveValueMaskerState<WriteEventArgs>_SensitiveValueMaskerStateId",
                schema: "Executions",
                table: "TaskLogState",
                column: "SensitiveValueMaskerStateId",
                principalSchema: "Executions",
                principalTable: "SensitiveValueMaskerState<WriteEventArgs>",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);
        }
    }
}
