/*
 * Maps GitHubAppConnection.DataVersion for EF Core as a database-generated row version, but
 * explicitly stops it from acting as an optimistic concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAppConnectionEntityTypeConfiguration : IEntityTypeConfiguration<GitHubAppConnection>
    {
        public void Configure(EntityTypeBuilder<GitHubAppConnection> builder)
        {
            builder
                .Property(x => x.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);
        }
    }
}
