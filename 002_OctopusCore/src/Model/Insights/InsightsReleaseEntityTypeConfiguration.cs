/*
 * Caps InsightsRelease column lengths for Entity Framework Core at 150 characters for Id and 100
 * for the Version string. Other properties keep their conventional mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Model.Insights
{
    public class InsightsReleaseEntityTypeConfiguration : IEntityTypeConfiguration<InsightsRelease>
    {
        public void Configure(EntityTypeBuilder<InsightsRelease> builder)
        {
            builder.Property(x => x.Id).HasMaxLength(150);
            builder.Property(x => x.Version).HasMaxLength(100);
        }
    }
}
