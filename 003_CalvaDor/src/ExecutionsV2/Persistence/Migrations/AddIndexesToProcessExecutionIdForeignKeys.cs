#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260201073133_AddIndexesToProcessExecutionIdForeignKeys")]
    public partial class AddIndexesToProcessExecutionIdForeignKeys : Migration
    {
    }
}
