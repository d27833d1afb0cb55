/*
 * Configures AwsElasticContainerRegistryFeed in Entity Framework Core: it joins the Feed
 * inheritance hierarchy, and its Json member is persisted to the JSON column through the injected
 * converter and comparer. Both are constructor dependencies, so this configuration can only be
 * built where they can be supplied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class AwsElasticContainerRegistryFeedEntityTypeConfiguration : IEntityTypeConfiguration<AwsElasticContainerRegistryFeed>
{
    readonly JsonValueConverter<AwsElasticContainerRegistryFeed.JsonColumn> converter;
    readonly JsonValueComparer<AwsElasticContainerRegistryFeed.JsonColumn> comparer;

    public AwsElasticContainerRegistryFeedEntityTypeConfiguration(
        JsonValueConverter<AwsElasticContainerRegistryFeed.JsonColumn> converter,
        JsonValueComparer<AwsElasticContainerRegistryFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<AwsElasticContainerRegistryFeed> builder)
    {
        // Declares Feed as the base type, so this feed is mapped as part of Feed's inheritance
        // hierarchy.
        builder.HasBaseType<Feed>();
        builder.Property<AwsElasticContainerRegistryFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
