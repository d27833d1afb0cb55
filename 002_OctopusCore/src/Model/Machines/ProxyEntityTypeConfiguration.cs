/*
 * Tells Entity Framework Core how to store Proxy. It sets up the row version column and serializes
 * the protected Json record into a single column through the injected converter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Machines
{
    public class ProxyEntityTypeConfiguration : IEntityTypeConfiguration<Proxy>
    {
        private JsonValueConverter<Proxy.JsonColumn> converter;

        public ProxyEntityTypeConfiguration(JsonValueConverter<Proxy.JsonColumn> converter)
        {
            this.converter = converter;
        }

        public void Configure(EntityTypeBuilder<Proxy> builder)
        {
            // The database generates DataVersion on each write, but it is excluded from optimistic
            // concurrency checks, so stale updates are not rejected because of it.
            builder.Property(p => p.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);

            // The property is named by string because Json is protected and cannot be reached from
            // a lambda here.
            builder.Property("Json")
                .HasConversion(converter);
        }
    }
}
