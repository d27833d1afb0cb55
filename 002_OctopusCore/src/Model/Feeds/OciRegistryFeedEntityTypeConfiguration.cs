/*
 * Configures OciRegistryFeed for Entity Framework Core as derived from Feed, storing its Json
 * member in the JSON column. The converter and comparer are injected and kept in readonly fields
 * until Configure applies them through HasConversion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Oci;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class OciRegistryFeedEntityTypeConfiguration : IEntityTypeConfiguration<OciRegistryFeed>
{
    readonly JsonValueConverter<OciRegistryFeed.JsonColumn> converter;
    readonly JsonValueComparer<OciRegistryFeed.JsonColumn> comparer;

    public OciRegistryFeedEntityTypeConfiguration(
        JsonValueConverter<OciRegistryFeed.JsonColumn> converter,
        JsonValueComparer<OciRegistryFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<OciRegistryFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // Without the comparer, changes inside the Json object would be judged by the comparer's
        // absence rather than by content.
        builder.Property<OciRegistryFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
