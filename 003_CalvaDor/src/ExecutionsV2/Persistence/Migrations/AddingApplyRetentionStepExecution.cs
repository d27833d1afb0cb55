/*
 * An Entity Framework Core migration for the SQL Server tables in the Executions schema. Up adds a
 * nullable ParallelRetentionExecutionId column to the existing StepExecutionBase and
 * KnownExecutionError tables and creates seven tables joined by foreign keys. Down removes all of
 * it again. The new tables form a chain: GuidanceForMachineRetentionExecution points at
 * RetentionPolicyExecution, the transient-error table points at Guidance, and
 * MachineRetentionExecution points at the transient-error table.
 * PlannedExecution<MachineRetentionExecution> ties a machine row to a ParallelRetentionExecution,
 * and RetentionParallelSlot points at both. Both methods order their steps so that every target
 * table exists before a key refers to it and every key is gone before its target is dropped.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class AddingApplyRetentionStepExecution : Migration
{
    /// <summary>
    /// Adds what Down removes, in the reverse order: the ParallelRetentionExecutionId columns, the
    /// seven retention tables, their indexes, and last the two foreign keys onto ParallelRetentionExecution.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing StepExecutionBase rows stay valid holding NULL and
        // no default value is needed; its foreign key can only be added at the end of Up, once
        // ParallelRetentionExecution exists.
        migrationBuilder.AddColumn<Guid>(
            name: "ParallelRetentionExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            type: "uniqueidentifier",
            nullable: true);

        // Same pattern for KnownExecutionError: existing rows get NULL, and the link to
        // ParallelRetentionExecution is enforced only by the AddForeignKey near the end of Up.
        migrationBuilder.AddColumn<Guid>(
            name: "ParallelRetentionExecutionId",
            schema: "Executions",
            table: "KnownExecutionError",
            type: "uniqueidentifier",
            nullable: true);

        // Created first, together with RetentionPolicyExecution, because it references no other
        // table while two new tables and the two existing ones point at it. DataVersion is a SQL
        // Server rowversion that the database changes on every update; rowVersion: true marks it
        // as the concurrency token EF Core compares, so an update built from a stale read matches
        // no row. OnTaskFailure is stored as a plain int.
        migrationBuilder.CreateTable(
            name: "ParallelRetentionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                OnTaskFailure = table.Column<int>(type: "int", nullable: false),
                ShortCircuitOctoParallelExecution = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ParallelRetentionExecution", x => x.Id);
            });

        // The key is a string; nvarchar(450) keeps it within SQL Server's 900-byte index key limit
        // (450 two-byte characters), which an nvarchar(max) column cannot be used for.
        // GuidanceForMachineRetentionExecution.ExecutionId uses the same type so its foreign key
        // can match.
        migrationBuilder.CreateTable(
            name: "RetentionPolicyExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RetentionPolicyExecution", x => x.Id);
            });

        // ExecutionId is nvarchar(450) and InterruptionExecutionId a uniqueidentifier so each
        // matches the key of the table it refers to; both are nullable, so a row may exist with
        // neither link. The nvarchar(max) columns are required but cannot be index keys, and none
        // of them is indexed.
        migrationBuilder.CreateTable(
            name: "GuidanceForMachineRetentionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                ExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                InterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ActionIsRequiredToRun = table.Column<bool>(type: "bit", nullable: false),
                ActionName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                IsGuidanceEnabled = table.Column<bool>(type: "bit", nullable: false),
                RelatedDocumentIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                RetryCount = table.Column<int>(type: "int", nullable: false),
                ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                TaskLogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_GuidanceForMachineRetentionExecution", x => x.Id);
                // BaseInterruptionExecution is not created in Up, so it must already exist in the
                // Executions schema when this runs, or table creation fails.
                table.ForeignKey(
                    name: "FK_GuidanceForMachineRetentionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                    column: x => x.InterruptionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "BaseInterruptionExecution",
                    principalColumn: "Id");
                // With no onDelete given the key has no referential action, so deleting a
                // RetentionPolicyExecution row that a guidance row still references is rejected
                // instead of cascading; the same holds for every foreign key in Up.
                table.ForeignKey(
                    name: "FK_GuidanceForMachineRetentionExecution_RetentionPolicyExecution_ExecutionId",
                    column: x => x.ExecutionId,
                    principalSchema: "Executions",
                    principalTable: "RetentionPolicyExecution",
                    principalColumn: "Id");
            });

        // Must come after GuidanceForMachineRetentionExecution, which its Guid ExecutionId
        // references, and before MachineRetentionExecution, which references this table.
        migrationBuilder.CreateTable(
            name: "TransientErrorDetectionForMachineRetentionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                ExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransientErrorDetectionForMachineRetentionExecution", x => x.Id);
                table.ForeignKey(
                    name: "FK_TransientErrorDetectionForMachineRetentionExecution_GuidanceForMachineRetentionExecution_ExecutionId",
                    column: x => x.ExecutionId,
                    principalSchema: "Executions",
                    principalTable: "GuidanceForMachineRetentionExecution",
                    principalColumn: "Id");
            });

        // Also string-keyed (nvarchar(450) Id) so that
        // PlannedExecution<MachineRetentionExecution>.WorkItemId can refer to it.
        // ChildBlockCorrelationId is its only nullable text column;
        // CurrentRetentionPolicySetIndex, RetentionPeriodQuantityToKeep and RetentionPeriodUnit
        // are ints with no check constraint on their range.
        migrationBuilder.CreateTable(
            name: "MachineRetentionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                TransientErrorDetectionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ChildBlockCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                CorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                CurrentRetentionPolicySetIndex = table.Column<int>(type: "int", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                MachineId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                RetentionPeriodQuantityToKeep = table.Column<int>(type: "int", nullable: false),
                RetentionPeriodUnit = table.Column<int>(type: "int", nullable: false),
                RetentionPolicySets = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_MachineRetentionExecution", x => x.Id);
                // Possible only because TransientErrorDetectionForMachineRetentionExecution was
                // created just above; the column is nullable, so a machine row can exist without
                // this link.
                table.ForeignKey(
                    name: "FK_MachineRetentionExecution_TransientErrorDetectionForMachineRetentionExecution_TransientErrorDetectionExecutionId",
                    column: x => x.TransientErrorDetectionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "TransientErrorDetectionForMachineRetentionExecution",
                    principalColumn: "Id");
            });

        // The angle brackets are part of the table name; EF Core quotes the identifier in the SQL
        // it generates, so every key, index and drop that names this table must use exactly this
        // string. Both MachineRetentionExecution and ParallelRetentionExecution must exist before
        // it.
        migrationBuilder.CreateTable(
            name: "PlannedExecution<MachineRetentionExecution>",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                WorkItemId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                CorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                ParallelRetentionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PlannedExecution<MachineRetentionExecution>", x => x.Id);
                // WorkItemId is nvarchar(450) to match the string key of
                // MachineRetentionExecution; a planned row may leave it NULL.
                table.ForeignKey(
                    name: "FK_PlannedExecution<MachineRetentionExecution>_MachineRetentionExecution_WorkItemId",
                    column: x => x.WorkItemId,
                    principalSchema: "Executions",
                    principalTable: "MachineRetentionExecution",
                    principalColumn: "Id");
                // A nullable link, so a planned row may belong to no ParallelRetentionExecution.
                table.ForeignKey(
                    name: "FK_PlannedExecution<MachineRetentionExecution>_ParallelRetentionExecution_ParallelRetentionExecutionId",
                    column: x => x.ParallelRetentionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ParallelRetentionExecution",
                    principalColumn: "Id");
            });

        // Created last among the tables, since it references both ParallelRetentionExecution and
        // the planned-execution table.
        migrationBuilder.CreateTable(
            name: "RetentionParallelSlot",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CurrentExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                DataVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                ParallelRetentionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RetentionParallelSlot", x => x.Id);
                table.ForeignKey(
                    name: "FK_RetentionParallelSlot_ParallelRetentionExecution_ParallelRetentionExecutionId",
                    column: x => x.ParallelRetentionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ParallelRetentionExecution",
                    principalColumn: "Id");
                // CurrentExecutionId is nullable, so a slot may hold no planned execution; a
                // planned row still named by a slot cannot be deleted, as no delete action is set.
                table.ForeignKey(
                    name: "FK_RetentionParallelSlot_PlannedExecution<MachineRetentionExecution>_CurrentExecutionId",
                    column: x => x.CurrentExecutionId,
                    principalSchema: "Executions",
                    principalTable: "PlannedExecution<MachineRetentionExecution>",
                    principalColumn: "Id");
            });

        // The ten indexes below match the ten foreign key columns one for one, so finding the rows
        // that point at a parent, and the check SQL Server makes when a parent row is deleted,
        // need not scan the child table. Eight of them go away with their tables in Down; the two
        // on existing tables have to be dropped there explicitly.
        migrationBuilder.CreateIndex(
            name: "IX_StepExecutionBase_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            column: "ParallelRetentionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_KnownExecutionError_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "KnownExecutionError",
            column: "ParallelRetentionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_GuidanceForMachineRetentionExecution_ExecutionId",
            schema: "Executions",
            table: "GuidanceForMachineRetentionExecution",
            column: "ExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_GuidanceForMachineRetentionExecution_InterruptionExecutionId",
            schema: "Executions",
            table: "GuidanceForMachineRetentionExecution",
            column: "InterruptionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_MachineRetentionExecution_TransientErrorDetectionExecutionId",
            schema: "Executions",
            table: "MachineRetentionExecution",
            column: "TransientErrorDetectionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_PlannedExecution<MachineRetentionExecution>_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "PlannedExecution<MachineRetentionExecution>",
            column: "ParallelRetentionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_PlannedExecution<MachineRetentionExecution>_WorkItemId",
            schema: "Executions",
            table: "PlannedExecution<MachineRetentionExecution>",
            column: "WorkItemId");

        migrationBuilder.CreateIndex(
            name: "IX_RetentionParallelSlot_CurrentExecutionId",
            schema: "Executions",
            table: "RetentionParallelSlot",
            column: "CurrentExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_RetentionParallelSlot_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "RetentionParallelSlot",
            column: "ParallelRetentionExecutionId");

        migrationBuilder.CreateIndex(
            name: "IX_TransientErrorDetectionForMachineRetentionExecution_ExecutionId",
            schema: "Executions",
            table: "TransientErrorDetectionForMachineRetentionExecution",
            column: "ExecutionId");

        // Placed here, not next to AddColumn, because ParallelRetentionExecution did not exist yet
        // at that point; existing rows hold NULL in the column, which a foreign key accepts, so
        // adding it cannot fail on old data.
        migrationBuilder.AddForeignKey(
            name: "FK_KnownExecutionError_ParallelRetentionExecution_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "KnownExecutionError",
            column: "ParallelRetentionExecutionId",
            principalSchema: "Executions",
            principalTable: "ParallelRetentionExecution",
            principalColumn: "Id");

        // Once added, a ParallelRetentionExecution row referenced by any step execution or known
        // error cannot be deleted until those references are cleared.
        migrationBuilder.AddForeignKey(
            name: "FK_StepExecutionBase_ParallelRetentionExecution_ParallelRetentionExecutionId",
            schema: "Executions",
            table: "StepExecutionBase",
            column: "ParallelRetentionExecutionId",
            principalSchema: "Executions",
            principalTable: "ParallelRetentionExecution",
            principalColumn: "Id");
    }

    /// <summary>
    /// Running this deletes every row in the seven tables and every ParallelRetentionExecutionId
    /// value on existing StepExecutionBase and KnownExecutionError rows; Up does not bring that
    /// data back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Must come before any table drop, because ParallelRetentionExecution cannot be dropped
        // while a foreign key from KnownExecutionError still refers to it. The positional
        // arguments are the key name, the table and the schema.
        migrationBuilder.DropForeignKey(
            "FK_KnownExecutionError_ParallelRetentionExecution_ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");

        migrationBuilder.DropForeignKey(
            "FK_StepExecutionBase_ParallelRetentionExecution_ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        // Tables are dropped children before parents. The slot table references the planned table
        // and ParallelRetentionExecution, and the planned table references
        // MachineRetentionExecution, which references the transient-error table, which references
        // guidance, which references RetentionPolicyExecution. Swapping two dependent drops fails
        // with a foreign key error.
        migrationBuilder.DropTable(
            "RetentionParallelSlot",
            "Executions");

        migrationBuilder.DropTable(
            "PlannedExecution<MachineRetentionExecution>",
            "Executions");

        migrationBuilder.DropTable(
            "MachineRetentionExecution",
            "Executions");

        // Only droppable now: both keys from the existing tables were removed above, and the slot
        // and planned tables that referenced it are already gone.
        migrationBuilder.DropTable(
            "ParallelRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "TransientErrorDetectionForMachineRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "GuidanceForMachineRetentionExecution",
            "Executions");

        migrationBuilder.DropTable(
            "RetentionPolicyExecution",
            "Executions");

        // These two indexes sit on tables that remain, and SQL Server refuses to drop a column
        // that an index still depends on, so they must go before the DropColumn calls.
        migrationBuilder.DropIndex(
            "IX_StepExecutionBase_ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropIndex(
            "IX_KnownExecutionError_ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");

        // Last steps: the key and index on this column are already gone, so dropping it leaves
        // StepExecutionBase and KnownExecutionError as they were before Up.
        migrationBuilder.DropColumn(
            "ParallelRetentionExecutionId",
            "StepExecutionBase",
            "Executions");

        migrationBuilder.DropColumn(
            "ParallelRetentionExecutionId",
            "KnownExecutionError",
            "Executions");
    }
}
