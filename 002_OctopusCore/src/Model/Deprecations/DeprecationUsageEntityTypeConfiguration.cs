/*
 * Entity Framework Core configuration for DeprecationUsage whose Configure method adds nothing to
 * the builder, so the mapping is left to conventions and attributes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Feeds;

namespace Octopus.Core.Model.Deprecations
{
    public class DeprecationUsageEntityTypeConfiguration : IEntityTypeConfiguration<DeprecationUsage>
    {
        public void Configure(EntityTypeBuilder<DeprecationUsage> builder)
        {
        }
    }
}
