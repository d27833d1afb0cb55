/*
 * Configures NpmFeed in Entity Framework Core as a subtype of Feed whose Json member maps to the
 * JSON column. The injected converter handles storage, and the injected comparer decides when the
 * value counts as modified.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Npm;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class NpmFeedEntityTypeConfiguration : IEntityTypeConfiguration<NpmFeed>
{
    readonly JsonValueConverter<NpmFeed.JsonColumn> converter;
    readonly JsonValueComparer<NpmFeed.JsonColumn> comparer;

    public NpmFeedEntityTypeConfiguration(
        JsonValueConverter<NpmFeed.JsonColumn> converter,
        JsonValueComparer<NpmFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<NpmFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // HasConversion receives both the converter and comparer held from construction.
        builder.Property<NpmFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
