/*
 * Maps PlatformHubAccount for Entity Framework Core like the regular account mapping, but with
 * fewer columns. The Json property is stored through the injected JSON converter and compared by
 * the injected comparer, while Name, AccountType and Slug map directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Environments.Accounts.PlatformHub;

public class PlatformHubAccountEntityTypeConfiguration : IEntityTypeConfiguration<PlatformHubAccount>
{
    readonly JsonValueConverter<PlatformHubAccount.JsonColumn> converter;
    readonly JsonValueComparer<PlatformHubAccount.JsonColumn> comparer;

    public PlatformHubAccountEntityTypeConfiguration(JsonValueConverter<PlatformHubAccount.JsonColumn> converter, JsonValueComparer<PlatformHubAccount.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<PlatformHubAccount> builder)
    {
        // Json is referenced by name because it is protected and cannot be reached by a lambda
        // from here.
        builder.Property<PlatformHubAccount.JsonColumn>("Json").HasConversion(converter, comparer);
        builder.Property(a => a.Name);
        builder.Property(a => a.AccountType);
        builder.Property(a => a.Slug);
        // The row version is generated by the database but not used for concurrency checks, so
        // concurrent saves are not rejected because of it.
        builder.Property(a => a.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }
}
