/*
 * Maps ArtifactoryGenericFeed in Entity Framework Core as a derived type of Feed and stores its
 * Json member in the JSON column. The converter and comparer arrive through the constructor and
 * are held for Configure, which passes both to HasConversion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class ArtifactoryGenericFeedEntityTypeConfiguration : IEntityTypeConfiguration<ArtifactoryGenericFeed>
{
    readonly JsonValueConverter<ArtifactoryGenericFeed.JsonColumn> converter;
    readonly JsonValueComparer<ArtifactoryGenericFeed.JsonColumn> comparer;

    public ArtifactoryGenericFeedEntityTypeConfiguration(
        JsonValueConverter<ArtifactoryGenericFeed.JsonColumn> converter,
        JsonValueComparer<ArtifactoryGenericFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<ArtifactoryGenericFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // The comparer decides whether a tracked Json value has changed, so edits inside the
        // object can be detected.
        builder.Property<ArtifactoryGenericFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
