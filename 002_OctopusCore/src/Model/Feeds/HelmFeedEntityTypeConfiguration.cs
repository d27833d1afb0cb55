/*
 * Configures HelmFeed as derived from Feed in Entity Framework Core, with its Json member held in
 * the JSON column. Reading and writing go through the injected converter, and change detection
 * goes through the injected comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Helm;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class HelmFeedEntityTypeConfiguration : IEntityTypeConfiguration<HelmFeed>
{
    readonly JsonValueConverter<HelmFeed.JsonColumn> converter;
    readonly JsonValueComparer<HelmFeed.JsonColumn> comparer;

    public HelmFeedEntityTypeConfiguration(
        JsonValueConverter<HelmFeed.JsonColumn> converter,
        JsonValueComparer<HelmFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<HelmFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // Json is looked up by name, so it must match the member on HelmFeed.
        builder.Property<HelmFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
