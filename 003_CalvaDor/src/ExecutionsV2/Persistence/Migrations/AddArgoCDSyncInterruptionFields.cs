using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CalvaDor.ExecutionsV2.ExecutionsDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260224034851_AddArgoCDSyncInterruptionFields")]
    public partial class AddArgoCDSyncInterruptionFields : Migration
    {
    }
}
