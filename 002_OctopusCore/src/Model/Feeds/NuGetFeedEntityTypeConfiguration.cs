/*
 * Registers NuGetFeed under Feed in the Entity Framework Core model and maps its Json member to
 * the JSON column. Configure passes the constructor-supplied converter and comparer to
 * HasConversion for storage and change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class NuGetFeedEntityTypeConfiguration : IEntityTypeConfiguration<NuGetFeed>
{
    readonly JsonValueConverter<NuGetFeed.JsonColumn> converter;
    readonly JsonValueComparer<NuGetFeed.JsonColumn> comparer;

    public NuGetFeedEntityTypeConfiguration(
        JsonValueConverter<NuGetFeed.JsonColumn> converter,
        JsonValueComparer<NuGetFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<NuGetFeed> builder)
    {
        // Feed as base type keeps NuGetFeed within Feed's hierarchy mapping.
        builder.HasBaseType<Feed>();
        builder.Property<NuGetFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
