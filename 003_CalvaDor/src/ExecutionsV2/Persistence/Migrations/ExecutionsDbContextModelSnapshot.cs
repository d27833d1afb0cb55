using Microsoft.EntityFrameworkCore.Infrastructure;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

internal partial class ExecutionsDbContextModelSnapshot : ModelSnapshot
{
}
