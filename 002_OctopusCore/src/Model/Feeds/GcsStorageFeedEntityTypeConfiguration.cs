/*
 * Places GcsStorageFeed under Feed in the Entity Framework Core model and maps its Json member to
 * the JSON column. Configure converts that member with the injected converter and tracks changes
 * with the injected comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class GcsStorageFeedEntityTypeConfiguration : IEntityTypeConfiguration<GcsStorageFeed>
{
    readonly JsonValueConverter<GcsStorageFeed.JsonColumn> converter;
    readonly JsonValueComparer<GcsStorageFeed.JsonColumn> comparer;

    public GcsStorageFeedEntityTypeConfiguration(
        JsonValueConverter<GcsStorageFeed.JsonColumn> converter,
        JsonValueComparer<GcsStorageFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<GcsStorageFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // The column name is fixed as JSON, separately from the member name Json.
        builder.Property<GcsStorageFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
