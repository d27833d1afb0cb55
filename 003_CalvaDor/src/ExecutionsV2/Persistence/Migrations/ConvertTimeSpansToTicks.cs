using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20250930064358_ConvertTimeSpansToTicks")]
public partial class ConvertTimeSpansToTicks : Migration
{
}
