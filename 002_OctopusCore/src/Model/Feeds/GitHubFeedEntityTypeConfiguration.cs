/*
 * Registers GitHubFeed as a Feed subtype for Entity Framework Core and maps its Json member to the
 * JSON column. The converter and comparer injected into the constructor are the ones Configure
 * hands to HasConversion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Feeds;

class GitHubFeedEntityTypeConfiguration : IEntityTypeConfiguration<GitHubFeed>
{
    readonly JsonValueConverter<GitHubFeed.JsonColumn> converter;
    readonly JsonValueComparer<GitHubFeed.JsonColumn> comparer;

    public GitHubFeedEntityTypeConfiguration(
        JsonValueConverter<GitHubFeed.JsonColumn> converter,
        JsonValueComparer<GitHubFeed.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<GitHubFeed> builder)
    {
        builder.HasBaseType<Feed>();
        // Both converter and comparer are required for the value to be stored and change-tracked.
        builder.Property<GitHubFeed.JsonColumn>("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
