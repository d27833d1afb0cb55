/*
 * Maps the Account entity for Entity Framework Core. A property named Json holds the nested
 * JsonColumn and is stored through the injected JSON converter and compared with the injected
 * comparer. The listed plain properties map straight to columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Environments.Accounts;

public class AccountEntityTypeConfiguration : IEntityTypeConfiguration<Account>
{
    readonly JsonValueConverter<Account.JsonColumn> converter;
    readonly JsonValueComparer<Account.JsonColumn> comparer;

    public AccountEntityTypeConfiguration(JsonValueConverter<Account.JsonColumn> converter, JsonValueComparer<Account.JsonColumn> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<Account> builder)
    {
        // The property is addressed by the string "Json", so it must keep that name on Account.
        // The comparer lets change tracking notice edits made inside the JsonColumn object.
        builder.Property<Account.JsonColumn>("Json").HasConversion(converter, comparer);
        builder.Property(a => a.Name);
        builder.Property(a => a.EnvironmentIds);
        builder.Property(a => a.TenantIds);
        builder.Property(a => a.TenantTags);
        builder.Property(a => a.SpaceId);
        builder.Property(a => a.AccountType);
        builder.Property(a => a.Slug);
        // DataVersion is a database-generated row version but is kept out of optimistic
        // concurrency checks, so saves are not rejected when it has changed.
        builder.Property(a => a.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }
}
