/*
 * Configures Entity Framework Core mapping for the GitCredential hierarchy. Each concrete subclass
 * gets its own table, text columns get length limits, and the two object-valued properties are
 * stored as JSON strings. The converters and comparers come in through the constructor, so the
 * same instances are reused each time the model is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.GitCredentials;

class GitCredentialEntityTypeConfiguration : IEntityTypeConfiguration<GitCredential>
{
    readonly JsonValueConverter<GitCredentialDetails> detailsConverter;
    readonly JsonValueComparer<GitCredentialDetails> detailsComparer;
    readonly JsonValueConverter<GitCredentialRepositoryRestrictions> repositoryRestrictionsConverter;
    readonly JsonValueComparer<GitCredentialRepositoryRestrictions> repositoryRestrictionsComparer;

    public GitCredentialEntityTypeConfiguration(
        JsonValueConverter<GitCredentialDetails> detailsConverter,
        JsonValueComparer<GitCredentialDetails> detailsComparer,
        JsonValueConverter<GitCredentialRepositoryRestrictions> repositoryRestrictionsConverter,
        JsonValueComparer<GitCredentialRepositoryRestrictions> repositoryRestrictionsComparer)
    {
        this.detailsConverter = detailsConverter;
        this.detailsComparer = detailsComparer;
        this.repositoryRestrictionsConverter = repositoryRestrictionsConverter;
        this.repositoryRestrictionsComparer = repositoryRestrictionsComparer;
    }

    public void Configure(EntityTypeBuilder<GitCredential> builder)
    {
        // With table-per-concrete-type, each derived credential has its own table holding all
        // inherited columns, and there is no table for the abstract base.
        builder.UseTpcMappingStrategy();

        builder.Property(e => e.Name).HasMaxLength(200);
        builder.Property(e => e.Description).HasMaxLength(10_240);
        // The comparer tells EF how to compare and snapshot the details object for change
        // tracking. Without it, an in-place change to the JSON-backed value might not be saved.
        builder.Property(e => e.Details).HasConversion<string>(detailsConverter, detailsComparer);
        builder.Property(e => e.RepositoryRestrictions).HasConversion<string>(repositoryRestrictionsConverter, repositoryRestrictionsComparer);
        // DataVersion is a database row version checked on update, so saving a row that someone
        // else changed since it was loaded throws a concurrency exception.
        builder.Property(e => e.DataVersion).IsRowVersion().IsConcurrencyToken();
    }
}
