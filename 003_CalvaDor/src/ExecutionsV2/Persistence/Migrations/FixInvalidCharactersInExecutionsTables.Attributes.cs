#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(ExecutionsDbContext))]
[Migration("20251021200424_FixInvalidCharactersInExecutionsTables")]
public partial class FixInvalidCharactersInExecutionsTables : Migration
{
}
