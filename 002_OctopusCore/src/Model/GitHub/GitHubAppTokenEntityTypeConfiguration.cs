/*
 * Sets EF Core to treat the DataVersion of a GitHub App user token as a row version for optimistic
 * concurrency checks on save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAppTokenEntityTypeConfiguration : IEntityTypeConfiguration<GitHubAppToken>
    {
        public void Configure(EntityTypeBuilder<GitHubAppToken> builder)
        {
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
