#pragma warning disable CS1591

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CalvaDor.ExecutionsV2.Persistence.ExecutionsDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20250501052539_AddingApplyRetentionStepExecution")]
    public partial class AddingApplyRetentionStepExecution : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
#pragma warning restore CS1591
