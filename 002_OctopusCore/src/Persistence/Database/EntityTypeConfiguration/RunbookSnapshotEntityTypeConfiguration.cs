/*
 * Configures how Entity Framework Core stores RunbookSnapshot: column lengths for Id, notes and
 * the frozen ids, a value converter for the frozen process id, a row-version DataVersion, and the
 * nested JsonColumn mapped through the injected JSON converter and comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Persistence.Database.EntityTypeConfiguration
{
    class RunbookSnapshotEntityTypeConfiguration : IEntityTypeConfiguration<RunbookSnapshot>
    {
        readonly JsonValueConverter<RunbookSnapshot.JsonColumn> converter;
        readonly JsonValueComparer<RunbookSnapshot.JsonColumn> jsonValueComparer;

        public RunbookSnapshotEntityTypeConfiguration(JsonValueConverter<RunbookSnapshot.JsonColumn> converter, JsonValueComparer<RunbookSnapshot.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }
        public void Configure(EntityTypeBuilder<RunbookSnapshot> builder)
        {
            builder.Property(r => r.Id).HasMaxLength(RunbookSnapshot.IdMaxLengthOverride);
            builder.Property(r => r.Notes).HasMaxLength(200);
            builder.Property(r => r.FrozenProjectVariableSetId).HasMaxLength(150);
            builder.Property(r => r.FrozenRunbookProcessId)
                .HasMaxLength(150)
                .HasConversion<RunbookProcessIdentifierValueConverter>();
            // IsRowVersion makes the property a concurrency token, and the second call turns that
            // off, so a version mismatch does not reject updates.
            builder.Property(r => r.DataVersion).IsRowVersion().IsConcurrencyToken(concurrencyToken: false);

            // Mapped by its string name because the Json property is not public.
            builder
                .Property(RunbookSnapshot.JsonColumnName)
                .HasConversion(converter, jsonValueComparer);
        }
    }
}
