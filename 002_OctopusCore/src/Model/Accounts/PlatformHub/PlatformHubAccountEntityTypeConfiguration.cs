/*
 * Entity Framework Core mapping for platform hub accounts. Details is stored through the injected
 * JSON value converter, and the paired comparer decides during change tracking whether Details has
 * changed. DataVersion is a row version and concurrency token, so saving with a stale version
 * raises a concurrency failure and does not overwrite.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Model.Accounts.PlatformHub;

public class PlatformHubAccountEntityTypeConfiguration : IEntityTypeConfiguration<PlatformHubAccount>
{
    private JsonValueConverter<AccountDetails> detailsConverter;
    private JsonValueComparer<AccountDetails> detailsComparer;

    public PlatformHubAccountEntityTypeConfiguration(
        JsonValueConverter<AccountDetails> detailsConverter,
        JsonValueComparer<AccountDetails> detailsComparer)
    {
        this.detailsConverter = detailsConverter;
        this.detailsComparer = detailsComparer;
    }

    public void Configure(EntityTypeBuilder<PlatformHubAccount> builder)
    {
        builder.Property(a => a.Details).HasConversion(detailsConverter, detailsComparer);
        builder.Property(a => a.DataVersion).IsRowVersion().IsConcurrencyToken();
    }
}
