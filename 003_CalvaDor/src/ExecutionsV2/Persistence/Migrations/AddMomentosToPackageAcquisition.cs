/*
 * Adds two tables to the Executions schema, GitResourceMementoItem and PackageMementoItem, with
 * identical columns: a string key, two required binary blobs, an optional link to a
 * StepExecutionBase row and a required ProcessExecutionId. Up creates both tables with their
 * foreign keys first and then indexes each table on its two id columns. Down drops both tables,
 * which removes their indexes and foreign keys with them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20251215080823_AddMomentosToPackageAcquisition")]
    public partial class AddMomentosToPackageAcquisition : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // State and CreatedState are NOT NULL varbinary(max), so an insert without both byte
            // arrays fails. PackageAcquisitionExecutionId is nullable, so an item can exist
            // without any StepExecutionBase row.
            migrationBuilder.CreateTable(
                name: "GitResourceMementoItem",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    State = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedState = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    PackageAcquisitionExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    // Id is nvarchar(450) and must be unique per table. The same Id value may
                    // still appear once in each of the two tables, since they are separate.
                    table.PrimaryKey("PK_GitResourceMementoItem", x => x.Id);
                    // With NoAction, deleting a StepExecutionBase row that items still reference
                    // is rejected by the database instead of cascading. Those items must be
                    // removed or unlinked first.
                    table.ForeignKey(
                        name: "FK_GitResourceMementoItem_StepExecutionBase_PackageAcquisitionExecutionId",
                        column: x => x.PackageAcquisitionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // This table repeats the first one's shape. Only its name and constraint names differ,
            // so a column change usually has to be made in both tables.
            migrationBuilder.CreateTable(
                name: "PackageMementoItem",
                schema: "Executions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    State = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedState = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    PackageAcquisitionExecutionId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ProcessExecutionId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageMementoItem", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PackageMementoItem_StepExecutionBase_PackageAcquisitionExecutionId",
                        column: x => x.PackageAcquisitionExecutionId,
                        principalSchema: "Executions",
                        principalTable: "StepExecutionBase",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.NoAction);
                });

            // SQL Server does not index foreign key columns on its own. This index serves lookups
            // of items by their acquisition step.
            migrationBuilder.CreateIndex(
                name: "IX_GitResourceMementoItem_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "GitResourceMementoItem",
                column: "PackageAcquisitionExecutionId");

            // ProcessExecutionId has no foreign key, so any string is accepted. This index only
            // speeds lookups by process.
            migrationBuilder.CreateIndex(
                name: "IX_GitResourceMementoItem_ProcessExecutionId",
                schema: "Executions",
                table: "GitResourceMementoItem",
                column: "ProcessExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PackageMementoItem_PackageAcquisitionExecutionId",
                schema: "Executions",
                table: "PackageMementoItem",
                column: "PackageAcquisitionExecutionId");

            migrationBuilder.CreateIndex(
                name: "IX_PackageMementoItem_ProcessExecutionId",
                schema: "Executions",
                table: "PackageMementoItem",
                column: "ProcessExecutionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys point from these tables to StepExecutionBase, so neither table
            // blocks the other and the two drops can run in either order.
            migrationBuilder.DropTable(
                name: "GitResourceMementoItem",
                schema: "Executions");

            migrationBuilder.DropTable(
                name: "PackageMementoItem",
                schema: "Executions");
        }
    }
}
