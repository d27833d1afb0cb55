using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

public partial class RemovingReentrantExecution : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
