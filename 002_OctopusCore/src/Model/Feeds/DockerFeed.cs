/*
 * EF Core mappings for the container-registry feeds: each configuration receives a JSON converter
 * and comparer for DockerFeed.JsonColumn and maps the entity's Json property to the "JSON" column.
 * The Docker feed sits directly under Feed, while the Azure and Google registry feeds sit under
 * DockerFeed and use the same nested column type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Docker;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds
{
    internal class DockerFeedEntityTypeConfiguration : IEntityTypeConfiguration<DockerFeed>
    {
        private readonly JsonValueConverter<DockerFeed.JsonColumn> converter;
        private readonly JsonValueComparer<DockerFeed.JsonColumn> comparer;

        public DockerFeedEntityTypeConfiguration(JsonValueConverter<DockerFeed.JsonColumn> converter, JsonValueComparer<DockerFeed.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<DockerFeed> builder)
        {
            // Places Docker feeds in the Feed hierarchy whose discriminator is configured in
            // FeedEntityTypeConfiguration.
            builder.HasBaseType<Feed>();
            
            builder
                .Property("Json")
                .HasColumnName("JSON")
                .HasConversion(converter, comparer);
        }
    }

    /// <summary>
    /// Uses DockerFeed.JsonColumn rather than a type of its own, so Azure registry settings are
    /// stored in the Docker JSON shape.
    /// </summary>
    internal class AzureContainerFeedEntityTypeConfiguration : IEntityTypeConfiguration<AzureContainerRegistryFeed>
    {
        private readonly JsonValueConverter<DockerFeed.JsonColumn> converter;
        private readonly JsonValueComparer<DockerFeed.JsonColumn> comparer;

        public AzureContainerFeedEntityTypeConfiguration(JsonValueConverter<DockerFeed.JsonColumn> converter, JsonValueComparer<DockerFeed.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<AzureContainerRegistryFeed> builder)
        {
            // The parent is DockerFeed, not Feed, which matches the Azure feed's place in the
            // class hierarchy.
            builder.HasBaseType<DockerFeed>();
            
            builder
                .Property("Json")
                .HasColumnName("JSON")
                .HasConversion(converter, comparer);
        }
    }

    internal class GoogleContainerFeedEntityTypeConfiguration : IEntityTypeConfiguration<GoogleContainerRegistryFeed>
    {
        private readonly JsonValueConverter<DockerFeed.JsonColumn> converter;
        private readonly JsonValueComparer<DockerFeed.JsonColumn> comparer;

        public GoogleContainerFeedEntityTypeConfiguration(JsonValueConverter<DockerFeed.JsonColumn> converter, JsonValueComparer<DockerFeed.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<GoogleContainerRegistryFeed> builder)
        {
            // Same arrangement as the Azure mapping: Google registry feeds derive from DockerFeed
            // and store the Docker JSON shape.
            builder.HasBaseType<DockerFeed>();
            
            builder
                .Property("Json")
                .HasColumnName("JSON")
                .HasConversion(converter, comparer);
        }
    }
}
