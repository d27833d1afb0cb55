/*
 * Registers the EF Core mapping for the GitHub account cache entry, making DataVersion a row
 * version that serves as an optimistic concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAccountCacheEntityTypeConfiguration : IEntityTypeConfiguration<GitHubAccountCacheEntry>
    {
        public void Configure(EntityTypeBuilder<GitHubAccountCacheEntry> builder)
        {
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
