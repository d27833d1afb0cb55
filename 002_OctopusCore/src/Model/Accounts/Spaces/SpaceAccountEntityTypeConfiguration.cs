/*
 * Entity Framework Core mapping for space accounts, with the converter and comparer supplied by
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NodaTime;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;

namespace Octopus.Core.Model.Accounts.Spaces;

public class SpaceAccountEntityTypeConfiguration : IEntityTypeConfiguration<SpaceAccount>
{
    private JsonValueConverter<AccountDetails> detailsConverter;
    private JsonValueComparer<AccountDetails> detailsComparer;

    public SpaceAccountEntityTypeConfiguration(
        JsonValueConverter<AccountDetails> detailsConverter,
        JsonValueComparer<AccountDetails> detailsComparer)
    {
        this.detailsConverter = detailsConverter;
        this.detailsComparer = detailsComparer;
    }

    public void Configure(EntityTypeBuilder<SpaceAccount> builder)
    {
        // Details is persisted as JSON through the converter, and the comparer tells change
        // tracking whether the details changed, because the property holds an object and not a
        // scalar.
        builder.Property(a => a.Details).HasConversion(detailsConverter, detailsComparer);
        // DataVersion is generated by the database and checked on update, so a save made with an
        // outdated version fails with a concurrency error and does not overwrite newer data.
        builder.Property(a => a.DataVersion).IsRowVersion().IsConcurrencyToken();
    }
}
