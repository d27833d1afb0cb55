/*
 * Configures EF Core to use the repository cache entry's DataVersion as a row version, so
 * conflicting concurrent updates are detected on save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubRepositoryCacheEntryEntityTypeConfiguration : IEntityTypeConfiguration<GitHubRepositoryCacheEntry>
    {
        public void Configure(EntityTypeBuilder<GitHubRepositoryCacheEntry> builder)
        {
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
