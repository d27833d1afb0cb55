/*
 * Maps S3Feed as a Feed subtype in Entity Framework Core and keeps its Json member in the JSON
 * column. Configure relies on the injected converter for storage and on the injected comparer for
 * change detection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.S3;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class S3FeedEntityTypeConfiguration : IEntityTypeConfiguration<S3Feed>
{
    readonly JsonValueConverter<S3Feed.JsonColumn> converter;
    readonly JsonValueComparer<S3Feed.JsonColumn> comparer;

    public S3FeedEntityTypeConfiguration(
        JsonValueConverter<S3Feed.JsonColumn> converter,
        JsonValueComparer<S3Feed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<S3Feed> builder)
    {
        builder.HasBaseType<Feed>();
        // The property is resolved by the name Json on S3Feed.
        builder.Property<S3Feed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
