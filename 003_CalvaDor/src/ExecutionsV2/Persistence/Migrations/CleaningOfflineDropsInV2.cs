using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalvaDor.ExecutionsV2.Persistence;

#nullable disable

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ExecutionsDbContext))]
    [Migration("20260111231953_CleaningOfflineDropsInV2")]
    public partial class CleaningOfflineDropsInV2 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
