/*
 * Entity Framework Core mapping for SpaceGitCredential. It inherits the GitCredential base
 * mapping, maps SpaceId explicitly, and stores Details in a string column. The injected JSON
 * converter produces that string, and the injected comparer is what change tracking uses to decide
 * whether Details has changed.
 */
namespace Octopus.Core.Model.GitCredentials.Spaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.Spaces;

internal class SpaceGitCredentialEntityTypeConfiguration : IEntityTypeConfiguration<SpaceGitCredential>
{
    readonly JsonValueConverter<GitCredentialDetails> detailsConverter;
    readonly JsonValueComparer<GitCredentialDetails> detailsComparer;

    public SpaceGitCredentialEntityTypeConfiguration(JsonValueConverter<GitCredentialDetails> detailsConverter, JsonValueComparer<GitCredentialDetails> detailsComparer)
    {
        this.detailsConverter = detailsConverter;
        this.detailsComparer = detailsComparer;
    }

    public void Configure(EntityTypeBuilder<SpaceGitCredential> builder)
    {
        builder.HasBaseType<GitCredential>();

        builder.Property<SpaceId>(a => a.SpaceId);

        builder.Property(e => e.Details)
            .HasConversion<string>(detailsConverter, detailsComparer);
    }
}
