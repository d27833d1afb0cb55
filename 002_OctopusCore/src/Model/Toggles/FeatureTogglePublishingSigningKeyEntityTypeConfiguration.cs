/*
 * Maps the publishing signing key for Entity Framework; DataVersion is a row version, so saving
 * against a stale row fails instead of overwriting it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Toggles;

public class FeatureTogglePublishingSigningKeyEntityTypeConfiguration : IEntityTypeConfiguration<FeatureTogglePublishingSigningKey>
{
    public void Configure(EntityTypeBuilder<FeatureTogglePublishingSigningKey> builder)
    {
        // Concurrency DataVersion for optimistic concurrency
        builder.Property(x => x.DataVersion)
            .IsRowVersion();
    }
}
