/*
 * Entity Framework Core mapping for PlatformHubGitCredential. It declares GitCredential as the
 * base type and stores the Details object in a string column. The injected JSON converter turns
 * Details into that string, and the injected comparer is what change tracking uses to detect edits
 * to Details.
 */
namespace Octopus.Core.Model.GitCredentials.PlatformHub;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

internal class PlatformHubGitCredentialEntityTypeConfiguration : IEntityTypeConfiguration<PlatformHubGitCredential>
{
    readonly JsonValueConverter<GitCredentialDetails> detailsConverter;
    readonly JsonValueComparer<GitCredentialDetails> detailsComparer;

    public PlatformHubGitCredentialEntityTypeConfiguration(JsonValueConverter<GitCredentialDetails> detailsConverter, JsonValueComparer<GitCredentialDetails> detailsComparer)
    {
        this.detailsConverter = detailsConverter;
        this.detailsComparer = detailsComparer;
    }

    public void Configure(EntityTypeBuilder<PlatformHubGitCredential> builder)
    {
        builder.HasBaseType<GitCredential>();
        
        builder.Property(e => e.Details)
            .HasConversion<string>(detailsConverter, detailsComparer);
    }
}
