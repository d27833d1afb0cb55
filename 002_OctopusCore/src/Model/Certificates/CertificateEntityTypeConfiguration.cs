/*
 * Sets up the Entity Framework Core mapping for Certificate. It caps the lengths of the Id and
 * Thumbprint columns, lets Subject take the largest length, stores the JsonData value through the
 * injected converter and comparer, and makes DataVersion the row version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Certificates
{
    public class CertificateEntityTypeConfiguration : IEntityTypeConfiguration<Certificate>
    {
        private readonly JsonValueConverter<Certificate.JsonData> jsonValueConverter;
        private readonly JsonValueComparer<Certificate.JsonData> jsonValueComparer;

        public CertificateEntityTypeConfiguration(JsonValueConverter<Certificate.JsonData> jsonValueConverter, JsonValueComparer<Certificate.JsonData> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }
        public void Configure(EntityTypeBuilder<Certificate> builder)
        {
            builder.Property(x => x.Id).HasMaxLength(210);
            builder.Property(x => x.Thumbprint).HasMaxLength(128);
            builder.Property(x => x.Subject).HasMaxLength(int.MaxValue);
            // The comparer tells change tracking when the JsonData value has been edited. Without
            // it, EF Core would judge changes with its default comparison.
            builder.Property("Json").HasConversion(jsonValueConverter, jsonValueComparer);
            // As a row version, DataVersion acts as a concurrency token. A save that finds a
            // different stored value fails with a concurrency exception instead of overwriting the
            // row.
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
