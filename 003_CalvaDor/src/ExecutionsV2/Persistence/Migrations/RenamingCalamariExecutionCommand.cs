/*
 * Moves the command execution rows in the Executions schema from the BaseCalamariCommandExecution
 * table into a new BaseCommandExecution table and renames the ActionExecutorExecution column that
 * points at them, while Down does the reverse. Up drops the foreign key from
 * ActionExecutorExecution, then renames its column and index. It then builds the new table with
 * its key, its foreign key to CalamariExecution and two indexes, copies the rows across with their
 * Ids, drops the old table, and only then adds the foreign key back against the new table. Because
 * Ids are copied unchanged, the values already in the renamed column still match rows in the
 * target table when the constraint returns.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251124204516_RenamingCalamariExecutionCommand")]
    public partial class RenamingCalamariExecutionCommand : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint must go first, because SQL Server refuses to drop a table that a
            // foreign key still references, and the old table is dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                table: "ActionExecutorExecution",
                schema: "Executions");

            // The column keeps its values; only its name changes. The old constraint is already
            // gone, so nothing ties the values to the old table at this point.
            migrationBuilder.RenameColumn(
                name: "CalamariCommandExecutionId",
                table: "ActionExecutorExecution",
                newName: "CommandExecutionId",
                schema: "Executions");

            // Only the index name changes to follow the new column name; the index itself and its
            // entries stay as they are.
            migrationBuilder.RenameIndex(
                name: "IX_ActionExecutorExecution_CalamariCommandExecutionId",
                table: "ActionExecutorExecution",
                newName: "IX_ActionExecutorExecution_CommandExecutionId",
                schema: "Executions");

            // The new table is created alongside the old one so both exist during the copy.
            // RowVersion is a SQL Server rowversion column, which the database fills itself, so
            // the later INSERT leaves it out and each copied row gets a new value.
            migrationBuilder.CreateTable(
                name: "BaseCommandExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    ExecutionCompletionReason = table.Column<string>(type: "nvarchar(34)", maxLength: 34, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    CalamariExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    IsRetryAttempt = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the value the copy carries over, which keeps ActionExecutorExecution
                    // references pointing at the same records.
                    table.PrimaryKey("PK_BaseCommandExecution", x => x.Id);
                    // CalamariExecutionId may be null here, so a command row need not belong to a
                    // CalamariExecution, but any non-null value must match a CalamariExecution Id.
                    table.ForeignKey(
                        name: "FK_BaseCommandExecution_CalamariExecution_CalamariExecutionId",
                        column: x => x.CalamariExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CalamariExecution",
                        principalColumn: "Id");
                });

            // Both indexes are created before the copy, so SQL Server fills them as the rows are
            // inserted.
            migrationBuilder.CreateIndex(
                name: "IX_BaseCommandExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCommandExecution",
                column: "CalamariExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_BaseCommandExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseCommandExecution",
                column: "ProcessExecutionId");

            // The old rows are copied into the new table before the old table is dropped.
            migrationBuilder.Sql(
                "INSERT INTO [Executions].[BaseCommandExecution] ([Id], [ExecutionCompletionReason], [ProcessExecutionId], [CalamariExecutionId], [IsRetryAttempt]) " +
                "SELECT [Id], [ExecutionCompletionReason], [ProcessExecutionId], [CalamariExecutionId], [IsRetryAttempt] FROM [Executions].[BaseCalamariCommandExecution]");

            // Its own foreign key to CalamariExecution and its indexes are removed together with
            // the table.
            migrationBuilder.DropTable(
                name: "BaseCalamariCommandExecution",
                schema: "Executions");

            // This is added last, once BaseCommandExecution holds the copied rows. SQL Server
            // checks existing values when a constraint is added by default, so each non-null
            // CommandExecutionId must match a copied Id. For example, a value that pointed at old
            // row X now finds X in the new table.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutorExecution_BaseCommandExecution_CommandExecutionId",
                table: "ActionExecutorExecution",
                column: "CommandExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseCommandExecution",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up in the same order: it drops the constraint, renames, rebuilds,
            // copies the rows, then drops the table. Running steps out of order would hit the
            // same reference problems as in Up.
            migrationBuilder.DropForeignKey(
                name: "FK_ActionExecutorExecution_BaseCommandExecution_CommandExecutionId",
                table: "ActionExecutorExecution",
                schema: "Executions");

            // The old column name is needed by the foreign key that Down restores at its end.
            migrationBuilder.RenameColumn(
                name: "CommandExecutionId",
                table: "ActionExecutorExecution",
                newName: "CalamariCommandExecutionId",
                schema: "Executions");

            migrationBuilder.RenameIndex(
                name: "IX_ActionExecutorExecution_CommandExecutionId",
                table: "ActionExecutorExecution",
                newName: "IX_ActionExecutorExecution_CalamariCommandExecutionId",
                schema: "Executions");

            // The old table comes back with CalamariExecutionId required and ProcessExecutionId
            // optional, the reverse of the new table, so every row copied back must carry a
            // CalamariExecutionId for the INSERT to succeed.
            migrationBuilder.CreateTable(
                name: "BaseCalamariCommandExecution",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false),
                    ExecutionCompletionReason = table.Column<string>(type: "nvarchar(34)", maxLength: 34, nullable: false),
                    IsRetryAttempt = table.Column<bool>(type: "bit", nullable: false),
                    CalamariExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true)
                },
                constraints: table =>
                {
                    // As in Up, Id values are copied unchanged, so the restored foreign key
                    // matches rows by Id.
                    table.PrimaryKey("PK_BaseCalamariCommandExecution", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BaseCalamariCommandExecution_CalamariExecution_CalamariExecutionId",
                        column: x => x.CalamariExecutionId,
                        principalSchema: "Executions",
                        principalTable: "CalamariExecution",
                        principalColumn: "Id");
                });

            // These indexes also exist before the copy and are filled as the rows go in.
            migrationBuilder.CreateIndex(
                name: "IX_BaseCalamariCommandExecution_CalamariExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution",
                column: "CalamariExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_BaseCalamariCommandExecution_ProcessExecutionId",
                schema: "Executions",
                table: "BaseCalamariCommandExecution",
                column: "ProcessExecutionId");

            // The rows in the new table are copied back before it is dropped.
            migrationBuilder.Sql(
                "INSERT INTO [Executions].[BaseCalamariCommandExecution] ([Id], [ExecutionCompletionReason], [IsRetryAttempt], [CalamariExecutionId], [ProcessExecutionId]) " +
                "SELECT [Id], [ExecutionCompletionReason], [IsRetryAttempt], [CalamariExecutionId], [ProcessExecutionId] FROM [Executions].[BaseCommandExecution]");

            // The foreign key into this table was removed at the start of Down, so the table can
            // be dropped once its rows are copied back.
            migrationBuilder.DropTable(
                name: "BaseCommandExecution",
                schema: "Executions");

            // The original constraint is restored last and, as in Up, is checked against the rows
            // that were copied back.
            migrationBuilder.AddForeignKey(
                name: "FK_ActionExecutorExecution_BaseCalamariCommandExecution_CalamariCommandExecutionId",
                table: "ActionExecutorExecution",
                column: "CalamariCommandExecutionId",
                principalSchema: "Executions",
                principalTable: "BaseCalamariCommandExecution",
                principalColumn: "Id");
        }
    }
}
