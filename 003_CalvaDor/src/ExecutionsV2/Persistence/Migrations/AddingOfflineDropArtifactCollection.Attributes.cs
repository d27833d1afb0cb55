using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence.Migrations;
#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations;

[DbContext(typeof(ExecutionsDbContext))]
[Migration("20251223055224_AddingOfflineDropArtifactCollection")]
public partial class AddingOfflineDropArtifactCollection : Migration
{
}
