/*
 * Maps MavenFeed into Feed's inheritance hierarchy for Entity Framework Core and stores its Json
 * member in the JSON column. Configure relies on the converter and comparer given to the
 * constructor for conversion and change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Maven;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class MavenFeedEntityTypeConfiguration : IEntityTypeConfiguration<MavenFeed>
{
    readonly JsonValueConverter<MavenFeed.JsonColumn> converter;
    readonly JsonValueComparer<MavenFeed.JsonColumn> comparer;

    public MavenFeedEntityTypeConfiguration(
        JsonValueConverter<MavenFeed.JsonColumn> converter,
        JsonValueComparer<MavenFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<MavenFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // The member named Json is written under the column name JSON.
        builder.Property<MavenFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
