/*
 * EF Core mapping for the project feed: it places OctopusProjectFeed under Feed and stores its
 * nested JsonColumn in the "JSON" column through the injected converter and comparer, the same
 * pattern the built-in and Docker feeds use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds
{
    internal class OctopusProjectFeedEntityTypeConfiguration : IEntityTypeConfiguration<OctopusProjectFeed>
    {
        private readonly JsonValueConverter<OctopusProjectFeed.JsonColumn> converter;
        private readonly JsonValueComparer<OctopusProjectFeed.JsonColumn> comparer;

        public OctopusProjectFeedEntityTypeConfiguration(JsonValueConverter<OctopusProjectFeed.JsonColumn> converter, JsonValueComparer<OctopusProjectFeed.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<OctopusProjectFeed> builder)
        {
            builder.HasBaseType<Feed>();

            // Json is mapped by its string name, so renaming that property on the feed class would
            // break this mapping.
            builder
                .Property("Json")
                .HasColumnName("JSON")
                .HasConversion(converter, comparer);
        }
    }
}
