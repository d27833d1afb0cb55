/*
 * Adds the schema for resuming interrupted process executions to the Executions schema. Up builds
 * a chain of tables: each process execution has at most one resume-steps row, that row can have
 * many transient-error-detection rows, each of those at most one guidance row, and each guidance
 * row at most one action-resumption row. Interruption rows also hang off a process execution.
 * Deleting a parent row removes its whole chain through cascading foreign keys, and Down drops the
 * tables again, dependents first.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class AddResumableExecutions : Migration
{
    /// <summary>
    /// Creates the five tables that Down drops, in the Executions schema, as the target model of this
    /// migration holds them: principal tables before the tables whose foreign keys point at them.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Holds rows of several types in one table: Discriminator stores each row's type name in
        // up to 55 characters. Type-specific columns such as CanProceed and Notes are nullable
        // because only some types fill them. The ResponsibleUser_ columns are one owned value
        // flattened into the row by prefixing its property names.
        migrationBuilder.CreateTable(
            name: "ExecutionsBaseInterruption",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                Completed = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                CanProceed = table.Column<bool>(type: "bit", nullable: true),
                Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ResponsibleUser_DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ResponsibleUser_EmailAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ResponsibleUser_Id = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ResponsibleUser_Username = table.Column<string>(type: "nvarchar(max)", nullable: true)
            },
            constraints: table =>
            {
                // Key and foreign-key columns are nvarchar(450) rather than nvarchar(max) because
                // SQL Server can't use max-length columns in an index or key; 450 characters is
                // 900 bytes.
                table.PrimaryKey("PK_ExecutionsBaseInterruption", x => x.Id);
                // ProcessExecutionId is nullable, so an interruption may belong to no process
                // execution. When it does, deleting that process execution deletes the
                // interruption with it. The referenced Executions.ProcessExecutions table must
                // already exist when Up runs.
                table.ForeignKey(
                    name: "FK_ExecutionsBaseInterruption_ProcessExecutions_ProcessExecutionId",
                    column: x => x.ProcessExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ProcessExecutions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Unlike the interruption table, ProcessExecutionId here is required, so every
        // resume-steps row belongs to exactly one process execution.
        migrationBuilder.CreateTable(
            name: "ResumeCurrentStepsExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ResumeCurrentStepsExecution", x => x.Id);
                table.ForeignKey(
                    name: "FK_ResumeCurrentStepsExecution_ProcessExecutions_ProcessExecutionId",
                    column: x => x.ProcessExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ProcessExecutions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Rows here take a uniqueidentifier key, while their parent uses a string key; the
        // foreign-key column copies the parent's nvarchar(450) type so the two can match.
        // DataVersion and IsCompleted are required and must be set on every insert.
        migrationBuilder.CreateTable(
            name: "TransientErrorDetectionForActionResumptionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                DataVersion = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                ResumeCurrentStepsExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransientErrorDetectionForActionResumptionExecution", x => x.Id);
                table.ForeignKey(
                    name: "FK_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecution_ResumeCurrentStepsExecutionId",
                    column: x => x.ResumeCurrentStepsExecutionId,
                    principalSchema: "Executions",
                    principalTable: "ResumeCurrentStepsExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Every column except InterruptionExecutionId is non-nullable. A guidance row therefore
        // always names its transient-error-detection parent, and it may or may not point at an
        // interruption.
        migrationBuilder.CreateTable(
            name: "GuidanceForActionResumptionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                InterruptionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ActionIsRequiredToRun = table.Column<bool>(type: "bit", nullable: false),
                ActionName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                DataVersion = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                IsGuidanceEnabled = table.Column<bool>(type: "bit", nullable: false),
                RelatedDocumentIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                RetryCount = table.Column<int>(type: "int", nullable: false),
                ServerTaskId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                TaskLogCorrelationId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                TransientErrorDetectionExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_GuidanceForActionResumptionExecution", x => x.Id);
                // Restrict instead of Cascade: the database refuses to delete an interruption row
                // while a guidance row still references it, so those guidance rows must be cleared
                // or repointed first. A null InterruptionExecutionId is not checked against the
                // referenced table.
                table.ForeignKey(
                    name: "FK_GuidanceForActionResumptionExecution_BaseInterruptionExecution_InterruptionExecutionId",
                    column: x => x.InterruptionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "BaseInterruptionExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // This cascade finishes the chain. Deleting one ProcessExecutions row removes its
                // resume-steps row, then every detection row under that, then each detection's
                // guidance row, then each guidance's action-resumption row.
                table.ForeignKey(
                    name: "FK_GuidanceForActionResumptionExecution_TransientErrorDetectionForActionResumptionExecution_TransientErrorDetectionExecutionId",
                    column: x => x.TransientErrorDetectionExecutionId,
                    principalSchema: "Executions",
                    principalTable: "TransientErrorDetectionForActionResumptionExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Like the interruption table, this table holds several row types told apart by the
        // 55-character Discriminator. ActionId and StepId are nvarchar(max), so they can't be
        // indexed as they stand.
        migrationBuilder.CreateTable(
            name: "ActionResumptionExecution",
            schema: "Executions",
            columns: table => new
            {
                Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                ActionId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Discriminator = table.Column<string>(type: "nvarchar(55)", maxLength: 55, nullable: false),
                GuidanceExecutionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                IsCompleted = table.Column<bool>(type: "bit", nullable: false),
                OrdinalIndex = table.Column<int>(type: "int", nullable: false),
                StepId = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ActionResumptionExecution", x => x.Id);
                table.ForeignKey(
                    name: "FK_ActionResumptionExecution_GuidanceForActionResumptionExecution_GuidanceExecutionId",
                    column: x => x.GuidanceExecutionId,
                    principalSchema: "Executions",
                    principalTable: "GuidanceForActionResumptionExecution",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The unique index turns the guidance link into one-to-one: a second action-resumption row
        // with the same GuidanceExecutionId fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_ActionResumptionExecution_GuidanceExecutionId",
            schema: "Executions",
            table: "ActionResumptionExecution",
            column: "GuidanceExecutionId",
            unique: true);

        // Non-unique, so one process execution can have any number of interruption rows. Since the
        // column is nullable, many rows may also share a null value.
        migrationBuilder.CreateIndex(
            name: "IX_ExecutionsBaseInterruption_ProcessExecutionId",
            schema: "Executions",
            table: "ExecutionsBaseInterruption",
            column: "ProcessExecutionId");

        // Non-unique and nullable, so several guidance rows may share one interruption or have
        // none.
        migrationBuilder.CreateIndex(
            name: "IX_GuidanceForActionResumptionExecution_InterruptionExecutionId",
            schema: "Executions",
            table: "GuidanceForActionResumptionExecution",
            column: "InterruptionExecutionId");

        // Unique, so each transient-error-detection row has at most one guidance row.
        migrationBuilder.CreateIndex(
            name: "IX_GuidanceForActionResumptionExecution_TransientErrorDetectionExecutionId",
            schema: "Executions",
            table: "GuidanceForActionResumptionExecution",
            column: "TransientErrorDetectionExecutionId",
            unique: true);

        // Unique, so each process execution has at most one resume-steps row. Inserting a second
        // row for the same execution fails.
        migrationBuilder.CreateIndex(
            name: "IX_ResumeCurrentStepsExecution_ProcessExecutionId",
            schema: "Executions",
            table: "ResumeCurrentStepsExecution",
            column: "ProcessExecutionId",
            unique: true);

        // Non-unique, so one resume-steps row can have many transient-error-detection rows. This
        // is the only one-to-many link in the resumption chain.
        migrationBuilder.CreateIndex(
            name: "IX_TransientErrorDetectionForActionResumptionExecution_ResumeCurrentStepsExecutionId",
            schema: "Executions",
            table: "TransientErrorDetectionForActionResumptionExecution",
            column: "ResumeCurrentStepsExecutionId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The second argument is the schema. ActionResumptionExecution goes first because it
        // references the guidance table, and SQL Server won't drop a table that a remaining
        // foreign key still points at. For the same reason guidance, then detection, then
        // resume-steps follow in that order.
        migrationBuilder.DropTable("ActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("ExecutionsBaseInterruption", "Executions");
        migrationBuilder.DropTable("GuidanceForActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("TransientErrorDetectionForActionResumptionExecution", "Executions");
        migrationBuilder.DropTable("ResumeCurrentStepsExecution", "Executions");
    }
}
